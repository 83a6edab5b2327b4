// Stand-in for the tax organisation's SDK: only what RENNOTIA.Valtelix.Tax calls.
namespace TaxCollectData.Library.Enums;

public enum ClientType
{
    Taxpayer
}
