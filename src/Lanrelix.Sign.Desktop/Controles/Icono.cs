using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Lanrelix.Sign.Desktop.Controles;

// Icono vectorial minimalista. Se define en el lienzo estándar de 24x24 px
// (convención Lucide/Feather/Tabler): trazos de 2 px y esquinas redondeadas.
// El trazo y el relleno se asignan mediante las propiedades Stroke y Fill.
public class Icono : Control
{
    public const double Lienzo = 24.0;   // px del viewBox de diseño

    public static readonly StyledProperty<Geometry?> DataProperty =
        AvaloniaProperty.Register<Icono, Geometry?>(nameof(Data));

    public static readonly StyledProperty<IBrush?> StrokeProperty =
        AvaloniaProperty.Register<Icono, IBrush?>(nameof(Stroke));

    public static readonly StyledProperty<IBrush?> FillProperty =
        AvaloniaProperty.Register<Icono, IBrush?>(nameof(Fill));

    public static readonly StyledProperty<double> StrokeThicknessProperty =
        AvaloniaProperty.Register<Icono, double>(nameof(StrokeThickness), 2.0);

    static Icono()
    {
        // Any change to these properties invalidates rendering so the icon repaints.
        AffectsRender<Icono>(DataProperty, StrokeProperty, FillProperty, StrokeThicknessProperty);
    }

    public Geometry? Data { get => GetValue(DataProperty); set => SetValue(DataProperty, value); }
    public IBrush? Stroke { get => GetValue(StrokeProperty); set => SetValue(StrokeProperty, value); }
    public IBrush? Fill { get => GetValue(FillProperty); set => SetValue(FillProperty, value); }
    public double StrokeThickness { get => GetValue(StrokeThicknessProperty); set => SetValue(StrokeThicknessProperty, value); }

    public override void Render(DrawingContext contexto)
    {
        var data = Data;
        if (data is null) return;
        // With neither stroke nor fill there is nothing visible to draw.
        if (Stroke is null && Fill is null) return;

        var dimension = System.Math.Min(Bounds.Width, Bounds.Height);
        var escala = dimension / Lienzo;
        // Zero or negative bounds, before the first layout or when collapsed, draw nothing.
        if (escala <= 0) return;

        // El trazo vive en el mismo espacio de 24x24, así que el grosor se
        // escala junto con el lienzo para conservar la proporción visual.
        var tamaño = Lienzo * escala;
        // Scale first, then translate: the offset is in control pixels and centres the square on
        // the longer side, e.g. 100x60 gives scale 2.5 and x offset 20.
        var transformacion =
            Matrix.CreateScale(escala, escala) *
            Matrix.CreateTranslation((Bounds.Width - tamaño) / 2.0, (Bounds.Height - tamaño) / 2.0);

        Pen? pluma = Stroke is null
            ? null
            : new Pen(Stroke, StrokeThickness, null, PenLineCap.Round, PenLineJoin.Round, 10.0);

        // The pen is built at StrokeThickness in design units and drawn under the scale, so the
        // stroke scales with the icon: at 48 px, scale 2 turns the default 2.0 into 4 px.
        using (contexto.PushTransform(transformacion))
        {
            contexto.DrawGeometry(Fill, pluma, data);
        }
    }
}
