/*
 * Avalonia application class that sets the app name, loads its XAML, and on classic desktop
 * lifetimes opens either the signing window or the main window as the main window.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Lanrelix.Sign.Desktop;

namespace Lanrelix.Sign.Desktop
{
    public class App : Application
    {
        /// <summary>
        /// Read only in OnFrameworkInitializationCompleted, so it must be set before that runs;
        /// changing it later does not swap the window.
        /// </summary>
        public static bool VentanaMinima { get; set; } = false;
        public override void Initialize()
        {
            Name = "EasyKey";
            AvaloniaXamlLoader.Load(this);
        }

        public override void OnFrameworkInitializationCompleted()
        {
            // On a non-desktop lifetime no main window is assigned.
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                // Elegir la ventana de entrada según el flag VentanaMinima
                desktop.MainWindow = VentanaMinima
                    ? new VentanaDeFirma()
                    : new VentanaPrincipal();
            }

            base.OnFrameworkInitializationCompleted();
        }
    }
}
