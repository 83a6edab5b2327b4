// Stand-in for the tax organisation's server: answers, under /req/api/, the calls that
// stubs/TaxCollectData.Library makes, from registry.json and what it has received while it runs.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TaxCollectData.Library.Business;
using TaxCollectData.Library.Dto.Content;

var registry = JsonSerializer.Deserialize<Registry>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "registry.json")), JsonSerializerOptions.Web);
var tokens = new ConcurrentDictionary<string, string>();
var inquiries = new ConcurrentDictionary<string, InquiryResultModel>();
var taxIdGenerator = new TaxIdGenerator();

var app = WebApplication.CreateBuilder(args).Build();
var api = app.MapGroup("/req/api");

// Every call but the server information and the token needs a token that this server issued.
app.Use(async (context, next) =>
{
    var token = context.Request.Headers.Authorization.ToString().Replace("Bearer ", "");
    if (context.Request.Path.Value is "/req/api/server-information" or "/req/api/token" || tokens.ContainsKey(token))
    {
        await next();
        return;
    }

    context.Response.StatusCode = 401;
    await context.Response.WriteAsJsonAsync(Errors("401", "توکن معتبر نیست"));
});

api.MapGet("server-information", () => new { result = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() });

// A token is issued only to a registered memory whose public key checks its signature; else 401
// with no body.
api.MapPost("token", (TokenRequest request) =>
{
    if (!registry.Memories.TryGetValue(request.MemoryId, out var memory))
    {
        return Results.Unauthorized();
    }

    using var rsa = RSA.Create();
    rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(memory.PublicKey), out _);
    if (!rsa.VerifyData(Encoding.UTF8.GetBytes($"{request.MemoryId}{request.Time}"), Convert.FromBase64String(request.Signature),
            HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
    {
        return Results.Unauthorized();
    }

    var token = Guid.NewGuid().ToString();
    tokens[token] = request.MemoryId;
    return Results.Ok(new { result = token });
});

api.MapGet("fiscal-information/{memoryId}", (string memoryId) => registry.Memories.TryGetValue(memoryId, out var memory)
    ? Results.Ok(new { result = new FiscalInformationModel { EconomicCode = memory.EconomicCode } })
    : Results.NotFound(Errors("404", "حافظه مالیاتی یافت نشد")));

api.MapGet("taxpayer/{economicCode}", (string economicCode) => registry.Taxpayers.TryGetValue(economicCode, out var taxpayer)
    ? Results.Ok(new { result = taxpayer })
    : Results.NotFound(Errors("404", "کد اقتصادی یافت نشد")));

api.MapGet("service-stuff", (int page, int size) => new { result = registry.ServiceStuff.Skip((page - 1) * size).Take(size) });

// Each packet gets a reference number at once; its invoice is checked now and kept for inquiry.
api.MapPost("invoice", (List<InvoiceDtoWrapper> packets) =>
{
    if (packets.Count == 0)
    {
        return Results.BadRequest(Errors("400", "هیچ بسته‌ای ارسال نشده است"));
    }

    return Results.Ok(new
    {
        result = packets.Select(packet =>
        {
            var referenceNumber = Guid.NewGuid().ToString();
            inquiries[referenceNumber] = Check(packet, referenceNumber);
            return new { uid = packet.Uid, referenceNumber };
        }).ToList()
    });
});

api.MapPost("inquiry", (List<string> referenceNumbers) => new
{
    result = referenceNumbers.Select(number => inquiries.GetValueOrDefault(number)
                                               ?? new InquiryResultModel { ReferenceNumber = number, Status = "NOT_FOUND" })
});

app.Run();

InquiryResultModel Check(InvoiceDtoWrapper packet, string referenceNumber)
{
    var header = packet.Invoice.Header;
    if (packet.Invoice.Body.Count == 0)
    {
        return new InquiryResultModel
        {
            ReferenceNumber = referenceNumber, Status = "FAILED", PacketType = "INVOICE.V01",
            Data = new[] { new { code = "0101", msg = "صورتحساب هیچ ردیفی ندارد" } }
        };
    }

    var taxId = taxIdGenerator.GenerateTaxId(packet.FiscalId, long.Parse(header.Inno), DateTimeOffset.FromUnixTimeMilliseconds(header.Indatim).DateTime);
    var error = header.Taxid != taxId ? new { code = "0201", msg = "شماره منحصر به فرد مالیاتی معتبر نیست" }
        : header.Tins != registry.Memories.GetValueOrDefault(packet.FiscalId)?.EconomicCode ? new { code = "0202", msg = "کد اقتصادی فروشنده با حافظه مالیاتی همخوانی ندارد" }
        : null;
    return new InquiryResultModel
    {
        ReferenceNumber = referenceNumber, Status = error == null ? "SUCCESS" : "FAILED", PacketType = "receive_invoice_confirm",
        Data = new { confirmationReferenceId = error == null ? Guid.NewGuid().ToString() : null, error = error == null ? [] : new[] { error }, warning = Array.Empty<object>() }
    };
}

static object Errors(string code, string detail) => new { errors = new[] { new { code, detail } } };

record Registry(Dictionary<string, Memory> Memories, Dictionary<string, EconomicCodeModel> Taxpayers, List<ServiceStuffModel> ServiceStuff);

record Memory(string EconomicCode, string PublicKey);

record TokenRequest(string MemoryId, long Time, string Signature);
