using Avalonia.Media;

namespace Lanrelix.Sign.Desktop.Pantallas;

// Lo que una fila del registro muestra, ya traducido a texto: la lista no conoce de firmados
// ni de certificados, solo pinta estos valores.
public sealed record FilaDeFirmante(
    string Iniciales, string Nombre, string Detalle, string Estado,
    IBrush FondoEstado, IBrush ColorEstado, IBrush Separador);
