// Sustituto de iText 8 (iText.Signatures, iText.Bouncycastleconnector, iText.Barcodes): ninguna
// versión de iText 8 se puede obtener aquí. Solo los miembros que llaman SignatureService y
// VerificationService; firma y verificación las hace iTextSharp.LGPLv2.Core, y el código QR, QRCoder.
using iText.Kernel.Colors;
using iText.Kernel.Pdf;
using iText.Kernel.Pdf.Xobject;
using Org.BouncyCastle.Asn1.X509;
using NativoPdf = iTextSharp.text.pdf;

namespace iText.Bouncycastle.Cert
{
    /// <summary>Un certificado X.509 de BouncyCastle.</summary>
    public class X509CertificateBC
    {
        internal readonly Org.BouncyCastle.X509.X509Certificate Nativo;

        internal X509CertificateBC(Org.BouncyCastle.X509.X509Certificate nativo) => Nativo = nativo;

        /// <summary>El nombre se escribe como <c>C=EC,O=…,SERIALNUMBER=…,CN=…</c>.</summary>
        public X509Name GetSubjectDN() => Nativo.SubjectDN;

        public X509Name GetIssuerDN() => Nativo.IssuerDN;
    }
}

namespace iText.Bouncycastleconnector
{
    using iText.Bouncycastle.Cert;

    public class BouncyCastleFactory
    {
        public X509CertificateBC CreateX509Certificate(Stream flujo) =>
            new(new Org.BouncyCastle.X509.X509CertificateParser().ReadCertificate(flujo));
    }

    public static class BouncyCastleFactoryCreator
    {
        private static readonly BouncyCastleFactory Fabrica = new();

        public static BouncyCastleFactory GetFactory() => Fabrica;
    }
}

namespace iText.Barcodes
{
    using QRCoder;

    public class BarcodeQRCode
    {
        // QRCoder deja cuatro módulos de margen alrededor del código; iText dibuja sin margen.
        private const int Margen = 4;

        private readonly string _texto;

        public BarcodeQRCode(string texto) => _texto = texto;

        /// <summary>Un formulario de un punto por módulo, con cada módulo oscuro relleno del color dado.</summary>
        public PdfFormXObject CreateFormXObject(Color color, PdfDocument documento)
        {
            using var generador = new QRCodeGenerator();
            using var datos = generador.CreateQrCode(_texto, QRCodeGenerator.ECCLevel.L);
            var matriz = datos.ModuleMatrix;
            int lado = matriz.Count - 2 * Margen;

            var escritor = documento.Estampador?.Writer
                           ?? throw new InvalidOperationException("El documento está abierto solo para leer.");
            var plantilla = NativoPdf.PdfTemplate.CreateTemplate(escritor, lado, lado);
            plantilla.SetColorFill(color.Nativo);
            for (int fila = 0; fila < lado; fila++)
                for (int columna = 0; columna < lado; columna++)
                    if (matriz[fila + Margen][columna + Margen])
                        plantilla.Rectangle(columna, lado - fila - 1, 1, 1);
            plantilla.Fill();
            return new PdfFormXObject(plantilla);
        }
    }
}

namespace iText.Signatures
{
    using iText.Bouncycastle.Cert;

    public interface ISignatureMechanismParams
    {
    }

    /// <summary>Quien firma: el resumen y el algoritmo que usa, y la firma de un mensaje.</summary>
    public interface IExternalSignature
    {
        string GetDigestAlgorithmName();
        string GetSignatureAlgorithmName();
        ISignatureMechanismParams GetSignatureMechanismParameters();
        byte[] Sign(byte[] message);
    }

    /// <summary>Lo que una firma embebida dice de sí misma.</summary>
    public class PdfPKCS7
    {
        private readonly NativoPdf.PdfPkcs7 _nativo;

        internal PdfPKCS7(NativoPdf.PdfPkcs7 nativo) => _nativo = nativo;

        /// <summary>Que los bytes firmados no cambiaron y que la firma es del certificado.</summary>
        public bool VerifySignatureIntegrityAndAuthenticity() => _nativo.Verify();

        public X509CertificateBC GetSigningCertificate() => new(_nativo.SigningCertificate);

        public DateTime GetSignDate() => _nativo.SignDate;

        /// <summary><see cref="DateTime.MaxValue"/> cuando la firma no trae sello de tiempo.</summary>
        public DateTime GetTimeStampDate() =>
            _nativo.TimeStampToken is null ? DateTime.MaxValue : _nativo.TimeStampDate;
    }

    public class SignatureUtil
    {
        private readonly NativoPdf.AcroFields _campos;

        public SignatureUtil(PdfDocument documento) => _campos = documento.Lector.Nativo.AcroFields;

        /// <summary>Los nombres de los campos firmados, en el orden en que se firmaron.</summary>
        public List<string> GetSignatureNames() => [.. _campos.GetSignatureNames()];

        public bool SignatureCoversWholeDocument(string nombre) => _campos.SignatureCoversWholeDocument(nombre);

        public PdfPKCS7 ReadSignatureData(string nombre) => new(_campos.VerifySignature(nombre));
    }

    public class PdfSignatureAppearance
    {
        internal readonly NativoPdf.PdfSignatureAppearance Nativa;
        private iText.Kernel.Geom.Rectangle? _rectangulo;
        private int _pagina = 1;
        private bool _colocada;

        internal PdfSignatureAppearance(NativoPdf.PdfSignatureAppearance nativa)
        {
            Nativa = nativa;
            // Solo las capas n0 y n2, como en iText 8: sin el «?» ni el texto de firma sin verificar.
            Nativa.Acro6Layers = true;
        }

        public PdfSignatureAppearance SetReason(string motivo)
        {
            Nativa.Reason = motivo;
            return this;
        }

        public PdfSignatureAppearance SetLocation(string lugar)
        {
            Nativa.Location = lugar;
            return this;
        }

        public PdfSignatureAppearance SetPageRect(iText.Kernel.Geom.Rectangle rectangulo)
        {
            _rectangulo = rectangulo;
            return this;
        }

        public PdfSignatureAppearance SetPageNumber(int pagina)
        {
            _pagina = pagina;
            return this;
        }

        /// <summary>La capa n2: la apariencia visible del campo de firma.</summary>
        public PdfFormXObject GetLayer2()
        {
            Colocar();
            return new PdfFormXObject(Nativa.GetLayer(2));
        }

        /// <summary>Sin rectángulo la firma queda invisible.</summary>
        internal void Colocar()
        {
            if (_colocada || _rectangulo is null) return;
            _colocada = true;
            Nativa.SetVisibleSignature(_rectangulo.ANativo(), _pagina, null);
        }
    }

    public class PdfSigner
    {
        public enum CryptoStandard
        {
            CADES,
        }

        private readonly PdfDocument _documento;
        private readonly PdfSignatureAppearance _apariencia;

        public PdfSigner(PdfReader lector, Stream salida, StampingProperties propiedades)
        {
            var estampador = NativoPdf.PdfStamper.CreateSignature(lector.Nativo, salida, '\0', null, propiedades.Incremental);
            _documento = new PdfDocument(lector, estampador);
            _apariencia = new PdfSignatureAppearance(estampador.SignatureAppearance);
        }

        public PdfDocument GetDocument() => _documento;

        public PdfSignatureAppearance GetSignatureAppearance() => _apariencia;

        /// <summary>Firma separada (CAdES) y cierra el documento en la salida.</summary>
        public void SignDetached(IExternalSignature firma, X509CertificateBC[] cadena, ICollection<object>? crl,
            object? ocsp, object? tsa, int tamanoEstimado, CryptoStandard estandar)
        {
            _apariencia.Colocar();
            NativoPdf.security.MakeSignature.SignDetached(_apariencia.Nativa, new Puente(firma),
                cadena.Select(c => c.Nativo).ToList(), null, null, null, tamanoEstimado,
                NativoPdf.security.CryptoStandard.Cades);
        }

        /// <summary>La firma externa, vista como la espera iTextSharp.</summary>
        private sealed class Puente(IExternalSignature firma) : NativoPdf.security.IExternalSignature
        {
            public string GetHashAlgorithm() => firma.GetDigestAlgorithmName();
            public string GetEncryptionAlgorithm() => firma.GetSignatureAlgorithmName();
            public byte[] Sign(byte[] message) => firma.Sign(message);
        }
    }
}
