using Avalonia;
using Velopack;

namespace Lanrelix.Sign.Desktop;

internal static class Program
{
    /// <summary>
    /// STAThread is there for the desktop UI thread on Windows.
    /// </summary>
    [STAThread]
    private static int Main(string[] args)
    {
        // Velopack has to run first so its install and update hooks can take over and exit before
        // any switch is handled.
        VelopackApp.Build().Run();
        // --sonda: prueba de servicios por CLI.
        if (args.Length > 0 && args[0] == "--sonda")
            return Sonda.Ejecutar(args[1..]).GetAwaiter().GetResult();
        // --captura: renderiza la ventana a un PNG, sin mostrarla.
        if (args.Length > 0 && args[0] == "--captura")
            return Captura.Tomar(args[1..]);
        // --certificados: los certificados, por CLI.
        if (args.Length > 0 && args[0] == "--certificados")
            return Sonda.Certificados(args[1..]).GetAwaiter().GetResult();
        // --compartir: el sobre de un lote, por CLI.
        if (args.Length > 0 && args[0] == "--compartir")
            return Sonda.Compartir(args[1..]);
        // --accesos: los accesos, por CLI.
        if (args.Length > 0 && args[0] == "--accesos")
            return Sonda.Accesos(args[1..]);
        // --pase: el pase completo por CLI, sin pasar por pantallas.
        if (args.Length > 0 && args[0] == "--pase")
            return Sonda.Pase(args[1..]).GetAwaiter().GetResult();
        // --llavero: pruebas del llavero por CLI.
        if (args.Length > 0 && args[0] == "--llavero")
            return Sonda.Llavero(args[1..]).GetAwaiter().GetResult();
        // --firmar: firmar un PDF por CLI.
        if (args.Length > 0 && args[0] == "--firmar")
            return Sonda.Firmar(args[1..]).GetAwaiter().GetResult();
        // Lo que no es ninguno de los conmutadores conocidos (y no es --minima) no es de este programa:
        // se nombra y se devuelve el código de uso.
        var desconocido = Array.Find(args, a => a.StartsWith("--") && a != "--minima");
        // 64 is the code for wrong usage. Only arguments starting with "--" are checked, so stray
        // positional words still start the UI.
        if (desconocido is not null)
        {
            Console.WriteLine($"no conozco «{desconocido}». Opciones: --sonda · --firmar · --llavero · --pase · --captura · --compartir · --minima");
            return 64;
        }

        // «--minima»: sólo la ventana de firmar.
        App.VentanaMinima = Array.Exists(args, "--minima".Equals);
        // The full argument list, including "--minima", is passed through to the desktop lifetime.
        BuildAvaloniaApp()
            .StartWithClassicDesktopLifetime(args);
        return 0;
    }

    // También lo usa el diseñador de Avalonia.
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTrace();
}
