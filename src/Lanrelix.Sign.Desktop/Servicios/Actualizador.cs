using System.Runtime.Versioning;
using System.Text.Json;
using Velopack;
using Velopack.Sources;

namespace Lanrelix.Sign.Desktop.Servicios;

/// <summary>
/// Comprueba si hay una versión nueva, la baja y la instala.
/// </summary>
public sealed class Actualizador
{
    /// <summary>
    /// Default update channel used by the parameterless constructor; an empty or blank channel
    /// makes BuscarAsync return false without any query.
    /// </summary>
    public const string Canal = "https://download.example";

    private readonly string _canal;
    /// <summary>
    /// Only created on macOS; every public member checks it first and delegates, so the Velopack
    /// path is never used there.
    /// </summary>
    private readonly ActualizadorMac? _mac;

    /// <summary>
    /// Built lazily on the first check and reused, so DescargarAsync and AplicarYReiniciar act on
    /// the same manager that found the update.
    /// </summary>
    private UpdateManager? _gestor;
    /// <summary>
    /// Null until a check finds a newer release; download and apply both refuse to run while it is
    /// null.
    /// </summary>
    private UpdateInfo? _disponible;

    public Actualizador() : this(Canal) { }

    /// <summary>La versión que está instalada, por el mismo canal por donde
    /// se consulta la nueva. Así las dos cifras cuadran: son los metadatos de
    /// Velopack los que importan, no la del ensamblado.</summary>
    public string VersionInstalada { get; private set; } =
        typeof(Actualizador).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    public Actualizador(string canal)
    {
        _canal = canal;

        // En macOS no va Velopack: ver ActualizadorMac al final del fichero.
        if (OperatingSystem.IsMacOS())
        {
            _mac = new ActualizadorMac(canal);
        }
    }

    /// <summary>Si la aplicación corre como instalada. En desarrollo no: Velopack
    /// necesita la carpeta de actualización creada por el instalador.</summary>
    public bool Aplicable { get; private set; }

    /// <summary>Si se llegó a preguntar al servidor, haya respondido o no.
    /// Por esto el panel distingue «no hay versión» de «esta máquina no
    /// sabe consultarla», que son cosas muy distintas para el usuario.</summary>
    public bool Consultado { get; private set; }

    public string VersionDisponible
    {
        get
        {
            // On macOS the value comes from the manifest, not from Velopack metadata.
            if (OperatingSystem.IsMacOS() && _mac != null) return _mac.VersionDisponible;
            return _disponible?.TargetFullRelease.Version.ToString();
        }
    }

    public long PesoDisponible
    {
        get
        {
            if (OperatingSystem.IsMacOS() && _mac != null) return _mac.PesoDisponible;
            return _disponible?.TargetFullRelease.Size ?? 0;
        }
    }

    /// <summary>
    /// No macOS branch: on macOS this stays null because _disponible is never set there.
    /// </summary>
    public string? NovedadesDisponibles => _disponible?.TargetFullRelease.NotesMarkdown;

    /// <summary>True si hay una versión mayor publicada. Cualquier fallo (sin
    /// conexión, canal caído, no instalada) se lee como «no hay nada» y no
    /// molesta: la comprobación de actualización nunca debe estorbar el arranque.</summary>
    public async Task<bool> BuscarAsync()
    {
        // A blank channel counts as "no update" and leaves Consultado and Aplicable untouched.
        if (string.IsNullOrWhiteSpace(_canal)) { return false; }

        // Se limpia lo de la consulta anterior para que el mensaje no mienta.
        Consultado = false;

        if (OperatingSystem.IsMacOS() && _mac != null)
        {
            // The mac updater's state is copied after and around its own check so the panel reads
            // the same properties on every platform.
            Aplicable = _mac.Aplicable;
            VersionInstalada = _mac.VersionInstalada;
            var hay = await _mac.BuscarAsync();
            Consultado = _mac.Consultado;
            return hay;
        }

        try
        {
            // Created inside the try so a constructor failure is also read as "no update".
            _gestor ??= new UpdateManager(new SimpleWebSource(_canal));
            Aplicable = _gestor.IsInstalled;
            // A non-installed run returns before querying, leaving Consultado false so the panel
            // can tell it apart from "no newer version".
            if (!Aplicable) { return false; }

            // Keeps the assembly version when Velopack reports none.
            VersionInstalada = _gestor.CurrentVersion?.ToString() ?? VersionInstalada;

            _disponible = await _gestor.CheckForUpdatesAsync();
            // Set only after the server answered; an exception skips it and Consultado stays
            // false.
            Consultado = true;
            return _disponible is not null;
        }
        catch
        {
            // Any failure, including network errors, is swallowed so startup is never interrupted.
            return false;
        }
    }

    /// <summary>Baja la actualización a la carpeta de trabajo, informando de
    /// el avance.</summary>
    public async Task<bool> DescargarAsync(Action<int> avance)
    {
        if (OperatingSystem.IsMacOS() && _mac != null) { return await _mac.DescargarAsync(avance); }
        // Requires a successful BuscarAsync first; without it nothing is downloaded.
        if (_gestor is null || _disponible is null) { return false; }
        // Exceptions from the download are not caught here and reach the caller.
        await _gestor.DownloadUpdatesAsync(_disponible, avance);
        return true;
    }

    /// <summary>Sustituye la aplicación y vuelve a abrirla. Solo debe llamarse
    /// cuando ya no haya nadie trabajando: no se pregunta nada, se cierra y repone.</summary>
    public string? AplicarYReiniciar()
    {
        if (OperatingSystem.IsMacOS() && _mac != null) { return _mac.AplicarYReiniciar(); }
        // Returns a user-facing message instead of throwing; null means the restart is under way.
        if (_gestor is null || _disponible is null) { return "No hay nada descargado."; }
        // Sin argumentos: se reabre tal como estaba.
        _gestor.ApplyUpdatesAndRestart(_disponible);
        return null;
    }
}

/// <summary>
/// Actualización en macOS, que no es Velopack: un manifiesto publicado en el
/// canal anuncia la versión, el fichero .dmg, su tamaño y su SHA256.
/// </summary>
[SupportedOSPlatform("macOS")]
public sealed class ActualizadorMac
{
    private readonly string _canal;

    /// <summary>Lo que anuncia el manifiesto publicado.</summary>
    private Manifiesto? _nueva;

    /// <summary>Copia bajada y ya comprobada de SHA256, a la espera de que el
    /// usuario acepte.</summary>
    private string? _descargado;

    /// <summary>
    /// Property names are lowercase to match the manifest's JSON keys, since deserialization is
    /// case-sensitive by default.
    /// </summary>
    private sealed record Manifiesto(string version, string fichero, long tamano, string sha256);

    public ActualizadorMac(string canal)
    {
        _canal = canal;
        VersionInstalada = typeof(ActualizadorMac).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
    }

    public string VersionInstalada { get; }
    public string? VersionDisponible => _nueva?.version;
    public long PesoDisponible => _nueva?.tamano ?? 0;

    /// <summary>Ruta del EasyKey.app que está corriendo, o null si la
    /// aplicación no corre como bundle (desarrollo).</summary>
    private static string? Bundle()
    {
        // Walks up at most six levels from the executable folder looking for the .app bundle, e.g.
        // EasyKey.app/Contents/MacOS is two levels below it.
        var carpeta = AppContext.BaseDirectory.TrimEnd('/');
        for (var i = 0; i < 6 && !string.IsNullOrEmpty(carpeta); i++)
        {
            if (carpeta.EndsWith(".app", StringComparison.Ordinal))
            {
                return carpeta;
            }

            // GetDirectoryName returns null at the root; the empty string ends the loop.
            carpeta = Path.GetDirectoryName(carpeta) ?? "";
        }

        return null;
    }

    /// <summary>Si se corre como .app se puede actualizar; de lo contrario no.</summary>
    public bool Aplicable => Bundle() is not null;

    public bool Consultado { get; private set; }

    /// <summary>Consulta el manifiesto y dice si hay una versión mayor.
    /// Cualquier fallo de red o de texto se lee como «no hay nada»: la
    /// comprobación de actualización nunca debe estorbar el arranque.</summary>
    public async Task<bool> BuscarAsync()
    {
        Consultado = false;
        // Outside a bundle there is nothing to replace, so no query is made.
        if (string.IsNullOrWhiteSpace(_canal) || !Aplicable) { return false; }
        try
        {
            using var cliente = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
            var texto = await cliente.GetStringAsync(
                _canal.TrimEnd('/') + "/actualizacion-osx.json");
            _nueva = JsonSerializer.Deserialize<Manifiesto>(texto);
            // Consultado means the manifest was read, even when its version is not newer.
            Consultado = _nueva is not null;
            // Both versions must parse; an unparsable one is read as "no update", and equal
            // versions are not an update.
            return _nueva is not null
                && Version.TryParse(_nueva.version, out var nueva)
                && Version.TryParse(VersionInstalada, out var actual)
                && nueva > actual;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Baja el paquete y comprueba su SHA256 antes de aceptarlo.</summary>
    public async Task<bool> DescargarAsync(Action<int> avance)
    {
        // La versión acaba en rutas y en el guion del relevo: solo se admite una versión válida.
        if (_nueva is null || !Version.TryParse(_nueva.version, out _)) { return false; }
        // Fixed name per version, so a new download overwrites an earlier copy of the same
        // version.
        var destino = Path.Combine(Path.GetTempPath(), "EasyKey-" + _nueva.version + ".dmg");
        try
        {
            using var cliente = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
            using var respuesta = await cliente.GetAsync(
                _canal.TrimEnd('/') + "/" + _nueva.fichero, HttpCompletionOption.ResponseHeadersRead);
            respuesta.EnsureSuccessStatusCode();
            // Falls back to the manifest size when the server sends no length; zero or less
            // disables progress reports.
            var total = respuesta.Content.Headers.ContentLength ?? _nueva.tamano;
            await using (var origen = await respuesta.Content.ReadAsStreamAsync())
            await using (var fichero = File.Create(destino))
            {
                var buffer = new byte[81920];
                long leido = 0;
                int n;
                while ((n = await origen.ReadAsync(buffer)) > 0)
                {
                    await fichero.WriteAsync(buffer.AsMemory(0, n));
                    leido += n;
                    // Percentage by integer division, e.g. 40 MB read of 80 MB gives 50; the
                    // multiply runs in long, so large files do not overflow.
                    if (total > 0) { avance((int)(leido * 100 / total)); }
                }
            }

            // The hash is computed after the write stream is closed, so it covers the whole file
            // as stored on disk.
            await using (var fichero = File.OpenRead(destino))
            {
                var hash = Convert.ToHexString(
                    await System.Security.Cryptography.SHA256.HashDataAsync(fichero));
                if (!hash.Equals(_nueva.sha256, StringComparison.OrdinalIgnoreCase))
                {
                    // Mejor borrarlo y no dejarlo en /tmp: la próxima vez se baja
                    // otra vez en lugar de reusar una copia que ya no casaba.
                    File.Delete(destino);
                    return false;
                }
            }

            // Only a copy that matched the manifest's SHA256 is kept for AplicarYReiniciar.
            _descargado = destino;
            return true;
        }
        catch
        {
            // Any partial download is removed so a later attempt never reuses it; a failing delete
            // is ignored.
            try { if (File.Exists(destino)) { File.Delete(destino); } } catch { }
            return false;
        }
    }

    /// <summary>Monta la imagen que se bajó, comprueba que trae una
    /// EasyKey.app firmada y aceptada por el sistema y la relanza. Es un
    /// relevo externo: la app no puede sustituir su propio bundle mientras
    /// corre.</summary>
    public string? AplicarYReiniciar()
    {
        if (_descargado is null) { return "No hay nada descargado."; }
        var app = Bundle();
        if (app is null) { return "No hay nada descargado."; }

        // A unique mount point per attempt, so two runs never mount on the same folder.
        var montaje = Path.Combine(Path.GetTempPath(), "ek-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(montaje);
        try
        {
            // Mounted read-only and hidden from Finder; a non-zero exit aborts before anything is
            // changed.
            if (Correr("/usr/bin/hdiutil", $"attach \"{_descargado}\" -nobrowse -readonly -mountpoint \"{montaje}\"") != 0)
            {
                return "No se pudo abrir la imagen descargada.";
            }

            var nueva = Path.Combine(montaje, "EasyKey.app");
            if (!Directory.Exists(nueva)) { return "La imagen no trae la aplicación."; }

            // Debe estar firmada y aceptada por el sistema: si no, no se toca.
            if (Correr("/usr/bin/codesign", $"--verify --deep --strict \"{nueva}\"") != 0)
            {
                return "La actualización no está firmada correctamente. No se instaló.";
            }
            if (Correr("/usr/sbin/spctl", $"--assess --type execute \"{nueva}\"") != 0)
            {
                return "La actualización no la acepta el sistema. No se instaló.";
            }

            // Se prepara al lado (ditto, no cp: conserva bits y atributos)
            // antes de soltar la app, para que el relevo solo sea un mv.
            var preparada = app + ".nueva";
            // A leftover prepared copy from an earlier attempt is removed first so ditto starts
            // from an empty target.
            if (Directory.Exists(preparada)) { Directory.Delete(preparada, true); }
            if (Correr("/usr/bin/ditto", $"\"{nueva}\" \"{preparada}\"") != 0)
            {
                return "No se pudo preparar la actualización.";
            }
            // Cerrar el montaje aquí: el relevo es un proceso externo y no
            // puede tocar el bundle montado en esta imagen.
            Correr("/usr/bin/hdiutil", $"detach \"{montaje}\" -quiet");

            // The script lives outside the bundle because the bundle itself is replaced while it
            // runs.
            var guion = Path.Combine(Path.GetTempPath(), "ek-relevo-" + Guid.NewGuid().ToString("N") + ".sh");
            File.WriteAllText(guion,
$@"#!/bin/bash
# ⛔ ESTE GUIÓN NO PUEDE DEJAR AL USUARIO SIN APLICACIÓN. Nunca. Es lo único que
#    corre cuando ya no hay nadie mirando, y el 01-09-2026 la borró de verdad:
#    dos actualizadores a la vez —el de la ventana y una sonda— lanzaron dos
#    relevos; el primero hizo el cambio, y el segundo movió la aplicación a
#    «.vieja», no encontró la copia preparada porque ya se había usado, y aun así
#    borró «.vieja» a continuación. El dueño se quedó sin `/Applications/EasyKey.app`.
#
#    Tres cosas lo impiden ahora, y las tres hacen falta:
#      1 · un CERROJO, para que dos relevos no se pisen — `mkdir` es atómico
#      2 · no se toca la instalada si NO hay copia preparada
#      3 · si el segundo `mv` falla, se DESHACE el primero
CERROJO=""{app}.relevo""
mkdir ""$CERROJO"" 2>/dev/null || exit 0
trap 'rmdir ""$CERROJO"" 2>/dev/null' EXIT

while kill -0 {Environment.ProcessId} 2>/dev/null; do sleep 0.3; done

if [ -d ""{preparada}"" ]; then
    rm -rf ""{app}.vieja""
    if mv ""{app}"" ""{app}.vieja""; then
        if mv ""{preparada}"" ""{app}""; then
            rm -rf ""{app}.vieja"" ""{_descargado}""
        else
            # Vuelta atrás: mejor la versión VIEJA que ninguna.
            mv ""{app}.vieja"" ""{app}""
        fi
    fi
fi

open ""{app}""
rm -f ""{guion}""");
            // Also launched through /bin/bash explicitly, so running works even if chmod fails.
            Correr("/bin/chmod", "+x \"" + guion + "\"");
            // The script waits for this process id to end, so the caller must quit the app after a
            // null result.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("/bin/bash",
                "\"" + guion + "\"") { UseShellExecute = false });
            return null;
        }
        finally
        {
            // Runs on every path, including early returns, so no image stays mounted and the
            // temporary folder is removed.
            Correr("/usr/bin/hdiutil", $"detach \"{montaje}\" -quiet -force");
            try { Directory.Delete(montaje, true); } catch { }
        }
    }

    /// <summary>Lanza y espera por una orden del sistema, sin pasar por un
    /// intérprete de comandos.</summary>
    private static int Correr(string programa, string argumentos)
    {
        // Output is redirected but never read; a command that writes a lot could fill the pipe
        // before WaitForExit returns.
        var info = new System.Diagnostics.ProcessStartInfo(programa, argumentos)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false
        };
        using var proceso = System.Diagnostics.Process.Start(info);
        // Null means no process was started; -1 is read as failure like any non-zero exit.
        if (proceso is null) { return -1; }
        proceso.WaitForExit();
        return proceso.ExitCode;
    }
}
