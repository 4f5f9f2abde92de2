using System.Runtime.Versioning;
using System.Text;
using Lanrelix.Sign.Core.Platform;

namespace Lanrelix.Sign.Desktop.Platform;

/// <summary>
/// La de Windows: DPAPI al amparo del usuario, en un fichero cifrado de su
/// carpeta. La clave solo la abre Windows cuando la pide el mismo usuario.
/// </summary>
[SupportedOSPlatform("Windows")]
internal static class AlmacenDeWindows
{
    private static string Fichero(string carpeta, string clave)
    {
        // Creating the folder on every path lookup lets reads and deletes work before any write
        // has happened.
        var dir = Path.Combine(carpeta, "almacen");
        Directory.CreateDirectory(dir);
        // La clave de negocio puede llevar caracteres vetados en un nombre de
        // fichero; se escribe en hex.
        var nombre = Convert.ToHexString(Encoding.UTF8.GetBytes(clave));
        return Path.Combine(dir, nombre + ".dpapi");
    }

    public static string? Leer(string carpeta, string clave)
    {
        var ruta = Fichero(carpeta, clave);
        // A missing entry reads as null, the same result as an undecryptable one.
        if (!File.Exists(ruta)) { return null; }
        try
        {
            var b = System.Security.Cryptography.ProtectedData.Unprotect(
                File.ReadAllBytes(ruta), null,
                System.Security.Cryptography.DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(b);
        }
        catch
        {
            // No es de este usuario, o el fichero no se puede descifrar.
            return null;
        }
    }

    public static void Escribir(string carpeta, string clave, string valor)
    {
        var cifrado = System.Security.Cryptography.ProtectedData.Protect(
            Encoding.UTF8.GetBytes(valor), null,
            System.Security.Cryptography.DataProtectionScope.CurrentUser);
        // Overwrites any earlier value for the same key.
        File.WriteAllBytes(Fichero(carpeta, clave), cifrado);
    }

    public static bool Borrar(string carpeta, string clave)
    {
        var ruta = Fichero(carpeta, clave);
        // Deleting a missing key counts as success.
        if (!File.Exists(ruta)) { return true; }
        try { File.Delete(ruta); return true; }
        catch { return false; }
    }
}

/// <summary>
/// Almacén seguro de escritorio: el llavero en macOS y DPAPI en Windows.
/// En Linux, el sustituto en ficheros de stubs/Almacen; en otros sistemas no hay almacén.
/// </summary>
public sealed class DesktopSecureStorage : ISecureStorage
{
    private readonly string _carpeta;

    public DesktopSecureStorage(IFileSystem sistemaDeFicheros)
    {
        // The folder is read once; AlmacenDeWindows puts an almacen subfolder under it.
        _carpeta = sistemaDeFicheros.AppDataDirectory;
    }

    private static NotSupportedException SinAlmacen()
    {
        return new NotSupportedException(
            "EasyKey de escritorio solo tiene almacén seguro en macOS y en Windows. Ver Platform/DesktopSecureStorage.cs.");
    }

    public Task<string?> GetAsync(string key)
    {
        if (OperatingSystem.IsMacOS())
        {
            return Task.FromResult<string?>(LlaveroDeMac.Leer(key));
        }

        if (OperatingSystem.IsWindows())
        {
            return Task.FromResult<string?>(AlmacenDeWindows.Leer(_carpeta, key));
        }

        if (OperatingSystem.IsLinux())
        {
            return Task.FromResult(AlmacenDeArchivos.Leer(_carpeta, key));
        }

        // Platforms other than macOS, Windows and Linux throw rather than keeping secrets in plain
        // files.
        throw SinAlmacen();
    }

    public Task SetAsync(string key, string value)
    {
        if (OperatingSystem.IsMacOS())
        {
            LlaveroDeMac.Escribir(key, value);
        }
        else if (OperatingSystem.IsWindows())
        {
            AlmacenDeWindows.Escribir(_carpeta, key, value);
        }
        else if (OperatingSystem.IsLinux())
        {
            AlmacenDeArchivos.Escribir(_carpeta, key, value);
        }
        else
        {
            throw SinAlmacen();
        }

        return Task.CompletedTask;
    }

    public bool Remove(string key)
    {
        if (OperatingSystem.IsMacOS())
        {
            return LlaveroDeMac.Borrar(key);
        }

        if (OperatingSystem.IsWindows())
        {
            return AlmacenDeWindows.Borrar(_carpeta, key);
        }

        if (OperatingSystem.IsLinux())
        {
            return AlmacenDeArchivos.Borrar(_carpeta, key);
        }

        throw SinAlmacen();
    }
}
