using System.Windows.Input;

namespace Lanrelix.Sign.Desktop.Pantallas;

// Una opción de la tabla de certificados, ya resuelta en lo que se ve y en lo que se
// puede hacer con ella.
public sealed record FilaDeCertificado(
    string Alias,
    string Archivo,
    bool ConArchivo,
    bool Vencido,
    bool Reordenando,
    bool PuedesGestionar,
    bool PuedeSubir,
    bool PuedeBajar,
    ICommand AlRenombrar,
    ICommand AlBorrar,
    ICommand AlSubir,
    ICommand AlBajar);
