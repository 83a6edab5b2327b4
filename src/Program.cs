/*
 * Command-line client that takes four arguments and talks to a tax API through the shared
 * TaxApiService singleton, writing either JSON or lines starting with "error:" to standard output.
 * Main first initialises the client and gets a token through GetTokenAsync, then acts on the
 * operation name. SEND reads invoice headers from a JSON file, turns them into wrapped invoice
 * DTOs with MapAsync and MapBody (which compute invoice times and tax ids), submits them, and
 * pairs each response with its invoice. INQUIRY reads reference numbers and reshapes each inquiry
 * result, SERVICESTUFF lists one page of service items, and ECONOMICCODE looks up the input as an
 * economic code.
 */
using Newtonsoft.Json;
using TaxCollectData.Library.Business;
using TaxCollectData.Library.Dto.Config;
using TaxCollectData.Library.Dto.Content;
using TaxCollectData.Library.Dto.Properties;
using TaxCollectData.Library.Enums;

namespace RENNOTIA.Valtelix.Tax;

internal class Program
{
    private static async Task Main(string[] args)
    {
        // Any other argument count ends the program without printing anything.
        if (args == null || args.Length != 4)
        {
            return;
        }

        // The operation name is compared case-sensitively below, and an unknown name does nothing
        // after the token request.
        var operationType = args[0];
        var memoryId = args[1];
        var privateKey = args[2];
        // For SEND and INQUIRY this is a file path, for ECONOMICCODE it is the economic code
        // itself, and SERVICESTUFF ignores it.
        var input = args[3];

        // The token must be obtained before any operation, because it initialises the shared
        // TaxApiService instance. The memory id "A112A1" selects the sandbox endpoint, and every
        // other id selects the production endpoint. TAX_API_URL, when set, takes the place of both.
        if (!await GetTokenAsync(Environment.GetEnvironmentVariable("TAX_API_URL") ?? (memoryId == "A112A1" ? "https://sandboxrc.tax.gov.ir/req/api/" : "https://tp.tax.gov.ir/req/api/"), privateKey, memoryId)) return;

        if (operationType == "SEND")
        {
            var taxInvoices = new List<TaxHeader>();

            try
            {
                // File.Delete runs only after the read and parse succeed, so an input file that
                // fails to parse stays on disk and the error is printed.
                taxInvoices = JsonConvert.DeserializeObject<List<TaxHeader>>(File.ReadAllText(input));
                File.Delete(input);
            }
            catch (Exception e)
            {
                Console.WriteLine($"error: خطا در بردازش اطلاعات ورودی {e.Message}");
            }

            var resultList = new List<SendInvoiceDirectResultDto>();

            // MapAsync gives every invoice a fresh Guid as Uid, which is the key used below to
            // match responses to sent invoices.
            var invoiceDtoWrappers = await MapAsync(taxInvoices, memoryId);
            var result = await TaxApiService.Instance.TaxApis.SendTspInvoicesAsync(invoiceDtoWrappers);
            // Any status other than 200 prints the error details joined by ", " and stops, e.g.
            // "error: 400:first detail, second detail"; with no details the text after the colon
            // is empty.
            if (result.Status != 200)
            {
                var errors = (result.Body?.Errors?.Select(x => x.Detail) ?? Enumerable.Empty<string>()).ToList();

                var errorMessage = string.Join(", ", errors);
                Console.WriteLine($"error: {result.Status}:{errorMessage}");
                return;
            }

            // When the body has no result list, the output is the empty JSON array "[]".
            var responses = result.Body?.Result;

            if (responses != null)
            {
                // inno lives outside the loop so the catch can name the invoice being processed
                // when the failure happened.
                var inno = "";
                try
                {
                    foreach (var item in responses)
                    {
                        // Responses are matched by Uid, not by position, so their order does not
                        // need to follow the sent list.
                        var invoiceDtoWrapper = invoiceDtoWrappers.Find(x => x.Uid == item.Uid);
                        inno = invoiceDtoWrapper.Invoice.Header.Inno;
                        // A non-numeric inno makes Convert.ToInt64 throw, and the catch then
                        // prints a single error and no partial results.
                        resultList.Add(new SendInvoiceDirectResultDto
                        {
                            FactorSerial = Convert.ToInt64(inno),
                            FactorType = invoiceDtoWrapper.Invoice.Header.Ins.GetValueOrDefault(),
                            ReferenceNumber = item.ReferenceNumber,
                            TaxId = invoiceDtoWrapper.Invoice.Header.Taxid,
                            Description = item.ErrorDetail
                        });
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine($"error: factorSerial:: {inno} {e.Message}");
                    return;
                }
            }

            Console.WriteLine(JsonConvert.SerializeObject(resultList));
        }
        else if (operationType == "INQUIRY")
        {
            var referenceNumberList = new List<string>();

            try
            {
                referenceNumberList = JsonConvert.DeserializeObject<List<string>>(File.ReadAllText(input));
                File.Delete(input);
            }
            catch (Exception e)
            {
                Console.WriteLine($"error: خطا در بردازش اطلاعات ورودی {e.Message}");
            }

            try
            {
                // The whole list of reference numbers is queried in one call, and any exception
                // while querying or reshaping prints one error and no results.
                var inquiryList = await TaxApiService.Instance.TaxApis.InquiryByReferenceIdAsync(referenceNumberList);
                var resultList = new List<InquiryResultDto>();

                foreach (var item in inquiryList)
                {
                    var inquiryResult = new InquiryResultDto
                    {
                        Status = item.Status,
                        ReferenceNumber = item.ReferenceNumber
                    };

                    // Statuses other than success or failed keep this empty result, so Result is
                    // present but all of its fields are null.
                    var result = new TaxResultDto();

                    // Status and PacketType are lowercased, so "SUCCESS" and "success" are treated
                    // alike.
                    if (item.Status.ToLower() == "success")
                    {
                        // The data is normalised with ConvertPersianToArabic before parsing, so
                        // Persian letters in returned messages come out in the replacement
                        // letters.
                        result = JsonConvert.DeserializeObject<TaxResultDto>(ConvertPersianToArabic(item.Data.ToString()));
                    }
                    else if (item.Status.ToLower() == "failed")
                    {
                        // A failed confirmation packet carries a whole result object, while other
                        // failed packets carry a bare list of errors, which is placed into error.
                        if (item.PacketType.ToLower() == "receive_invoice_confirm")
                        {
                            result = JsonConvert.DeserializeObject<TaxResultDto>(ConvertPersianToArabic(item.Data.ToString()));
                        }
                        else
                        {
                            result.error = JsonConvert.DeserializeObject<List<TaxResultErrorDto>>(ConvertPersianToArabic(item.Data.ToString()));
                        }
                    }

                    inquiryResult.Result = result;

                    resultList.Add(inquiryResult);
                }

                Console.WriteLine(JsonConvert.SerializeObject(resultList));
            }
            catch (Exception e)
            {
                Console.WriteLine($"error: خطا در معادل سازی آبجکت {e.Message}");
            }
        }
        else if (operationType == "SERVICESTUFF")
        {
            // Only the first page, holding at most 20 items, is fetched.
            var result = await GetServiceStuffListAsync(1, 20);
            Console.WriteLine(JsonConvert.SerializeObject(result));
        }
        else if (operationType == "ECONOMICCODE")
        {
            try
            {
                var result = await TaxApiService.Instance.TaxApis.GetEconomicCodeInformationAsync(input);
                Console.WriteLine(JsonConvert.SerializeObject(result));
            }
            catch (Exception ex)
            {
                Console.WriteLine($"error: {ConvertPersianToArabic(ex.Message)}");
            }
        }
    }

    /// <summary>
    /// Initialises the API client with the memory id, private key and endpoint, then fetches server
    /// information and a token, in that order. Errors are printed, not rethrown, and false tells Main
    /// not to run the operation.
    /// </summary>
    private static async Task<bool> GetTokenAsync(string taxApi, string privateKey, string memoryId)
    {
        try
        {
            // Init must run before any other TaxApis call, and server information is fetched
            // before the token is requested.
            TaxApiService.Instance.Init(memoryId,
                new SignatoryConfig(privateKey),
                new NormalProperties(ClientType.Taxpayer),
                taxApi);

            await TaxApiService.Instance.TaxApis.GetServerInformationAsync();

            await TaxApiService.Instance.TaxApis.RequestTokenAsync();
            return true;
        }
        catch (Exception e)
        {
            // A null-reference message at this point is reported with a fixed message saying the
            // memory id or private key is not valid, and other failures have their own message
            // appended.
            if (e.Message.ToLower().Contains("object reference"))
            {
                Console.WriteLine("error: خطا در اتصال به سامانه مودیان : شناسه حافظه مالیاتی یا کلید خصوصی معتبر نیست");
                return false;
            }
            Console.WriteLine($"error: خطا در اتصال به سامانه مودیان {e.Message}");
            return false;
        }
    }

    /// <summary>
    /// Returns the economic code from the fiscal information for memoryId, or an empty string after
    /// printing the error if the call fails; MapAsync uses it when an invoice has no tins.
    /// </summary>
    private static async Task<string> GetCompanyEconomicCodeAsync(string memoryId)
    {
        var economicCode = "";
        try
        {
            var fiscalInfo = await TaxApiService.Instance.TaxApis.GetFiscalInformationAsync(memoryId);
            economicCode = fiscalInfo.EconomicCode;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"error: {ConvertPersianToArabic(ex.Message)}");
        }

        return economicCode;
    }

    /// <summary>
    /// Returns an empty list when the service answers null or the call throws, so callers always
    /// get a list to serialise.
    /// </summary>
    private static async Task<List<ServiceStuffModel>> GetServiceStuffListAsync(int page, int size)
    {
        var result = new List<ServiceStuffModel>();

        try
        {
            var searchDto = new SearchDto(page, size);
            var serviceStuff = await TaxApiService.Instance.TaxApis.GetServiceStuffListAsync(searchDto);

            if (serviceStuff != null) result = serviceStuff.Result;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"error: {ConvertPersianToArabic(ex.Message)}");
        }

        return result;
    }

    /// <summary>
    /// The millisecond timestamp is turned back into a DateTime for the generator; long.Parse
    /// throws for a non-numeric inno, and that exception leaves MapAsync.
    /// </summary>
    private static string GetTaxId(string memoryId, string inno, long date)
    {
        var invoiceTime = ConvertTimeStampToDateTime(date);
        var innoLong = long.Parse(inno);

        return TaxApiService.Instance.TaxIdGenerator.GenerateTaxId(memoryId,innoLong, invoiceTime);
    }

    /// <summary>
    /// Reads a Persian-calendar date in the fixed layout "yyyy/MM/dd" and an optional "HH:mm:ss"
    /// time by character position, without checking the separators. For "1402/05/10" and "14:30"
    /// the joined text "1402/05/10 14:30" has length 16, so the hour is taken from index 11 ("14"),
    /// the minute from index 14 ("30"), and the seconds stay 0. With an empty time the text has
    /// length 11 and the time is midnight.
    /// </summary>
    public static DateTime GetSystemDate(string date, string time)
    {
        var systemDate = $"{date.Trim()} {time.Trim()}";
        int iHour = 0, iMin = 0, iSec = 0;

        if (systemDate.Length > 12)
        {
            iHour = Convert.ToInt32(systemDate.Substring(11, 2));
        }

        if (systemDate.Length > 15)
        {
            iMin = Convert.ToInt32(systemDate.Substring(14, 2));
        }

        if (systemDate.Length > 18)
        {
            iSec = Convert.ToInt32(systemDate.Substring(17, 2));
        }

        // Passing PersianCalendar makes the constructor treat year, month and day as Persian
        // values and store the matching Gregorian date; Local kind makes the DateTimeOffset in
        // MapAsync use the machine's offset.
        return new DateTime(Convert.ToInt32(systemDate.Substring(0, 4)),
            Convert.ToInt32(systemDate.Substring(5, 2)),
            Convert.ToInt32(systemDate.Substring(8, 2)), iHour, iMin, iSec,
            0, new System.Globalization.PersianCalendar(), DateTimeKind.Local);
    }

    /// <summary>
    /// Builds one wrapped invoice per input header. The economic code is fetched once for the whole
    /// batch. Each header's indatim and indati2m are overwritten from FC_Date and FC_Time, and the
    /// tax id is computed from memoryId, inno and that time, so the incoming taxid is not read.
    /// </summary>
    private static async Task<List<InvoiceDtoWrapper>> MapAsync(List<TaxHeader> invoices, string memoryId)
    {
        var result = new List<InvoiceDtoWrapper>();

        var economicCode = await GetCompanyEconomicCodeAsync(memoryId);

        foreach (var item in invoices)
        {
            // Example: Persian date 1402/05/10 at 14:30 local time becomes Unix milliseconds
            // through the local offset, and that value is used both as the invoice time and as the
            // payment date.
            var date = new DateTimeOffset(GetSystemDate(item.FC_Date, item.FC_Time)).ToUnixTimeMilliseconds();
            item.indatim = date;
            item.indati2m = date;

            var invoiceHeader = new InvoiceHeaderDto
            {
                Bbc = item.bbc ?? "",
                Bid = item.bid ?? "",
                Billid = item.billid ?? "",
                Bpn = item.bpn ?? "",
                Cap = item.cap,
                Bpc = item.bpc ?? "",
                Crn = item.crn ?? "",
                Ft = item.ft,
                Indati2m = item.indati2m,
                Indatim = item.indatim,
                Inno = item.inno,
                Inp = item.inp,
                Insp = item.insp,
                Inty = item.inty,
                Irtaxid = item.irtaxid,
                Sbc = item.sbc ?? "",
                Scc = item.scc ?? "",
                Scln = item.scln,
                Setm = item.setm,
                Tadis = item.tadis,
                Tax17 = item.tax17,
                Taxid = GetTaxId(memoryId, item.inno, item.indatim),
                Tbill = item.tbill,
                Tdis = item.tdis,
                Tinb = item.tinb,
                Tins = string.IsNullOrEmpty(item.tins) ? economicCode : item.tins,
                Tob = item.tob,
                Todam = item.todam,
                Tprdis = item.tprdis,
                Tvam = item.tvam,
                Tvop = item.tvop,
                Ins = item.ins
            };
            // A single payment entry is built from the header's invoice time and tinb, and its
            // other string fields are empty.
            var payment = new List<PaymentDto>
            {
                new PaymentDto
                {
                    Acn = "",
                    Iinn = "",
                    Pcn = "",
                    Pdt = item.indatim,
                    Pid = item.tinb,
                    Trn = ""
                }
            };

            result.Add(new InvoiceDtoWrapper
            {
                Invoice = new InvoiceDto
                {
                    Header = invoiceHeader,
                    Body = MapBody(item.Details),
                    Payments = payment
                },
                Uid = Guid.NewGuid().ToString(),
                FiscalId = memoryId
            });
        }

        return result;
    }

    /// <summary>
    /// Performs the same header, body and payment mapping as MapAsync but returns bare InvoiceDto
    /// objects with no Uid or FiscalId.
    /// </summary>
    private static async Task<List<InvoiceDto>> Map2Async(List<TaxHeader> invoices, string memoryId)
    {
        var result = new List<InvoiceDto>();

        var economicCode = await GetCompanyEconomicCodeAsync(memoryId);

        foreach (var item in invoices)
        {
            var date = new DateTimeOffset(GetSystemDate(item.FC_Date, item.FC_Time)).ToUnixTimeMilliseconds();
            item.indatim = date;
            item.indati2m = date;

            var invoiceHeader = new InvoiceHeaderDto
            {
                Bbc = item.bbc ?? "",
                Bid = item.bid ?? "",
                Billid = item.billid ?? "",
                Bpn = item.bpn ?? "",
                Cap = item.cap,
                Bpc = item.bpc ?? "",
                Crn = item.crn ?? "",
                Ft = item.ft,
                Indati2m = item.indati2m,
                Indatim = item.indatim,
                Inno = item.inno,
                Inp = item.inp,
                Insp = item.insp,
                Inty = item.inty,
                Irtaxid = item.irtaxid,
                Sbc = item.sbc ?? "",
                Scc = item.scc ?? "",
                Scln = item.scln,
                Setm = item.setm,
                Tadis = item.tadis,
                Tax17 = item.tax17,
                Taxid = GetTaxId(memoryId, item.inno, item.indatim),
                Tbill = item.tbill,
                Tdis = item.tdis,
                Tinb = item.tinb,
                Tins = string.IsNullOrEmpty(item.tins) ? economicCode : item.tins,
                Tob = item.tob,
                Todam = item.todam,
                Tprdis = item.tprdis,
                Tvam = item.tvam,
                Tvop = item.tvop,
                Ins = item.ins
            };
            var payment = new List<PaymentDto>
            {
                new PaymentDto
                {
                    Acn = "",
                    Iinn = "",
                    Pcn = "",
                    Pdt = item.indatim,
                    Pid = item.tinb,
                    Trn = ""
                }
            };

            result.Add(new InvoiceDto
            {
                Header = invoiceHeader,
                Body = MapBody(item.Details),
                Payments = payment
            });
        }

        return result;
    }

    /// <summary>
    /// Copies each line item field by field in the same order, turning null string fields into "";
    /// a null Details list makes the foreach throw.
    /// </summary>
    private static List<InvoiceBodyDto> MapBody(List<TaxDetail> bodies)
    {
        var result = new List<InvoiceBodyDto>();

        foreach (var item in bodies)
        {
            result.Add(new InvoiceBodyDto
            {
                Adis = item.adis,
                Am = item.am,
                Bros = item.bros,
                Bsrn = item.bsrn ?? "",
                Cfee = item.cfee,
                Consfee = item.consfee,
                Cop = item.cop,
                Cut = item.cut ?? "",
                Dis = item.dis,
                Exr = item.exr,
                Fee = item.fee,
                Mu = item.mu ?? "",
                Odam = item.odam,
                Odr = item.odr,
                Odt = item.odt,
                Olam = item.olam,
                Olr = item.olr,
                Olt = item.olt,
                Prdis = item.prdis,
                Spro = item.spro,
                Sstid = item.sstid ?? "",
                Sstt = item.sstt ?? "",
                Tcpbs = item.tcpbs,
                Tsstam = item.tsstam,
                Vam = item.vam,
                Vop = item.vop,
                Vra = item.vra
            });
        }

        return result;
    }

    private static DateTime ConvertTimeStampToDateTime(long unixTimeStamp)
    {
        // The offset is zero here, so .DateTime gives the UTC clock time with Unspecified kind,
        // not the local time produced by GetSystemDate.
        return DateTimeOffset.FromUnixTimeMilliseconds(unixTimeStamp).DateTime;
    }

    private static string? ConvertPersianToArabic(string? text)
    {
        // Trims the text, turns yeh and keheh into their Arabic forms, and turns peh, gaf, tcheh
        // and jeh into beh, kaf, jeem and zain; null stays null.
        return text?.Trim().Replace('ی', 'ي').Replace('ک', 'ك').Replace('پ', 'ب').Replace('گ', 'ك').Replace('چ', 'ج')
            .Replace('ژ', 'ز');
    }

    /// <summary>
    /// Shape of one invoice header in the SEND input file, filled by Newtonsoft.Json, which matches
    /// property names without regard to case. FC_Date and FC_Time supply the invoice time, and
    /// Details supplies the line items.
    /// </summary>
    private sealed class TaxHeader
    {
        public string tins { get; set; }
        public string tinb { get; set; }
        public int tob { get; set; }
        public string sbc { get; set; }
        public string bid { get; set; }
        public string bpc { get; set; }
        public string bpn { get; set; }
        public string bbc { get; set; }
        public int ft { get; set; }
        public string scln { get; set; }
        public string scc { get; set; }
        public string crn { get; set; }
        public string billid { get; set; }
        public int id { get; set; }
        public string taxid { get; set; }
        public long indatim { get; set; }
        public long indati2m { get; set; }
        public int inty { get; set; }
        public string inno { get; set; }
        public string irtaxid { get; set; }
        public int inp { get; set; }
        public int ins { get; set; }
        public decimal tprdis { get; set; }
        public decimal tdis { get; set; }
        public decimal tadis { get; set; }
        public decimal tvam { get; set; }
        public decimal todam { get; set; }
        public decimal tbill { get; set; }
        public int setm { get; set; }
        public decimal cap { get; set; }
        public decimal insp { get; set; }
        public decimal tvop { get; set; }
        public decimal tax17 { get; set; }
        public string FC_Date { get; set; }
        public string FC_Time { get; set; }
        public DateTime FactorDate { get; set; }
        public List<TaxDetail> Details { get; set; }
        public List<TaxPayment> Payments { get; set; }
    }

    /// <summary>
    /// One invoice line item from the SEND input, which MapBody copies into InvoiceBodyDto.
    /// </summary>
    private sealed class TaxDetail
    {
        public int id { get; set; }
        public int idheader { get; set; }
        public string sstid { get; set; }
        public string sstt { get; set; }
        public string mu { get; set; }
        public decimal am { get; set; }
        public decimal fee { get; set; }
        public decimal cfee { get; set; }
        public string cut { get; set; }
        public decimal exr { get; set; }
        public decimal prdis { get; set; }
        public decimal dis { get; set; }
        public decimal adis { get; set; }
        public decimal vra { get; set; }
        public decimal vam { get; set; }
        public string odt { get; set; }
        public decimal odr { get; set; }
        public decimal odam { get; set; }
        public string olt { get; set; }
        public decimal olr { get; set; }
        public decimal olam { get; set; }
        public decimal consfee { get; set; }
        public decimal spro { get; set; }
        public decimal bros { get; set; }
        public decimal tcpbs { get; set; }
        public decimal cop { get; set; }
        public decimal vop { get; set; }
        public string bsrn { get; set; }
        public decimal tsstam { get; set; }
    }

    /// <summary>
    /// Payment rows read from the input file, while the payment sent with each invoice is built
    /// from header fields in MapAsync.
    /// </summary>
    private sealed class TaxPayment
    {
        public int id { get; set; }
        public int idHeader { get; set; }
        public long iinn { get; set; }
        public long acn { get; set; }
        public long trmn { get; set; }
        public int pmt { get; set; }
        public long trn { get; set; }
        public long pcn { get; set; }
        public long pid { get; set; }
        public long pdt { get; set; }
        public decimal pv { get; set; }
    }

    /// <summary>
    /// One output row for SEND per response item: FactorSerial is the numeric inno, FactorType
    /// comes from ins, and Description holds the response's error detail.
    /// </summary>
    private sealed class SendInvoiceDirectResultDto
    {
        public string ReferenceNumber { get; set; }
        public string TaxId { get; set; }
        public long FactorSerial { get; set; }
        public int FactorType { get; set; }
        public string Description { get; set; }
    }

    /// <summary>
    /// One output row for INQUIRY, pairing the reference number and raw status with the parsed
    /// result.
    /// </summary>
    private sealed class InquiryResultDto
    {
        public string ReferenceNumber { get; set; }
        public string Status { get; set; }
        public TaxResultDto Result { get; set; }
    }

    /// <summary>
    /// Result parsed from the inquiry data; lower-case property names match the keys of the parsed
    /// data, and error is also filled directly for failed packets that carry only an error list.
    /// </summary>
    private sealed class TaxResultDto
    {
        public string confirmationReferenceId { get; set; }
        public List<TaxResultErrorDto> error { get; set; }
        public List<TaxResultErrorDto> warning { get; set; }
    }

    /// <summary>
    /// One error or warning entry made of a code and a message, both kept as strings.
    /// </summary>
    private sealed class TaxResultErrorDto
    {
        public string code { get; set; }
        public string msg { get; set; }
    }
}
