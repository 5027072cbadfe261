#if NETFRAMEWORK
using System;
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;

namespace Licenciamiento.Nucleo;

/// <summary>
/// Solo net48: ni el RSA de .NET Framework ni el de Mono verifican RSA-PSS ni importan un
/// SubjectPublicKeyInfo. Esta clave pública hace ambas cosas con BouncyCastle, para que la
/// licencia se verifique exactamente igual que en net8.
/// </summary>
internal sealed class RsaConBouncyCastle : RSA
{
    private RsaKeyParameters? _clave;

    public void ImportSubjectPublicKeyInfo(ReadOnlySpan<byte> source, out int bytesRead)
    {
        byte[] spki = source.ToArray();
        _clave = (RsaKeyParameters)PublicKeyFactory.CreateKey(spki);
        KeySizeValue = _clave.Modulus.BitLength;
        bytesRead = spki.Length;
    }

    public override RSAParameters ExportParameters(bool includePrivateParameters)
    {
        if (includePrivateParameters || _clave is null)
            throw new CryptographicException("Solo hay una clave publica cargada.");
        return new RSAParameters
        {
            Modulus = _clave.Modulus.ToByteArrayUnsigned(),
            Exponent = _clave.Exponent.ToByteArrayUnsigned()
        };
    }

    public override void ImportParameters(RSAParameters parameters)
    {
        _clave = new RsaKeyParameters(false, new BigInteger(1, parameters.Modulus), new BigInteger(1, parameters.Exponent));
        KeySizeValue = _clave.Modulus.BitLength;
    }

    protected override byte[] HashData(byte[] data, int offset, int count, HashAlgorithmName hashAlgorithm)
    {
        if (hashAlgorithm != HashAlgorithmName.SHA256)
            throw new CryptographicException($"Hash no admitido: {hashAlgorithm.Name}.");
        using var sha = SHA256.Create();
        return sha.ComputeHash(data, offset, count);
    }

    public override bool VerifyHash(byte[] hash, byte[] signature, HashAlgorithmName hashAlgorithm, RSASignaturePadding padding)
    {
        if (_clave is null || hashAlgorithm != HashAlgorithmName.SHA256 || padding != RSASignaturePadding.Pss)
            throw new CryptographicException("Solo se verifica RSA-PSS con SHA-256.");
        // El resumen ya está calculado (firmante "raw"); la sal es del tamaño del hash, como firma
        // RSASignaturePadding.Pss.
        var firmante = PssSigner.CreateRawSigner(new RsaBlindedEngine(), new Sha256Digest());
        firmante.Init(false, _clave);
        firmante.BlockUpdate(hash, 0, hash.Length);
        // Una firma de otro largo o mayor que el módulo no verifica: false, como en net8.
        try { return firmante.VerifySignature(signature); }
        catch (CryptoException) { return false; }
    }
}
#endif
