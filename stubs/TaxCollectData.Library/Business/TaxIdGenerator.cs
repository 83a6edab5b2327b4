// Stand-in for the tax organisation's SDK: only what RENNOTIA.Valtelix.Tax calls.
namespace TaxCollectData.Library.Business;

/// <summary>
/// Builds the published 22-character tax id: memory id, days since 1970 in hex (5), serial in hex
/// (10) and one Verhoeff check digit.
/// </summary>
public class TaxIdGenerator
{
    private static readonly string[] Multiplication =
    [
        "0123456789", "1234067895", "2340178956", "3401289567", "4012395678",
        "5987604321", "6598710432", "7659821043", "8765932104", "9876543210"
    ];

    private static readonly string[] Permutation =
    [
        "0123456789", "1576283094", "5803796142", "8916043527",
        "9453126870", "4286573901", "2793806415", "7046913258"
    ];

    private const string Inverse = "0432156789";

    public string GenerateTaxId(string memoryId, long serial, DateTime date)
    {
        // The days are counted from the date's own clock value, whatever its Kind.
        var days = (date - DateTime.UnixEpoch).Days;
        // The check digit covers the memory id with each letter as its character code (A is 65),
        // the days in 6 digits and the serial in 12.
        var digits = string.Concat(memoryId.Select(c => char.IsDigit(c) ? c.ToString() : ((int)c).ToString()))
                     + days.ToString("D6") + serial.ToString("D12");

        return $"{memoryId}{days:X5}{serial:X10}{CheckDigit(digits)}".ToUpper();
    }

    private static char CheckDigit(string digits)
    {
        var check = 0;
        for (var i = 0; i < digits.Length; i++)
        {
            var digit = digits[digits.Length - 1 - i] - '0';
            check = Multiplication[check][Permutation[(i + 1) % 8][digit] - '0'] - '0';
        }

        return Inverse[check];
    }
}
