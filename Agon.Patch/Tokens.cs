using System.Security.Cryptography;

namespace Agon.Patch;

/// <summary>
/// 20 random bytes as <c>agon-</c> then five hyphen-separated groups of eight lower-case hex digits.
/// </summary>
public static class Tokens
{
    public static string NewToken()
    {
        // Twenty bytes give 40 hex digits, exactly five groups of eight.
        var bytes = RandomNumberGenerator.GetBytes(20);
        var hex = Convert.ToHexStringLower(bytes);
        return "agon-" + string.Join("-", Enumerable.Range(0, 5).Select(i => hex.Substring(i * 8, 8)));
    }

    /// <summary>The value stored in tokens.json, matched against <c>Hash.Sha256Text(token.Trim())</c>.</summary>
    public static string HashOf(string token) => Hash.Sha256Text(token.Trim());
}
