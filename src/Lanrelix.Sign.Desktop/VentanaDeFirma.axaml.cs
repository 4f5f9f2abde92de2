/*
 * Collects a PDF, a PKCS#12 certificate and a stamp position into one shared request, previews PDF
 * pages, and signs and then verifies the result. The two pickers and the click handler each fill
 * part of `_solicitud` and call `Revisar`, which enables signing only when both a document path
 * and a certificate are present. Page navigation re-renders the preview and hides the stamp
 * marker. `FirmarAsync` reads the password only at that moment, sends the request to the signing
 * service, then passes the signed document to the verification service and prints its status and
 * signers.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Lanrelix.Sign.Core.Models;
using Lanrelix.Sign.Core.Services;
using Lanrelix.Sign.Desktop.Platform;
using Lanrelix.Sign.Desktop.Services;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Lanrelix.Sign.Desktop
{
    /// <summary>
    /// Ventana de firma del escritorio: una sola página.
    ///
    /// Lee el PDF y el .p12, coloca el sello en el punto X,Y donde el usuario
    /// haga clic sobre la vista de la página, pide la clave solo al pulsar Firmar
    /// y verifica el resultado con <see cref="IVerificationService"/>.
    /// </summary>
    public partial class VentanaDeFirma : Window
    {
        private readonly IPdfRenderer _renderizador = new PdfRenderer();
        private readonly IVerificationService _verificacion = new VerificationService();
        private readonly ISignatureService _firma;
        /// <summary>
        /// The one request object that every handler mutates in place; `FirmarAsync` sends it
        /// exactly as the pickers and the click left it.
        /// </summary>
        private readonly SolicitudFirma _solicitud = new();
        /// <summary>
        /// Zero-based page index for rendering; the 1-based page number is derived from it when
        /// shown or stored.
        /// </summary>
        private int _pagina;
        private int _totalPaginas;
        /// <summary>
        /// Set for the duration of `FirmarAsync` so that `Revisar` cannot re-enable the button
        /// while a signing is pending.
        /// </summary>
        private bool _firmando;

        public VentanaDeFirma()
        {
            InitializeComponent();
            // `_firma` is readonly, so the platform factory must be called here in the
            // constructor.
            _firma = Desktop.Platform.ServicioDeFirma.Nuevo();

            // Each handler is an async lambda, so the window stays responsive while pickers and
            // rendering are awaited.
            this.FindControl<Button>("botonPdf").Click += async (_, _) => await ElegirPdfAsync();
            this.FindControl<Button>("botonP12").Click += async (_, _) => await ElegirP12Async();
            this.FindControl<Button>("botonFirmar").Click += async (_, _) => await FirmarAsync();
            this.FindControl<Button>("botonAnterior").Click += async (_, _) => await CambiarPaginaAsync(-1);
            this.FindControl<Button>("botonSiguiente").Click += async (_, _) => await CambiarPaginaAsync(1);

            this.FindControl<Image>("vistaPagina").PointerPressed += ColocarSello;
        }

        private async Task ElegirPdfAsync()
        {
            var resultado = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Elige el PDF",
                AllowMultiple = false,
                FileTypeFilter = new FilePickerFileType[] { new("PDF") { Patterns = new[] { "*.pdf" } } }
            });

            // An empty result means the picker was cancelled, and the current document is kept.
            if (resultado.Count == 0)
            {
                return;
            }

            var ruta = resultado[0].Path.LocalPath;
            var info = new FileInfo(ruta);

            _solicitud.Documento = new DocumentoPdf
            {
                NombreArchivo = info.Name,
                Ruta = ruta,
                Tamano = info.Length
            };
            // El sello colocado en el documento anterior no vale para este: vuelve al centro.
            _solicitud.Posicion = new FirmaPosicion();
            this.FindControl<TextBlock>("rotuloPosicion").Text = "centro (0,50 · 0,50)";

            _totalPaginas = _renderizador.GetPageCount(ruta);
            // The preview opens on the last page; with zero pages the index stays at 0.
            _pagina = Math.Max(0, _totalPaginas - 1);

            this.FindControl<TextBlock>("rotuloPdf").Text =
                $"{info.Name} · {_solicitud.Documento.TamanoLegible} · {_totalPaginas} pág.";

            await PintarPaginaAsync();
            Revisar();
        }

        private async Task CambiarPaginaAsync(int salto)
        {
            if (_totalPaginas == 0)
            {
                return;
            }
            // Keeps the index in range, e.g. with 3 pages at index 2, a step of +1 gives Clamp(3,
            // 0, 2) = 2.
            _pagina = Math.Clamp(_pagina + salto, 0, _totalPaginas - 1);
            await PintarPaginaAsync();
        }

        private async Task PintarPaginaAsync()
        {
            var ruta = _solicitud.Documento.Ruta;
            if (string.IsNullOrWhiteSpace(ruta))
            {
                return;
            }

            this.FindControl<TextBlock>("rotuloPagina").Text = $"página {_pagina + 1} de {_totalPaginas}";
            // A marker placed on the previous page would be misleading, so it is hidden on every
            // repaint even when the stored position still points at another page.
            this.FindControl<Border>("marcaSello").IsVisible = false;

            var png = await _renderizador.RenderPageAsync(ruta, _pagina, 1200);

            // If rendering yields nothing, the previous bitmap stays on screen.
            if (png is null)
            {
                return;
            }

            using var flujo = new MemoryStream(png);
            var vista = this.FindControl<Image>("vistaPagina");
            var anterior = vista.Source as Avalonia.Media.Imaging.Bitmap;
            // The new bitmap is assigned before the old one is disposed, so the `Image` never
            // holds a disposed source.
            vista.Source = new Avalonia.Media.Imaging.Bitmap(flujo);
            anterior?.Dispose();
        }

        private async Task ElegirP12Async()
        {
            var resultado = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Elige el certificado",
                AllowMultiple = false,
                FileTypeFilter = new FilePickerFileType[] { new("PKCS#12") { Patterns = new[] { "*.p12", "*.pfx" } } }
            });

            if (resultado.Count == 0)
            {
                return;
            }
            var ruta = resultado[0].Path.LocalPath;

            // Only path-derived metadata is stored; the certificate file itself is not opened
            // until signing.
            _solicitud.Certificado = new Certificado
            {
                Alias = Path.GetFileNameWithoutExtension(ruta),
                NombreArchivo = Path.GetFileName(ruta),
                RutaArchivo = ruta
            };
            this.FindControl<TextBlock>("rotuloP12").Text = Path.GetFileName(ruta);
            Revisar();
        }

        /// <summary>
        /// Convierte el clic en coordenadas relativas de la página (0..1) y, si cae
        /// dentro de la hoja, guarda la posición y coloca la marca del sello.
        /// </summary>
        private void ColocarSello(object? remitente, PointerPressedEventArgs e)
        {
            var vista = this.FindControl<Image>("vistaPagina");

            if (vista.Source is null)
            {
                return;
            }

            var pulso = e.GetPosition(vista);
            var hoja = vista.Source.Size;

            // The page is fitted uniformly and centered, so the click must be mapped through the
            // scale and letterbox offset. For example, with a 1000×2000 bitmap in 600×800 bounds,
            // the scale is min(0.6, 0.4) = 0.4, the drawn size is 400×800, and the corner is (100,
            // 0).
            var escala = Math.Min(vista.Bounds.Width / hoja.Width, vista.Bounds.Height / hoja.Height);
            var ancho = hoja.Width * escala;
            var alto = hoja.Height * escala;
            var esquinaX = (vista.Bounds.Width - ancho) / 2;
            var esquinaY = (vista.Bounds.Height - alto) / 2;

            // Continuing the example, a click at (300, 400) gives x = (300−100)/400 = 0.5 and y =
            // 400/800 = 0.5, while a click at X = 50 gives a negative x and is ignored.
            var x = (pulso.X - esquinaX) / ancho;
            var y = (pulso.Y - esquinaY) / alto;

            if (x < 0 || x > 1 || y < 0 || y > 1)
            {
                return;
            }

            // The stored page is 1-based, unlike `_pagina`.
            _solicitud.Posicion = new FirmaPosicion { X = x, Y = y, Pagina = _pagina + 1 };
            this.FindControl<TextBlock>("rotuloPosicion").Text = $"({x:0.00} · {y:0.00}) en la página {_pagina + 1}";

            var marca = this.FindControl<Border>("marcaSello");
            marca.IsVisible = true;
            // Converts the relative point back to view coordinates, then subtracts half the marker
            // size so the marker is centered on the click.
            marca.Margin = new Thickness(
                vista.Bounds.X + esquinaX + (x * ancho) - (marca.Width / 2),
                vista.Bounds.Y + esquinaY + (y * alto) - (marca.Height / 2),
                0, 0);
        }

        private void Revisar()
        {
            // While a signing is under way the button stays disabled, even if a PDF or .p12 is picked.
            this.FindControl<Button>("botonFirmar").IsEnabled =
                !string.IsNullOrWhiteSpace(_solicitud.Documento.Ruta)
                && _solicitud.Certificado is not null
                && !_firmando;
        }

        private async Task FirmarAsync()
        {
            var resultado = this.FindControl<SelectableTextBlock>("rotuloResultado");
            var boton = this.FindControl<Button>("botonFirmar");

            // The button is disabled and the flag set before any await, so a second click cannot
            // start another signing while this one is pending.
            boton.IsEnabled = false;
            _firmando = true;
            resultado.Text = "Firmando…";

            // A blank box yields an empty password rather than null.
            var clave = this.FindControl<TextBox>("cajaClave").Text ?? string.Empty;

            var firmado = await _firma.FirmarAsync(_solicitud, clave);

            // Both conditions are checked because a result can report success without a signed
            // document; either way the button is restored so the user can retry.
            if (!firmado.Exito || firmado.DocumentoFirmado is null)
            {
                resultado.Text = "❌ " + firmado.Mensaje;
                _firmando = false;
                boton.IsEnabled = true;
                return;
            }

            // Verificar el documento firmado con el servicio de verificación compartido.
            var verificacion = await _verificacion.VerificarDocumentoAsync(firmado.DocumentoFirmado);
            // Each signer becomes one indented line, with the signing time formatted as
            // day/month/year hours:minutes.
            var firmantes = string.Join("\n", verificacion.Firmantes.Select(f =>
                $"   · {f.NombreCompleto} · {f.Cedula} · {f.FechaFirma:dd/MM/yyyy HH:mm} · {f.EstadoTexto}"));

            resultado.Text =
                $"✅ {firmado.NombreArchivoFirmado}\n{firmado.DocumentoFirmado.Ruta}\n\n" +
                $"Verificado con el MISMO servicio del móvil:\n" +
                $"   documento: {verificacion.TituloEstado}\n" +
                $"   firma íntegra: {verificacion.IntegridadFirma} · sin alterar: {verificacion.IntegridadDocumento}\n" +
                $"   firmantes ({verificacion.Firmantes.Count}):\n{firmantes}";

            // Clearing the flag after the result is shown restores the same state as the failure
            // path.
            _firmando = false;
            boton.IsEnabled = true;
        }
    }
}
