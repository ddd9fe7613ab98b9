using System.Security.Cryptography;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace WelveVo.Core;

/// <summary>
/// The P-256 ECDSA key every signature in the program goes through. The work is handed to
/// BouncyCastle because the platform's ECDsa.Create is not available everywhere (Mono); the
/// signature format is the platform's own IEEE P1363 r||s, 64 bytes.
/// </summary>
public sealed class AdminKey : ECDsa
{
    static readonly X9ECParameters Curve = ECNamedCurveTable.GetByName("P-256");
    static readonly ECDomainParameters Domain = new(Curve.Curve, Curve.G, Curve.N, Curve.H, Curve.GetSeed());

    readonly ECPrivateKeyParameters? _private;
    readonly ECPublicKeyParameters _public;

    AdminKey(ECPrivateKeyParameters? priv, ECPublicKeyParameters pub)
    {
        _private = priv;
        _public = pub;
        KeySizeValue = 256;
        LegalKeySizesValue = new[] { new KeySizes(256, 256, 0) };
    }

    /// <summary>The verifying key for an SPKI base64 public key, or null when there is none or it is unusable.</summary>
    public static AdminKey? OpenPublic(string? spkiBase64)
    {
        if (string.IsNullOrWhiteSpace(spkiBase64)) return null;
        try
        {
            return PublicKeyFactory.CreateKey(Convert.FromBase64String(spkiBase64)) is ECPublicKeyParameters pub
                   && pub.Parameters.Curve.Equals(Domain.Curve)
                ? new AdminKey(null, new ECPublicKeyParameters(pub.Q, Domain))
                : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// A signing key derived from a secret: the same secret always gives the same key, so only
    /// who holds the secret can sign.
    /// </summary>
    public static AdminKey FromSecret(byte[] secret)
    {
        using var sha = SHA256.Create();
        var d = new BigInteger(1, sha.ComputeHash(secret)).Mod(Domain.N.Subtract(BigInteger.One)).Add(BigInteger.One);
        var priv = new ECPrivateKeyParameters(d, Domain);
        return new AdminKey(priv, new ECPublicKeyParameters(Domain.G.Multiply(d).Normalize(), Domain));
    }

    /// <summary>The public half as SPKI base64, the form a licence carries.</summary>
    public string PublicKeyBase64 =>
        Convert.ToBase64String(SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(_public).GetDerEncoded());

    public override byte[] SignHash(byte[] hash)
    {
        if (_private is null) throw new CryptographicException("This key can only verify.");
        var signer = new ECDsaSigner(new HMacDsaKCalculator(new Sha256Digest()));
        signer.Init(true, _private);
        var rs = signer.GenerateSignature(hash);
        var sig = new byte[64];
        rs[0].ToByteArrayUnsigned().CopyTo(sig, 32 - rs[0].ToByteArrayUnsigned().Length);
        rs[1].ToByteArrayUnsigned().CopyTo(sig, 64 - rs[1].ToByteArrayUnsigned().Length);
        return sig;
    }

    public override bool VerifyHash(byte[] hash, byte[] signature)
    {
        if (signature.Length != 64) return false;
        var signer = new ECDsaSigner();
        signer.Init(false, _public);
        return signer.VerifySignature(hash, new BigInteger(1, signature, 0, 32), new BigInteger(1, signature, 32, 32));
    }

    protected override byte[] HashData(byte[] data, int offset, int count, HashAlgorithmName hashAlgorithm)
    {
        using var h = Hash(hashAlgorithm);
        return h.ComputeHash(data, offset, count);
    }

    protected override byte[] HashData(Stream data, HashAlgorithmName hashAlgorithm)
    {
        using var h = Hash(hashAlgorithm);
        return h.ComputeHash(data);
    }

    static HashAlgorithm Hash(HashAlgorithmName name) =>
        name == HashAlgorithmName.SHA256 ? SHA256.Create() : throw new CryptographicException("Only SHA-256 is used.");
}
