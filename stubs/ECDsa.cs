// Stand-in for System.Security.Cryptography.ECDsa, whose Create() throws under Mono: only the
// members the licence code calls, verifying P1363 (r||s) signatures with BouncyCastle.
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;

namespace RenviRex.Licensing;

internal sealed class ECDsa : IDisposable
{
    private ECPublicKeyParameters? key;

    public static ECDsa Create() => new();

    public int KeySize => key?.Parameters.Curve.FieldSize ?? 0;

    public void ImportFromPem(string pem)
    {
        using var reader = new StringReader(pem);
        key = new PemReader(reader).ReadObject() as ECPublicKeyParameters
            ?? throw new ArgumentException("No EC public key was found in the PEM text.");
    }

    public bool VerifyData(byte[] data, byte[] signature, HashAlgorithmName hashAlgorithm)
    {
        var signer = SignerUtilities.GetSigner(hashAlgorithm.Name + "withPLAIN-ECDSA");
        signer.Init(false, key ?? throw new CryptographicException("No key was imported."));
        signer.BlockUpdate(data, 0, data.Length);
        return signer.VerifySignature(signature);
    }

    public void Dispose() => key = null;
}
