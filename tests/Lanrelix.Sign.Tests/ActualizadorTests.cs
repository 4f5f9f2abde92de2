/*
 * Checks Actualizador and Sonda.Pase only in cases where no published update channel has to
 * answer.
 */
using Lanrelix.Sign.Desktop;
using Lanrelix.Sign.Desktop.Servicios;
using Xunit;

namespace Lanrelix.Sign.Tests;

/// <summary>Las reglas del actualizador que valen sin un canal publicado.</summary>
public class ActualizadorTests
{
    [Fact]
    public void Pase_en_una_copia_sin_instalar_no_consulta_el_canal_y_sale_con_7()
    {
        // Sonda.Pase runs in this process, with standard output captured. It is given a local
        // address on port 9 as the channel, and the test expects exit code 7 with the channel
        // reported as not consulted.
        var (codigo, salida) = Apoyo.Consola(() => Sonda.Pase(["http://127.0.0.1:9"]));

        Assert.Equal(7, codigo);
        Assert.Contains("¿aplicable?    : NO", salida);
        Assert.Contains("resultado      : ⛔ NO se pudo mirar el canal", salida);
    }

    [Fact]
    public async Task Un_canal_en_blanco_no_busca_nada()
    {
        var actualizador = new Actualizador(" ");

        Assert.False(await actualizador.BuscarAsync());
        Assert.False(actualizador.Consultado);
        Assert.False(actualizador.Aplicable);
    }

    [Fact]
    public async Task Sin_una_busqueda_previa_no_se_descarga_ni_se_aplica_nada()
    {
        var actualizador = new Actualizador();

        // Download is attempted before any search, with a progress callback that does nothing.
        Assert.False(await actualizador.DescargarAsync(_ => { }));
        Assert.Equal("No hay nada descargado.", actualizador.AplicarYReiniciar());
    }
}
