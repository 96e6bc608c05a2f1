/*
 * Reads a signed update manifest, a JSON object holding a base64 payload and a base64 signature.
 * It checks the signature over the raw payload bytes against the embedded RSA public key. Only
 * after that check passes is the payload deserialized into the caller's requested type.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace RenviRex;

internal static class UpdateTrust {
    internal const string BaseUrl = "https://updates.example/";
    internal const string PublicKey = "MIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEA4kqiXhsYy8IsEi17ZEq+FrcbdqhQRgHfIyoGZRkr6RpByho8giwa3cfJ/Ho/L6LpQcrny/efP0yIsbWxSnsPpok3fjRwkgevOa2sB8EWqJ5DQSrFbFE7geBneyOThp7K3xa8MEL4eb/fiFFL9viGDORKxf3S5n2SuUuZHKKyP23bOUYRrExF5QP0HjxXiVREwV1pHXayW+GLBYLAP6BN5Gp0FN78uXi825PaPsNJYKA93K/K5P5sJV9cpyXo3/dtAGZmKON3D7vXWxkDpueBjveEI1fereZ233Gr2SbI5/KIbTGNHzmoYqZHX+uQ5O/tPzKROTeZMZeJiai48FxouLwfX4luvdkj/hmnTwQnVBv2i0gFfO2Y9/oQsJbgGKth8zf+xQWtU4qtd20xEtQ1nZvgAx5GPR1RgoYiPUn+8jPnkVIxe9isQwiVwFfJ1O1L+qK/PoH3oBRfbwvL3QSbL+vQwPyDgwrlfuaW06hjkdGG4j5y8pz+vjgUvBOHATFpAgMBAAE=";
    internal static T Verify<T>(byte[] bytes) {
        var signed = JsonSerializer.Deserialize<SignedManifest>(bytes, Json) ?? throw new IOException("The update manifest is empty.");
        // A missing payload or signature decodes to an empty byte array rather than throwing here.
        var payload = Convert.FromBase64String(signed.Payload ?? "");
        var signature = Convert.FromBase64String(signed.Signature ?? "");
        using var rsa = RSA.Create();
        // The key text is base64 DER in SubjectPublicKeyInfo form.
        rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PublicKey), out _);
        // The signer must use SHA-256 with PKCS#1 v1.5 padding for the signature to match.
        if (!rsa.VerifyData(payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) throw new CryptographicException("The update signature is invalid.");
        return JsonSerializer.Deserialize<T>(payload, Json) ?? throw new IOException("The release metadata is empty.");
    }
    /// <summary>
    /// Web defaults match property names case-insensitively, so camelCase payload and signature
    /// fields bind to the record.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private sealed record SignedManifest(string? Payload, string? Signature);
}
