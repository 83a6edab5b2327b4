// Stand-in for the tax organisation's SDK: only what RENNOTIA.Valtelix.Tax calls.
using System.Security.Cryptography;
using System.Text;

namespace TaxCollectData.Library.Dto.Config;

/// <summary>
/// Holds the taxpayer's RSA private key, given as one line of base64 PKCS#8. A key that is not
/// valid base64 PKCS#8 throws here.
/// </summary>
public class SignatoryConfig
{
    private readonly RSA _rsa = RSA.Create();

    public SignatoryConfig(string privateKey)
    {
        _rsa.ImportPkcs8PrivateKey(Convert.FromBase64String(privateKey), out _);
    }

    public string Sign(string text)
    {
        return Convert.ToBase64String(_rsa.SignData(Encoding.UTF8.GetBytes(text), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
    }
}
