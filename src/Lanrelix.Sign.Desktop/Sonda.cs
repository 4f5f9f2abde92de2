using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.Threading;
using Avalonia.VisualTree;
using SkiaSharp;
using Lanrelix.Sign.Core.Models;
using Lanrelix.Sign.Core.Platform;
using Lanrelix.Sign.Core.Services;
using Lanrelix.Sign.Desktop.Pantallas;
using Lanrelix.Sign.Desktop.Platform;
using Lanrelix.Sign.Desktop.Servicios;

namespace Lanrelix.Sign.Desktop;

/// <summary>
/// Comandos de diagnóstico que la aplicación lleva DENTRO y que se ejecutan con la PROPIA
/// ventana. Sólo se ejecutan cuando se les pasa su bandera (<c>--sonda</c>, <c>--firmar</c>,
/// <c>--compartir</c>, <c>--llavero</c>, <c>--pase</c>, …). Sin esas banderas no se ejecutan.
/// </summary>
internal static class Sonda
{
    public static async Task<int> Ejecutar(string[] args)
    {
        if (args.Length == 0)
        {
            Console.WriteLine("uso: --sonda <fichero.pdf> [anchoPx]");
            return 1;
        }

        string ruta = args[0];
        // int.Parse throws on a width that is not a number; when no width is given, the default of
        // 1080 px is used.
        int ancho = args.Length > 1 ? int.Parse(args[1]) : 1080;

        var renderizador = new Lanrelix.Sign.Desktop.Services.PdfRenderer();

        int paginas = renderizador.GetPageCount(ruta);
        Console.WriteLine($"páginas        : {paginas}");
        // A count of zero is taken to mean that the file could not be opened.
        if (paginas == 0) { Console.WriteLine("no se pudo abrir"); return 2; }

        var (w, h) = renderizador.GetPageSize(ruta, 0);
        // PDF points are 1/72 inch, so 612 × 792 points prints as 8.5" × 11".
        Console.WriteLine($"página 1       : {w:0.##} × {h:0.##} puntos   ({w / 72:0.##}\" × {h / 72:0.##}\")");

        byte[]? png = null;
        var reloj = new System.Diagnostics.Stopwatch();
        for (int i = 0; i < paginas; i++)
        {
            reloj.Restart();
            byte[]? f = await renderizador.RenderPageAsync(ruta, i, ancho);
            reloj.Stop();
            Console.WriteLine($"  página {i + 1,2}     : {(f == null ? "FALLÓ" : $"{f.Length / 1024} KB")} · {reloj.ElapsedMilliseconds} ms");
            // Only the first page that rendered is kept for the size and proportion report; later
            // pages are rendered just for their timing, and a failed page never replaces a good
            // one.
            png ??= f;
        }
        if (png == null) { Console.WriteLine("no se pudo rendir"); return 3; }

        // The bitmap is decoded only to read its pixel size. The file on disk gets the PNG bytes
        // unchanged.
        using var mapa = SkiaSharp.SKBitmap.Decode(png);
        string salida = Path.Combine(Path.GetTempPath(), "sonda-pdf.png");
        await File.WriteAllBytesAsync(salida, png);
        Console.WriteLine($"render         : {mapa.Width} × {mapa.Height} px · {png.Length / 1024} KB");
        // The two ratios should match if rendering keeps the page shape. For example, 612/792
        // gives 0.7727, and 1080 × 1398 px gives 0.7725.
        Console.WriteLine($"proporción     : página {w / h:0.####}  ·  imagen {(double)mapa.Width / mapa.Height:0.####}");
        Console.WriteLine("escrito en     : " + salida);
        return 0;
    }


    // ===================================================================
    //  --firmar : un PDF, su certificado, su clave → firmar → VERIFICAR.
    //  Con «real» se usa el servicio de la aplicación; si no, uno propio
    //  que escribe en una carpeta temporal.
    // ===================================================================

    public static async Task<int> Firmar(string[] args)
    {
        if (args.Length < 3)
        {
            Console.WriteLine("uso: --firmar <fichero.pdf> <certificado.p12> <clave> [real]");
            return 1;
        }

        var fichero = new FileInfo(args[0]);
        var solicitud = new SolicitudFirma
        {
            Documento = new DocumentoPdf
            {
                NombreArchivo = fichero.Name,
                Ruta = fichero.FullName,
                Tamano = fichero.Length,
            },
            Posicion = new FirmaPosicion { X = 0.7, Y = 0.85, Pagina = 1 },
            Certificado = new Certificado
            {
                Alias = Path.GetFileNameWithoutExtension(args[1]),
                NombreArchivo = Path.GetFileName(args[1]),
                RutaArchivo = new FileInfo(args[1]).FullName,
            },
        };

        var carpeta = new Lanrelix.Sign.Desktop.Platform.DesktopFileSystem();
        Console.WriteLine("carpeta datos  : " + carpeta.AppDataDirectory);

        ISignatureService servicio;
        // The "real" word may appear in any position, including as the key or file, since Contains
        // looks at every argument.
        if (args.Contains("real"))
        {
            servicio = Lanrelix.Sign.Desktop.Platform.ServicioDeFirma.Nuevo();
            Console.WriteLine("servicio       : el de la APLICACIÓN → " + Lanrelix.Sign.Desktop.Platform.CarpetaDeSalida.Carpeta());
        }
        else
        {
            // Without "real" the output goes to a fixed folder under temp, which is created if it
            // is missing, so the application's own output folder is left untouched.
            string destino = Path.Combine(Path.GetTempPath(), "easykey-sonda");
            Directory.CreateDirectory(destino);
            servicio = new SignatureService(carpeta, destino);
            Console.WriteLine("servicio       : el de la sonda → " + destino);
        }

        var reloj = System.Diagnostics.Stopwatch.StartNew();
        var resultado = await servicio.FirmarAsync(solicitud, args[2]);
        reloj.Stop();
        Console.WriteLine($"firmar         : {(resultado.Exito ? "OK" : "FALLÓ")} · {reloj.ElapsedMilliseconds} ms · {resultado.Mensaje}");
        // A result marked as a success but with no signed document is still treated as a failure,
        // because verification needs that document.
        if (!resultado.Exito || resultado.DocumentoFirmado == null)
            return 4;

        Console.WriteLine("salida         : " + resultado.DocumentoFirmado.Ruta);

        var verificacion = await new VerificationService().VerificarDocumentoAsync(resultado.DocumentoFirmado);
        Console.WriteLine($"verificar      : {verificacion.TituloEstado} · firma íntegra={verificacion.IntegridadFirma} · sin alterar={verificacion.IntegridadDocumento}");
        foreach (var firmante in verificacion.Firmantes)
            Console.WriteLine($"  firmante     : {firmante.NombreCompleto} · {firmante.Cedula} · {firmante.FechaFirma:dd/MM/yyyy HH:mm:ss} · {firmante.EstadoTexto}");

        // 4 means the signing failed and 5 means it signed but the result did not verify as valid.
        return verificacion.DocumentoValido ? 0 : 5;
    }

    /// <summary>
    /// --compartir &lt;fichero&gt; : levanta una ventana DE VERDAD, le pone un botón y
    /// comparte el fichero desde él. Comprueba dos cosas: (1) qué camino toma el código
    /// — la hoja del sistema o abrir la carpeta; y (2) en macOS, si aparece una ventana
    /// nueva de AppKit, contando las ventanas antes y después.
    /// </summary>
    public static int Compartir(string[] args)
    {
        if (args.Length == 0)
        {
            Console.WriteLine("uso: --compartir <fichero>");
            return 1;
        }

        string fichero = new FileInfo(args[0]).FullName;
        if (!File.Exists(fichero))
        {
            Console.WriteLine("no existe: " + fichero);
            return 2;
        }

        // Stays 8, a failure, unless the Opened handler gets to set it.
        int salida = 8;

        Avalonia.AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .AfterSetup(_ =>
            {
                var boton = new Border
                {
                    Width = 180,
                    Height = 44,
                    Background = Avalonia.Media.Brushes.LightGray,
                    Child = new TextBlock { Text = "Compartir" },
                };

                var ventana = new Window
                {
                    Width = 300,
                    Height = 140,
                    Title = "Sonda de compartir",
                    Content = boton,
                };

                // Se dispara cuando la ventana ya está abierta, porque la sonda tiene que
                // mirar si aparece una ventana NUEVA y eso sólo se sabe sobre una situación estable.
                ventana.Opened += async (_, _) =>
                {
                    // Deja que se asiente la animación de apertura.
                    await Task.Delay(400);

                    // Off macOS the count is -1 both before and after, which keeps the comparison
                    // below from ever reporting a new window.
                    long antes = OperatingSystem.IsMacOS() ? Lanrelix.Sign.Desktop.Platform.Compartir.VentanasDeAppKit() : -1;

                    var camino = Lanrelix.Sign.Desktop.Platform.Compartir.Documento(boton, fichero);

                    // La hoja se monta de forma asíncrona: damos margen antes de mirar.
                    await Task.Delay(600);

                    long despues = OperatingSystem.IsMacOS() ? Lanrelix.Sign.Desktop.Platform.Compartir.VentanasDeAppKit() : -1;

                    Console.WriteLine("fichero        : " + fichero);
                    Console.WriteLine($"camino         : {camino}");
                    Console.WriteLine($"ventanas AppKit: {antes} → {despues}");

                    bool hoja = camino == Lanrelix.Sign.Desktop.Platform.Compartir.Camino.HojaDelSistema;
                    bool apareció = despues > antes;

                    string resultado = hoja
                        ? apareció
                            ? "resultado      : ✅ la hoja del sistema está EN PANTALLA"
                            : "resultado      : ⚠️ el código dice que la levantó, pero NO apareció ninguna ventana"
                        : "resultado      : ⛔ se cayó a abrir la carpeta";

                    Console.WriteLine(resultado);

                    // Any outcome other than the sheet taking its path and a new AppKit window
                    // appearing gives 8. Off macOS both counts are -1, so this is never 0 there.
                    salida = hoja && apareció ? 0 : 8;

                    // Se deja la ventana abierta un rato antes de cerrarla.
                    await Task.Delay(12000);
                    ventana.Close();
                };

                ventana.Show();
            })
            .StartWithClassicDesktopLifetime(Array.Empty<string>());

        // This runs only after the classic lifetime returns, that is once the window has been
        // closed, so salida already holds what the Opened handler set. If the handler never
        // reached that point it stays 8.
        return salida;
    }

    // ===================================================================
    //  --llavero : guarda un material, lo relee, lo sobrescribe, lo borra.
    //  En macOS usa el Llavero; en Windows, DPAPI.
    // ===================================================================

    public static async Task<int> Llavero(string[] args)
    {
        if (args.Length == 0)
        {
            Console.WriteLine("uso: --llavero <certificado.p12>");
            return 1;
        }

        var carpeta = new Lanrelix.Sign.Desktop.Platform.DesktopFileSystem();
        var almacen = new Lanrelix.Sign.Desktop.Platform.DesktopSecureStorage(carpeta);

        // Una clave propia de prueba, para no tocar ninguna instalación real.
        string clave = "ek_p12_sonda";

        var bytes = await File.ReadAllBytesAsync(args[0]);
        string valor = Convert.ToBase64String(bytes);

        Console.WriteLine("sistema        : " + (OperatingSystem.IsMacOS() ? "macOS · Llavero" : "Windows · DPAPI"));
        Console.WriteLine($"a guardar      : {valor.Length} caracteres en base64");

        await almacen.SetAsync(clave, valor);
        var leido = await almacen.GetAsync(clave);
        Console.WriteLine("ida y vuelta   : " + (leido == valor ? "IDÉNTICO" : "❌ DISTINTO"));

        // Sobrescribir: que no falle ni se quede el valor de antes.
        await almacen.SetAsync(clave, valor + "X");
        var tras = await almacen.GetAsync(clave);
        Console.WriteLine("sobrescribir   : " + (tras == valor + "X" ? "OK" : "❌ se quedó el anterior"));

        // The storage checks only print their result; the command returns 0 even when a check
        // shows ❌.
        Console.WriteLine("borrar         : " + (almacen.Remove(clave) ? "OK" : "❌"));
        var despues = await almacen.GetAsync(clave);
        Console.WriteLine("tras borrar    : " + (despues == null ? "no está, correcto" : "❌ sigue ahí"));

        return 0;
    }

    // ===================================================================
    //  --pase : contra el CANAL de verdad. Mira si hay algo publicado y,
    //  si lo hay, lo baja y comprueba su huella. Si no hay nada
    //  publicado, lo dice y sale bien — no es un fallo de la aplicación.
    // ===================================================================

    public static async Task<int> Pase(string[] args)
    {
        if (args.Length == 0)
        {
            Console.WriteLine("uso: --pase <url-del-canal> [aplicar]");
            return 1;
        }

        var pase = new Actualizador(args[0]);

        Console.WriteLine("canal          : " + args[0]);
        bool hay = await pase.BuscarAsync();

        Console.WriteLine("instalada      : v" + pase.VersionInstalada);
        Console.WriteLine("¿aplicable?    : " + (pase.Aplicable ? "sí (está instalada)" : "NO — se corre desde el build o el portable"));

        if (!hay)
        {
            Console.WriteLine(pase.Consultado
                ? "resultado      : ✅ el canal responde y estás AL DÍA (v" + pase.VersionInstalada + ")"
                : "resultado      : ⛔ NO se pudo mirar el canal — no responde, o el manifiesto no se pudo leer");
            // An empty channel that did answer is a success. A channel that could not be queried
            // is exit 7, the same code used when applying fails.
            return pase.Consultado ? 0 : 7;
        }

        Console.WriteLine($"disponible     : v{pase.VersionDisponible} · {pase.PesoDisponible / 1024.0 / 1024.0:0.#} MB");

        var reloj = System.Diagnostics.Stopwatch.StartNew();
        int ultimo = -10;
        bool ok = await pase.DescargarAsync(p =>
        {
            // Progress is printed once per ten-percent band: p / 10 is compared with the band of
            // the last printed value. Starting at -10, band -1, makes the first callback print,
            // a first report of 0..9 included. Reports of 10, 13 and 20 print 10 and 20 only.
            if (p / 10 != ultimo / 10) { ultimo = p; Console.Write($" {p}%"); }
        });
        reloj.Stop();
        Console.WriteLine();

        if (!ok)
        {
            Console.WriteLine("descargada     : ⛔ FALLÓ (huella que no cuadra, o red)");
            return 6;
        }
        Console.WriteLine($"descargada     : en {reloj.ElapsedMilliseconds} ms");

        // El relevo y el arranque: sólo si se lo dicen, porque reiniciaría la prueba.
        if (args.Contains("aplicar"))
        {
            Console.WriteLine("aplicando y reiniciando…");
            // A non-null return is the reason applying failed. Null means the handover has
            // started.
            string? error = pase.AplicarYReiniciar();
            if (error != null) { Console.WriteLine("aplicar        : ⛔ " + error); return 7; }
            Console.WriteLine("aplicar        : el relevo está lanzado; la aplicación se reiniciará");
        }

        return 0;
    }

    // ===================================================================
    //  --accesos : CADA acceso del inicio, de verdad. Ni los accesos comunes
    //  (firmar/verificar/validar) ni los de certificados son un «Button»:
    //  son tarjetas sin estilo de botón que se atan en code-behind. Aquí se
    //  pulsan los cinco, uno a uno, y se mira a qué pantalla llevan.
    //
    //  Antes de CADA tarjeta se vuelve al inicio: sin eso, la pantalla que
    //  dejó abierta la anterior se confundiría con la de la siguiente.
    // ===================================================================

    public static int Accesos(string[] args)
    {
        AppBuilder.Configure<App>()
            .UseSkia()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false })
            .SetupWithoutStarting();

        var ventana = new VentanaPrincipal();
        ventana.Show();
        // In headless mode nothing pumps the UI thread on its own, so queued layout and loading
        // work is run here before the tree is searched for Inicio.
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();

        var inicio = ventana.GetVisualDescendants().OfType<Inicio>().FirstOrDefault();
        if (inicio == null)
        {
            Console.WriteLine("⛔ la pantalla de Inicio no está montada");
            return 2;
        }

        int malos = 0;

        // Nombre de la tarjeta → la pantalla a la que tiene que llevar.
        (string tarjeta, Type destino)[] cinco = new[]
        {
            ("tarjetaFirmar"      , typeof(Firmar)),
            ("tarjetaVerificar"   , typeof(Verificar)),
            ("tarjetaValidar"     , typeof(Validar)),
            ("tarjetaCertificados", typeof(MisCertificados)),
            ("tarjetaObtener"     , typeof(ObtenTuFirma)),
        };

        foreach (var (tarjeta, destino) in cinco)
        {
            // Se vuelve al inicio antes de CADA tarjeta.
            ventana.AbrirInicio();
            // RunJobs drains the dispatcher queue so the navigation has taken effect before the
            // visual tree is searched; without it the previous screen could still be the one
            // found.
            Avalonia.Threading.Dispatcher.UIThread.RunJobs();

            var descendientes = inicio.GetVisualDescendants();
            var boton = descendientes.OfType<Border>().FirstOrDefault(b => b.Name == tarjeta);

            if (boton == null)
            {
                Console.WriteLine($"  {tarjeta,-20} ⛔ la tarjeta NO EXISTE en el XAML");
                malos++;
                continue;
            }

            ventana.PulsarParaProbar(boton);
            // The press is followed by RunJobs so the screen it opens is current when
            // PantallaActual is read.
            Avalonia.Threading.Dispatcher.UIThread.RunJobs();

            var mostrada = ventana.PantallaActual();
            bool llega = mostrada != null && mostrada.GetType() == destino;

            Console.WriteLine($"  {tarjeta,-20} {(llega ? "✅" : "❌")} {mostrada?.GetType().Name ?? "(vacío)"}");
            if (!llega) malos++;
        }

        Console.WriteLine(malos == 0
            ? "los cinco accesos navegan"
            : $"⛔ {malos} accesos NO navegan");

        // The failures of step two are added to those of step one, so any failure in either step
        // makes the exit code 1.
        malos += PasoDos(ventana, args);

        // Only the exit codes 0 and 1 come out of here; the 3 from PasoDos is folded into the
        // count.
        return malos != 0 ? 1 : 0;
    }

    /// <summary>
    /// El paso 2: los cuatro botones DE VERDAD de la pantalla Firmar, abierta
    /// con un PDF. Cada uno tiene que cambiar el rótulo que le corresponde.
    /// </summary>
    private static int PasoDos(VentanaPrincipal ventana, string[] args)
    {
        // El PDF: el primer argumento que acabe en .pdf.
        string? pdf = args.FirstOrDefault(a => a.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase));
        if (pdf == null || !File.Exists(pdf))
        {
            Console.WriteLine("  (sin PDF: los botones del paso 2 no se comprueban — pásale uno)");
            return 0;
        }

        // Se abre la pantalla Firmar con el PDF y se espera a que termine de cargar.
        ventana.AbrirFirmar();
        var carga = ventana.FirmarAhora(pdf);
        while (!carga.IsCompleted) Dispatcher.UIThread.RunJobs();

        var firmar = ventana.GetVisualDescendants().OfType<Firmar>().First();

        // A null Text counts as "", so a label that goes from null to empty does not count as a
        // change.
        string Rotulo(string nombre) =>
            firmar.GetVisualDescendants().OfType<TextBlock>().First(t => t.Name == nombre).Text ?? "";

        (string boton, string rotulo)[] cuatro =
        {
            ("masZoom", "rotuloZoom"),
            ("menosZoom", "rotuloZoom"),
            ("anterior", "rotuloPagina"),
            ("siguiente", "rotuloPagina"),
        };

        int malos = 0;
        foreach (var (boton, rotulo) in cuatro)
        {
            // First throws if a button with this name is not in the tree. Unlike the cards above,
            // a missing button is not counted as a failure.
            var control = firmar.GetVisualDescendants().OfType<Border>().First(b => b.Name == boton);
            string antes = Rotulo(rotulo);

            ventana.PulsarParaProbar(control);
            Dispatcher.UIThread.RunJobs();

            string despues = Rotulo(rotulo);
            bool cambia = antes != despues;
            Console.WriteLine($"  {boton,-20} {(cambia ? "✅" : "❌")} {antes} → {despues}");
            if (!cambia) malos++;
        }

        Console.WriteLine(malos == 0
            ? "los cuatro botones del paso 2 responden"
            : $"⛔ {malos} botones del paso 2 NO responden");

        return malos == 0 ? 0 : 3;
    }


    public static async Task<int> Certificados(string[] args)
    {
        var carpeta = new Lanrelix.Sign.Desktop.Platform.DesktopFileSystem();

        Lanrelix.Sign.Core.Services.CertificateService gestor = Lanrelix.Sign.Desktop.Platform.GestorDeCertificados.Nuevo();

        // Con tres argumentos (.p12, alias, clave) se prueba el alta sin carpeta;
        // con dos, se da de alta el .p12 y se listan los guardados.
        if (args.Length >= 3)
            return await SinCarpetaAsync(gestor, carpeta, args[0], args[1], args[2]);

        if (args.Length >= 2)
        {
            // This added certificate is never removed, unlike the one in SinCarpetaAsync.
            var q = await gestor.AddAsync(new Certificado
            {
                Alias = args[1],
                NombreArchivo = Path.GetFileName(args[0]),
                RutaArchivo = new FileInfo(args[0]).FullName,
                Emisor = "Prueba",
            });
            Console.WriteLine($"dado de alta   : {q.Alias} ({q.Id})");
        }

        var todos = await gestor.GetAllAsync();
        Console.WriteLine($"guardados      : {todos.Count}");
        foreach (var c in todos)
            Console.WriteLine($"  · {c.Alias,-24} .p12 en disco: {(c.RutaArchivo != null && File.Exists(c.RutaArchivo) ? "sí" : "NO")}");
        return 0;
    }

    /// <summary>
    /// Que el certificado dado de alta no deja ningún <c>.p12</c> suelto en la carpeta,
    /// que su material se puede traer en memoria y que se abre con su clave.
    /// El certificado de prueba se borra al acabar.
    /// </summary>
    private static async Task<int> SinCarpetaAsync(
        Lanrelix.Sign.Core.Services.ICertificateService gestor, DesktopFileSystem carpeta,
        string p12, string alias, string clave)
    {
        // La carpeta de certificados de la aplicación.
        string certs = Path.Combine(carpeta.AppDataDirectory, "certs");

        var q = await gestor.AddAsync(new Certificado
        {
            Alias = alias,
            NombreArchivo = Path.GetFileName(p12),
            RutaArchivo = new FileInfo(p12).FullName,
        });
        Console.WriteLine($"dado de alta   : {q.Alias} ({q.Id})");

        int fallos = 0;
        try
        {
            // Lo que de verdad pasa A DISCO cuando se da de alta: solo una ruta.
            string[] sueltos = Directory.Exists(certs) ? Directory.GetFiles(certs, "*.p12") : Array.Empty<string>();
            // An entry counts as loose only when the file is named after this certificate's Id.
            // Unrelated .p12 files are included in the total but are not failures.
            bool sinNada = sueltos.All(f => Path.GetFileNameWithoutExtension(f) != q.Id);
            Console.WriteLine($"en la carpeta  : {(sinNada ? "✅ NADA suyo" : "❌ hay un .p12 suelto")} ({sueltos.Length} ficheros en total)");
            if (!sinNada) fallos++;

            // Y que, aun así, el material se pueda ir a buscar: está en MEMORIA.
            var material = await gestor.MaterialAsync(q.Id);
            Console.WriteLine($"material       : {(material?.Contenido is { Length: > 0 } ? $"✅ {material.Contenido.Length} bytes en memoria" : "❌ no se pudo traer")}");
            if (material?.Contenido is not { Length: > 0 })
            {
                fallos++;
            }
            else
            {
                // Y ABRIRSE CON SU CLAVE, sin carpeta y sin Llavero: el .p12 va dentro.
                var leido = await new VerificationService().ValidarCertificadoAsync(material, clave);
                Console.WriteLine($"abrir con clave: {(leido == null ? "❌ no abrió" : $"✅ {leido.NombreCompleto} · emisor {leido.Emisor}")}");
                if (leido == null) fallos++;
            }
        }
        finally
        {
            // The test certificate is deleted even when a check throws, so repeated runs do not
            // pile up entries in the store.
            await gestor.DeleteAsync(q.Id);
            Console.WriteLine("borrado        : el certificado de prueba");
        }

        Console.WriteLine(fallos == 0
            ? "se firma y se valida SIN carpeta"
            : $"⛔ {fallos} comprobaciones fallaron");
        return fallos == 0 ? 0 : 6;
    }
}
