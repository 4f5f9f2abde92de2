/*
 * Exercises the program's command-line switches and checks each one by its exit code and by fixed
 * lines of its output. The Sonda entry points are called through Apoyo.Consola, which hands back
 * the exit code and the captured console text, while switches such as --accesos and --captura go
 * through Apoyo.Programa. The rendering tests check the written image's pixel size by reading the
 * PNG header directly. Each test instance takes a fresh home folder from Apoyo.CasaNueva, and the
 * keychain test looks beneath it for leftovers.
 */
using Avalonia.Controls;
using Lanrelix.Sign.Desktop;
using Lanrelix.Sign.Desktop.Platform;
using Xunit;

namespace Lanrelix.Sign.Tests;

/// <summary>
/// Los conmutadores de la línea de órdenes: los que montan Avalonia por su cuenta corren en un
/// proceso aparte, como los corre el usuario; el resto, dentro de este.
/// </summary>
public class ConmutadoresTests
{
    /// <summary>
    /// Fresh home folder for this test instance; the keychain test checks that its store folder
    /// under it is left empty.
    /// </summary>
    private readonly string _casa = Apoyo.CasaNueva();

    /// <summary>
    /// Reads width and height straight from the PNG header: after the 8-byte signature, the 4-byte
    /// chunk length and the 4-byte IHDR type, bytes 16 to 23 hold the two values as big-endian
    /// 32-bit integers.
    /// </summary>
    private static (int Ancho, int Alto) MedidasDelPng(string ruta)
    {
        var cabecera = File.ReadAllBytes(ruta)[16..24];
        return (System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(cabecera),
                System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(cabecera.AsSpan(4)));
    }

    [Fact]
    public void Sonda_cuenta_las_paginas_y_escribe_la_primera_en_png()
    {
        // The test reads the first-page render from this fixed temp path, so a file left by an
        // earlier run is deleted first and the size check cannot pass on stale output.
        var png = Path.Combine(Path.GetTempPath(), "sonda-pdf.png");
        File.Delete(png);

        // The second argument is the render width: 300 here, which the PNG header must then
        // report.
        var (codigo, salida) = Apoyo.Consola(() => Sonda.Ejecutar([Apoyo.Pdf(paginas: 2), "300"]));

        Assert.Equal(0, codigo);
        Assert.Contains("páginas        : 2", salida);
        Assert.Contains("página 1       : 595 × 842 puntos", salida);
        Assert.Equal(300, MedidasDelPng(png).Ancho);
    }

    [Fact]
    public void Firmar_sale_con_0_si_verifica_con_4_si_no_firma_y_con_5_si_no_verifica()
    {
        var p12 = Apoyo.P12EnDisco();
        // The first run signs with the right key, and its output names the signed file on the line
        // that starts with "salida".
        var (bien, salida) = Apoyo.Consola(() => Sonda.Firmar([Apoyo.Pdf(), p12, Apoyo.Clave]));
        // Takes the text after the first ": " on that line as the path of the signed file.
        var firmado = salida.Split('\n').First(l => l.StartsWith("salida")).Split(": ")[1].Trim();
        var bytes = File.ReadAllBytes(firmado);
        // ASCII decoding yields one character per byte, so the string index is also the byte
        // offset; +8 lands on the digit inside "(Pagina 1)", and changing it makes the document
        // differ from what was signed.
        bytes[System.Text.Encoding.ASCII.GetString(bytes).IndexOf("(Pagina 1)", StringComparison.Ordinal) + 8] = (byte)'7';
        var alterado = Apoyo.Temporal("alterado.pdf");
        File.WriteAllBytes(alterado, bytes);

        // A wrong key must stop signing with code 4.
        var (mal, _) = Apoyo.Consola(() => Sonda.Firmar([Apoyo.Pdf(), p12, "otra"]));
        // Signing the altered file again with the right key must end with code 5 and a
        // verification line that reports it altered.
        var (noVerifica, deAlterado) = Apoyo.Consola(() => Sonda.Firmar([alterado, p12, Apoyo.Clave]));

        Assert.Equal((0, 4, 5), (bien, mal, noVerifica));
        Assert.Contains("verificar      : Documento válido · firma íntegra=True · sin alterar=True", salida);
        Assert.Contains("  firmante     : LÓPEZ MARÍA FERNANDA · 1712345678 · ", salida);
        Assert.Contains("verificar      : Documento alterado", deAlterado);
    }

    [Fact]
    public void Certificados_da_de_alta_abre_con_la_clave_y_borra_sin_dejar_nada_suelto()
    {
        var (codigo, salida) = Apoyo.Consola(() => Sonda.Certificados([Apoyo.P12EnDisco(), "Mi firma", Apoyo.Clave]));

        Assert.Equal(0, codigo);
        Assert.Contains("abrir con clave: ✅ MARÍA FERNANDA LÓPEZ", salida);
        Assert.EndsWith("se firma y se valida SIN carpeta\n", salida);
        // Running with no arguments lists what is stored, and zero proves that the run removed the
        // certificate it added.
        Assert.Contains("guardados      : 0", Apoyo.Consola(() => Sonda.Certificados([])).Salida);
    }

    [Fact]
    public void Llavero_escribe_lee_sobrescribe_y_borra_en_el_almacen()
    {
        var (codigo, salida) = Apoyo.Consola(() => Sonda.Llavero([Apoyo.P12EnDisco()]));

        Assert.Equal(0, codigo);
        foreach (var linea in new[] { "ida y vuelta   : IDÉNTICO", "sobrescribir   : OK", "borrar         : OK", "tras borrar    : no está, correcto" })
            Assert.Contains(linea, salida);
        // No file may remain in the store folder under the fresh home after the write, overwrite
        // and delete round.
        Assert.Empty(Directory.GetFiles(Path.Combine(_casa, ".config", "EasyKey", "almacen")));
    }

    [Fact]
    public Task Compartir_abre_la_carpeta_del_documento_y_no_hace_nada_sin_el() => Apoyo.EnPantalla(() =>
    {
        // A bare control serves as the anchor that Compartir.Documento takes alongside the path.
        var ancla = new Border();

        // An existing PDF opens its folder, while a missing path is answered with SinFichero
        // instead of an error.
        Assert.Equal(Compartir.Camino.AbrioLaCarpeta, Compartir.Documento(ancla, Apoyo.Pdf()));
        Assert.Equal(Compartir.Camino.SinFichero, Compartir.Documento(ancla, Apoyo.Temporal("no-existe.pdf")));
        return Task.CompletedTask;
    });

    [Fact]
    public void Accesos_comprueba_las_cinco_tarjetas_y_los_botones_del_paso_2()
    {
        // --accesos takes a two-page PDF and reports in its output whether the five cards navigate
        // and the four step-2 buttons respond.
        var (codigo, salida) = Apoyo.Programa("--accesos", Apoyo.Pdf(paginas: 2));

        Assert.Equal(0, codigo);
        Assert.Contains("los cinco accesos navegan", salida);
        Assert.Contains("los cuatro botones del paso 2 responden", salida);
    }

    [Fact]
    public async Task Captura_siembra_dos_certificados_pinta_su_pantalla_y_los_borra()
    {
        var png = Apoyo.Temporal("certificados.png");

        // --captura takes the PNG path, the screen to paint and, here, a .p12 to seed; the screen
        // is expected at 1440 × 900.
        var (codigo, salida) = Apoyo.Programa("--captura", png, "certificados", Apoyo.P12EnDisco());

        Assert.Equal(0, codigo);
        Assert.Contains("sembrados y borrados: 2 certificados de prueba", salida);
        Assert.Equal((1440, 900), MedidasDelPng(png));
        // Read back from this process, the certificate store must be empty, so the two seeded
        // entries were removed.
        Assert.Empty(await GestorDeCertificados.Nuevo().GetAllAsync());
    }

    [Fact]
    public void Captura_minima_pinta_la_ventana_de_firma()
    {
        var png = Apoyo.Temporal("minima.png");

        // The "minima" screen takes its size as WIDTHxHEIGHT, here 800 by 600, which the PNG
        // header must match.
        Assert.Equal(0, Apoyo.Programa("--captura", png, "minima", "800x600").Codigo);
        Assert.Equal((800, 600), MedidasDelPng(png));
    }

    [Fact]
    public void Un_conmutador_desconocido_nombra_las_opciones_y_sale_con_64()
    {
        // An unknown switch must exit with 64 and name the valid options, starting with --sonda.
        var (codigo, salida) = Apoyo.Programa("--nada");

        Assert.Equal(64, codigo);
        Assert.Contains("no conozco «--nada». Opciones: --sonda", salida);
    }
}
