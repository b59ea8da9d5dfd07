using System.Security.Cryptography;
using System.Text;

namespace TelviVo.Services;

/// <summary>
/// Keeps the web history key protected with DPAPI for the current Windows user, as Base64 text.
/// An empty text stays empty both ways, which leaves the history unconfigured.
/// </summary>
public static class SecretService
{
    public static string Protect(string plain) => string.IsNullOrEmpty(plain)
        ? ""
        : Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), null, DataProtectionScope.CurrentUser));

    public static string Unprotect(string protectedText) => string.IsNullOrEmpty(protectedText)
        ? ""
        : Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(protectedText), null, DataProtectionScope.CurrentUser));
}
