/*
 * Runs the later steps of the signing wizard: dragging the stamp over the page, preparing the
 * certificate step, signing, and acting on the result. Dragging stores the stamp's centre in the
 * shared request as fractions of the canvas (0 to 1) plus a one-based page, and ColocarSello turns
 * those fractions back into canvas coordinates. The same request later carries the certificate and
 * the document into the signing service. A successful result is kept so it can be opened or signed
 * again.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Lanrelix.Sign.Core.Models;
using Lanrelix.Sign.Core.Services;
using Lanrelix.Sign.Desktop.Controles;

namespace Lanrelix.Sign.Desktop.Pantallas;

/// <summary>
/// El asistente de firma: documento, sello, certificado y resultado.
/// </summary>
public partial class Firmar : UserControl
{
    /// <summary>Niveles de zoom a los que puede verse la hoja.</summary>
    static readonly double[] Zooms = [1.0, 1.25, 1.5, 2.0];

    void PrepararArrastreDelSello()
    {
        var sello = this.FindControl<Border>("sello")!;

        sello.PointerPressed += (_, e) =>
        {
            _arrastrandoSello = true;
            // Remembers where inside the stamp it was grabbed, so the stamp does not jump to put
            // its corner under the cursor.
            _agarre = e.GetPosition(sello);
            // Capturing keeps move and release events coming to the stamp even if a fast drag
            // leaves its bounds.
            e.Pointer.Capture(sello);
        };

        sello.PointerMoved += (_, e) =>
        {
            if (!_arrastrandoSello)
            {
                return;
            }

            var lienzo = this.FindControl<Canvas>("lienzoSello")!;
            var punto = e.GetPosition(lienzo);

            // El lugar del sello es donde cae su centro, no donde está el cursor.
            var x = Math.Clamp(punto.X - _agarre.X + sello.Bounds.Width / 2, 0, lienzo.Width);
            var y = Math.Clamp(punto.Y - _agarre.Y + sello.Bounds.Height / 2, 0, lienzo.Height);

            // Stores fractions rather than pixels, e.g. a centre at x 100 on a 400-wide canvas
            // gives X 0.25; a zero-sized canvas falls back to the middle, 0.5. The page is stored
            // as _pagina plus one.
            _solicitud.Posicion = new FirmaPosicion
            {
                X = lienzo.Width > 0 ? x / lienzo.Width : 0.5,
                Y = lienzo.Height > 0 ? y / lienzo.Height : 0.5,
                Pagina = _pagina + 1
            };
            ColocarSello();
        };

        sello.PointerReleased += (_, e) =>
        {
            _arrastrandoSello = false;
            e.Pointer.Capture(null);
        };
    }

    /// <summary>Pone el sello donde lo dejó el usuario.</summary>
    /// <remarks>
    /// Solo se mueve el sello; la hoja y el PDF quedan donde están.
    /// </remarks>
    void ColocarSello()
    {
        var lienzo = this.FindControl<Canvas>("lienzoSello")!;
        var sello = this.FindControl<Border>("sello")!;

        // Inverse of the drag: with X 0.25, a 400-wide canvas and an 80-wide stamp, the left edge
        // goes to 60, so the stored point stays the stamp's centre.
        Canvas.SetLeft(sello, _solicitud.Posicion.X * lienzo.Width - sello.Bounds.Width / 2);
        Canvas.SetTop(sello, _solicitud.Posicion.Y * lienzo.Height - sello.Bounds.Height / 2);
    }

    /// <summary>Prepara el paso del certificado.</summary>
    async Task AlPaso3Async()
    {
        // The certificate list is fetched again each time this step is prepared.
        var certificados = await _certificados.GetAllAsync();
        this.FindControl<SelectorDeCertificado>("selector")!.Mostrar(certificados);

        this.FindControl<TextBlock>("nombreDocumento")!.Text = _solicitud.Documento.NombreArchivo;
        this.FindControl<TextBlock>("dondeElSello")!.Text =
            $"Sello en la página {_solicitud.Posicion.Pagina} · listo para firmar";
        // Hides any warning left over from an earlier attempt.
        this.FindControl<Border>("aviso")!.IsVisible = false;

        Ir(3);
    }

    /// <summary>Explica al usuario lo que impide firmar.</summary>
    void Avisar(string texto, bool ambar)
    {
        var aviso = this.FindControl<Border>("aviso")!;
        aviso.IsVisible = true;
        // Amber is used for the expired-certificate case and red for the other warnings.
        aviso.Background = Recursos.Pincel(this, ambar ? "TinteAmbar" : "TinteRojo");

        var pincel = Recursos.Pincel(this, ambar ? "TextoAmbar" : "Malo");
        this.FindControl<Icono>("avisoIcono")!.Stroke = pincel;

        var leyenda = this.FindControl<TextBlock>("avisoTexto")!;
        leyenda.Text = texto;
        leyenda.Foreground = pincel;
    }

    async Task FirmarAsync()
    {
        this.FindControl<Border>("aviso")!.IsVisible = false;

        var certificado = this.FindControl<SelectorDeCertificado>("selector")!.Seleccionado;
        if (certificado is null)
        {
            Avisar("Elige primero un certificado.", ambar: false);
            return;
        }

        // Only certificates that have an expiry date are checked, against the local clock.
        if (certificado.FechaExpiracion is { } vencimiento && vencimiento < DateTime.Now)
        {
            Avisar("Este certificado está vencido. Renuévalo para poder firmar.", ambar: true);
            return;
        }

        // Trae el certificado completo, con el archivo de firma.
        _solicitud.Certificado = await _certificados.MaterialAsync(certificado.Id) ?? certificado;

        var boton = this.FindControl<Button>("firmar")!;
        // The button stays disabled while the service works, and the finally block re-enables it
        // on every path, including the failure return and exceptions.
        boton.IsEnabled = false;

        try
        {
            var resultado = await _firma.FirmarAsync(
                _solicitud,
                this.FindControl<CampoDeClave>("clave")!.Clave);

            // A reported success without a signed document is treated as a failure.
            if (!resultado.Exito || resultado.DocumentoFirmado is null)
            {
                Avisar(string.IsNullOrWhiteSpace(resultado.Mensaje) ? "No se pudo firmar." : resultado.Mensaje, ambar: false);
                return;
            }

            _firmado = resultado;
            this.FindControl<TextBlock>("detalleResultado")!.Text =
                $"Tu firma digital se estampó correctamente en {resultado.NombreArchivoFirmado}.";

            // The key is cleared only after success; on failure it stays so the user can retry.
            this.FindControl<CampoDeClave>("clave")!.Limpiar();
            Ir(4);
        }
        finally
        {
            boton.IsEnabled = true;
        }
    }

    /// <summary>Vuelve a firmar sobre el resultado del firmado anterior.</summary>
    async Task VolverAFirmarAsync()
    {
        var documento = _firmado?.DocumentoFirmado;
        if (documento?.Ruta is null || !File.Exists(documento.Ruta))
        {
            Avisar("No hay un documento firmado disponible para volver a firmar.", ambar: false);
            return;
        }

        this.FindControl<CampoDeClave>("clave")!.Limpiar();

        // Drops the previous certificate and result before the signed file is loaded as the new
        // document.
        _solicitud.Certificado = null;
        _firmado = null;

        await TomarDocumentoAsync(documento.Ruta);
    }

    /// <summary>Abre el documento firmado en el visor del sistema.</summary>
    void AbrirFirmado()
    {
        var ruta = _firmado?.DocumentoFirmado?.Ruta;
        if (ruta is null || !File.Exists(ruta))
        {
            return;
        }

        // UseShellExecute lets the system open the file with its associated viewer instead of
        // trying to run it.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(ruta) { UseShellExecute = true });
    }
}
