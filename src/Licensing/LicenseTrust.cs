namespace RenviRex.Licensing;

/// <summary>
/// Baked-in trust configuration for licence verification.
/// </summary>
internal static class LicenseTrust
{
    /// <summary>Licensing API origin.</summary>
    public const string ServerUrl = "https://api.licensing-server.example/";

    /// <summary>ECDSA P-256 public verification key in SPKI PEM form.</summary>
    public const string PublicKeyPem =
        "-----BEGIN PUBLIC KEY-----\n" +
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEAuQU+po0KiH2q/P+Iy+wuqga8Qr9\n" +
        "dwYJXgxR3v2r8Hm3c1cQIoIf+pLFEOIK10njoRldQfsYNaFW1Bgb8C8rRA==\n" +
        "-----END PUBLIC KEY-----";
}
