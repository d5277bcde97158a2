using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace TalleTia.Core.Services;

/// <summary>
/// Checks the signature of a licence envelope against the app's public key. No public key is
/// embedded in this build, so every envelope is refused.
/// </summary>
public sealed class LicenseSignatureService
{
    private readonly string? _publicKeyPem;

    public LicenseSignatureService(string? publicKeyPem) => _publicKeyPem = publicKeyPem;

    /// <summary>The public key shipped with the app; none is shipped.</summary>
    public static string? GetEmbeddedPublicKeyPem() => null;

    /// <summary>
    /// JSON envelope <c>{"payload":{…},"signature":"&lt;base64&gt;"}</c>: the signature covers the
    /// payload's JSON text.
    /// </summary>
    public bool VerifyJsonEnvelope(byte[] bytes)
    {
        if (_publicKeyPem is null) return false;
        try
        {
            using var doc = JsonDocument.Parse(bytes);
            var payload = doc.RootElement.GetProperty("payload").GetRawText();
            var signature = doc.RootElement.GetProperty("signature").GetString();
            return signature is not null && Verify(Encoding.UTF8.GetBytes(payload), signature);
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>
    /// Line envelope: the signature in the <c>sig=</c> line covers the other lines joined by '\n'.
    /// </summary>
    public bool VerifyLineEnvelope(string[] lines)
    {
        if (_publicKeyPem is null) return false;
        var sig = lines.FirstOrDefault(l => l.StartsWith("sig=", StringComparison.Ordinal));
        if (sig is null) return false;
        var signed = string.Join('\n', lines.Where(l => !ReferenceEquals(l, sig)));
        return Verify(Encoding.UTF8.GetBytes(signed), sig["sig=".Length..]);
    }

    private bool Verify(byte[] data, string base64Signature)
    {
        try
        {
            using var rsa = RSA.Create();
            rsa.ImportFromPem(_publicKeyPem);
            return rsa.VerifyData(data, Convert.FromBase64String(base64Signature.Trim()),
                HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException or ArgumentException)
        {
            return false;
        }
    }
}
