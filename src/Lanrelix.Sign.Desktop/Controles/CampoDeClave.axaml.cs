using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace Lanrelix.Sign.Desktop.Controles;

/// <summary>
/// Campo para escribir una clave, con un ojo para revelarla.
/// El marco cambia de color cuando el campo tiene el foco.
/// </summary>
public partial class CampoDeClave : UserControl
{
    public CampoDeClave()
    {
        // Loading the markup must come first: the named parts looked up below only exist after it,
        // and the lookups would return null.
        AvaloniaXamlLoader.Load(this);

        var marco = this.FindControl<Border>("marco")!;
        var caja = this.FindControl<TextBox>("caja")!;

        // con el foco el marco cambia de color; sin él recupera el suyo
        caja.GotFocus   += (_, _) => marco.BorderBrush = SolidColorBrush.Parse("#96FF01");
        // On losing focus the border goes back to the theme's Borde brush, the same resource the
        // markup sets, so it follows theme changes.
        caja.LostFocus  += (_, _) => marco.BorderBrush = Recursos.Pincel(this, "Borde");

        // el ojo revela o vuelve a ocultar la clave
        this.FindControl<Border>("ojo")!.PointerPressed += (_, _) =>
            caja.PasswordChar = caja.PasswordChar == '\0' ? '•' : '\0';
    }

    /// <summary>La clave que se escribió en el campo.</summary>
    public string Clave
    {
        // An untouched box can report null text; this returns an empty string instead.
        get => this.FindControl<TextBox>("caja")!.Text ?? string.Empty;
        set => this.FindControl<TextBox>("caja")!.Text = value;
    }

    /// <summary>Vacía el campo.</summary>
    public void Limpiar() => Clave = string.Empty;
}
