/*
 * STAND-IN for Windows DPAPI (System.Security.Cryptography.ProtectedData), which throws off
 * Windows. It is compiled into the tests only, never into the program, which uses the real DPAPI
 * of the Windows desktop framework. It does the real work of the calls the program makes: Protect
 * encrypts with AES-GCM under a key derived from the current user (or this machine for
 * LocalMachine) and the optional entropy, and Unprotect throws a CryptographicException for data
 * made under another user or entropy, or with altered bytes.
 */
namespace System.Security.Cryptography;

public enum DataProtectionScope
{
    CurrentUser,
    LocalMachine
}

public static class ProtectedData
{
    private const int NonceSize = 12;
    private const int TagSize = 16;

    /// <summary>
    /// The output is nonce, tag and ciphertext, one after the other.
    /// </summary>
    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(userData);
        var output = new byte[NonceSize + TagSize + userData.Length];
        var nonce = output.AsSpan(0, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(DeriveKey(optionalEntropy, scope), TagSize);
        aes.Encrypt(nonce, userData, output.AsSpan(NonceSize + TagSize), output.AsSpan(NonceSize, TagSize));
        return output;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(encryptedData);
        if (encryptedData.Length < NonceSize + TagSize) throw new CryptographicException("The data is invalid.");
        var plain = new byte[encryptedData.Length - NonceSize - TagSize];
        using var aes = new AesGcm(DeriveKey(optionalEntropy, scope), TagSize);
        aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize), encryptedData.AsSpan(NonceSize, TagSize), plain);
        return plain;
    }

    private static byte[] DeriveKey(byte[]? entropy, DataProtectionScope scope)
    {
        var owner = scope == DataProtectionScope.CurrentUser
            ? $"user|{Environment.UserDomainName}|{Environment.UserName}"
            : $"machine|{Environment.MachineName}";
        return HKDF.DeriveKey(HashAlgorithmName.SHA256, Text.Encoding.UTF8.GetBytes(owner), 32, entropy ?? [], Text.Encoding.UTF8.GetBytes("dpapi-stand-in"));
    }
}
