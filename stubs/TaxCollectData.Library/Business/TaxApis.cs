// Stand-in for the tax organisation's SDK: only what RENNOTIA.Valtelix.Tax calls.
using System.Net.Http.Headers;
using System.Text;
using Newtonsoft.Json;
using TaxCollectData.Library.Dto.Config;
using TaxCollectData.Library.Dto.Content;

namespace TaxCollectData.Library.Business;

/// <summary>
/// The calls to the taxpayer system, as JSON over HTTP. Every call after the token carries it as a
/// bearer header.
/// </summary>
public class TaxApis(string memoryId, SignatoryConfig signatoryConfig, HttpClient client)
{
    private long _serverTime;
    private string _token;

    public async Task<long> GetServerInformationAsync()
    {
        return _serverTime = (await GetBodyAsync<long>("server-information", null)).Result;
    }

    /// <summary>
    /// Signs the memory id and the server's time. A refused token comes with no body, so reading
    /// it throws a null reference.
    /// </summary>
    public async Task RequestTokenAsync()
    {
        var signature = signatoryConfig.Sign($"{memoryId}{_serverTime}");
        var response = await CallAsync<string>("token", new { memoryId, time = _serverTime, signature });
        _token = response.Body.Result;
    }

    public Task<HttpResponse<ResponseBody<List<PacketResponseModel>>>> SendTspInvoicesAsync(List<InvoiceDtoWrapper> invoices)
    {
        return CallAsync<List<PacketResponseModel>>("invoice", invoices);
    }

    public async Task<List<InquiryResultModel>> InquiryByReferenceIdAsync(List<string> referenceIds)
    {
        return (await GetBodyAsync<List<InquiryResultModel>>("inquiry", referenceIds)).Result;
    }

    public Task<ResponseBody<List<ServiceStuffModel>>> GetServiceStuffListAsync(SearchDto searchDto)
    {
        return GetBodyAsync<List<ServiceStuffModel>>($"service-stuff?page={searchDto.Page}&size={searchDto.Size}", null);
    }

    public async Task<EconomicCodeModel> GetEconomicCodeInformationAsync(string economicCode)
    {
        return (await GetBodyAsync<EconomicCodeModel>($"taxpayer/{Uri.EscapeDataString(economicCode)}", null)).Result;
    }

    public async Task<FiscalInformationModel> GetFiscalInformationAsync(string fiscalId)
    {
        return (await GetBodyAsync<FiscalInformationModel>($"fiscal-information/{Uri.EscapeDataString(fiscalId)}", null)).Result;
    }

    /// <summary>
    /// Throws when the status is not 200, with the server's error details as the message, or the
    /// status when the body has none.
    /// </summary>
    private async Task<ResponseBody<T>> GetBodyAsync<T>(string path, object content)
    {
        var response = await CallAsync<T>(path, content);
        if (response.Status != 200)
        {
            throw new HttpRequestException(string.Join(", ", response.Body?.Errors?.Select(x => x.Detail) ?? [response.Status.ToString()]));
        }

        return response.Body;
    }

    /// <summary>
    /// Sends a GET when there is no content, else a POST of the content as JSON.
    /// </summary>
    private async Task<HttpResponse<ResponseBody<T>>> CallAsync<T>(string path, object content)
    {
        var request = new HttpRequestMessage(content == null ? HttpMethod.Get : HttpMethod.Post, path);
        if (content != null)
        {
            request.Content = new StringContent(JsonConvert.SerializeObject(content), Encoding.UTF8, "application/json");
        }

        if (_token != null)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
        }

        var response = await client.SendAsync(request);
        var body = JsonConvert.DeserializeObject<ResponseBody<T>>(await response.Content.ReadAsStringAsync());
        return new HttpResponse<ResponseBody<T>>((int)response.StatusCode, body);
    }
}
