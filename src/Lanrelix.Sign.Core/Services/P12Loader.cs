/*
 * Turns stored PKCS#12 data into a signing certificate with its private key plus its chain.
 * BytesDe picks the bytes from Contenido or from the file at RutaArchivo. Cargar tries the
 * platform loader first; on any failure it retries with BouncyCastle, which rebuilds an RSA key by
 * hand. A wrong password therefore surfaces as ClaveIncorrectaException from the fallback.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Lanrelix.Sign.Core.Models;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Pkcs;

namespace Lanrelix.Sign.Core.Services;

public static class P12Loader
{
    /// <summary>
    /// Prefers in-memory bytes; returns null for a null certificate or when there are neither bytes
    /// nor an existing file. File read errors propagate.
    /// </summary>
    public static byte[]? BytesDe(Certificado? certificado)
    {
        if (certificado == null)
            return null;

        var bytes = certificado.Contenido;
        if (bytes is { Length: > 0 })
            return bytes;

        var ruta = certificado.RutaArchivo;
        if (string.IsNullOrWhiteSpace(ruta) || !File.Exists(ruta))
            return null;

        return File.ReadAllBytes(ruta);
    }

    /// <summary>
    /// Firmante comes from the single-certificate load and Cadena holds every certificate in the
    /// file. Any exception, including a wrong password, triggers the fallback, so the platform
    /// error is never surfaced.
    /// </summary>
    public static Resultado Cargar(byte[] bytes, string? clave)
    {
        try
        {
            var firmante = X509CertificateLoader.LoadPkcs12(
                bytes, clave, X509KeyStorageFlags.DefaultKeySet);
            var cadena = X509CertificateLoader.LoadPkcs12Collection(
                bytes, clave, X509KeyStorageFlags.DefaultKeySet);
            return new Resultado { Firmante = firmante, Cadena = cadena };
        }
        catch
        {
            return CargarConBouncyCastle(bytes, clave);
        }
    }

    private static Resultado CargarConBouncyCastle(byte[] bytes, string? clave)
    {
        // A null password is treated as empty.
        var store = new Pkcs12StoreBuilder().Build();
        try
        {
            store.Load(new MemoryStream(bytes), (clave ?? string.Empty).ToCharArray());
        }
        catch (Exception ex)
        {
            // Every load failure is reported as a wrong password, including a corrupt file.
            throw new ClaveIncorrectaException(ex);
        }

        // Picks the first alias that holds a private key; the chain is read for that alias with
        // the signer at index 0.
        var alias = store.Aliases.FirstOrDefault(store.IsKeyEntry);
        if (alias == null)
            throw new InvalidOperationException("El archivo .p12 no contiene una clave privada.");

        var claveAsimetrica = store.GetKey(alias).Key;
        var entradas = store.GetCertificateChain(alias);
        if (entradas == null || entradas.Length == 0)
            throw new InvalidOperationException("El archivo .p12 no contiene la cadena de certificados.");

        var firmante = X509CertificateLoader.LoadCertificate(entradas[0].Certificate.GetEncoded());

        X509Certificate2 conClave;
        // Only RSA keys in CRT form are converted; any other key type throws
        // NotSupportedException.
        if (claveAsimetrica is RsaPrivateCrtKeyParameters rsa)
        {
            using var rsaKey = RSA.Create();
            rsaKey.ImportParameters(ToRsaParameters(rsa));
            conClave = firmante.CopyWithPrivateKey(rsaKey);
        }
        else
        {
            throw new NotSupportedException("Tipo de clave del certificado no soportado en este dispositivo.");
        }

        // Puts the signer with its key first, then the remaining chain entries in store order from
        // index 1.
        var cadena = new X509Certificate2Collection { conClave };
        for (int i = 1; i < entradas.Length; i++)
            cadena.Add(X509CertificateLoader.LoadCertificate(entradas[i].Certificate.GetEncoded()));

        return new Resultado { Firmante = conClave, Cadena = cadena };
    }

    /// <summary>
    /// Builds fixed-length fields, with D as long as the modulus and the CRT values half of it,
    /// rounded up. E.g. a 256-byte modulus gives half = 128, and a 127-byte P is left-padded to
    /// 128.
    /// </summary>
    private static RSAParameters ToRsaParameters(RsaPrivateCrtKeyParameters k)
    {
        var m = k.Modulus.ToByteArrayUnsigned();
        int len = m.Length;
        int half = (len + 1) / 2;
        return new RSAParameters
        {
            Modulus = m,
            Exponent = k.PublicExponent.ToByteArrayUnsigned(),
            D = Pad(k.Exponent.ToByteArrayUnsigned(), len),
            P = Pad(k.P.ToByteArrayUnsigned(), half),
            Q = Pad(k.Q.ToByteArrayUnsigned(), half),
            DP = Pad(k.DP.ToByteArrayUnsigned(), half),
            DQ = Pad(k.DQ.ToByteArrayUnsigned(), half),
            InverseQ = Pad(k.QInv.ToByteArrayUnsigned(), half),
        };
    }

    private static byte[] Pad(byte[] b, int len)
    {
        if (b.Length == len) return b;
        // Keeps the low-order bytes, dropping leading ones.
        if (b.Length > len) return b[^len..];
        var r = new byte[len];
        // Right-aligns into a zero-filled array, left-padding the big-endian value.
        Array.Copy(b, 0, r, len - b.Length, b.Length);
        return r;
    }

    public sealed class Resultado
    {
        public X509Certificate2? Firmante { get; init; }
        public X509Certificate2Collection Cadena { get; init; } = new X509Certificate2Collection();
    }

    /// <summary>
    /// Keeps the original load error as the inner exception.
    /// </summary>
    public sealed class ClaveIncorrectaException : Exception
    {
        public ClaveIncorrectaException(Exception? inner = null)
            : base("Clave incorrecta", inner) { }
    }
}
