/*
 * Lets the user pick or drop a PDF, shows a preview of one page with previous and next paging, and
 * fills a status header, a detail sheet and a signer list from the verification result. Rendering
 * and verification come from the two injected services. MostrarAsync is the shared entry for the
 * picker and for drops: it swaps the drop zone for the result grid, stores the path and page count
 * that PasarAsync and PintarPaginaAsync read, draws a page, and only then awaits verification and
 * hands the result to Pintar. Reiniciar brings back the drop zone.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Lanrelix.Sign.Core.Models;
using Lanrelix.Sign.Core.Services;
using Lanrelix.Sign.Desktop.Services;

namespace Lanrelix.Sign.Desktop.Pantallas;

/// <summary>
/// Comprueba si un PDF está firmado, sin salir de Lanrelix-Sign.
/// </summary>
public partial class Verificar : UserControl
{
    private readonly IVerificationService _verificacion;
    private readonly IPdfRenderer _renderizador;

    /// <summary>
    /// Stays null until a document is shown; while it is null, paging and page painting do nothing.
    /// </summary>
    private string? _ruta;
    private int _paginas;
    /// <summary>
    /// Zero-based index of the page in the preview, kept within 0 to _paginas - 1 by PasarAsync.
    /// </summary>
    private int _pagina;

    public Verificar(IVerificationService verificacion, IPdfRenderer renderizador)
    {
        _verificacion = verificacion;
        _renderizador = renderizador;
        InitializeComponent();

        // Clicking the drop zone or the "cambiar" text both open the same file picker.
        this.FindControl<Panel>("zonaSoltar")!.PointerPressed +=
            async (_, _) => await ElegirAsync();
        this.FindControl<TextBlock>("cambiar")!.PointerPressed +=
            async (_, _) => await ElegirAsync();
        this.FindControl<Border>("volver")!.PointerPressed +=
            (_, _) => PidioVolver?.Invoke(this, EventArgs.Empty);
        this.FindControl<Border>("paginaAnterior")!.PointerPressed +=
            async (_, _) => await PasarAsync(-1);
        this.FindControl<Border>("paginaSiguiente")!.PointerPressed +=
            async (_, _) => await PasarAsync(1);

        // Arrastrar un PDF encima de la zona también vale como elegirlo.
        var zona = this.FindControl<Panel>("zonaSoltar")!;
        // Without this flag the zone raises none of the drag events handled below.
        DragDrop.SetAllowDrop(zona, true);

        zona.AddHandler(DragDrop.DragOverEvent, (_, e) =>
        {
            // Each DragOver accepts the drag as a copy and turns the highlight on, which DragLeave
            // or Drop turn off again.
            e.DragEffects = DragDropEffects.Copy;
            Resaltar(true);
        });
        zona.AddHandler(DragDrop.DragLeaveEvent, (_, _) => Resaltar(false));
        zona.AddHandler(DragDrop.DropEvent, async (_, e) =>
        {
            Resaltar(false);
            // Only the first dropped file is used, and it is ignored unless its name ends in .pdf
            // in any letter case; the highlight is already cleared either way.
            var archivo = e.DataTransfer?.TryGetFiles()?.FirstOrDefault()?.Path.LocalPath;
            if (archivo is not null && archivo.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
                await MostrarAsync(archivo);
        });
    }

    /// <summary>
    /// Builds the concrete services itself, so the view can be created without a caller supplying
    /// them.
    /// </summary>
    public Verificar() : this(new VerificationService(), new PdfRenderer()) { }

    /// <summary>
    /// La vista no sabe a dónde se vuelve: salir la decide quien la abre.
    /// </summary>
    public event EventHandler? PidioVolver;

    /// <summary>
    /// Solo cuando el llamador pueda regresar (el editor). Abierta sola, que
    /// salir cierre la ventana, volver no lleva a ninguna parte.
    /// </summary>
    public void OfrecerVolver(bool si) =>
        this.FindControl<Border>("volver")!.IsVisible = si;

    /// <summary>
    /// Devuelve la vista al punto de partida, por si se reutiliza.
    /// </summary>
    public void Reiniciar()
    {
        this.FindControl<Panel>("zonaSoltar")!.IsVisible = true;
        this.FindControl<Grid>("conResultado")!.IsVisible = false;
        // Also hides the back button, so a caller that reuses the view has to call
        // OfrecerVolver(true) again.
        OfrecerVolver(false);
    }

    private void Resaltar(bool encima)
    {
        var marco = this.FindControl<Rectangle>("marcoSoltar")!;
        // On hover the stroke is a fixed lime colour; otherwise both brushes come from named
        // resources.
        marco.Stroke = encima ? SolidColorBrush.Parse("#96FF01") : Recursos.Pincel(this, "Borde");
        marco.Fill = Recursos.Pincel(this, encima ? "TinteLima" : "Superficie2");
    }

    private async Task ElegirAsync()
    {
        // Null when the control is not attached to a window, in which case no picker opens.
        var ventana = TopLevel.GetTopLevel(this);
        if (ventana is null)
            return;

        var elegidos = await ventana.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Elige el PDF firmado",
            AllowMultiple = false,
            FileTypeFilter = new[]
            {
                new FilePickerFileType("PDF") { Patterns = new[] { "*.pdf" } }
            }
        });

        // A cancelled picker returns an empty list, which leaves the view as it was.
        if (elegidos.Count > 0)
            await MostrarAsync(elegidos[0].Path.LocalPath);
    }

    public async Task MostrarAsync(string ruta)
    {
        // The size is read from disk here, so the path must point to an existing file.
        var info = new FileInfo(ruta);
        var documento = new DocumentoPdf
        {
            NombreArchivo = info.Name,
            Ruta = info.FullName,
            Tamano = info.Length
        };

        this.FindControl<Panel>("zonaSoltar")!.IsVisible = false;
        this.FindControl<Grid>("conResultado")!.IsVisible = true;
        this.FindControl<TextBlock>("nombreDocumento")!.Text = info.Name;

        _ruta = ruta;
        _paginas = _renderizador.GetPageCount(ruta);
        // Opens on the last page: with 5 pages _pagina is 4; with a count of 0, Math.Max keeps it
        // at 0 instead of -1.
        _pagina = Math.Max(0, _paginas - 1);
        // The preview is painted before verification is awaited, so the page appears while the
        // check is still running.
        await PintarPaginaAsync();

        Pintar(await _verificacion.VerificarDocumentoAsync(documento));
    }

    private async Task PasarAsync(int cuanto)
    {
        var hasta = _pagina + cuanto;
        // Out-of-range steps are dropped: at index 0 a step of -1 gives -1, and with 3 pages at
        // index 2 a step of +1 gives 3, both ignored.
        if (_ruta is null || hasta < 0 || hasta >= _paginas)
            return;

        _pagina = hasta;
        await PintarPaginaAsync();
    }

    private async Task PintarPaginaAsync()
    {
        if (_ruta is null)
            return;

        var png = await _renderizador.RenderPageAsync(_ruta, _pagina, 560);
        // If rendering yields nothing, the previous image stays, but the page labels and buttons
        // below are still updated.
        if (png is not null)
        {
            using var stream = new MemoryStream(png);
            var vista = this.FindControl<Image>("vistaPrevia")!;
            // The old bitmap is disposed only after the new one is assigned, so the Image never
            // points at a disposed bitmap.
            var anterior = vista.Source as Bitmap;
            vista.Source = new Bitmap(stream);
            anterior?.Dispose();
        }

        // Paging controls are shown only for documents with more than one page.
        this.FindControl<Grid>("paginacion")!.IsVisible = _paginas > 1;
        this.FindControl<TextBlock>("cuentaDePaginas")!.Text = $"Página {_pagina + 1} de {_paginas}";
        Apagar("paginaAnterior", _pagina == 0);
        // With a single page both conditions hold, so both buttons carry the "apagado" class.
        Apagar("paginaSiguiente", _pagina >= _paginas - 1);
    }

    private void Apagar(string nombre, bool apagado) =>
        this.FindControl<Border>(nombre)!.Classes.Set("apagado", apagado);

    private void Pintar(ResultadoVerificacion r)
    {
        // This one flag drives the header colours, the icon, the title and the Certificado row.
        var valido = r.DocumentoValido;

        var cabecera = this.FindControl<Border>("cabecera")!;
        cabecera.Background = Recursos.Pincel(this, valido ? "TinteLima" : "TinteRojo");
        this.FindControl<Border>("circulo")!.Background = SolidColorBrush.Parse(valido ? "#96FF01" : "#E5534B");

        var icono = this.FindControl<Controles.Icono>("iconoEstado")!;
        icono.Data = Recursos.Geometria(this, valido ? "IconoCheck" : "IconoEquis");
        icono.Stroke = valido ? SolidColorBrush.Parse("#012842") : Brushes.White;

        this.FindControl<TextBlock>("tituloEstado")!.Text = valido ? "Firma válida" : "Firma no válida";
        var sub = this.FindControl<TextBlock>("subEstado")!;
        sub.Text = r.DetalleEstado;
        sub.Foreground = Recursos.Pincel(this, valido ? "Correcto" : "Malo");

        // Only the first signer feeds the detail sheet; with no signers every signer row shows a
        // dash.
        var firmante = r.Firmantes.FirstOrDefault();

        // Each tuple is label, text, whether it is drawn as a status pill, and whether that pill
        // is good; rows that are not pills pass true, which FilaDeDato does not use.
        var filas = new[]
        {
            ("Integridad de la firma", r.IntegridadFirma ? "Íntegra" : "Comprometida", true, r.IntegridadFirma),
            ("Integridad del documento", r.IntegridadDocumento ? "Sin alteraciones" : "Alterado", true, r.IntegridadDocumento),
            ("Certificado", valido ? "Válido" : "Por revisar", true, valido),
            ("Sellado de tiempo", firmante?.SelladoTiempo is { } t ? $"{t:dd MMM yyyy HH:mm}" : "—", false, true),
            ("Nombres", firmante?.Nombres ?? "—", false, true),
            ("Apellidos", firmante?.Apellidos ?? "—", false, true),
            ("Cédula", firmante?.Cedula ?? "—", false, true),
            ("Emisor", firmante?.Emisor ?? "—", false, true),
            ("Entidad certificadora", firmante?.EntidadCertificadora ?? "—", false, true),
            ("Fecha de firma", firmante is null ? "—" : $"{firmante.FechaFirma:dd MMM yyyy}", false, true)
        };

        var datos = this.FindControl<StackPanel>("datos")!;
        // Cleared first so that showing another document does not stack rows under the old ones.
        datos.Children.Clear();
        for (var i = 0; i < filas.Length; i++)
            datos.Children.Add(FilaDeDato(filas[i], i == filas.Length - 1));

        // The card is hidden when there are no signers, though its title is still set to "(0)".
        this.FindControl<Border>("tarjetaFirmantes")!.IsVisible = r.Firmantes.Count > 0;
        this.FindControl<TextBlock>("tituloFirmantes")!.Text = $"Firmantes ({r.Firmantes.Count})";
        this.FindControl<ItemsControl>("firmantes")!.ItemsSource =
            r.Firmantes.Select((f, i) =>
            {
                var iniciales = Iniciales(f.NombreCompleto);
                return new FilaDeFirmante(
                    iniciales,
                    f.NombreCompleto,
                    $"Firmó el {f.FechaFirma:dd MMM yyyy} · {f.FechaFirma:HH:mm}",
                    f.EstadoTexto,
                    Recursos.Pincel(this, f.FirmaValida ? "TinteVerde" : "TinteRojo"),
                    Recursos.Pincel(this, f.FirmaValida ? "Correcto" : "Malo"),
                    i == r.Firmantes.Count - 1 ? Brushes.Transparent : Recursos.Pincel(this, "Borde"));
            }).ToList();
    }

    private static string Iniciales(string nombre)
    {
        // Uses up to the first two words: "ana maría pérez" gives "AM", "ana" gives "A", and a
        // blank name gives "?".
        var partes = nombre.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (partes.Length == 0)
            return "?";
        return partes.Length == 1
            ? partes[0][..1].ToUpperInvariant()
            : string.Concat(partes[0][..1], partes[1][..1]).ToUpperInvariant();
    }

    /// <summary>
    /// Una fila de la ficha. El estado va como píldora, no como palabra suelta:
    /// así el "válida / no válida" se lee de un vistazo al recorrer la columna.
    /// </summary>
    private Control FilaDeDato((string Nombre, string Valor, bool Estado, bool Bueno) f, bool ultima)
    {
        Control valor;
        // Plain values are trimmed with an ellipsis and keep the full text in a tooltip.
        if (!f.Estado)
        {
            valor = new TextBlock
            {
                Text = f.Valor,
                Classes = { "valor" },
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
                [ToolTip.TipProperty] = f.Valor
            };
        }
        else
        {
            // The large corner radius rounds the ends fully whatever the pill's height.
            valor = new Border
            {
                Background = Recursos.Pincel(this, f.Bueno ? "TinteVerde" : "TinteRojo"),
                CornerRadius = new CornerRadius(999),
                Padding = new Thickness(11, 4),
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = f.Valor,
                    FontSize = 11.5,
                    FontWeight = FontWeight.Bold,
                    Foreground = Recursos.Pincel(this, f.Bueno ? "Correcto" : "Malo")
                }
            };
        }

        var fila = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        var etiqueta = new TextBlock
        {
            Text = f.Nombre,
            Classes = { "dato" },
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 12, 0)
        };
        Grid.SetColumn(etiqueta, 0);
        Grid.SetColumn(valor, 1);

        // The pill is pushed right so it hugs its text, while plain text fills the value column.
        if (valor is Border b)
            b.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right;

        fila.Children.Add(etiqueta);
        fila.Children.Add(valor);

        return new Border
        {
            Padding = new Thickness(0, 13),
            BorderThickness = new Thickness(0, 0, 0, ultima ? 0 : 1),
            BorderBrush = Recursos.Pincel(this, "Borde"),
            Child = fila
        };
    }
}
