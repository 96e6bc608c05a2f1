using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace RenviRex.Licensing;

public sealed record SignedReceipt(string? Payload, string? Signature);

public sealed record ReceiptData(
    string DeviceId,
    string Challenge,
    string Tier,
    DateTimeOffset IssuedAt,
    DateTimeOffset LeaseExpiresAt,
    DateTimeOffset? LicenseExpiresAt = null,
    string? ClientVersion = null);

public sealed record ActivationResponse(string ActivationToken, SignedReceipt Receipt);

/// <summary>
/// Tokens, hashes and the signed receipts of the licence server. A token is 64 lowercase hex
/// characters.
/// </summary>
internal static class LicenseCrypto
{
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    internal static bool IsToken(string? value) =>
        value is { Length: 64 } && value.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');

    internal static string Hash(string text) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();

    internal static string RandomToken()
    {
        var bytes = new byte[32];
        using (var random = RandomNumberGenerator.Create()) random.GetBytes(bytes);
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }

    /// <summary>
    /// The ECDSA P-256/SHA-256 signature is checked over the payload bytes before anything in it is
    /// read. Then the device, the challenge and, when one is expected, the client version must
    /// match, and the lease must end after it was issued.
    /// </summary>
    internal static ReceiptData Verify(SignedReceipt receipt, string publicKeyPem, string deviceId,
        string challenge, string? expectedClientVersion)
    {
        byte[] payload, signature;
        try
        {
            payload = Convert.FromBase64String(receipt.Payload ?? "");
            signature = Convert.FromBase64String(receipt.Signature ?? "");
        }
        catch (FormatException) { throw new CryptographicException("The licence receipt is malformed."); }
        using var verifier = ECDsa.Create();
        verifier.ImportFromPem(publicKeyPem);
        if (!verifier.VerifyData(payload, signature, HashAlgorithmName.SHA256))
            throw new CryptographicException("The licence receipt signature is invalid.");
        var data = JsonSerializer.Deserialize<ReceiptData>(payload, Json)
            ?? throw new CryptographicException("The licence receipt is empty.");
        if (data.DeviceId != deviceId || data.Challenge != challenge ||
            expectedClientVersion is not null && data.ClientVersion != expectedClientVersion ||
            data.LeaseExpiresAt <= data.IssuedAt)
            throw new CryptographicException("The licence receipt does not match this device or request.");
        return data;
    }
}
