using System.Diagnostics;
using System.Formats.Asn1;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Avalonia;
using Avalonia.Dialogs;
using Avalonia.Headless;
using Lanrelix.Sign.Core.Platform;
using Lanrelix.Sign.Desktop;
using Lanrelix.Sign.Tests;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(Apoyo))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Lanrelix.Sign.Tests;

/// <summary>
/// Lo que comparten las pruebas: una carpeta de usuario vacía, los PDF y los .p12 que se hacen aquí,
/// el programa como proceso hijo y la sesión de Avalonia sin pantalla.
/// </summary>
internal static class Apoyo
{
    public const string Clave = "clave";

    [ModuleInitializer]
    internal static void FijarCultura() =>
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>()
            .UseSkia()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false })
            // El diálogo de archivos de Avalonia, el mismo que abre el programa en Linux sin portal.
            .UseManagedSystemDialogs();

    /// <summary>Una carpeta de usuario nueva: sin certificados guardados y sin nada firmado.</summary>
    public static string CasaNueva()
    {
        var casa = Directory.CreateTempSubdirectory("lanrelix-casa-").FullName;
        Environment.SetEnvironmentVariable("HOME", casa);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(casa, ".config"));
        return casa;
    }

    public static string Temporal(string nombre) =>
        Path.Combine(Directory.CreateTempSubdirectory("lanrelix-").FullName, nombre);

    /// <summary>Un PDF A4 mínimo, con una línea de texto por página.</summary>
    public static string Pdf(int paginas = 1, string nombre = "documento.pdf")
    {
        var objetos = new List<string>
        {
            "<< /Type /Catalog /Pages 2 0 R >>",
            $"<< /Type /Pages /Kids [{string.Join(" ", Enumerable.Range(0, paginas).Select(i => $"{3 + 2 * i} 0 R"))}] /Count {paginas} >>",
        };
        for (int i = 0; i < paginas; i++)
        {
            var contenido = $"BT /F1 24 Tf 72 720 Td (Pagina {i + 1}) Tj ET";
            objetos.Add($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Contents {4 + 2 * i} 0 R " +
                        "/Resources << /Font << /F1 << /Type /Font /Subtype /Type1 /BaseFont /Helvetica >> >> >> >>");
            objetos.Add($"<< /Length {contenido.Length} >>\nstream\n{contenido}\nendstream");
        }

        var pdf = new StringBuilder("%PDF-1.4\n");
        var posiciones = new List<int>();
        for (int n = 0; n < objetos.Count; n++)
        {
            posiciones.Add(pdf.Length);
            pdf.Append($"{n + 1} 0 obj\n{objetos[n]}\nendobj\n");
        }
        int xref = pdf.Length;
        pdf.Append($"xref\n0 {objetos.Count + 1}\n0000000000 65535 f \n");
        foreach (var p in posiciones) pdf.Append($"{p:D10} 00000 n \n");
        pdf.Append($"trailer\n<< /Size {objetos.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");

        var ruta = Temporal(nombre);
        File.WriteAllText(ruta, pdf.ToString(), Encoding.ASCII);
        return ruta;
    }

    /// <summary>Un .p12 autofirmado con C, O, SERIALNUMBER y CN (y, si se dan, GIVENNAME y SURNAME).</summary>
    public static byte[] P12(bool vencido = false, string nombre = "MARÍA FERNANDA LÓPEZ",
        string? nombres = null, string? apellidos = null)
    {
        var dn = new X500DistinguishedNameBuilder();
        dn.AddCountryOrRegion("EC");
        dn.AddOrganizationName("Entidad de Prueba");
        dn.Add("2.5.4.5", "1712345678", UniversalTagNumber.PrintableString);
        if (nombres is not null) dn.Add("2.5.4.42", nombres);
        if (apellidos is not null) dn.Add("2.5.4.4", apellidos);
        dn.AddCommonName(nombre);

        using var rsa = RSA.Create(2048);
        var solicitud = new CertificateRequest(dn.Build(), rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var hoy = DateTimeOffset.Now;
        using var certificado = vencido
            ? solicitud.CreateSelfSigned(hoy.AddYears(-2), hoy.AddDays(-1))
            : solicitud.CreateSelfSigned(hoy.AddDays(-1), hoy.AddYears(1));
        return certificado.Export(X509ContentType.Pfx, Clave);
    }

    public static string P12EnDisco(bool vencido = false)
    {
        var ruta = Temporal("firma.p12");
        File.WriteAllBytes(ruta, P12(vencido));
        return ruta;
    }

    /// <summary>El programa, como lo arranca el usuario, en un proceso aparte.</summary>
    public static (int Codigo, string Salida) Programa(params string[] argumentos)
    {
        var info = new ProcessStartInfo("dotnet")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Lanrelix.Sign.Desktop.dll"));
        foreach (var a in argumentos) info.ArgumentList.Add(a);

        using var proceso = Process.Start(info)!;
        var salida = proceso.StandardOutput.ReadToEndAsync();
        var errores = proceso.StandardError.ReadToEndAsync();
        proceso.WaitForExit();
        return (proceso.ExitCode, salida.Result + errores.Result);
    }

    /// <summary>Una orden de consola dentro de este proceso, con lo que escribió.</summary>
    public static (int Codigo, string Salida) Consola(Func<Task<int>> orden)
    {
        var antes = Console.Out;
        var texto = new StringWriter();
        Console.SetOut(texto);
        try
        {
            return (orden().GetAwaiter().GetResult(), texto.ToString());
        }
        finally
        {
            Console.SetOut(antes);
        }
    }

    /// <summary>Corre la prueba en el hilo de la interfaz de la sesión sin pantalla.</summary>
    public static Task EnPantalla(Func<Task> prueba) =>
        HeadlessUnitTestSession.GetOrStartForAssembly(typeof(Apoyo).Assembly).Dispatch(async () =>
        {
            await prueba();
            return true;
        }, CancellationToken.None);

    /// <summary>Deja correr la interfaz hasta que se cumpla la condición.</summary>
    public static async Task Hasta(Func<bool> condicion)
    {
        for (int i = 0; i < 600 && !condicion(); i++) await Task.Delay(25);
        Assert.True(condicion(), "la interfaz no llegó al estado esperado");
    }
}

/// <summary>Un almacén seguro en memoria, que puede fallar a propósito.</summary>
internal sealed class AlmacenEnMemoria : ISecureStorage
{
    public readonly Dictionary<string, string> Valores = new();
    public bool Falla { get; set; }

    public Task<string?> GetAsync(string key) => Task.FromResult(Valores.GetValueOrDefault(key));

    public Task SetAsync(string key, string value)
    {
        if (Falla) throw new IOException("el almacén no acepta nada");
        Valores[key] = value;
        return Task.CompletedTask;
    }

    public bool Remove(string key) => Valores.Remove(key);
}

internal sealed class CarpetaDeDatos(string ruta) : IFileSystem
{
    public string AppDataDirectory => ruta;
}
