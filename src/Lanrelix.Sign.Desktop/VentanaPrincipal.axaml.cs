using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Threading;
using Lanrelix.Sign.Core.Services;
using Lanrelix.Sign.Desktop.Pantallas;
using Lanrelix.Sign.Desktop.Platform;
using Lanrelix.Sign.Desktop.Servicios;
using Lanrelix.Sign.Desktop.Services;
using System.Linq;
using System.Threading.Tasks;

namespace Lanrelix.Sign.Desktop;

public partial class VentanaPrincipal : Window
{
    private readonly Actualizador _actualizador = new();
    private readonly ICertificateService _certificados;
    private readonly MisCertificados _misCertificados;
    private readonly Firmar _firmar;
    private readonly Verificar _verificar;
    private readonly Validar _validar;
    private readonly ObtenTuFirma _obtener;
    private readonly Inicio _inicio = new();

    public VentanaPrincipal()
    {
        InitializeComponent();

        var verificador = new VerificationService();
        var renderer = new PdfRenderer();

        _certificados = GestorDeCertificados.Nuevo();
        _misCertificados = new MisCertificados(_certificados);
        _firmar = new Firmar(_certificados, ServicioDeFirma.Nuevo(), renderer);
        _verificar = new Verificar(verificador, renderer);
        _validar = new Validar(_certificados, verificador);
        _obtener = new ObtenTuFirma(new PlanServiceMock());

        Conmutar("navInicio", _inicio);
        Conmutar("navFirmar", _firmar);
        Conmutar("navVerificar", _verificar);
        Conmutar("navValidar", _validar);
        Conmutar("navCertificados", _misCertificados);
        Conmutar("navObtener", _obtener);

        _firmar.PidioVerificar += async (_, ruta) =>
        {
            // The verification screen is reset here, before the document is loaded, and not by
            // Abrir, whose reset can run after its first await and erase the document shown next.
            Abrir("navVerificar", _verificar, reiniciar: false);
            _verificar.Reiniciar();
            await _verificar.MostrarAsync(ruta);
            // The back option is offered only on this route; opening verification from the menu
            // resets the screen instead.
            _verificar.OfrecerVolver(true);
        };
        // reiniciar: false keeps the signing screen's document and state, so returning from
        // verification resumes where the user left off.
        _verificar.PidioVolver += (_, _) => Abrir("navFirmar", _firmar, reiniciar: false);

        // "Firmar otro" al fin de un firmado devuelve al inicio: el flujo
        // vuelve a su punto de partida y la opción principal queda presente.
        _firmar.PidioVolverAlInicio += (_, _) => Abrir("navInicio", _inicio);

        _inicio.PidioFirmar += (_, _) => AbrirFirmar();
        _inicio.PidioVerificar += (_, _) => AbrirVerificar();
        _inicio.PidioValidar += (_, _) => AbrirValidar();
        _inicio.PidioCertificados += (_, _) => AbrirCertificados();
        _inicio.PidioObtener += (_, _) => AbrirObtener();

        var version = typeof(VentanaPrincipal).Assembly.GetName().Version;
        this.FindControl<TextBlock>("lineaDeVersion")!.Text =
            $"EasyKey v{version?.ToString(3)}";

        this.FindControl<Border>("pastillaActualizar")!.PointerPressed += (_, _) =>
            DialogoDeActualizacion.Mostrar(this, _actualizador, QuedoAlDia);

        Abrir("navInicio", _inicio);

        // Buscar una actualización no debe frenar el arranque: la pastilla
        // se enciende si hay una.
        Opened += async (_, _) => await BuscarActualizacionAsync();
    }

    private async Task BuscarActualizacionAsync()
    {
        // When no update is found the pill stays hidden, as the XAML declares it.
        if (!await _actualizador.BuscarAsync()) return;

        this.FindControl<TextBlock>("pastillaTitulo")!.Text = "Actualización disponible";
        this.FindControl<TextBlock>("pastillaSubtitulo")!.Text =
            $"Versión {_actualizador.VersionDisponible}";
        this.FindControl<Border>("pastillaActualizar")!.IsVisible = true;
    }

    private void QuedoAlDia()
    {
        // Swaps one pill for the other; both sit at the bottom of the menu and only one is visible
        // at a time.
        this.FindControl<Border>("pastillaActualizar")!.IsVisible = false;
        this.FindControl<Border>("pastillaAlDia")!.IsVisible = true;
    }

    /// <summary>Enciende la pastilla "Actualización disponible" sin tocar la red.</summary>
    public void EnsenarPastillaDePrueba()
    {
        this.FindControl<TextBlock>("pastillaTitulo")!.Text = "Actualización disponible";
        this.FindControl<TextBlock>("pastillaSubtitulo")!.Text = "Versión 1.1.0";
        this.FindControl<Border>("pastillaActualizar")!.IsVisible = true;
    }

    /// <summary>Vuelve a la pantalla de inicio.</summary>
    public void AbrirInicio() => Abrir("navInicio", _inicio);

    /// <summary>Devuelve la pantalla que está hospedada en el panel de contenido.</summary>
    public Control? PantallaActual()
        => this.FindControl<Panel>("contenido")!.Children.FirstOrDefault();

    /// <summary>
    /// Dispara un clic sobre un control del árbol visual, el
    /// equivalente a <c>window.click(node=...)</c> de la suite. Avalonia no
    /// trae esto en su API pública; se simula enviando el evento de puntero
    /// presionado, que es exactamente lo que recibe cualquier <see cref="Border"/>
    /// con un manejador de clic.
    /// </summary>
    public void PulsarParaProbar(Control control)
    {
        // The pointer is primary, left button, one click, so handlers that check the button or
        // click count treat it as a normal mouse click.
        control.RaiseEvent(new PointerPressedEventArgs(
            control,
            new Pointer(0, PointerType.Mouse, isPrimary: true),
            control,
            default,
            timestamp: 0,
            new PointerPointProperties(RawInputModifiers.LeftMouseButton, PointerUpdateKind.LeftButtonPressed),
            KeyModifiers.None,
            clickCount: 1));
    }

    public void AbrirCertificados() => Abrir("navCertificados", _misCertificados);

    /// <summary>Reordena la grilla con atajos, sin pasar por el menú.</summary>
    public Task ReordenarAhora() => _misCertificados.ReordenarParaProbar();

    public void AbrirFirmar() => Abrir("navFirmar", _firmar);

    /// <summary>Firma (o inspecciona) el documento en <paramref name="ruta"/>.</summary>
    public Task FirmarAhora(string ruta) => _firmar.TomarDocumentoParaProbar(ruta);

    public void AbrirVerificar() => Abrir("navVerificar", _verificar);

    /// <summary>Verifica el documento en <paramref name="ruta"/>.</summary>
    public Task VerificarAhora(string ruta) => _verificar.MostrarAsync(ruta);

    public void AbrirValidar() => Abrir("navValidar", _validar);

    public void AbrirObtener() => Abrir("navObtener", _obtener);

    private void Conmutar(string nav, Control pantalla)
        => this.FindControl<Border>(nav)!.PointerPressed += (_, _) => Abrir(nav, pantalla);

    /// <summary>
    /// async void because it runs from pointer and screen events; an exception thrown after an
    /// await is not returned to the caller. Highlighting and swapping the screen happen before the
    /// first await, so the UI changes at once even while the certificate count loads.
    /// </summary>
    private async void Abrir(string nav, Control pantalla, bool reiniciar = true)
    {
        // Must list every nav name in the XAML; a name left out keeps its "activo" class after
        // another screen is opened.
        string[] navs =
        {
            "navInicio", "navFirmar", "navVerificar", "navValidar",
            "navCertificados", "navObtener"
        };

        foreach (var n in navs)
            this.FindControl<Border>(n)!.Classes.Set("activo", n == nav);

        var contenido = this.FindControl<Panel>("contenido")!;
        // The content panel holds exactly one screen; clearing first keeps a screen control from
        // having two parents when it is added again.
        contenido.Children.Clear();
        contenido.Children.Add(pantalla);

        // The count is read again on every screen change, so the menu badge and the home screen
        // stay in step after certificates are added or removed elsewhere.
        var total = (await _certificados.GetAllAsync()).Count;
        this.FindControl<TextBlock>("cuentaCertificados")!.Text = total.ToString();
        _inicio.MostrarCertificados(total);

        // Cada entrada a una herramienta arranca limpia. "Volver" desde la
        // verificación conserva el documento (reiniciar: false).
        switch (pantalla)
        {
            case MisCertificados m:
                await m.RecargarAsync();
                break;
            case Validar v:
                await v.RecargarAsync();
                break;
            case ObtenTuFirma o:
                await o.RecargarAsync();
                break;
            case Firmar f when reiniciar:
                f.Reiniciar();
                break;
            case Verificar ver when reiniciar:
                ver.Reiniciar();
                break;
        }
    }
}
