/*
 * Builds small modal dialogs that belong to a parent window, and returns each one as a Task that
 * finishes when the user answers or the window closes. Each public method creates its buttons,
 * passes them to Montar to build the window, and wires click handlers that set a
 * TaskCompletionSource and close the dialog. It then shows the dialog and returns the task without
 * awaiting it. Closing the window also raises Closed, so every result is set with TrySetResult:
 * the first answer wins and later ones are ignored.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using System.Threading.Tasks;

namespace Lanrelix.Sign.Desktop.Pantallas;

internal static class Dialogos
{
    /// <summary>
    /// The task gives the box's text when Guardar is pressed, or null for Cancelar or any other
    /// close. For example, pressing Guardar sets the text, then Closed fires and its null is
    /// discarded because the task has already finished.
    /// </summary>
    public static Task<string> PedirTextoAsync(
        Window padre, string titulo, string rotulo, string valorInicial)
    {
        var caja = new TextBox { Text = valorInicial, FontSize = 14, Margin = new Thickness(0, 0, 0, 20) };
        var respuesta = new TaskCompletionSource<string>();

        var guardar = Primario("Guardar");
        var cancelar = Secundario("Cancelar");
        var dialogo = Montar(padre, titulo, rotulo, new Control[] { caja },
                             new Button[] { cancelar, guardar });

        guardar.Click += (_, _) => { respuesta.TrySetResult(caja.Text); dialogo.Close(); };
        cancelar.Click += (_, _) => { respuesta.TrySetResult(null); dialogo.Close(); };
        dialogo.Closed += (_, _) => respuesta.TrySetResult(null);
        // Focus and select-all wait until the box is in the visual tree, because ShowDialog only
        // shows the window later. Selecting the initial value lets new typing replace it.
        caja.AttachedToVisualTree += (_, _) => { caja.Focus(); caja.SelectAll(); };

        dialogo.ShowDialog(padre);
        return respuesta.Task;
    }

    /// <summary>
    /// The task is true only when the accept button is pressed; cancel or any other way of closing
    /// gives false.
    /// </summary>
    public static Task<bool> ConfirmarAsync(
        Window padre, string titulo, string mensaje, string textoDeAceptar)
    {
        var respuesta = new TaskCompletionSource<bool>();
        var aceptar = Primario(textoDeAceptar);
        var cancelar = Secundario("Cancelar");
        var dialogo = Montar(padre, titulo, mensaje, System.Array.Empty<Control>(),
                             new Button[] { cancelar, aceptar });

        aceptar.Click += (_, _) => { respuesta.TrySetResult(true); dialogo.Close(); };
        cancelar.Click += (_, _) => { respuesta.TrySetResult(false); dialogo.Close(); };
        dialogo.Closed += (_, _) => respuesta.TrySetResult(false);

        dialogo.ShowDialog(padre);
        return respuesta.Task;
    }

    /// <summary>
    /// There is no choice to report, so the task finishes whenever the window closes, whether
    /// through the button or otherwise.
    /// </summary>
    public static Task AvisarAsync(Window padre, string titulo, string mensaje)
    {
        var respuesta = new TaskCompletionSource();
        var aceptar = Primario("Entendido");
        var dialogo = Montar(padre, titulo, mensaje, System.Array.Empty<Control>(),
                             new Button[] { aceptar });

        aceptar.Click += (_, _) => dialogo.Close();
        dialogo.Closed += (_, _) => respuesta.TrySetResult();

        dialogo.ShowDialog(padre);
        return respuesta.Task;
    }

    // Armazón común de los cuadros: título, texto, lo de debajo y una fila de botones alineada
    // a la derecha.
    private static Window Montar(
        Window padre, string titulo, string texto, Control[] cuerpo, Button[] botones)
    {
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock
        {
            Text         = titulo,
            FontSize     = 19,
            FontWeight   = FontWeight.SemiBold,
            Margin       = new Thickness(0, 0, 0, 7),
            Foreground   = Recursos.Pincel(padre, "Texto"),
        });
        panel.Children.Add(new TextBlock
        {
            Text         = texto,
            FontSize     = 14,
            LineHeight   = 21,
            TextWrapping = TextWrapping.Wrap,
            Margin       = new Thickness(0, 0, 0, 20),
            Foreground   = Recursos.Pincel(padre, "Texto2"),
        });
        foreach (var c in cuerpo) panel.Children.Add(c);

        var fila = new StackPanel
        {
            Orientation         = Orientation.Horizontal,
            Spacing             = 10,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        foreach (var b in botones) fila.Children.Add(b);
        panel.Children.Add(fila);

        // Brushes are looked up from the parent through Recursos.Pincel. The font falls back to
        // FontFamily.Default when there is no current application or the "Poppins" lookup returns
        // null.
        var ventana = new Window
        {
            Title                 = titulo,
            Background            = Recursos.Pincel(padre, "Superficie"),
            FontFamily            = (FontFamily)Avalonia.Application.Current?.FindResource("Poppins") ?? FontFamily.Default,
            WindowDecorations     = WindowDecorations.BorderOnly,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            SizeToContent         = SizeToContent.WidthAndHeight,
            CanResize             = false,
        };
        // The border has a fixed width of 420, so the message wraps within it. SizeToContent then
        // sets the window to that width and to the panel's height.
        ventana.Content = new Border
        {
            Width      = 420,
            Padding    = new Thickness(26),
            CornerRadius = new CornerRadius(24),
            Child      = panel,
        };
        return ventana;
    }

    /// <summary>
    /// Main action button with fixed fill and text colours; callers put it last so it sits at the
    /// right end of the row.
    /// </summary>
    private static Button Primario(string texto) => new()
    {
        Content      = texto,
        FontSize     = 14,
        FontWeight   = FontWeight.SemiBold,
        Padding      = new Thickness(20, 11),
        CornerRadius = new CornerRadius(15),
        Background   = SolidColorBrush.Parse("#96FF01"),
        Foreground   = SolidColorBrush.Parse("#012842"),
        BorderThickness = new Thickness(0),
    };

    /// <summary>
    /// Secondary button with a transparent fill and a 1.5 border; its Foreground is not set here,
    /// so the text colour is inherited.
    /// </summary>
    private static Button Secundario(string texto) => new()
    {
        Content      = texto,
        FontSize     = 14,
        FontWeight   = FontWeight.Medium,
        Padding      = new Thickness(20, 11),
        CornerRadius = new CornerRadius(15),
        Background   = Brushes.Transparent,
        BorderThickness = new Thickness(1.5),
    };
}
