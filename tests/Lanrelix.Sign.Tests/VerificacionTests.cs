/*
 * Checks VerificationService against several inputs: PDFs signed by SignatureService, an unsigned
 * PDF, a byte-altered copy, and entries with no file behind them. It also reads certificates from
 * .p12 bytes through ValidarCertificadoAsync. FirmadoAsync signs into a temp folder for each
 * instance and fails the test early if signing fails, so a later failure points at the verifier.
 */
using Lanrelix.Sign.Core.Models;
using Lanrelix.Sign.Core.Services;
using Xunit;

namespace Lanrelix.Sign.Tests;

/// <summary>VerificationService: el veredicto de un PDF y la lectura de un certificado.</summary>
public class VerificacionTests
{
    /// <summary>
    /// A new temp folder for each test instance holds the signed copies.
    /// </summary>
    private readonly string _salida = Directory.CreateTempSubdirectory("lanrelix-firmados-").FullName;

    private async Task<DocumentoPdf> FirmadoAsync(byte[] p12)
    {
        var servicio = new SignatureService(new CarpetaDeDatos(_salida), _salida);
        var resultado = await servicio.FirmarAsync(FirmaTests.Solicitud(Apoyo.Pdf(), p12), Apoyo.Clave);
        // Failing here with the service's message keeps a signing fault from looking like a
        // verification fault.
        Assert.True(resultado.Exito, resultado.Mensaje);
        return resultado.DocumentoFirmado!;
    }

    /// <summary>
    /// Wraps a path in a DocumentoPdf named after its file, the shape the service takes.
    /// </summary>
    private static Task<ResultadoVerificacion> Verificar(string ruta) =>
        new VerificationService().VerificarDocumentoAsync(new DocumentoPdf { NombreArchivo = Path.GetFileName(ruta), Ruta = ruta });

    [Fact]
    public async Task Un_pdf_sin_firmas_no_es_valido_y_no_tiene_firmantes()
    {
        var resultado = await Verificar(Apoyo.Pdf());

        Assert.False(resultado.DocumentoValido);
        Assert.Empty(resultado.Firmantes);
    }

    [Fact]
    public async Task Un_byte_cambiado_tras_firmar_deja_el_documento_alterado()
    {
        var firmado = await FirmadoAsync(Apoyo.P12());
        var bytes = await File.ReadAllBytesAsync(firmado.Ruta!);
        int i = System.Text.Encoding.ASCII.GetString(bytes).IndexOf("(Pagina 1)", StringComparison.Ordinal);
        // Offset 8 from the start of "(Pagina 1)" is the digit; ASCII decoding keeps one character
        // per byte, so the index is a byte offset.
        bytes[i + 8] = (byte)'7';
        var alterado = Apoyo.Temporal("alterado.pdf");
        await File.WriteAllBytesAsync(alterado, bytes);

        var resultado = await Verificar(alterado);

        // Both the overall title and the integrity flag report the change, and the lone signer is
        // marked invalid.
        Assert.Equal("Documento alterado", resultado.TituloEstado);
        Assert.False(resultado.IntegridadFirma);
        Assert.False(Assert.Single(resultado.Firmantes).FirmaValida);
    }

    [Fact]
    public async Task Un_archivo_que_no_existe_recibe_la_demostracion_segun_su_nombre()
    {
        var servicio = new VerificationService();

        // Neither entry has a Ruta, so the verdict follows the file name: a name such as
        // Contrato-ALTERADO.pdf yields an invalid document with two failing signers.
        var bueno = await servicio.VerificarDocumentoAsync(new DocumentoPdf { NombreArchivo = "contrato.pdf" });
        var malo = await servicio.VerificarDocumentoAsync(new DocumentoPdf { NombreArchivo = "Contrato-ALTERADO.pdf" });

        Assert.True(bueno.DocumentoValido);
        Assert.False(malo.DocumentoValido);
        Assert.Equal(2, malo.Firmantes.Count);
        Assert.All(malo.Firmantes, f => Assert.False(f.FirmaValida));
    }

    [Fact]
    public async Task Los_nombres_del_firmante_salen_de_GIVENNAME_y_SURNAME_y_si_no_del_CN()
    {
        // When the subject carries given-name and surname attributes, they are used as they are.
        var conNombres = await Verificar((await FirmadoAsync(Apoyo.P12(nombres: "Ana María", apellidos: "López Andrade"))).Ruta!);
        // Worked example: with only a three-word CN, the last word becomes Nombres and the first
        // two become Apellidos.
        var soloCn = await Verificar((await FirmadoAsync(Apoyo.P12(nombre: "ANA MARÍA LÓPEZ"))).Ruta!);

        Assert.Equal(("Ana María", "López Andrade"), (conNombres.Firmantes[0].Nombres, conNombres.Firmantes[0].Apellidos));
        Assert.Equal(("LÓPEZ", "ANA MARÍA"), (soloCn.Firmantes[0].Nombres, soloCn.Firmantes[0].Apellidos));
    }

    [Fact]
    public async Task Validar_lee_el_certificado_con_su_clave()
    {
        // The certificate is passed as bytes in Contenido, with no file path.
        var resultado = await new VerificationService().ValidarCertificadoAsync(
            new Certificado { Contenido = Apoyo.P12(nombres: "Ana María", apellidos: "López Andrade") }, Apoyo.Clave);

        Assert.True(resultado!.Valido);
        Assert.False(resultado.Expirado);
        Assert.Equal(("Ana María", "López Andrade"), (resultado.Nombres, resultado.Apellidos));
        Assert.Equal("1712345678", resultado.CedulaRuc);
        Assert.Equal("MARÍA FERNANDA LÓPEZ", resultado.Emisor);
    }

    [Fact]
    public async Task Validar_marca_el_vencido_y_no_responde_a_una_clave_incorrecta()
    {
        var servicio = new VerificationService();

        var vencido = await servicio.ValidarCertificadoAsync(new Certificado { Contenido = Apoyo.P12(vencido: true) }, Apoyo.Clave);
        // A wrong key returns null instead of a result or an exception.
        var otraClave = await servicio.ValidarCertificadoAsync(new Certificado { Contenido = Apoyo.P12() }, "otra");

        // An expired certificate still returns a result, marked expired and not valid.
        Assert.False(vencido!.Valido);
        Assert.True(vencido.Expirado);
        Assert.Null(otraClave);
    }
}
