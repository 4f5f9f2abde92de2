using Avalonia.Media;

namespace Lanrelix.Sign.Desktop.Pantallas;

/// <summary>Fila visual de la grilla de opciones de plan.</summary>
public sealed record FilaDePlan(string Vigencia, string Precio, string? Impuesto, string? Badge, bool Popular, IBrush Borde, IBrush Fondo, IBrush Texto);
