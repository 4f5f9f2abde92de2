using System.Windows.Input;

namespace Lanrelix.Sign.Desktop.Pantallas;

// Una opción de la tabla de certificados, ya resuelta en lo que se ve y en lo que se
// puede hacer con ella.
public sealed record FilaDeCertificado(
    string Alias,
    string Subtitulo,
    bool TieneSubtitulo,
    bool Vencido,
    bool Reordenando,
    bool NoReordenando,
    bool PuedeSubir,
    bool PuedeBajar,
    ICommand Editar,
    ICommand Borrar,
    ICommand Subir,
    ICommand Bajar);
