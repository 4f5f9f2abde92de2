/*
 * Stores and reads UTF-8 strings as generic-password items in the macOS keychain, calling the
 * Security and CoreFoundation frameworks through P/Invoke. Every item uses the fixed service name,
 * with the caller's clave as the account. The keychain's key constants are resolved once, at type
 * initialisation, through dlopen and dlsym. Consulta builds the matching dictionary that Leer,
 * Escribir and Borrar share.
 */
using System;
using System.Runtime.Versioning;
using System.Runtime.InteropServices;
using System.Text;

namespace Lanrelix.Sign.Desktop.Platform;

// El llavero de macOS, hablado directamente en lugar de invocando a la
// herramienta del sistema «security».
[SupportedOSPlatform("macOS")]
internal static class LlaveroDeMac
{
    private const string Servicio = "EasyKey";
    private const string Framework = "/System/Library/Frameworks/Security.framework/Security";
    private const string CoreFoundation = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";
    private const int ErrorNoEncontrado = -25300; // errSecItemNotFound
    private const int ErrorDuplicado = -25299;    // errSecDuplicateItem
    private const uint Utf8 = 0x08000100;

    [DllImport(Framework)] private static extern int SecItemAdd(IntPtr consulta, IntPtr resultado);
    [DllImport(Framework)] private static extern int SecItemCopyMatching(IntPtr consulta, out IntPtr resultado);
    [DllImport(Framework)] private static extern int SecItemUpdate(IntPtr consulta, IntPtr cambios);
    [DllImport(Framework)] private static extern int SecItemDelete(IntPtr consulta);
    [DllImport(CoreFoundation)] private static extern IntPtr CFStringCreateWithCString(IntPtr alloc, string cadena, uint codificacion);
    [DllImport(CoreFoundation)] private static extern IntPtr CFDataCreate(IntPtr alloc, byte[] bytes, long largo);
    [DllImport(CoreFoundation)] private static extern IntPtr CFDictionaryCreateMutable(IntPtr alloc, long capacidad, IntPtr clavesIguales, IntPtr valoresIguales);
    [DllImport(CoreFoundation)] private static extern void CFDictionarySetValue(IntPtr diccionario, IntPtr clave, IntPtr valor);
    [DllImport(CoreFoundation)] private static extern void CFRelease(IntPtr objeto);
    [DllImport(CoreFoundation)] private static extern long CFDataGetLength(IntPtr datos);
    [DllImport(CoreFoundation)] private static extern IntPtr CFDataGetBytePtr(IntPtr datos);
    [DllImport(CoreFoundation)] private static extern IntPtr dlopen(string ruta, int modo);
    [DllImport(CoreFoundation)] private static extern IntPtr dlsym(IntPtr manejador, string simbolo);

    /// <summary>
    /// Static fields initialise in textual order, so this handle must stay declared above the
    /// constants that Constante reads through it.
    /// </summary>
    private static readonly IntPtr _security = dlopen(Framework, 2);

    // Las constantes del llavero son símbolos exportados, no valores: hay que
    // leerlos, o un diccionario construido con constantes propias no serviría.
    private static IntPtr Constante(string nombre) =>
        Marshal.ReadIntPtr(dlsym(_security, nombre));

    /// <summary>
    /// Each field holds the framework's own constant object, which the dictionaries use as keys and
    /// values.
    /// </summary>
    private static readonly IntPtr ClaseGenerica = Constante("kSecClassGenericPassword");
    private static readonly IntPtr kClase = Constante("kSecClass");
    private static readonly IntPtr kServicio = Constante("kSecAttrService");
    private static readonly IntPtr kCuenta = Constante("kSecAttrAccount");
    private static readonly IntPtr kDatos = Constante("kSecValueData");
    private static readonly IntPtr kDevolver = Constante("kSecReturnData");
    private static readonly IntPtr kVerdadero = Constante("kCFBooleanTrue");

    private static IntPtr Consulta(string clave)
    {
        // With no callbacks the dictionary keeps raw pointers and does not retain or release them,
        // so it relies on the framework's constant objects as keys.
        var consulta = CFDictionaryCreateMutable(IntPtr.Zero, 0, IntPtr.Zero, IntPtr.Zero);
        CFDictionarySetValue(consulta, kClase, ClaseGenerica);
        CFDictionarySetValue(consulta, kServicio, CFStringCreateWithCString(IntPtr.Zero, Servicio, Utf8));
        CFDictionarySetValue(consulta, kCuenta, CFStringCreateWithCString(IntPtr.Zero, clave, Utf8));
        return consulta;
    }

    public static string? Leer(string clave)
    {
        var consulta = Consulta(clave);
        // Asking for the data makes a match return its value as a CFData, and without this entry
        // resultado would carry no bytes.
        CFDictionarySetValue(consulta, kDevolver, kVerdadero);
        try
        {
            // Any non-zero status, not-found included, returns null, so a missing item and a
            // failed read look the same to the caller.
            if (SecItemCopyMatching(consulta, out var resultado) != 0 || resultado == IntPtr.Zero)
                return null;
            try
            {
                var largo = (int)CFDataGetLength(resultado);
                var bytes = new byte[largo];
                Marshal.Copy(CFDataGetBytePtr(resultado), bytes, 0, largo);
                // Decoded as UTF-8, matching how Escribir encodes the value.
                return Encoding.UTF8.GetString(bytes);
            }
            finally { CFRelease(resultado); }
        }
        finally { CFRelease(consulta); }
    }

    public static void Escribir(string clave, string valor)
    {
        var bytes = Encoding.UTF8.GetBytes(valor);
        var consulta = Consulta(clave);
        try
        {
            // The attributes to change when the item already exists, which here is only the stored
            // value.
            var datos = CFDictionaryCreateMutable(IntPtr.Zero, 0, IntPtr.Zero, IntPtr.Zero);
            CFDictionarySetValue(datos, kDatos, CFDataCreate(IntPtr.Zero, bytes, bytes.Length));
            try
            {
                // The full item for a first write: class, service, account and value.
                var alta = CFDictionaryCreateMutable(IntPtr.Zero, 0, IntPtr.Zero, IntPtr.Zero);
                CFDictionarySetValue(alta, kClase, ClaseGenerica);
                CFDictionarySetValue(alta, kServicio, CFStringCreateWithCString(IntPtr.Zero, Servicio, Utf8));
                CFDictionarySetValue(alta, kCuenta, CFStringCreateWithCString(IntPtr.Zero, clave, Utf8));
                CFDictionarySetValue(alta, kDatos, CFDataCreate(IntPtr.Zero, bytes, bytes.Length));
                var resultado = SecItemAdd(alta, IntPtr.Zero);
                CFRelease(alta);

                // If an item exists for this clave, only its value is replaced. Writing the same
                // clave twice therefore goes through an add and then an update, and both return 0.
                if (resultado == ErrorDuplicado)
                    resultado = SecItemUpdate(consulta, datos);

                // Any other status is raised with the code and the clave.
                if (resultado != 0)
                    throw new InvalidOperationException($"El llavero devolvió {resultado} al guardar «{clave}».");
            }
            finally { CFRelease(datos); }
        }
        finally { CFRelease(consulta); }
    }

    public static bool Borrar(string clave)
    {
        var consulta = Consulta(clave);
        try
        {
            var resultado = SecItemDelete(consulta);
            // A missing item counts as success, so deleting the same clave twice returns true both
            // times. Any other status returns false.
            return resultado == 0 || resultado == ErrorNoEncontrado;
        }
        finally { CFRelease(consulta); }
    }
}
