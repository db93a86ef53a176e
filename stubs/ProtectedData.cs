// Stand-in for Windows DPAPI (ProtectedData), compiled in only off Windows: it hands the work on to
// ASP.NET Core data protection, whose keys live in the current user's profile.
using Microsoft.AspNetCore.DataProtection;

namespace System.Security.Cryptography;

public enum DataProtectionScope { CurrentUser, LocalMachine }

public static class ProtectedData
{
    private static readonly IDataProtector protector = DataProtectionProvider.Create("DRADAZO.Desktop").CreateProtector("ProtectedData");
    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope) => protector.Protect(userData);
    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope) => protector.Unprotect(encryptedData);
}
