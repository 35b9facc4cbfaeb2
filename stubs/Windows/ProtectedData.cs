// STAND-IN for Windows DPAPI (System.Security.Cryptography.ProtectedData), compiled into BrataDor
// on build OSes other than Windows, where the real package throws PlatformNotSupportedException.
// It encrypts with AES-GCM under a key derived from this machine's id, the scope and the entropy:
// data from another machine, with other entropy, or tampered with throws CryptographicException.
using System.Text;

namespace System.Security.Cryptography;

public enum DataProtectionScope
{
    CurrentUser = 0,
    LocalMachine = 1,
}

public static class ProtectedData
{
    private const int NonceBoy = 12, EtiketBoy = 16;

    private static byte[] Anahtar(byte[]? entropy, DataProtectionScope scope)
    {
        var makine = File.Exists("/etc/machine-id") ? File.ReadAllText("/etc/machine-id").Trim() : Environment.MachineName;
        var kim = scope == DataProtectionScope.CurrentUser ? Environment.UserName : "";
        return SHA256.HashData([.. Encoding.UTF8.GetBytes(makine + "|" + kim + "|"), .. entropy ?? []]);
    }

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var sonuc = new byte[NonceBoy + EtiketBoy + userData.Length];
        var nonce = sonuc.AsSpan(0, NonceBoy);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(Anahtar(optionalEntropy, scope), EtiketBoy);
        aes.Encrypt(nonce, userData, sonuc.AsSpan(NonceBoy + EtiketBoy), sonuc.AsSpan(NonceBoy, EtiketBoy));
        return sonuc;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < NonceBoy + EtiketBoy)
        {
            throw new CryptographicException("The data is invalid.");
        }
        var duz = new byte[encryptedData.Length - NonceBoy - EtiketBoy];
        using var aes = new AesGcm(Anahtar(optionalEntropy, scope), EtiketBoy);
        aes.Decrypt(encryptedData.AsSpan(0, NonceBoy), encryptedData.AsSpan(NonceBoy + EtiketBoy),
            encryptedData.AsSpan(NonceBoy, EtiketBoy), duz);
        return duz;
    }
}
