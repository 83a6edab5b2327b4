using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using Newtonsoft.Json.Linq;
using Xunit;

namespace RENNOTIA.Valtelix.Tax.Tests;

/// <summary>
/// Starts the stand-in tax server (stubs/TaxServer) on a free loopback port.
/// </summary>
public sealed class TaxServerFixture : IDisposable
{
    private readonly Process _server;

    public TaxServerFixture()
    {
        var port = FreePort();
        Url = $"http://127.0.0.1:{port}/req/api/";
        // --urls binds the server to the chosen port, and Url adds the /req/api/ prefix its routes
        // sit under.
        _server = Process.Start(new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "TaxServer.dll"), "--urls", $"http://127.0.0.1:{port}"])
        {
            RedirectStandardOutput = true
        })!;
        // The server's log is read in the background so the redirected pipe cannot fill and block
        // the server.
        _server.BeginOutputReadLine();

        using var client = new HttpClient();
        // Polls up to 150 times with 200 ms pauses, about 30 seconds in all. A refused connection
        // or a non-success status comes out of Wait as an AggregateException, which means the
        // server is not ready yet.
        for (var i = 0; i < 150; i++)
        {
            try
            {
                client.GetStringAsync(Url + "server-information").Wait();
                return;
            }
            catch (AggregateException)
            {
                Thread.Sleep(200);
            }
        }

        throw new InvalidOperationException("the stand-in tax server did not start");
    }

    public string Url { get; }

    public void Dispose() => _server.Kill();

    public static int FreePort()
    {
        // Port 0 makes the OS pick a free port, and the listener is stopped at once so the port
        // can be reused.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}

/// <summary>
/// IClassFixture gives every test here the same server process, so the tokens and inquiries it
/// keeps in memory are shared between tests.
/// </summary>
public class ProgramTests(TaxServerFixture server) : IClassFixture<TaxServerFixture>
{
    /// <summary>
    /// The server issues a token only when A112A1's registered public key verifies a signature made
    /// with this key.
    /// </summary>
    private static readonly string Key = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "A112A1.key"));

    [Fact]
    public void UnreachableServerPrintsAConnectionError()
    {
        // Nothing listens on loopback port 1, so the connection fails.
        var (output, error) = Run("http://127.0.0.1:1/req/api/", "ECONOMICCODE", "A112A1", Key, "10101010101");

        Assert.StartsWith("error: خطا در اتصال به سامانه مودیان", output);
        Assert.Empty(error);
    }

    [Fact]
    public void ThreeArgumentsPrintNothing()
    {
        Assert.Equal(("", ""), Run(server.Url, "ECONOMICCODE", "A112A1", Key));
    }

    [Fact]
    public void KeyThatIsNotTheMemorysIsRefused()
    {
        // This newly generated key does not match A112A1's public key, so the token call gets 401
        // with no body.
        var key = Convert.ToBase64String(RSA.Create().ExportPkcs8PrivateKey());

        var (output, _) = Run(server.Url, "ECONOMICCODE", "A112A1", key, "10101010101");

        Assert.StartsWith("error: خطا در اتصال به سامانه مودیان : شناسه حافظه مالیاتی یا کلید خصوصی معتبر نیست\n", output);
    }

    [Fact]
    public void SendAnswersEachInvoiceWithItsReferenceNumberAndTaxId()
    {
        // 14:30:05 in Tehran is 11:00:05 UTC; midnight of the 18th in Tehran is still the 17th in UTC.
        var rows = Send(Invoice("1001", ""), Invoice("1002", "14003778990", time: "", date: "1402/05/18", ins: 2));

        // Each tax id is A112A1, then 04C79 (19577 days), then the serial in ten hex digits (3E9
        // is 1001, 3EA is 1002), then a check digit.
        Assert.Equal(["1001 1 A112A104C7900000003E95", "1002 2 A112A104C7900000003EA7"],
            rows.Select(row => $"{row["FactorSerial"]} {row["FactorType"]} {row["TaxId"]}"));
        Assert.All(rows, row => Assert.NotEmpty((string)row["ReferenceNumber"]!));
        // With an empty list the server answers 400.
        Assert.StartsWith("error: 400:", Run(server.Url, "SEND", "A112A1", Key, Write("[]")).Output);

        // A server that gives a token but answers the invoices with 500 and no body.
        using var bare = new HttpListener();
        var url = $"http://127.0.0.1:{TaxServerFixture.FreePort()}/req/api/";
        // Only these three paths answer 200; every other path, such as invoice, gets 500 and an
        // empty body.
        var bodies = new Dictionary<string, string>
        {
            ["server-information"] = "{\"result\":0}", ["token"] = "{\"result\":\"t\"}",
            ["fiscal-information/A112A1"] = "{\"result\":{\"economicCode\":\"14003778990\"}}"
        };
        bare.Prefixes.Add(url);
        bare.Start();
        _ = Task.Run(() =>
        {
            while (true)
            {
                var context = bare.GetContext();
                var found = bodies.TryGetValue(context.Request.Url!.AbsolutePath.Replace("/req/api/", ""), out var body);
                context.Response.StatusCode = found ? 200 : 500;
                // Close(bytes, false) writes the body, which is empty for an unknown path, and
                // ends the response.
                context.Response.Close(System.Text.Encoding.UTF8.GetBytes(body ?? ""), false);
            }
        });
        Assert.Equal(("error: 500:\n", ""), Run(url, "SEND", "A112A1", Key, Write(new JArray(Invoice("1003", "")).ToString())));
    }

    [Fact]
    public void InquiryGivesTheStatusOfEachReferenceNumber()
    {
        // 2002 has no lines, so it fails with code 0101. 2003 names 10101010101 as seller and
        // fails with 0202. "unknown" was never sent, so it comes back NOT_FOUND.
        var numbers = Send(Invoice("2001", ""), Invoice("2002", "", lines: 0), Invoice("2003", "10101010101"))
            .Select(row => (string)row["ReferenceNumber"]!).Append("unknown").ToList();

        var results = JArray.Parse(Run(server.Url, "INQUIRY", "A112A1", Key, Write(new JArray(numbers).ToString())).Output);

        Assert.Equal(numbers, results.Select(result => (string)result["ReferenceNumber"]!));
        Assert.Equal(["SUCCESS", "FAILED", "FAILED", "NOT_FOUND"], results.Select(result => (string)result["Status"]!));
        var success = results[0]["Result"]!;
        Assert.NotEmpty((string)success["confirmationReferenceId"]!);
        Assert.Empty(success["error"]!);
        var noLines = results[1]["Result"]!;
        Assert.Single(noLines["error"]!);
        // For a packet with no lines the server's data is a bare array of errors, so warning comes
        // out null. The checked packets carry an empty warning array instead.
        Assert.Equal(JTokenType.Null, noLines["warning"]!.Type);
        var otherSeller = results[2]["Result"]!;
        Assert.Equal(JTokenType.Null, otherSeller["confirmationReferenceId"]!.Type);
        // The server writes the Persian kaf and yeh (ک, ی), but this expected text uses the Arabic
        // forms (ك, ي). It matches only if the program writes the Arabic letters.
        Assert.Contains("كد اقتصادي", (string)otherSeller["error"]![0]!["msg"]!);
        Assert.Empty(otherSeller["warning"]!);
        Assert.All(results[3]["Result"]!.Values(), value => Assert.Equal(JTokenType.Null, value.Type));
    }

    [Fact]
    public void EconomicCodeGivesTheTaxpayersRecord()
    {
        // 10101010101 is a taxpayer in registry.json. 99999999999 is not, so the server answers
        // 404 and its message follows "error:".
        var record = JObject.Parse(Run(server.Url, "ECONOMICCODE", "A112A1", Key, "10101010101").Output);

        Assert.Equal("فروشگاه گلستان", (string)record["NameTrade"]!);
        Assert.Equal("8173645911", (string)record["PostalcodeTaxpayer"]!);
        Assert.Equal("error: كد اقتصادي يافت نشد\n", Run(server.Url, "ECONOMICCODE", "A112A1", Key, "99999999999").Output);
    }

    [Fact]
    public void ServiceStuffPrintsTheList()
    {
        var items = JArray.Parse(Run(server.Url, "SERVICESTUFF", "A112A1", Key, "").Output);

        Assert.Equal(["2330000000017", "2720000114542", "2910001398201"], items.Select(item => (string)item["ItemId"]!));
    }

    private JArray Send(params JObject[] invoices)
    {
        var input = Write(new JArray(invoices).ToString());
        var (output, error) = Run(server.Url, "SEND", "A112A1", Key, input);

        Assert.Empty(error);
        // SEND must leave its input file deleted.
        Assert.False(File.Exists(input));
        return JArray.Parse(output);
    }

    /// <summary>
    /// FC_Date is a Solar Hijri date and FC_Time may be empty. lines sets how many identical
    /// Details rows there are, and 0 gives the empty body that the server fails.
    /// </summary>
    private static JObject Invoice(string inno, string tins, string date = "1402/05/17", string time = "14:30:05", int ins = 1, int lines = 1)
    {
        return new JObject
        {
            ["inno"] = inno, ["ins"] = ins, ["inty"] = 1, ["inp"] = 1, ["tins"] = tins, ["tinb"] = "10861234567",
            ["FC_Date"] = date, ["FC_Time"] = time,
            ["Details"] = new JArray(Enumerable.Range(0, lines).Select(_ => new JObject { ["sstid"] = "2330000000017", ["am"] = 1, ["fee"] = 1000 }))
        };
    }

    private static string Write(string json)
    {
        var path = Path.GetTempFileName();
        File.WriteAllText(path, json);
        return path;
    }

    private static (string Output, string Error) Run(string url, params string[] args)
    {
        // TZ sets the program's local time zone to Tehran, which the expected tax ids depend on.
        var info = new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "RENNOTIA.Valtelix.Tax.dll"), .. args])
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            Environment = { ["TAX_API_URL"] = url, ["TZ"] = "Asia/Tehran" }
        };
        using var process = Process.Start(info)!;
        // Standard error is read asynchronously while standard output is read to its end, so
        // neither pipe can fill and block the program.
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (output, error.Result);
    }
}
