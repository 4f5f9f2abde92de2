using Avalonia;
using Avalonia.Media;

namespace Lanrelix.Sign.Desktop.Controles;

/// <summary>
/// Lo que se dibuja de una fila en la lista de certificados.
/// </summary>
public sealed record FilaDeSeleccion(
    int Indice,
    string Alias,
    string Detalle,
    bool TieneDetalle,
    bool Vencido,
    bool Seleccionado,
    IBrush Fondo,
    IBrush Borde,
    IBrush FondoIcono,
    IBrush ColorIcono,
    IBrush FondoCheck,
    IBrush BordeCheck,
    Thickness GrosorCheck);
