using System.Runtime.InteropServices;
using Lanrelix.Sign.Core.Platform;

namespace Lanrelix.Sign.Desktop.Platform;

/// <summary>
/// Carpeta de salida: donde se ponen los documentos firmados para
/// mandarlos ya al que toca.
///
/// Es el escritorio del usuario. Si no se puede crear, se usa su carpeta
/// de usuario en lugar de no poder guardar nada.
/// </summary>
internal static class CarpetaDeSalida
{
    public static string Carpeta()
    {
        var inicio = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var escritorio = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        // Some systems report no desktop folder; a Desktop folder under the home folder is used
        // then.
        if (string.IsNullOrWhiteSpace(escritorio))
        {
            escritorio = Path.Combine(inicio, "Desktop");
        }

        try
        {
            Directory.CreateDirectory(escritorio);
            return escritorio;
        }
        catch
        {
            // If the desktop cannot be created, documents go to the home folder so saving still
            // works.
            return inicio;
        }
    }
}

public sealed class DesktopFileSystem : IFileSystem
{
    private const string Producto = "EasyKey";

    private static string Resolver()
    {
        // On macOS this is ~/Library/Application Support/EasyKey; elsewhere it sits under the
        // roaming application data folder.
        var nucleo = RuntimeInformation.IsOSPlatform(OSPlatform.OSX)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "Library", "Application Support")
            // «AppData/Roaming» es estable entre versiones.
            : Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData,
                Environment.SpecialFolderOption.Create);
        var ruta = Path.Combine(nucleo, Producto);
        Directory.CreateDirectory(ruta);
        return ruta;
    }

    /// <summary>
    /// Resolved once per instance; creating it here guarantees the folder exists before any storage
    /// uses it.
    /// </summary>
    public string AppDataDirectory { get; } = Resolver();
}
