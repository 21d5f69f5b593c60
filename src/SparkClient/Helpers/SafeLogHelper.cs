using System.Security.Cryptography;
using System.Text;

namespace Zenvaren.SparkClient.Helpers;

/// <summary>
/// HashText keeps only the first 4 bytes of SHA-256, giving 8 lowercase hex characters, so two
/// different texts can share a hash.
/// </summary>
internal static class SafeLogHelper
{
    /// <summary>
    /// Hash estable y anónimo para correlacionar por lotes en los traces sin volcar el PII en bruto.
    /// </summary>
    internal static string HashText(string text) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)).AsSpan(0, 4)).ToLowerInvariant();
}
