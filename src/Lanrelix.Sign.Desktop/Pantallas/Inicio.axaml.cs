/*
 * Start screen that raises one of five events when the user presses the matching card, and shows
 * how many certificates are saved. The constructor loads the markup, then attaches a press handler
 * to each named card.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;

namespace Lanrelix.Sign.Desktop.Pantallas;

/// <summary>
/// Pantalla de inicio estilo web: tarjetas de acción grandes, un toque para elegir.
/// </summary>
public partial class Inicio : UserControl
{
    public event EventHandler? PidioFirmar;
    public event EventHandler? PidioVerificar;
    public event EventHandler? PidioValidar;
    public event EventHandler? PidioCertificados;
    public event EventHandler? PidioObtener;

    public Inicio()
    {
        // This must run before the Pulsar calls, because FindControl only finds the cards once the
        // markup tree is loaded.
        AvaloniaXamlLoader.Load(this);
        // The lambda reads the event when the card is pressed, so handlers subscribed after
        // construction still fire.
        Pulsar("tarjetaFirmar", () => PidioFirmar);
        Pulsar("tarjetaVerificar", () => PidioVerificar);
        Pulsar("tarjetaValidar", () => PidioValidar);
        Pulsar("tarjetaCertificados", () => PidioCertificados);
        Pulsar("tarjetaObtener", () => PidioObtener);
    }

    private void Pulsar(string tarjeta, Func<EventHandler?> aviso) =>
        this.FindControl<Border>(tarjeta)!.PointerPressed +=
            (_, _) => aviso()?.Invoke(this, EventArgs.Empty);

    /// <summary>Muestra cuántos certificados hay guardados en esta máquina.</summary>
    public void MostrarCertificados(int cuantos) =>
        this.FindControl<TextBlock>("resumenCertificados")!.Text =
            cuantos == 1 ? "1 certificado guardado" : $"{cuantos} certificados guardados";
}
