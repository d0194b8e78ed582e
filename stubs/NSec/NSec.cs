// Stand-in for the NSec.Cryptography package, which has no build for net48: only the
// members LicenseService calls, the Ed25519 check handed on to BouncyCastle.Cryptography.
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace NSec.Cryptography;

public enum KeyBlobFormat
{
    RawPublicKey
}

public sealed class SignatureAlgorithm
{
    public static SignatureAlgorithm Ed25519 { get; } = new();

    public bool Verify(PublicKey publicKey, byte[] data, byte[] signature)
    {
        var signer = new Ed25519Signer();
        signer.Init(false, publicKey.Parameters);
        signer.BlockUpdate(data, 0, data.Length);
        return signer.VerifySignature(signature);
    }
}

public sealed class PublicKey
{
    private PublicKey(Ed25519PublicKeyParameters parameters) => Parameters = parameters;

    internal Ed25519PublicKeyParameters Parameters { get; }

    public static PublicKey Import(SignatureAlgorithm algorithm, byte[] blob, KeyBlobFormat format) =>
        new(new Ed25519PublicKeyParameters(blob, 0));
}
