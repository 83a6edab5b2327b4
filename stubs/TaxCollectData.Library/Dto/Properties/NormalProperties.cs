// Stand-in for the tax organisation's SDK: only what RENNOTIA.Valtelix.Tax calls.
using TaxCollectData.Library.Enums;

namespace TaxCollectData.Library.Dto.Properties;

public class NormalProperties(ClientType clientType)
{
    public ClientType ClientType { get; } = clientType;
}
