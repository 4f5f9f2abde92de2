using System.Security.Cryptography.X509Certificates;

using iText.Barcodes;
using iText.Bouncycastleconnector;
using iText.Kernel.Colors;
using iText.Kernel.Pdf;
using iText.Kernel.Pdf.Canvas;
using iText.Layout;
using iText.Layout.Element;
using iText.Layout.Properties;
using iText.Signatures;

using Lanrelix.Sign.Core.Models;
using Lanrelix.Sign.Core.Platform;

using Rectangle = iText.Kernel.Geom.Rectangle;

namespace Lanrelix.Sign.Core.Services;

/// <summary>
/// Firma real de documentos PDF con iText: firma electrónica con sello visual (QR y nombre del firmante).
///
/// Si el documento ya tiene firmas, la nueva firma se agrega de forma incremental para conservar
/// las firmas previas.
///
/// El servicio se apoya en un <see cref="IFileSystem"/> para resolver la carpeta de salida
/// (la indicada al crear el servicio; si no, un subdirectorio "signed" del directorio de datos).
/// </summary>
public class SignatureService : ISignatureService
{
    private readonly IFileSystem _fileSystem;
    private readonly string? _carpetaDeSalida;

    // Sello etiquetado "Firmado electrónicamente por:".
    private const float SealWidthPt = 150f;
    private const float SealHeightPt = 46f;

    public SignatureService(IFileSystem fileSystem, string? carpetaDeSalida = null)
    {
        _fileSystem = fileSystem;
        _carpetaDeSalida = carpetaDeSalida;
    }

    public Task<ResultadoFirma> FirmarAsync(SolicitudFirma solicitud, string clave)
    {
        var doc = solicitud.Documento;
        var p12 = P12Loader.BytesDe(solicitud.Certificado);
        bool hayP12 = p12 is { Length: > 0 };
        bool hayPdf = doc is not null && !string.IsNullOrWhiteSpace(doc.Ruta) && File.Exists(doc.Ruta);

        if (!hayP12)
            return Task.FromResult(Fallo("El certificado seleccionado no tiene un archivo .p12 válido."));
        if (!hayPdf)
            return Task.FromResult(Fallo("No se encontró el documento a firmar."));

        return Task.Run(() => FirmarReal(solicitud, clave));
    }

    // ---------------------------------------------------------------------------------------

    private ResultadoFirma FirmarReal(SolicitudFirma solicitud, string clave)
    {
        var documento = solicitud.Documento;
        var p12 = P12Loader.BytesDe(solicitud.Certificado);

        P12Loader.Resultado cert;
        try
        {
            cert = P12Loader.Cargar(p12, clave);
        }
        catch (P12Loader.ClaveIncorrectaException)
        {
            return Fallo("Clave incorrecta. Verifica la clave de tu certificado.");
        }
        catch (Exception e)
        {
            return Fallo("No se pudo firmar el documento: " + e.Message);
        }

        X509Certificate2 firmante = cert.Firmante;

        try
        {
            var factory = BouncyCastleFactoryCreator.GetFactory();

            // Cadena como X509 .NET → convertida al tipo que espera iText (con la clave privada primero).
            var chainNet = cert.Cadena.Cast<X509Certificate2>().OrderByDescending(c => c.HasPrivateKey).ToList();
            if (chainNet.Count == 0) chainNet.Add(firmante);
            var chain = chainNet.Select(c => factory.CreateX509Certificate(new MemoryStream(c.RawData))).ToArray();

            // --- Leer el PDF destino y resolver página / tamaño ----------------------------
            byte[] pdfBytes = File.ReadAllBytes(documento!.Ruta!);
            int pagina = Math.Max(1, solicitud.Posicion.Pagina);
            float pageW, pageH;
            bool yaFirmado;
            using (var pdfOriginal = new PdfDocument(new PdfReader(new MemoryStream(pdfBytes))))
            {
                int totalPags = pdfOriginal.GetNumberOfPages();
                if (pagina > totalPags) pagina = totalPags;
                var pageSize = pdfOriginal.GetPage(pagina).GetPageSize();
                pageW = pageSize.GetWidth();
                pageH = pageSize.GetHeight();
                // Detecta firmas previas: en ese caso la nueva firma se agrega de forma incremental.
                try { yaFirmado = new SignatureUtil(pdfOriginal).GetSignatureNames().Count > 0; }
                catch { yaFirmado = false; }
            }

            // --- Posición del preview en pt PDF (esquina superior izquierda) ----------------
            float previewLeft = (float)Math.Clamp(solicitud.Posicion.X, 0, 1) * pageW;
            float previewTop = (float)Math.Clamp(solicitud.Posicion.Y, 0, 1) * pageH;
            // El eje Y en iText se mide desde abajo; Y en preview es desde arriba.
            float topVentana = pageH - previewTop;

            // Sello: sello etiquetado a la izquierda de la ventana.
            float sealLeft = Math.Clamp(previewLeft - 75f, 4f, Math.Max(4f, pageW - SealWidthPt - 4f));
            // Sello de 46 pt de alto centrado vertical sobre la ventana.
            float sealBottom = Math.Clamp(topVentana - 23f, 4f, Math.Max(4f, pageH - SealHeightPt - 4f));
            var rect = new Rectangle(sealLeft, sealBottom, SealWidthPt, SealHeightPt);

            // --- Archivo de salida ---------------------------------------------------------
            string carpetaSalida = _carpetaDeSalida
                                    ?? Path.Combine(_fileSystem.AppDataDirectory, "signed");
            Directory.CreateDirectory(carpetaSalida);

            string baseName = Path.GetFileNameWithoutExtension(solicitud.Documento!.NombreArchivo!);

            // Quita los sufijos de firmado ya presentes para no acumularlos en el nombre de salida.
            {
                bool cambio;
                do
                {
                    cambio = false;
                    foreach (string suf in new[] { "-signed", "_signed", "_firmado" })
                        if (baseName.EndsWith(suf, StringComparison.OrdinalIgnoreCase))
                        { baseName = baseName[..^suf.Length]; cambio = true; }
                }
                while (cambio);
            }
            string nombreSalida = baseName + "-signed.pdf";
            string dest = Path.Combine(carpetaSalida, nombreSalida);

            // Si ya existe ese nombre y la ruta destino difiere, evitamos colisiones de forma secuencial.
            if (!string.Equals(dest, solicitud.Documento!.Ruta, StringComparison.OrdinalIgnoreCase))
            {
                int n = 2;
                while (File.Exists(dest))
                {
                    dest = Path.Combine(carpetaSalida,
                                        $"{baseName}-signed ({n++}).pdf");
                }
                nombreSalida = Path.GetFileName(dest);
            }

            // --- Datos del firmante -------------------------------------------------------
            DateTime fechaFirma = DateTime.Now;
            string subject = firmante.Subject;
            string nombreCompleto = ExtraerDn(subject, "CN");
            string cedula = ExtraerDn(subject, "SERIALNUMBER");
            if (string.IsNullOrWhiteSpace(cedula)) cedula = ExtraerDn(subject, "OID.2.5.4.5");

            string nombre = string.IsNullOrWhiteSpace(nombreCompleto)
                            ? solicitud.Certificado.Alias
                            : nombreCompleto;

            string qrData = $"EasyKey | Firmado por: {nombre} | Cédula/RUC: {cedula} | Fecha: {fechaFirma:yyyy-MM-dd HH:mm}";

            // --- Firmar con iText -------------------------------------------------------
            // Para documentos YA firmados se usa firma incremental (append) para que la previa quede válida.
            void Intentar(bool append)
            {
                using var lectorIntento = new LenientPdfReader(new MemoryStream(pdfBytes));
                using var fsIntento = File.Create(dest);
                var paramsIntento = append ? new StampingProperties().UseAppendMode()
                                           : new StampingProperties();
                var firmadorIntento = new PdfSigner(lectorIntento, fsIntento, paramsIntento);
                var pdfDocIntento = firmadorIntento.GetDocument();
                var appearanceIntento = firmadorIntento.GetSignatureAppearance();
                appearanceIntento.SetReason("Firma electrónica").SetLocation("Ecuador").SetPageRect(rect).SetPageNumber(pagina);
                // BBox del layer2 'n2' (caja de referencia de la apariencia del campo).
                var layer2 = appearanceIntento.GetLayer2();
                layer2.SetBBox(new iText.Kernel.Pdf.PdfArray(new float[] { 0, 0, SealWidthPt, SealHeightPt }));
                var navy = new DeviceRgb(0x01, 0x28, 0x42);
                void DibujarContenido(Canvas lienzo)
                {
                    // QR a la izquierda y texto del firmante a la derecha, en una tabla de ancho fijo.
                    const float QrSide = 38f;
                    var qrImg = new Image(new BarcodeQRCode(qrData).CreateFormXObject(ColorConstants.BLACK, pdfDocIntento))
                        .ScaleAbsolute(QrSide, QrSide);
                    var texto = new Paragraph()
                        .SetMargin(0)
                        .SetMultipliedLeading(1.05f)
                        .Add(new Text("Firmado electrónicamente por:\n").SetFontSize(5f).SetFontColor(navy))
                        .Add(new Text(nombre.ToUpperInvariant()).SetFontSize(6f).SetBold().SetFontColor(navy))
                        .Add(new Text("\nFirmado con ").SetFontSize(4.5f).SetFontColor(navy))
                        .Add(new Text("EasyKey").SetFontSize(4.5f).SetBold().SetFontColor(navy));

                    var root = new Table(UnitValue.CreatePointArray(new float[] { QrSide + 4f, SealWidthPt - QrSide - 8f }))
                        .SetWidth(SealWidthPt);
                    var celdaQr = new Cell().Add(qrImg).SetBorder(iText.Layout.Borders.Border.NO_BORDER)
                        .SetPadding(0).SetVerticalAlignment(VerticalAlignment.MIDDLE);
                    var celdaTexto = new Cell().Add(texto).SetBorder(iText.Layout.Borders.Border.NO_BORDER)
                        .SetPadding(0).SetPaddingLeft(4f).SetVerticalAlignment(VerticalAlignment.MIDDLE);
                    root.AddCell(celdaQr).AddCell(celdaTexto);
                    lienzo.Add(root);
                }
                // Apariencia visible del campo (layer2).
                using (var canvasCampo = new Canvas(layer2, pdfDocIntento))
                    DibujarContenido(canvasCampo);
                // En la firma inicial se dibuja además el mismo contenido sobre la página, en el área del
                // sello; en la incremental la página no se toca, para no alterar las firmas previas.
                if (!append)
                {
                    var pageTarget = pdfDocIntento.GetPage(pagina);
                    using (var canvasMarca = new Canvas(new PdfCanvas(pageTarget.NewContentStreamAfter(), pageTarget.GetResources(), pdfDocIntento), rect))
                        DibujarContenido(canvasMarca);
                }
                using var detached = new DotNetSignature(firmante);
                firmadorIntento.SignDetached(detached, chain, null, null, null, 0, PdfSigner.CryptoStandard.CADES);
            }
            // Un intento fallido no deja un PDF a medias: se borra, o se repone el original si se firmaba sobre él.
            void Deshacer()
            {
                if (string.Equals(dest, documento.Ruta, StringComparison.OrdinalIgnoreCase)) File.WriteAllBytes(dest, pdfBytes);
                else File.Delete(dest);
            }
            if (yaFirmado)
            {
                try { Intentar(append: true); }
                catch (Exception e) { Deshacer(); return Fallo("No se pudo agregar la firma sin invalidar las firmas anteriores del documento. " + e.Message); }
            }
            else
            {
                // Firma inicial (sin firmas previas).
                try { Intentar(append: false); }
                catch { Deshacer(); throw; }
            }
            return new ResultadoFirma
            {
                Exito = true,
                NombreArchivoFirmado = nombreSalida,
                DocumentoFirmado = new DocumentoPdf
                {
                    NombreArchivo = nombreSalida,
                    Ruta = dest,
                    Tamano = new FileInfo(dest).Length
                }
            };
        }
        catch (Exception e)
        {
            return Fallo("No se pudo firmar el documento: " + e.Message);
        }
    }

    private static ResultadoFirma Fallo(string mensaje)
        => new() { Exito = false, Mensaje = mensaje };

    private static string ExtraerDn(string dn, string clave)
    {
        if (string.IsNullOrWhiteSpace(dn)) return string.Empty;
        foreach (var parte in dn.Split(','))
        {
            int idx = parte.IndexOf('=');
            if (idx > 0 && string.Equals(parte[..idx].Trim(), clave, StringComparison.OrdinalIgnoreCase))
                return parte[(idx + 1)..].Trim();
        }
        return string.Empty;
    }

    /// <summary>
    /// Reader tolerante: informa que la tabla xref no fue reconstruida ni corregida.
    /// </summary>
    private sealed class LenientPdfReader : PdfReader
    {
        public LenientPdfReader(System.IO.Stream stream) : base(stream) { }
        public override bool HasRebuiltXref() => false;
        public override bool HasFixedXref() => false;
    }

    /// <summary>
    /// Puente de la firma de .NET al contrato <see cref="IExternalSignature"/> de iText:
    /// firma con RSA PKCS#1 v1.5 o ECDSA, ambos con SHA-256.
    /// </summary>
    private sealed class DotNetSignature : IExternalSignature, IDisposable
    {
        private readonly System.Security.Cryptography.RSA? _rsa;
        private readonly System.Security.Cryptography.ECDsa? _ecdsa;

        public void Dispose()
        {
            _rsa?.Dispose();
            _ecdsa?.Dispose();
        }

        public DotNetSignature(X509Certificate2 cert)
        {
            _rsa = cert.GetRSAPrivateKey();
            if (_rsa == null) _ecdsa = cert.GetECDsaPrivateKey();
            if (_rsa == null && _ecdsa == null)
                throw new InvalidOperationException("El certificado no usa RSA ni ECDSA.");
        }

        public string GetDigestAlgorithmName() => "SHA256";
        public string GetSignatureAlgorithmName() => _rsa != null ? "RSA" : "ECDSA";
        public ISignatureMechanismParams GetSignatureMechanismParameters() => null!;

        public byte[] Sign(byte[] message)
        {
            if (_rsa != null)
                return _rsa.SignData(message,
                    System.Security.Cryptography.HashAlgorithmName.SHA256,
                    System.Security.Cryptography.RSASignaturePadding.Pkcs1);

            return _ecdsa!.SignData(message,
                System.Security.Cryptography.HashAlgorithmName.SHA256,
                System.Security.Cryptography.DSASignatureFormat.Rfc3279DerSequence);
        }
    }
}
