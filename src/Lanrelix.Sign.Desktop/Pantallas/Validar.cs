/*
 * Screen where the user picks a stored certificate, types its password and has the verification
 * service read it. A successful read writes the issuer, ID number and expiry back to the stored
 * certificate and reloads the selector, and only then is the result panel drawn. A warning border,
 * a result border and an "unvalidated" placeholder share visibility state. Limpiar resets them to
 * the placeholder, and runs after a reload, on every selection change and at the start of each
 * validation. The result panel's rows are rebuilt from scratch on every successful validation.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Lanrelix.Sign.Core.Models;
using Lanrelix.Sign.Core.Services;
using Lanrelix.Sign.Desktop.Controles;
using Lanrelix.Sign.Desktop.Platform;
using System;
using System.Threading.Tasks;

namespace Lanrelix.Sign.Desktop.Pantallas;

public partial class Validar : UserControl
{
    private readonly ICertificateService _certificados;
    private readonly IVerificationService _verificacion;

    public Validar(ICertificateService certificados, IVerificationService verificacion)
    {
        _certificados = certificados;
        _verificacion = verificacion;
        InitializeComponent();
        this.FindControl<Button>("botonValidar")!.Click += async (_, _) => await ValidarAsync();
        // Changing the selection hides any earlier result or warning, so a verdict shown on screen
        // cannot belong to another certificate.
        this.FindControl<SelectorDeCertificado>("selector")!.CambioLaSeleccion += (_, _) => Limpiar();
    }

    public Validar() : this(GestorDeCertificados.Nuevo(), new VerificationService()) { }

    /// <summary>
    /// Refills the selector from the certificate service, then returns the panels to the
    /// unvalidated state.
    /// </summary>
    public async Task RecargarAsync()
    {
        var selector = this.FindControl<SelectorDeCertificado>("selector")!;
        var certificados = await _certificados.GetAllAsync();
        selector.Mostrar(certificados);
        Limpiar();
    }

    private void Limpiar()
    {
        this.FindControl<Border>("aviso")!.IsVisible = false;
        this.FindControl<Border>("resultado")!.IsVisible = false;
        this.FindControl<Panel>("sinValidar")!.IsVisible = true;
    }

    private async Task ValidarAsync()
    {
        Limpiar();
        var certificado = this.FindControl<SelectorDeCertificado>("selector")!.Seleccionado;
        if (certificado == null) { Avisar("Elige primero un certificado."); return; }
        string clave = this.FindControl<CampoDeClave>("clave")!.Clave;
        // Prefers the material returned by the service for this Id; if that comes back null, the
        // selected entry itself is validated.
        var material = await _certificados.MaterialAsync(certificado.Id) ?? certificado;
        var resultado = await _verificacion.ValidarCertificadoAsync(material, clave);
        // A null result is the only failure checked here, and it is reported as a wrong password.
        if (resultado == null) { Avisar("Clave incorrecta"); return; }
        // Saving runs before drawing, so the selector already lists the values just read when the
        // result appears.
        await GuardarLoQueSeLeyoAsync(material, resultado);
        Pintar(material, resultado);
    }

    private async Task GuardarLoQueSeLeyoAsync(Certificado certificado, ResultadoValidacionCertificado v)
    {
        // These three fields are overwritten with what the verifier read, replacing whatever was
        // stored.
        certificado.Emisor = v.Emisor;
        certificado.Cedula = v.CedulaRuc;
        certificado.FechaExpiracion = v.FechaExpiracion;
        // After the update the whole list is fetched again and handed to the selector, rather than
        // patching the single entry.
        await _certificados.UpdateAsync(certificado);
        var selector = this.FindControl<SelectorDeCertificado>("selector")!;
        var certificados = await _certificados.GetAllAsync();
        selector.Mostrar(certificados);
    }

    private void Avisar(string texto)
    {
        this.FindControl<TextBlock>("avisoTexto")!.Text = texto;
        this.FindControl<Border>("aviso")!.IsVisible = true;
    }

    private void Pintar(Certificado certificado, ResultadoValidacionCertificado v)
    {
        this.FindControl<Panel>("sinValidar")!.IsVisible = false;
        this.FindControl<Border>("resultado")!.IsVisible = true;

        // Valid results get lime tints and the validate icon, and invalid ones get red tints and
        // the cross icon.
        this.FindControl<Border>("cabecera")!.Background = Recursos.Pincel(this, v.Valido ? "TinteLima" : "TinteRojo");
        this.FindControl<Border>("circulo")!.Background = v.Valido ? new SolidColorBrush(Color.Parse("#96FF01")) : Recursos.Pincel(this, "Malo");
        this.FindControl<Icono>("iconoEstado")!.Stroke = v.Valido ? new SolidColorBrush(Color.Parse("#012842")) : Brushes.White;
        this.FindControl<Icono>("iconoEstado")!.Data = Recursos.Geometria(this, v.Valido ? "IconoValidar" : "IconoEquis");
        this.FindControl<TextBlock>("tituloEstado")!.Text = v.EstadoTexto;
        var subEstado = this.FindControl<TextBlock>("subEstado")!;
        subEstado.Text = certificado.Alias;
        subEstado.Foreground = Recursos.Pincel(this, v.Valido ? "Correcto" : "Malo");

        var datos = this.FindControl<StackPanel>("datos")!;
        datos.Children.Clear();
        // pill renders the value as a rounded badge, and tono picks green when true or red when
        // false. Expirado and Revocado negate their flag, so a certificate that is not expired
        // gets a green badge.
        var filas = new (string dato, string valor, bool pill, bool tono)[]
        {
            ("Estado", v.Valido ? "Válido" : "No válido", true, v.Valido),
            ("Emisor", v.Emisor, false, true),
            ("Nombres", v.Nombres, false, true),
            ("Apellidos", v.Apellidos, false, true),
            ("Cédula / RUC", v.CedulaRuc, false, true),
            ("Fecha de emisión", $"{v.FechaEmision:dd MMM yyyy}", false, true),
            ("Fecha de expiración", $"{v.FechaExpiracion:dd MMM yyyy}", false, true),
            ("Expirado", v.ExpiradoTexto, true, !v.Expirado),
            ("Revocado", v.RevocadoTexto, true, !v.Revocado),
        };
        // With nine rows, only the row at index 8 is flagged as last, which removes its bottom
        // divider.
        for (int ix = 0; ix < filas.Length; ix++)
        {
            datos.Children.Add(FilaDeDato(filas[ix], ix == filas.Length - 1));
        }
    }

    /// <summary>
    /// Builds one row as a two-column grid: the label in an Auto column and the value in the star
    /// column.
    /// </summary>
    private Control FilaDeDato((string dato, string valor, bool pill, bool tono) f, bool ultima)
    {
        Control valorControl;
        if (f.pill)
        {
            // A radius of 999 exceeds half of any realistic badge height, so both ends are fully
            // rounded.
            valorControl = new Border
            {
                Background = Recursos.Pincel(this, f.tono ? "TinteVerde" : "TinteRojo"),
                CornerRadius = new CornerRadius(999),
                Padding = new Thickness(11, 4),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = f.valor,
                    FontSize = 11.5,
                    FontWeight = FontWeight.Bold,
                    Foreground = Recursos.Pincel(this, f.tono ? "Correcto" : "Malo"),
                },
            };
        }
        else
        {
            // Long values are cut with an ellipsis, and the tooltip still shows the full text.
            valorControl = new TextBlock
            {
                Text = f.valor,
                Classes = { "valor" },
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                [ToolTip.TipProperty] = f.valor,
            };
        }

        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        var dato = new TextBlock
        {
            Text = f.dato,
            Classes = { "dato" },
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 12, 0),
        };
        Grid.SetColumn(dato, 0);
        Grid.SetColumn(valorControl, 1);
        // Badges sit at the right edge of the value column, while plain text keeps its default
        // alignment.
        if (valorControl is Border pildora)
            pildora.HorizontalAlignment = HorizontalAlignment.Right;

        grid.Children.Add(dato);
        grid.Children.Add(valorControl);

        // Vertical padding spaces the rows, and the 1-pixel bottom border acts as a divider except
        // on the last row.
        return new Border
        {
            Padding = new Thickness(0, 13),
            BorderThickness = new Thickness(0, 0, 0, ultima ? 0 : 1),
            BorderBrush = Recursos.Pincel(this, "Borde"),
            Child = grid,
        };
    }
}
