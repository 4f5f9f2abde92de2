/*
 * Runs a wizard for signing a PDF. Step 1 takes a file from the system picker or a drag-and-drop,
 * step 2 previews one page with page and zoom controls, step 3 leads to signing, and a fourth view
 * shows the result. `_solicitud` holds the chosen document and stamp position across all steps,
 * and `_firmado` holds the signed result used by the verify, view and share actions. `Ir` switches
 * which step is visible. A document must be taken through `TomarDocumentoAsync` before
 * `PintarPaginaAsync` draws anything, because painting returns early while the document path is
 * blank.
 */
using System;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Lanrelix.Sign.Core.Models;
using Lanrelix.Sign.Core.Services;
using Lanrelix.Sign.Desktop.Controles;
using Lanrelix.Sign.Desktop.Platform;
using Lanrelix.Sign.Desktop.Services;

// ReSharper disable AsyncVoidMethod

namespace Lanrelix.Sign.Desktop.Pantallas;

public partial class Firmar : UserControl
{
    /// <summary>Que el usuario quiso abrir el resultado para mirarlo con Lanrelix.Verify.</summary>
    public event EventHandler<string>? PidioVerificar;

    /// <summary>Que se vuelve a la pantalla de entrada.</summary>
    public event EventHandler? PidioVolverAlInicio;

    /// <summary>
    /// Fixed display height of the page at zoom 100%; the width is derived from each page's own
    /// aspect ratio.
    /// </summary>
    private const double AltoDelPapel = 512;

    private readonly ICertificateService _certificados;
    private readonly ISignatureService _firma;
    private readonly IPdfRenderer _renderizador;

    /// <summary>
    /// Readonly, so it is mutated in place and never replaced; loading a new document overwrites
    /// its `Documento` and `Posicion`.
    /// </summary>
    private readonly SolicitudFirma _solicitud = new();
    /// <summary>
    /// Null until a signature succeeds; the verify and share handlers check it before acting.
    /// </summary>
    private ResultadoFirma? _firmado;

    /// <summary>
    /// `_pagina` is zero-based while `Posicion.Pagina` is one-based, hence the +1 wherever one is
    /// copied into the other.
    /// </summary>
    private int _pagina;
    private int _totalPaginas;
    /// <summary>
    /// Index into `Zooms`, not a zoom factor.
    /// </summary>
    private int _zoom;

    private bool _arrastrandoSello;
    private Point _agarre;

    public Firmar(ICertificateService certificados, ISignatureService firma, IPdfRenderer renderizador)
    {
        _certificados = certificados;
        _firma = firma;
        _renderizador = renderizador;
        // Must run before the lookups below: each uses `!`, so a missing control gives null and
        // the `+=` throws.
        ConstruirInterfaz(this);

        this.FindControl<Panel>("zonaSoltar")!.PointerPressed += async (_, _) => await ElegirAsync();
        this.FindControl<Border>("menosZoom")!.PointerPressed += async (_, _) => await CambiarZoomAsync(-1);
        this.FindControl<Border>("masZoom")!.PointerPressed += async (_, _) => await CambiarZoomAsync(1);
        this.FindControl<Border>("anterior")!.PointerPressed += async (_, _) => await CambiarPaginaAsync(-1);
        this.FindControl<Border>("siguiente")!.PointerPressed += async (_, _) => await CambiarPaginaAsync(1);

        this.FindControl<Button>("atras2")!.Click += (_, _) => Ir(1);
        this.FindControl<Button>("estampar")!.Click += async (_, _) => await AlPaso3Async();
        this.FindControl<Button>("atras3")!.Click += (_, _) => Ir(2);
        this.FindControl<Button>("cancelar")!.Click += (_, _) => PidioVolverAlInicio?.Invoke(this, EventArgs.Empty);
        this.FindControl<Button>("firmar")!.Click += async (_, _) => await FirmarAsync();

        this.FindControl<Button>("volverAFirmar")!.Click += async (_, _) => await VolverAFirmarAsync();
        this.FindControl<Border>("alInicio")!.PointerPressed += (_, _) => PidioVolverAlInicio?.Invoke(this, EventArgs.Empty);
        this.FindControl<Border>("verificarFirmado")!.PointerPressed += (_, _) =>
        {
            // Does nothing until a signed document with a path exists.
            if (_firmado?.DocumentoFirmado?.Ruta is { } ruta) PidioVerificar?.Invoke(this, ruta);
        };
        this.FindControl<Border>("verDocumento")!.PointerPressed += (_, _) => AbrirFirmado();
        this.FindControl<Border>("compartir")!.PointerPressed += (remitente, _) =>
        {
            // The sender must be a `Control` so the share action has something to anchor to.
            if (_firmado?.DocumentoFirmado?.Ruta is { } ruta && remitente is Control origen)
                Compartir.Documento(origen, ruta);
        };

        PrepararArrastreDelSello();
        PrepararSoltarPdf();
    }

    /// <summary>
    /// Wires default service implementations when no services are passed in.
    /// </summary>
    public Firmar() : this(
        GestorDeCertificados.Nuevo(),
        ServicioDeFirma.Nuevo(),
        new PdfRenderer())
    { }

    /// <summary>Vuelve al comienzo para firmar otro documento.</summary>
    public void Reiniciar()
    {
        // Only the result and password are cleared; the previous document and position stay in
        // `_solicitud` until another file is taken.
        _firmado = null;
        this.FindControl<CampoDeClave>("clave")!.Limpiar();
        Ir(1);
    }

    /// <summary>
    /// Steps 1–3 are wizard panels and 4 is the result view, which also hides the step header.
    /// </summary>
    private void Ir(int paso)
    {
        this.FindControl<StackPanel>("paso1")!.IsVisible = paso == 1;
        this.FindControl<StackPanel>("paso2")!.IsVisible = paso == 2;
        this.FindControl<StackPanel>("paso3")!.IsVisible = paso == 3;
        this.FindControl<StackPanel>("resultado")!.IsVisible = paso == 4;
        this.FindControl<Grid>("pasos")!.IsVisible = paso <= 3;

        for (var i = 1; i <= 3; i++)
        {
            // Every step up to the current one is coloured active; for example, `Ir(2)` colours
            // bars 1 and 2, and only label 2 turns SemiBold. With 4, all three are active and no
            // label is current.
            var activo = i <= paso;
            this.FindControl<Border>($"barra{i}")!.Background = activo ? SolidColorBrush.Parse("#96FF01") : Recursos.Pincel(this, "Borde");
            this.FindControl<Border>($"numero{i}")!.Background = activo ? SolidColorBrush.Parse("#96FF01") : Recursos.Pincel(this, "Superficie2");
            this.FindControl<TextBlock>($"numeroTexto{i}")!.Foreground = activo ? SolidColorBrush.Parse("#012842") : Recursos.Pincel(this, "Texto3");

            var rotulo = this.FindControl<TextBlock>($"rotulo{i}")!;
            rotulo.FontWeight = i == paso ? FontWeight.SemiBold : FontWeight.Medium;
            rotulo.Foreground = Recursos.Pincel(this, i == paso ? "Texto" : "Texto3");
        }
    }

    /// <summary>Soltar el PDF sobre la zona de arriba lo toma como si se hubiera elegido.</summary>
    private void PrepararSoltarPdf()
    {
        var zona = this.FindControl<Panel>("zonaSoltar")!;
        // Without this, the drag events below are never raised on the zone.
        DragDrop.SetAllowDrop(zona, true);

        zona.AddHandler(DragDrop.DragOverEvent, (_, e) =>
        {
            // No file-type check here, so any drag highlights the zone; filtering happens only on
            // drop.
            e.DragEffects = DragDropEffects.Copy;
            Resaltar(true);
        });
        zona.AddHandler(DragDrop.DragLeaveEvent, (_, _) => Resaltar(false));
        zona.AddHandler(DragDrop.DropEvent, async (_, e) =>
        {
            Resaltar(false);

            // Only the first dropped file is used; a null anywhere in the chain, or a non-.pdf
            // extension, is silently ignored.
            var ruta = e.DataTransfer?.TryGetFiles()?.FirstOrDefault()?.Path.LocalPath;
            if (ruta is not null && ruta.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
                await TomarDocumentoAsync(ruta);
        });
    }

    private void Resaltar(bool encima)
    {
        var marco = this.FindControl<Avalonia.Controls.Shapes.Rectangle>("marcoSoltar")!;
        marco.Stroke = encima ? SolidColorBrush.Parse("#96FF01") : Recursos.Pincel(this, "Borde");
        marco.Fill = Recursos.Pincel(this, encima ? "TinteLima" : "Superficie2");
    }

    /// <summary>Abre el selector del sistema (NSOpenPanel, GtkFileChooser, IFileDialog).</summary>
    private async System.Threading.Tasks.Task ElegirAsync()
    {
        // When not attached to a window, there is no storage provider, so nothing happens.
        if (TopLevel.GetTopLevel(this) is not { } ventana) return;

        var elegidos = await ventana.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Elige el PDF",
            AllowMultiple = false,
            FileTypeFilter = [new FilePickerFileType("PDF") { Patterns = ["*.pdf"] }]
        });

        // Cancelling the picker yields an empty list.
        if (elegidos.Count > 0) await TomarDocumentoAsync(elegidos[0].Path.LocalPath);
    }

    /// <summary>Carga un PDF directamente (lo usan las pruebas).</summary>
    public System.Threading.Tasks.Task TomarDocumentoParaProbar(string ruta) => TomarDocumentoAsync(ruta);

    private async System.Threading.Tasks.Task TomarDocumentoAsync(string ruta)
    {
        // `FileInfo.Length` throws `FileNotFoundException` if the file does not exist.
        var info = new FileInfo(ruta);
        _solicitud.Documento = new DocumentoPdf
        {
            NombreArchivo = info.Name,
            Ruta = info.FullName,
            Tamano = info.Length,
        };

        _totalPaginas = _renderizador.GetPageCount(ruta);
        // With 0 pages, `Math.Max` keeps the index at 0 instead of -1.
        _pagina = Math.Max(0, _totalPaginas - 1); // abajo, que es donde suelen firmar
        // The stamp starts at X = Y = 0.5 on the last page.
        _solicitud.Posicion = new FirmaPosicion { X = 0.5, Y = 0.5, Pagina = _pagina + 1 };

        Ir(2);
        await PintarPaginaAsync();
    }

    private async System.Threading.Tasks.Task CambiarPaginaAsync(int salto)
    {
        // No document loaded yet.
        if (_totalPaginas == 0) return;

        // Stops at either end; for example, index 2 of 3 pages plus 1 stays at 2.
        _pagina = Math.Clamp(_pagina + salto, 0, _totalPaginas - 1);
        // The stamp goes on the page being shown, even if it is not dragged again.
        _solicitud.Posicion.Pagina = _pagina + 1;
        await PintarPaginaAsync();
    }

    private async System.Threading.Tasks.Task CambiarZoomAsync(int salto)
    {
        // The index changes even with no document loaded; painting then just returns.
        _zoom = Math.Clamp(_zoom + salto, 0, Zooms.Length - 1);
        await PintarPaginaAsync();
    }

    private async System.Threading.Tasks.Task PintarPaginaAsync()
    {
        var ruta = _solicitud.Documento.Ruta;
        if (string.IsNullOrWhiteSpace(ruta)) return;

        this.FindControl<TextBlock>("rotuloPagina")!.Text = $"Página {_pagina + 1} de {_totalPaginas}";
        this.FindControl<TextBlock>("rotuloZoom")!.Text = $"{Zooms[_zoom] * 100:0}%";

        // La hoja se muestra a 512px de alto: así cabe siempre, venga el PDF
        // apaisado o vertical. El ancho se calcula a mano conservando la relación del propio PDF.
        var (anchoPdf, altoPdf) = _renderizador.GetPageSize(ruta, _pagina);
        // A zero page height would divide by zero, so a fixed fallback ratio is used.
        var ratio = altoPdf > 0 ? anchoPdf / altoPdf : 595d / 842;

        var anchoAjustado = AltoDelPapel * ratio;          // el ancho que tendrá a zoom 100%
        // For example, with ratio 595/842 the adjusted width is about 361.8; at factor 1 that
        // gives 361.8 × 2 ≈ 724 pixels.
        var pixeles = (int)Math.Round(anchoAjustado * Zooms[_zoom] * 2); // ×2 para que no se vea borroso

        var png = await _renderizador.RenderPageAsync(ruta, _pagina, pixeles);
        // A failed render leaves the previous page on screen.
        if (png is null) return;

        using var flujo = new MemoryStream(png);
        var imagen = new Bitmap(flujo);

        var pdf = this.FindControl<Image>("paginaPdf")!;
        // The new bitmap is set before the old one is disposed, so the `Image` never refers to a
        // disposed bitmap.
        var anterior = pdf.Source as Bitmap;
        pdf.Source = imagen;
        anterior?.Dispose();
        pdf.Width = anchoAjustado * Zooms[_zoom];
        // The height follows the rendered bitmap's own pixel ratio, not the PDF page size.
        pdf.Height = pdf.Width * imagen.PixelSize.Height / imagen.PixelSize.Width;

        var lienzo = this.FindControl<Canvas>("lienzoSello")!;
        // The stamp canvas is sized to match the image so that stamp coordinates line up with the
        // page.
        lienzo.Width = pdf.Width;
        lienzo.Height = pdf.Height;

        // Runs last, once the image and canvas have their new sizes.
        ColocarSello();
    }
}
