// Stand-in for the tax organisation's SDK: only what RENNOTIA.Valtelix.Tax calls.
using TaxCollectData.Library.Dto.Config;
using TaxCollectData.Library.Dto.Properties;

namespace TaxCollectData.Library.Business;

public class TaxApiService
{
    public static TaxApiService Instance { get; } = new();

    public TaxApis TaxApis { get; private set; }

    public TaxIdGenerator TaxIdGenerator { get; } = new();

    public void Init(string memoryId, SignatoryConfig signatoryConfig, NormalProperties properties, string baseUrl)
    {
        TaxApis = new TaxApis(memoryId, signatoryConfig, new HttpClient { BaseAddress = new Uri(baseUrl) });
    }
}
