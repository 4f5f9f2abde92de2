// Sustituto del almacén seguro del sistema (el Llavero de macOS, DPAPI de Windows) para Linux, que
// no tiene ninguno de los dos. NO es seguro: cada valor queda en claro, en un fichero por clave bajo
// la carpeta de datos de la aplicación.
using System.Text;

namespace Lanrelix.Sign.Desktop.Platform;

internal static class AlmacenDeArchivos
{
    private static string Fichero(string carpeta, string clave)
    {
        var dir = Path.Combine(carpeta, "almacen");
        Directory.CreateDirectory(dir);
        // La clave puede llevar caracteres vetados en un nombre de fichero; se escribe en hex.
        return Path.Combine(dir, Convert.ToHexString(Encoding.UTF8.GetBytes(clave)) + ".txt");
    }

    /// <summary>Null si la clave no está guardada.</summary>
    public static string? Leer(string carpeta, string clave)
    {
        var ruta = Fichero(carpeta, clave);
        return File.Exists(ruta) ? File.ReadAllText(ruta) : null;
    }

    /// <summary>Sustituye el valor anterior de la misma clave.</summary>
    public static void Escribir(string carpeta, string clave, string valor) =>
        File.WriteAllText(Fichero(carpeta, clave), valor);

    /// <summary>Borrar una clave que no está cuenta como hecho.</summary>
    public static bool Borrar(string carpeta, string clave)
    {
        try { File.Delete(Fichero(carpeta, clave)); return true; }
        catch { return false; }
    }
}
