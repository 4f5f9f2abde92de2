using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Styling;

namespace Lanrelix.Sign.Desktop;

// Los pinceles y las geometrías que pide el código salen de los diccionarios de recursos, según la
// variante de tema.
internal static class Recursos
{
    // El elemento manda; la app es el respaldo. Sin recurso, transparente.
    public static IBrush Pincel(this StyledElement elemento, string clave) =>
        Buscar(elemento, clave) as IBrush ?? Brushes.Transparent;

    /// <summary>
    /// The cast throws if the resource exists but is not a Geometry; a missing key returns null.
    /// </summary>
    public static Geometry? Geometria(this StyledElement elemento, string clave) =>
        (Geometry?)Buscar(elemento, clave);

    private static object? Buscar(StyledElement elemento, string clave)
    {
        // This falls back from the element's theme to the app's theme, then to Default when the
        // element is not a Control.
        var tema = (elemento as Control)?.ActualThemeVariant
                   ?? Application.Current?.ActualThemeVariant
                   ?? ThemeVariant.Default;
        // The app-level lookup uses the same variant as the element, so a dark element still gets
        // dark resources from the app.
        return elemento.TryFindResource(clave, tema, out var encontrado)
            ? encontrado
            : Application.Current?.TryFindResource(clave, tema, out var deApp) == true
                ? deApp
                : null;
    }
}
