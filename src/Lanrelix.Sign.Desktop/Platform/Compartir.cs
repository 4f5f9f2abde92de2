/*
 * Shares a file from a control. It first checks that the file exists. On macOS it then tries to
 * open the AppKit sharing picker through direct Objective-C runtime calls. Otherwise, or if that
 * fails, it reveals the file in the platform's file manager. Documento fixes that order and
 * reports through Camino which path ran. Each native or process step is wrapped so that a failure
 * becomes false or -1 instead of an exception.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Avalonia;
using Avalonia.Controls;

namespace Lanrelix.Sign.Desktop.Platform;

/// <summary>
/// Comparte un documento: en macOS con la hoja de compartir del sistema y,
/// si no se puede, abriendo la carpeta donde está.
/// </summary>
internal static class Compartir
{
    private const string Objc = "/usr/lib/libobjc.dylib";

    [DllImport(Objc)]
    private static extern IntPtr objc_getClass(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string nombre);

    [DllImport(Objc)]
    private static extern IntPtr sel_registerName(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string nombre);

    /// <summary>
    /// This is the same native entry point imported under several C# signatures, because
    /// objc_msgSend takes whatever arguments the selector expects. Each overload fixes one shape:
    /// no argument, a pointer, a UTF-8 string, a rectangle with a view and an edge, or a long
    /// result.
    /// </summary>
    [DllImport(Objc, EntryPoint = "objc_msgSend")]
    private static extern IntPtr Enviar(IntPtr receptor, IntPtr selector);

    [DllImport(Objc, EntryPoint = "objc_msgSend")]
    private static extern IntPtr Enviar(IntPtr receptor, IntPtr selector, IntPtr argumento);

    [DllImport(Objc, EntryPoint = "objc_msgSend")]
    private static extern IntPtr EnviarTexto(
        IntPtr receptor, IntPtr selector,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string argumento);

    [DllImport(Objc, EntryPoint = "objc_msgSend")]
    private static extern void EnviarMostrar(IntPtr receptor, IntPtr selector,
        Rectangulo rect, IntPtr vista, ulong borde);

    [DllImport(Objc, EntryPoint = "objc_msgSend")]
    private static extern long Contar(IntPtr receptor, IntPtr selector);

    public static Camino Documento(Control ancla, string ruta)
    {
        // The existence check comes first, so neither the sheet nor the folder is opened for a
        // missing path.
        if (!File.Exists(ruta)) { return Camino.SinFichero; }

        if (OperatingSystem.IsMacOS() && HojaDeMac(ancla, ruta))
        {
            return Camino.HojaDelSistema;
        }

        // The folder fallback runs on every platform when the sheet is unavailable or fails.
        return AbrirLaCarpeta(ruta) ? Camino.AbrioLaCarpeta : Camino.NoAbrioLaCarpeta;
    }

    /// <summary>False si no se pudo lanzar lo que abre la carpeta.</summary>
    private static bool AbrirLaCarpeta(string ruta)
    {
        try
        {
            if (OperatingSystem.IsMacOS())
            {
                // The argument-list overload passes the path as one argument, so spaces need no
                // quoting.
                Process.Start("open", new[] { "-R", ruta }).Dispose();
            }
            else if (OperatingSystem.IsWindows())
            {
                // Explorer gets a single argument string, so the path is quoted by hand.
                Process.Start("explorer.exe", "/select,\"" + ruta + "\"").Dispose();
            }
            else
            {
                // If GetDirectoryName returns null, for example for a root path, nothing is
                // launched and true is still returned.
                var carpeta = Path.GetDirectoryName(ruta);
                if (carpeta != null)
                {
                    Process.Start(new ProcessStartInfo(carpeta) { UseShellExecute = true })?.Dispose();
                }
            }
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Abre la hoja de compartir de AppKit junto al control que la
    /// pidió. False si no se pudo y hay que usar otro camino.</summary>
    [SupportedOSPlatform("macOS")]
    private static bool HojaDeMac(Control ancla, string ruta)
    {
        try
        {
            // A control not yet attached to a window has no top level, so the caller falls back.
            var ventana = TopLevel.GetTopLevel(ancla);
            if (ventana is null) { return false; }

            var vista = VistaDe(ventana);
            if (vista is not { } contenido || contenido == IntPtr.Zero) { return false; }

            // The path becomes an NSString, then a file NSURL, then a one-item NSArray, which is
            // what initWithItems: takes.
            var texto = EnviarTexto(objc_getClass("NSString"),
                sel_registerName("stringWithUTF8String:"), ruta);
            var url = Enviar(objc_getClass("NSURL"), sel_registerName("fileURLWithPath:"), texto);
            if (url == IntPtr.Zero) { return false; }

            var elementos = Enviar(objc_getClass("NSArray"), sel_registerName("arrayWithObject:"), url);
            var clase = objc_getClass("NSSharingServicePicker");
            if (clase == IntPtr.Zero) { return false; }

            var hoja = Enviar(Enviar(clase, sel_registerName("alloc")),
                sel_registerName("initWithItems:"), elementos);
            if (hoja == IntPtr.Zero) { return false; }

            // For example, a client height of 600 with the anchor at Y 100 and height 30 gives 600
            // - (100 + 30) = 470.
            var origen = ancla.TranslatePoint(new Point(0, 0), ventana) ?? new Point(0, 0);
            var rect = new Rectangulo
            {
                X = origen.X,
                // AppKit cuenta la Y desde abajo.
                Y = ventana.ClientSize.Height - (origen.Y + ancla.Bounds.Height),
                Ancho = ancla.Bounds.Width,
                Alto = ancla.Bounds.Height
            };
            EnviarMostrar(hoja, sel_registerName("showRelativeToRect:ofView:preferredEdge:"),
                rect, contenido, 1);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Cuántas ventanas tiene AppKit abiertas, o -1 si no se pudo saber.</summary>
    [SupportedOSPlatform("macOS")]
    public static long VentanasDeAppKit()
    {
        try
        {
            var aplicacion = Enviar(objc_getClass("NSApplication"), sel_registerName("sharedApplication"));
            // Sends windows to the shared application and count to the resulting array.
            return Contar(Enviar(aplicacion, sel_registerName("windows")), sel_registerName("count"));
        }
        catch
        {
            return -1;
        }
    }

    /// <summary>
    /// A handle already described as an NSView is used as is, and an NSWindow is asked for its
    /// contentView. Any other descriptor or a zero handle gives null.
    /// </summary>
    private static IntPtr? VistaDe(TopLevel ventana)
    {
        var asa = ventana.TryGetPlatformHandle();
        if (asa is null || asa.Handle == IntPtr.Zero) { return null; }

        return asa.HandleDescriptor switch
        {
            "NSView" => asa.Handle,
            "NSWindow" => Enviar(asa.Handle, sel_registerName("contentView")),
            _ => null
        };
    }

    public enum Camino
    {
        SinFichero = 0,
        HojaDelSistema = 1,
        AbrioLaCarpeta = 2,
        NoAbrioLaCarpeta = 3,
    }

    /// <summary>
    /// The fields are laid out in sequence as x, y, width, height, and that order is how the
    /// rectangle reaches the native call.
    /// </summary>
    private struct Rectangulo
    {
        public double X;
        public double Y;
        public double Ancho;
        public double Alto;
    }
}
