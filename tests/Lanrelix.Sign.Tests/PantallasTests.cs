/*
 * Drives each screen of the main window, and the minimal signing window, headlessly inside
 * Apoyo.EnPantalla. Tests seed the certificate store through GestorDeCertificados, open a window
 * with AbrirAsync, and then act as a user would. They raise Click on named buttons, press Border
 * entries through PulsarParaProbar, set the key on CampoDeClave, or pick files in the managed file
 * dialog. Each state change is awaited with Apoyo.Hasta before asserting. Results are read from
 * named TextBlocks, from visible text, from the store, or from files written under the fresh home
 * folder.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Dialogs;
using Avalonia.Dialogs.Internal;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Lanrelix.Sign.Core.Models;
using Lanrelix.Sign.Core.Services;
using Lanrelix.Sign.Desktop;
using Lanrelix.Sign.Desktop.Controles;
using Lanrelix.Sign.Desktop.Pantallas;
using Lanrelix.Sign.Desktop.Platform;
using Xunit;

namespace Lanrelix.Sign.Tests;

/// <summary>Las pantallas tal como las monta VentanaPrincipal, sin pantalla física.</summary>
public class PantallasTests
{
    /// <summary>
    /// Fresh home per test instance; signed files land in its Desktop folder, where two tests open
    /// them.
    /// </summary>
    private readonly string _casa = Apoyo.CasaNueva();

    /// <summary>
    /// Stores an entry that points at a .p12 on disk; when vencido is set, both the .p12 and the
    /// entry's expiry date lie in the past.
    /// </summary>
    private static async Task GuardarAsync(string alias, bool vencido = false) =>
        await GestorDeCertificados.Nuevo().AddAsync(new Certificado
        {
            Alias = alias,
            NombreArchivo = "firma.p12",
            RutaArchivo = Apoyo.P12EnDisco(vencido),
            FechaExpiracion = vencido ? DateTime.Now.AddDays(-1) : null,
        });

    /// <summary>
    /// Shows a new main window, runs the given opener and waits until the current screen is of type
    /// T, then returns both for later steps.
    /// </summary>
    private static async Task<(VentanaPrincipal Ventana, T Pantalla)> AbrirAsync<T>(Action<VentanaPrincipal> abrir) where T : Control
    {
        var ventana = new VentanaPrincipal();
        ventana.Show();
        abrir(ventana);
        await Apoyo.Hasta(() => ventana.PantallaActual() is T);
        return (ventana, (T)ventana.PantallaActual()!);
    }

    /// <summary>
    /// Raises the routed Click event straight on the named Button, skipping pointer input; an
    /// unknown name ends in a NullReferenceException because of the null-forgiving access.
    /// </summary>
    private static void Pulsar(Control pantalla, string boton) =>
        pantalla.FindControl<Button>(boton)!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    private static string? Texto(Control pantalla, string nombre) => pantalla.FindControl<TextBlock>(nombre)!.Text;

    /// <summary>
    /// IsEffectivelyVisible also requires every ancestor to be visible, so text inside hidden
    /// panels is left out.
    /// </summary>
    private static IEnumerable<TextBlock> TextosVisibles(Control raiz) =>
        raiz.GetVisualDescendants().OfType<TextBlock>().Where(t => t.IsEffectivelyVisible);

    /// <summary>
    /// Loads a PDF, presses estampar, and waits for the step-3 panel to become visible.
    /// </summary>
    private static async Task AlPaso3Async(VentanaPrincipal ventana, Firmar firmar)
    {
        await ventana.FirmarAhora(Apoyo.Pdf());
        Pulsar(firmar, "estampar");
        await Apoyo.Hasta(() => firmar.FindControl<StackPanel>("paso3")!.IsVisible);
    }

    [Fact]
    public Task La_ventana_abre_en_Inicio_con_la_cuenta_y_cada_entrada_del_menu_abre_su_pantalla() => Apoyo.EnPantalla(async () =>
    {
        await GuardarAsync("Mi firma");
        var (ventana, inicio) = await AbrirAsync<Inicio>(_ => { });

        // The sidebar counter is awaited before the summary is read.
        await Apoyo.Hasta(() => Texto(ventana, "cuentaCertificados") == "1");
        Assert.Equal("1 certificado guardado", Texto(inicio, "resumenCertificados"));
        // The list ends on navInicio, so the loop also proves the way back to the start screen.
        foreach (var (entrada, pantalla) in new[]
                 {
                     ("navFirmar", typeof(Firmar)), ("navVerificar", typeof(Verificar)), ("navValidar", typeof(Validar)),
                     ("navCertificados", typeof(MisCertificados)), ("navObtener", typeof(ObtenTuFirma)), ("navInicio", typeof(Inicio)),
                 })
        {
            // Menu entries are Borders, not Buttons, so they go through the window's test hook
            // instead of a Click event.
            ventana.PulsarParaProbar(ventana.FindControl<Border>(entrada)!);
            Assert.IsType(pantalla, ventana.PantallaActual());
        }
    });

    [Fact]
    public Task Firmar_estampa_con_el_certificado_guardado_y_lleva_el_firmado_a_Verificar() => Apoyo.EnPantalla(async () =>
    {
        await GuardarAsync("Mi firma");
        var (ventana, firmar) = await AbrirAsync<Firmar>(v => v.AbrirFirmar());
        await ventana.FirmarAhora(Apoyo.Pdf(paginas: 2));
        // One press on anterior lands on page 1 of 2, so the viewer starts on the last page after
        // loading.
        ventana.PulsarParaProbar(firmar.FindControl<Border>("anterior")!);
        await Apoyo.Hasta(() => Texto(firmar, "rotuloPagina") == "Página 1 de 2");
        Pulsar(firmar, "estampar");
        await Apoyo.Hasta(() => firmar.FindControl<StackPanel>("paso3")!.IsVisible);
        // The seal goes on the page that was shown when estampar was pressed.
        Assert.Equal("Sello en la página 1 · listo para firmar", Texto(firmar, "dondeElSello"));

        firmar.FindControl<CampoDeClave>("clave")!.Clave = Apoyo.Clave;
        Pulsar(firmar, "firmar");
        await Apoyo.Hasta(() => firmar.FindControl<StackPanel>("resultado")!.IsVisible);

        Assert.Equal("Tu firma digital se estampó correctamente en documento-signed.pdf.", Texto(firmar, "detalleResultado"));
        // The signed copy is written to the Desktop folder of the fresh home, and its page 1
        // carries the signature annotation.
        using (var firmado = new iTextSharp.text.pdf.PdfReader(Path.Combine(_casa, "Desktop", "documento-signed.pdf")))
            Assert.NotNull(firmado.GetPageN(1).GetAsArray(iTextSharp.text.pdf.PdfName.Annots));
        ventana.PulsarParaProbar(firmar.FindControl<Border>("verificarFirmado")!);
        // Waits until Verificar is current and its volver control is visible before reading the
        // verdict.
        await Apoyo.Hasta(() => ventana.PantallaActual() is Verificar v && v.FindControl<Border>("volver")!.IsVisible);
        Assert.Equal("Firma válida", Texto(ventana.PantallaActual()!, "tituloEstado"));
    });

    [Fact]
    public Task Firmar_avisa_sin_certificado_con_uno_vencido_y_con_una_clave_incorrecta() => Apoyo.EnPantalla(async () =>
    {
        // With an empty store, pressing firmar must warn first.
        var (ventana, firmar) = await AbrirAsync<Firmar>(v => v.AbrirFirmar());
        await AlPaso3Async(ventana, firmar);
        Pulsar(firmar, "firmar");
        Assert.Equal("Elige primero un certificado.", Texto(firmar, "avisoTexto"));

        // The expired entry is stored first and a new window is opened; the expiry warning shows
        // that the list starts on it.
        await GuardarAsync("Firma anterior", vencido: true);
        await GuardarAsync("Mi firma");
        (ventana, firmar) = await AbrirAsync<Firmar>(v => v.AbrirFirmar());
        await AlPaso3Async(ventana, firmar);
        Pulsar(firmar, "firmar");
        Assert.Equal("Este certificado está vencido. Renuévalo para poder firmar.", Texto(firmar, "avisoTexto"));
        // Recursos.Pincel resolves the named brush for the screen; an expired certificate gets the
        // amber tint.
        Assert.Same(Recursos.Pincel(firmar, "TinteAmbar"), firmar.FindControl<Border>("aviso")!.Background);

        Border? segunda = null;
        // Certificate cards are Borders tagged with their index; Tag 1 is the second card, the
        // valid one.
        await Apoyo.Hasta(() => (segunda = firmar.GetVisualDescendants().OfType<Border>().FirstOrDefault(b => b.Tag is 1)) is not null);
        ventana.PulsarParaProbar(segunda!);
        firmar.FindControl<CampoDeClave>("clave")!.Clave = "otra";
        Pulsar(firmar, "firmar");
        // A wrong key is known only after the signing attempt, so the test waits for the message.
        await Apoyo.Hasta(() => Texto(firmar, "avisoTexto") == "Clave incorrecta. Verifica la clave de tu certificado.");
        // Key errors use the red tint, unlike the amber warning for expiry.
        Assert.Same(Recursos.Pincel(firmar, "TinteRojo"), firmar.FindControl<Border>("aviso")!.Background);
    });

    [Fact]
    public Task Verificar_da_el_veredicto_y_la_lista_de_firmantes() => Apoyo.EnPantalla(async () =>
    {
        var carpeta = Directory.CreateTempSubdirectory("lanrelix-firmados-").FullName;
        // The file is signed directly through SignatureService, outside the window, so the screen
        // only verifies it.
        var firmado = await new SignatureService(new CarpetaDeDatos(carpeta), carpeta)
            .FirmarAsync(FirmaTests.Solicitud(Apoyo.Pdf(), Apoyo.P12()), Apoyo.Clave);
        var (ventana, verificar) = await AbrirAsync<Verificar>(v => v.AbrirVerificar());

        await ventana.VerificarAhora(firmado.DocumentoFirmado!.Ruta!);
        Assert.Equal("Firma válida", Texto(verificar, "tituloEstado"));
        Assert.Equal("Firmantes (1)", Texto(verificar, "tituloFirmantes"));
        // Signer rows are awaited after the verdict.
        await Apoyo.Hasta(() => TextosVisibles(verificar).Any(t => t.Text == "LÓPEZ MARÍA FERNANDA"));
        Assert.Contains(TextosVisibles(verificar), t => t.Text!.StartsWith("Firmó el "));

        // An unsigned PDF is also reported as not valid.
        await ventana.VerificarAhora(Apoyo.Pdf());
        Assert.Equal("Firma no válida", Texto(verificar, "tituloEstado"));

        // Bytes agregados tras la firma: la firma sigue íntegra, pero no cubre todo el documento.
        File.AppendAllText(firmado.DocumentoFirmado.Ruta!, "% agregado\n");
        await ventana.VerificarAhora(firmado.DocumentoFirmado.Ruta!);
        Assert.Equal("Firma no válida", Texto(verificar, "tituloEstado"));
        // The signature is reported as intact and the document as altered at the same time.
        Assert.Contains(TextosVisibles(verificar), t => t.Text == "Íntegra");
        Assert.Contains(TextosVisibles(verificar), t => t.Text == "Alterado");
    });

    [Fact]
    public Task Validar_muestra_el_certificado_y_guarda_lo_que_leyo() => Apoyo.EnPantalla(async () =>
    {
        await GuardarAsync("Mi firma");
        var (_, validar) = await AbrirAsync<Validar>(v => v.AbrirValidar());
        // The selector picks the stored certificate by itself; the test waits for that before
        // setting the key.
        await Apoyo.Hasta(() => validar.FindControl<SelectorDeCertificado>("selector")!.Seleccionado is not null);

        validar.FindControl<CampoDeClave>("clave")!.Clave = Apoyo.Clave;
        Pulsar(validar, "botonValidar");
        await Apoyo.Hasta(() => validar.FindControl<Border>("resultado")!.IsVisible);

        Assert.Equal("Certificado válido", Texto(validar, "tituloEstado"));
        Assert.Contains(TextosVisibles(validar), t => t.Text == "1712345678");
        // Validating writes the issuer, cédula and expiry read from the .p12 back into the single
        // stored entry.
        var guardado = Assert.Single(await GestorDeCertificados.Nuevo().GetAllAsync());
        Assert.Equal(("MARÍA FERNANDA LÓPEZ", "1712345678"), (guardado.Emisor, guardado.Cedula));
        Assert.True(guardado.FechaExpiracion > DateTime.Now);
    });

    [Fact]
    public Task Validar_avisa_sin_certificado_y_con_una_clave_incorrecta() => Apoyo.EnPantalla(async () =>
    {
        var (_, validar) = await AbrirAsync<Validar>(v => v.AbrirValidar());
        Pulsar(validar, "botonValidar");
        await Apoyo.Hasta(() => Texto(validar, "avisoTexto") == "Elige primero un certificado.");

        await GuardarAsync("Mi firma");
        (_, validar) = await AbrirAsync<Validar>(v => v.AbrirValidar());
        await Apoyo.Hasta(() => validar.FindControl<SelectorDeCertificado>("selector")!.Seleccionado is not null);
        validar.FindControl<CampoDeClave>("clave")!.Clave = "otra";
        Pulsar(validar, "botonValidar");
        await Apoyo.Hasta(() => validar.FindControl<Border>("aviso")!.IsVisible);
        // This screen's wrong-key message is shorter than the one Firmar shows.
        Assert.Equal("Clave incorrecta", Texto(validar, "avisoTexto"));
        // A failed validation leaves the result card hidden.
        Assert.False(validar.FindControl<Border>("resultado")!.IsVisible);
    });

    [Fact]
    public Task Mis_certificados_muestra_cada_fichero_el_vencido_y_reordena_con_las_flechas() => Apoyo.EnPantalla(async () =>
    {
        var (_, vacia) = await AbrirAsync<MisCertificados>(v => v.AbrirCertificados());
        // With nothing stored, the empty-list text shows.
        await Apoyo.Hasta(() => vacia.FindControl<TextBlock>("vacio")!.IsVisible);

        await GuardarAsync("Primera");
        await GuardarAsync("Segunda", vencido: true);
        var (ventana, lista) = await AbrirAsync<MisCertificados>(v => v.AbrirCertificados());
        // Both rows show the file name, and only the expired one carries the Vencido badge.
        await Apoyo.Hasta(() => TextosVisibles(lista).Count(t => t.Text == "firma.p12") == 2);
        Assert.Single(TextosVisibles(lista), t => t.Text == "Vencido");

        await ventana.ReordenarAhora();
        // Reorder mode shows two arrow buttons per row, four for the two entries.
        await Apoyo.Hasta(() => lista.GetVisualDescendants().OfType<Button>().Count(b => b.Classes.Contains("flecha") && b.IsEffectivelyVisible) == 4);
        // Index 1 is the second arrow in visual order; the test then expects the first entry to
        // move down.
        var bajarLaPrimera = lista.GetVisualDescendants().OfType<Button>().Where(b => b.Classes.Contains("flecha")).ElementAt(1);
        Assert.True(bajarLaPrimera.IsEffectivelyEnabled);
        // Runs the arrow's command directly instead of simulating a click.
        bajarLaPrimera.Command!.Execute(null);

        // The new order is persisted: the store, read afresh, now lists Segunda first.
        await Apoyo.Hasta(() => GestorDeCertificados.Nuevo().GetAllAsync().Result[0].Alias == "Segunda");
    });

    /// <summary>Elige el fichero en el diálogo de archivos que abrió la ventana, como lo haría el usuario.</summary>
    private static async Task ElegirEnElDialogoAsync(Window ventana, string ruta)
    {
        await Apoyo.Hasta(() => ventana.OwnedWindows.Count == 1);
        var dialogo = (ManagedFileChooserViewModel)ventana.OwnedWindows[0].GetVisualDescendants().OfType<ManagedFileChooser>().First().DataContext!;
        dialogo.Navigate(Path.GetDirectoryName(ruta)!);
        ManagedFileChooserItemViewModel? fichero = null;
        await Apoyo.Hasta(() => (fichero = dialogo.Items.FirstOrDefault(i => i.Path == ruta)) is not null);
        dialogo.SelectSingleFile(fichero!);
    }

    [Fact]
    public Task La_ventana_minima_pone_el_sello_donde_se_pulsa_y_firma_con_el_p12_elegido() => Apoyo.EnPantalla(async () =>
    {
        // The minimal window is used on its own, without VentanaPrincipal.
        var ventana = new VentanaDeFirma();
        ventana.Show();
        Pulsar(ventana, "botonPdf");
        await ElegirEnElDialogoAsync(ventana, Apoyo.Pdf(paginas: 2));
        // As on the main screen, the two-page PDF opens on its last page.
        await Apoyo.Hasta(() => Texto(ventana, "rotuloPagina") == "página 2 de 2");
        Pulsar(ventana, "botonAnterior");
        // The page image must be rendered before it is clicked.
        await Apoyo.Hasta(() => Texto(ventana, "rotuloPagina") == "página 1 de 2" && ventana.FindControl<Image>("vistaPagina")!.Source is not null);

        var vista = ventana.FindControl<Image>("vistaPagina")!;
        // Bounds is in the parent's coordinates, so Center minus Position gives the centre inside
        // the image; TranslatePoint maps it to window coordinates for the headless MouseDown.
        ventana.MouseDown(vista.TranslatePoint(vista.Bounds.Center - vista.Bounds.Position, ventana)!.Value, MouseButton.Left);
        // Worked example: a click at the centre of the page image is shown as 0.50 across and 0.50
        // down on page 1.
        Assert.Equal("(0.50 · 0.50) en la página 1", Texto(ventana, "rotuloPosicion"));
        Assert.True(ventana.FindControl<Border>("marcaSello")!.IsVisible);

        Pulsar(ventana, "botonP12");
        await ElegirEnElDialogoAsync(ventana, Apoyo.P12EnDisco());
        await Apoyo.Hasta(() => Texto(ventana, "rotuloP12") == "firma.p12");
        var resultado = ventana.FindControl<SelectableTextBlock>("rotuloResultado")!;
        // The wrong key comes first, so the same window can then show a successful retry.
        ventana.FindControl<TextBox>("cajaClave")!.Text = "otra";
        Pulsar(ventana, "botonFirmar");
        await Apoyo.Hasta(() => resultado.Text == "❌ Clave incorrecta. Verifica la clave de tu certificado.");

        ventana.FindControl<TextBox>("cajaClave")!.Text = Apoyo.Clave;
        Pulsar(ventana, "botonFirmar");
        await Apoyo.Hasta(() => resultado.Text!.StartsWith("✅ documento-signed.pdf"));
        // The result text names the full output path under the fresh home's Desktop and includes
        // the verification summary.
        Assert.Contains(Path.Combine(_casa, "Desktop", "documento-signed.pdf"), resultado.Text);
        Assert.Contains("documento: Documento válido", resultado.Text);
        Assert.Contains("firmantes (1):", resultado.Text);
    });

    [Fact]
    public Task Obten_tu_firma_lista_los_cuatro_planes_con_su_impuesto_y_sus_distintivos() => Apoyo.EnPantalla(async () =>
    {
        var (_, obtener) = await AbrirAsync<ObtenTuFirma>(v => v.AbrirObtener());
        // Four "+ IVA" suffixes mean that all four plan rows have rendered.
        await Apoyo.Hasta(() => TextosVisibles(obtener).Count(t => t.Text == "+ IVA") == 4);

        // The plans are read from the ItemsControl's source as FilaDePlan rows.
        var planes = ((IEnumerable<FilaDePlan>)obtener.FindControl<ItemsControl>("planes")!.ItemsSource!).ToList();
        Assert.Equal(new[] { "1 año", "2 años", "3 años", "4 años" }, planes.Select(p => p.Vigencia));
        Assert.Equal(new[] { "$19,90", "$31,60", "$45,30", "$57,13" }, planes.Select(p => p.Precio));
        // Only two plans carry a badge, and they appear in this order.
        Assert.Equal(new[] { "Popular", "Mejor valor" },
            TextosVisibles(obtener).Select(t => t.Text).Where(t => t is "Popular" or "Mejor valor"));
        Assert.Equal("Los valores no incluyen IVA", Texto(obtener, "notaImpuestos"));
    });

    [Fact]
    public Task La_pastilla_de_actualizacion_abre_su_dialogo_que_no_reinicia_sin_descarga() => Apoyo.EnPantalla(async () =>
    {
        var (ventana, _) = await AbrirAsync<Inicio>(_ => { });
        // The update pill is hidden until it is shown, here through a test hook.
        Assert.False(ventana.FindControl<Border>("pastillaActualizar")!.IsVisible);

        ventana.EnsenarPastillaDePrueba();
        ventana.PulsarParaProbar(ventana.FindControl<Border>("pastillaActualizar")!);
        var dialogo = Assert.Single(ventana.OwnedWindows);
        // Finds a dialog button by its string Content.
        Button Boton(string texto) => dialogo.GetVisualDescendants().OfType<Button>().First(b => (string?)b.Content == texto);

        Boton("Descargar e instalar").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // After the download step, the restart button becomes visible.
        await Apoyo.Hasta(() => Boton("Reiniciar ahora").IsVisible);
        Boton("Reiniciar ahora").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

        // With nothing downloaded, the restart press reports a failure instead.
        Assert.Contains(TextosVisibles(dialogo), t => t.Text == "No se pudo actualizar");
        Assert.Contains(TextosVisibles(dialogo), t => t.Text == "No hay nada descargado.");
    });
}
