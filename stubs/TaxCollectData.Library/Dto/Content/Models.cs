// Stand-in for the tax organisation's SDK: only what RENNOTIA.Valtelix.Tax calls.
namespace TaxCollectData.Library.Dto.Content;

public class SearchDto(int page, int size)
{
    public int Page { get; } = page;
    public int Size { get; } = size;
}

/// <summary>
/// An HTTP answer: its status and its body, whatever the status.
/// </summary>
public class HttpResponse<T>(int status, T body)
{
    public int Status { get; } = status;
    public T Body { get; } = body;
}

/// <summary>
/// The body of every answer of the server: a result, or a list of errors.
/// </summary>
public class ResponseBody<T>
{
    public T Result { get; set; }
    public List<ErrorModel> Errors { get; set; }
}

public class ErrorModel
{
    public string Code { get; set; }
    public string Detail { get; set; }
}

public class PacketResponseModel
{
    public string Uid { get; set; }
    public string ReferenceNumber { get; set; }
    public string ErrorDetail { get; set; }
}

/// <summary>
/// The outcome of one packet. Data is the server's JSON as it came.
/// </summary>
public class InquiryResultModel
{
    public string ReferenceNumber { get; set; }
    public string Status { get; set; }
    public string PacketType { get; set; }
    public object Data { get; set; }
}

public class EconomicCodeModel
{
    public string NameTrade { get; set; }
    public string TaxpayerStatus { get; set; }
    public string TaxpayerType { get; set; }
    public string PostalcodeTaxpayer { get; set; }
    public string AddressTaxpayer { get; set; }
}

public class ServiceStuffModel
{
    public string ItemId { get; set; }
    public decimal Tax { get; set; }
}

public class FiscalInformationModel
{
    public string EconomicCode { get; set; }
}
