using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Media.Imaging;
using Avalonia.Styling;
using Avalonia.Threading;
using Lanrelix.Sign.Core.Services;
using Lanrelix.Sign.Desktop.Pantallas;
using Lanrelix.Sign.Desktop.Platform;
using Lanrelix.Sign.Desktop.Servicios;

namespace Lanrelix.Sign.Desktop;

// `--captura <salida.png> [oscuro] [minima]` — renderiza la ventana a un PNG y se va, sin mostrar nada.
// Con «certificados», «firmar», «verificar», «validar» u «obtener» se abre ese flujo antes de capturar.
// «actualizacion» enseña la pastilla de una actualización lista; con «dialogo», se captura el diálogo
// que adelanta el corte.
//
// Un .p12 en los argumentos siembra certificados de prueba antes de renderizar y los borra al irse.
// Y «reordenando» espera a que termine el reordenado de la agenda antes de capturar.
internal static class Captura
{
    /// <summary>
    /// Exit codes: 1 when no output path is given, 0 after a PNG is written. args[0] is always
    /// taken as the output path, so options start at args[1].
    /// </summary>
    public static int Tomar(string[] args)
    {
        if (args.Length == 0)
        {
            Console.WriteLine("uso: --captura <salida.png> [oscuro] [minima]");
            return 1;
        }

        // Dark mode is only read from the second position; "oscuro" anywhere else is ignored.
        var oscuro = args.Length > 1 && args[1] == "oscuro";
        // The first argument ending in ".p12" is taken; both seeded entries point at that same
        // file.
        var p12 = args.FirstOrDefault(a => a.EndsWith(".p12"));

        // Los sembrados, para borrarlos al final.
        var sembrados = new List<string>();
        ICertificateService? agenda = null;
        if (p12 is not null)
        {
            agenda = GestorDeCertificados.Nuevo();
            // (alias, emisor, expira) de los certificados de prueba.
            var prueba = new[] {
                (Alias: "Mi firma personal", Emisor: "Banco Central del Ecuador", Expira: new DateTime(2027, 3, 12)),
                (Alias: "Firma anterior",    Emisor: "Banco Central del Ecuador", Expira: new DateTime(2025, 2, 10))
            };
            foreach (var m in prueba)
            {
                var guardado = agenda.AddAsync(new Lanrelix.Sign.Core.Models.Certificado {
                    Alias = m.Alias, Emisor = m.Emisor, FechaExpiracion = m.Expira,
                    NombreArchivo = Path.GetFileName(p12), RutaArchivo = p12
                }).GetAwaiter().GetResult();
                // Ids are recorded one by one, so if the second add throws, the first is still
                // deleted in the finally block.
                sembrados.Add(guardado.Id);
            }
        }

        // The seeding runs before Avalonia is set up, so it does not depend on the UI platform.
        AppBuilder.Configure<App>()
            .UseSkia() // la misma pila que en pantalla — un «true» aquí la cambiaba a escondidas
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false })
            .SetupWithoutStarting();
        // «oscuro» fuerza la variante de tema de este proceso para las capturas.
        if (oscuro && Application.Current is not null)
            Application.Current.RequestedThemeVariant = ThemeVariant.Dark;
        // The try starts after seeding, so a failure during seeding skips the cleanup below.
        try
        {
        // "minima" opens the signing window instead of the main one, and then every flow option
        // below is skipped.
        var ventana = args.Contains("minima") ? (Window)new VentanaDeFirma() : new VentanaPrincipal();

        // «WxH» fija el tamaño de la ventana.
        if (Array.Find(args, a => System.Text.RegularExpressions.Regex.IsMatch(a, @"^\d+x\d+$")) is { } medida)
        {
            var dims = medida.Split('x');
            // These values are parsed with the current culture; the regex only allows digits, so
            // "1280x800" gives 1280 by 800.
            ventana.Width  = double.Parse(dims[0]);
            ventana.Height = double.Parse(dims[1]);
        }

        // La pastilla de una actualización lista y, con «dialogo», la captura del diálogo que
        // adelanta el corte en lugar de la ventana.
        if (args.Contains("actualizacion"))
        {
            // "actualizacion" only has an effect on the main window.
            if (ventana is VentanaPrincipal pri)
            {
                pri.EnsenarPastillaDePrueba();
                if (args.Contains("dialogo"))
                {
                    // Opening the dialog captures it in place of the window and returns early; the
                    // seeded certificates are still removed by the finally block.
                    var dialogo = DialogoDeActualizacion.Montar(pri, new Actualizador(), () => { });
                    dialogo.Show();
                    Dispatcher.UIThread.RunJobs();
                    var png = dialogo.CaptureRenderedFrame();
                    using (var salida = File.Create(args[0])) png!.Save(salida, new PngBitmapEncoderOptions());
                    Console.WriteLine($"capturada en {args[0]}");
                    return 0;
                }
            }
        }

        ventana.Show();
        Dispatcher.UIThread.RunJobs(); // Loaded → el fondo pinta, exactamente como al arrancar en vivo
        // «certificados» va antes que «firmar»: si vienen las dos, gana el panel de certificados.
        if (ventana is VentanaPrincipal vp)
        {
            if (args.Contains("certificados"))
            {
                vp.AbrirCertificados();
                Dispatcher.UIThread.RunJobs();
                // «reordenando»: se espera a que termine el reordenado para capturarlo.
                if (args.Contains("reordenando"))
                {
                    var reordenado = vp.ReordenarAhora();
                    // The task is pumped on the UI thread instead of awaited; a blocking wait here
                    // would stall the dispatcher that has to finish it.
                    while (!reordenado.IsCompleted)
                        Dispatcher.UIThread.RunJobs();
                }
            }
            else if (args.Contains("firmar"))
            {
                vp.AbrirFirmar();
                Dispatcher.UIThread.RunJobs();
                // «firmar» sin PDF: el flujo abierto. Con uno, se firma y se espera al resultado.
                if (args.FirstOrDefault(a => a.EndsWith(".pdf")) is { } pdfFirmado)
                {
                    var firmado = vp.FirmarAhora(pdfFirmado);
                    while (!firmado.IsCompleted)
                        Dispatcher.UIThread.RunJobs();
                }
            }
            else if (args.Contains("verificar"))
            {
                vp.AbrirVerificar();
                Dispatcher.UIThread.RunJobs();
                // «verificar» con PDF: se verifica y se espera al resultado.
                if (args.FirstOrDefault(a => a.EndsWith(".pdf")) is { } pdfVerificado)
                {
                    var verificado = vp.VerificarAhora(pdfVerificado);
                    while (!verificado.IsCompleted)
                        Dispatcher.UIThread.RunJobs();
                }
            }
            else if (args.Contains("validar"))
                vp.AbrirValidar();
            else if (args.Contains("obtener"))
                vp.AbrirObtener();
            Dispatcher.UIThread.RunJobs(); // que el flujo pinte
        }

        // Several RunJobs calls have already run, so the captured frame reflects the work queued
        // before it.
        var img = ventana.CaptureRenderedFrame();
        using var f = File.Create(args[0]);
        img!.Save(f, new PngBitmapEncoderOptions());
        Console.WriteLine($"capturada en {args[0]}");
        return 0;
        }
        finally
        {
            // Los de prueba, fuera.
            foreach (var id in sembrados)
                try { agenda!.DeleteAsync(id).GetAwaiter().GetResult(); } catch { }
            // This prints only when something was seeded; failures while deleting are swallowed
            // and still counted here.
            if (sembrados.Count > 0)
                Console.WriteLine($"sembrados y borrados: {sembrados.Count} certificados de prueba");
        }
    }
}
