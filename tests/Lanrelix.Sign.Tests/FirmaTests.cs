/*
 * Checks SignatureService and P12Loader against real files. Each test builds a PDF and a .p12
 * through Apoyo and signs them with FirmarAsync. Where it matters, the result is read back with
 * VerificationService or with iTextSharp's PdfReader. Solicitud is internal, so the verification
 * and screen tests build their requests the same way. Failures are checked by their exact
 * user-facing message and by the output folder staying empty.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Lanrelix.Sign.Core.Models;
using Lanrelix.Sign.Core.Services;
using Xunit;

namespace Lanrelix.Sign.Tests;

/// <summary>SignatureService y P12Loader: el firmado real de un PDF con un .p12.</summary>
public class FirmaTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own output folder and the
    /// empty-folder check sees only its own files.
    /// </summary>
    private readonly string _salida = Directory.CreateTempSubdirectory("lanrelix-firmados-").FullName;

    /// <summary>
    /// The data folder and the output folder both point at the same temp directory.
    /// </summary>
    private SignatureService Servicio() => new(new CarpetaDeDatos(_salida), _salida);

    /// <summary>
    /// Puts the seal at X 0.6, Y 0.8 on the given page; p12 may be null, so the case of a
    /// certificate with no file can be built.
    /// </summary>
    internal static SolicitudFirma Solicitud(string pdf, byte[]? p12, int pagina = 1) => new()
    {
        Documento = new DocumentoPdf { NombreArchivo = Path.GetFileName(pdf), Ruta = pdf },
        Posicion = new FirmaPosicion { X = 0.6, Y = 0.8, Pagina = pagina },
        Certificado = new Certificado { Alias = "Prueba", Contenido = p12 },
    };

    [Fact]
    public async Task Firma_un_pdf_que_despues_verifica_con_su_firmante()
    {
        var resultado = await Servicio().FirmarAsync(Solicitud(Apoyo.Pdf(), Apoyo.P12()), Apoyo.Clave);

        Assert.True(resultado.Exito, resultado.Mensaje);
        // The output name is the source name with "-signed" added, written into the service's
        // output folder.
        Assert.Equal("documento-signed.pdf", resultado.NombreArchivoFirmado);
        Assert.Equal(Path.Combine(_salida, "documento-signed.pdf"), resultado.DocumentoFirmado!.Ruta);

        var verificacion = await new VerificationService().VerificarDocumentoAsync(resultado.DocumentoFirmado);
        Assert.True(verificacion.DocumentoValido);
        // Assert.Single also fails if the verifier reports more than one signer.
        var firmante = Assert.Single(verificacion.Firmantes);
        Assert.Equal("1712345678", firmante.Cedula);
        Assert.Equal("Entidad de Prueba", firmante.EntidadCertificadora);
        Assert.True(firmante.FirmaValida);
    }

    [Fact]
    public async Task Una_segunda_firma_se_agrega_sin_invalidar_la_primera()
    {
        var servicio = Servicio();
        var p12 = Apoyo.P12();
        var primera = await servicio.FirmarAsync(Solicitud(Apoyo.Pdf(), p12), Apoyo.Clave);
        byte[] pagina;
        // Keeps page 1's content stream as it stood after the first signature, to compare it after
        // the second.
        using (var lector = new iTextSharp.text.pdf.PdfReader(primera.DocumentoFirmado!.Ruta)) pagina = lector.GetPageContent(1);
        // The second request takes the first signed file as its input.
        var segunda = await servicio.FirmarAsync(Solicitud(primera.DocumentoFirmado.Ruta!, p12), Apoyo.Clave);

        Assert.True(segunda.Exito, segunda.Mensaje);
        var verificacion = await new VerificationService().VerificarDocumentoAsync(segunda.DocumentoFirmado!);
        Assert.True(verificacion.DocumentoValido);
        Assert.Equal(2, verificacion.Firmantes.Count);
        // Both signatures must still verify, not just the newest.
        Assert.All(verificacion.Firmantes, f => Assert.True(f.FirmaValida));
        // La segunda firma no toca el contenido de la página que cubre la primera.
        using var firmado = new iTextSharp.text.pdf.PdfReader(segunda.DocumentoFirmado!.Ruta);
        Assert.Equal(pagina, firmado.GetPageContent(1));
    }

    [Fact]
    public async Task Rechaza_una_clave_incorrecta_un_certificado_sin_p12_y_un_pdf_que_no_existe()
    {
        var servicio = Servicio();
        var pdf = Apoyo.Pdf();

        var clave = await servicio.FirmarAsync(Solicitud(pdf, Apoyo.P12()), "otra");
        var sinP12 = await servicio.FirmarAsync(Solicitud(pdf, null), Apoyo.Clave);
        // Appending ".no" gives a path that does not exist.
        var sinPdf = await servicio.FirmarAsync(Solicitud(pdf + ".no", Apoyo.P12()), Apoyo.Clave);
        // Una clave EC con más iteraciones de las que admite el cargador de la plataforma: BouncyCastle la
        // abre, pero no la convierte.
        using var ec = ECDsa.Create();
        using var conEc = new CertificateRequest("CN=EC", ec, HashAlgorithmName.SHA256)
            .CreateSelfSigned(DateTimeOffset.Now, DateTimeOffset.Now.AddYears(1));
        var p12Ec = conEc.ExportPkcs12(new PbeParameters(PbeEncryptionAlgorithm.Aes256Cbc, HashAlgorithmName.SHA256, 600_001), Apoyo.Clave);
        var deEc = await servicio.FirmarAsync(Solicitud(pdf, p12Ec), Apoyo.Clave);

        Assert.Equal("Clave incorrecta. Verifica la clave de tu certificado.", clave.Mensaje);
        Assert.Equal("El certificado seleccionado no tiene un archivo .p12 válido.", sinP12.Mensaje);
        Assert.Equal("No se encontró el documento a firmar.", sinPdf.Mensaje);
        // The expected text wraps the loader's reason in the generic signing-failure prefix.
        Assert.Equal("No se pudo firmar el documento: Tipo de clave del certificado no soportado en este dispositivo.", deEc.Mensaje);
        Assert.All(new[] { clave, sinP12, sinPdf, deEc }, r => Assert.False(r.Exito));
        // None of the four failures may leave a partial file in the output folder.
        Assert.Empty(Directory.GetFiles(_salida));
    }

    [Fact]
    public async Task El_nombre_de_salida_quita_los_sufijos_de_firmado_y_numera_si_ya_existe()
    {
        var servicio = Servicio();
        var p12 = Apoyo.P12();
        // Suffix example: "acta_signed-signed_firmado" loses _signed, -signed and _firmado down to
        // "acta", then gains "-signed".
        var pdf = Apoyo.Pdf(nombre: "acta_signed-signed_firmado.pdf");

        var primero = await servicio.FirmarAsync(Solicitud(pdf, p12), Apoyo.Clave);
        // Signing the same file again into the same folder finds acta-signed.pdf taken, so the new
        // file is numbered " (2)".
        var segundo = await servicio.FirmarAsync(Solicitud(pdf, p12), Apoyo.Clave);

        Assert.Equal("acta-signed.pdf", primero.NombreArchivoFirmado);
        Assert.Equal("acta-signed (2).pdf", segundo.NombreArchivoFirmado);
    }

    [Fact]
    public async Task Una_pagina_fuera_del_documento_firma_la_ultima()
    {
        // Page 9 of a two-page PDF is clamped to the last page.
        var resultado = await Servicio().FirmarAsync(Solicitud(Apoyo.Pdf(paginas: 2), Apoyo.P12(), pagina: 9), Apoyo.Clave);

        Assert.True(resultado.Exito, resultado.Mensaje);
        using var lector = new iTextSharp.text.pdf.PdfReader(resultado.DocumentoFirmado!.Ruta);
        // The signature field shows up as an annotation, so only page 2 may carry an Annots array.
        Assert.Null(lector.GetPageN(1).GetAsArray(iTextSharp.text.pdf.PdfName.Annots));
        Assert.NotNull(lector.GetPageN(2).GetAsArray(iTextSharp.text.pdf.PdfName.Annots));
    }

    [Fact]
    public void El_cargador_de_p12_distingue_la_clave_incorrecta()
    {
        var p12 = Apoyo.P12();

        // The right key yields a signer certificate that carries its private key.
        Assert.True(P12Loader.Cargar(p12, Apoyo.Clave).Firmante!.HasPrivateKey);
        // A wrong key surfaces as the dedicated ClaveIncorrectaException, not as a returned value.
        Assert.Throws<P12Loader.ClaveIncorrectaException>(() => P12Loader.Cargar(p12, "otra"));
    }
}
