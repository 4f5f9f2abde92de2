/*
 * Loads plan rows and a tax note from an IPlanService into the view and builds a WhatsApp chat
 * link that the button opens. The button does nothing until RecargarAsync has run, because only
 * that method fills the _whatsApp field that AbrirWhatsApp reads.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Lanrelix.Sign.Core.Services;

namespace Lanrelix.Sign.Desktop.Pantallas
{
    public partial class ObtenTuFirma : UserControl
    {
        private readonly IPlanService _planes;

        public ObtenTuFirma(IPlanService planes)
        {
            _planes = planes;
            // The XAML must be loaded first, because FindControl only finds controls that exist
            // after this call.
            AvaloniaXamlLoader.Load(this);
            this.FindControl<Button>("botonWhatsApp").Click += (_, _) => AbrirWhatsApp();
        }

        public ObtenTuFirma() : this(new PlanServiceMock())
        {
        }

        public async System.Threading.Tasks.Task RecargarAsync()
        {
            var configuracion = await _planes.GetConfiguracionAsync();
            var planes = this.FindControl<ItemsControl>("planes");

            planes.ItemsSource = configuracion.Planes.Select(p =>
            {
                var precio = "$" + p.PrecioTexto;
                var popular = !string.IsNullOrWhiteSpace(p.Badge);
                // The border, background and text brushes follow p.Popular, while the row's
                // popular flag is true only when Badge has non-blank text.
                var borde = Recursos.Pincel(this, p.Popular ? "Texto" : "Borde");
                var fondo = Recursos.Pincel(this, p.Popular ? "TinteLima" : "TinteAzul");
                var texto = p.Popular ? Recursos.Pincel(this, "Texto") : Avalonia.Media.SolidColorBrush.Parse("#0093FE");
                return new FilaDePlan(p.VigenciaTexto, precio, p.NotaImpuesto, p.Badge, popular, borde, fondo, texto);
            }).ToList();

            this.FindControl<TextBlock>("notaImpuestos").Text = configuracion.NotaImpuestos;
            // The message is percent-escaped so that spaces or ampersands stay inside the text
            // parameter.
            _whatsApp = $"https://wa.me/{configuracion.WhatsAppNumero}?text={Uri.EscapeDataString(configuracion.WhatsAppMensaje)}";
        }

        private void AbrirWhatsApp()
        {
            if (string.IsNullOrWhiteSpace(_whatsApp)) return;

            // UseShellExecute passes the URL to the operating system's default handler instead of
            // starting it as a program.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(_whatsApp)
            {
                UseShellExecute = true
            });
        }

        private string _whatsApp = string.Empty;
    }
}
