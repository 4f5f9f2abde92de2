using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Lanrelix.Sign.Core.Models;

namespace Lanrelix.Sign.Desktop.Controles;

/// <summary>
/// Selector de certificado: una tarjeta por cada certificado con su identidad, la vigencia y, en la
/// elegida, un círculo lima con «✓». Expone el certificado elegido (<see cref="Seleccionado"/>).
/// </summary>
public partial class SelectorDeCertificado : UserControl
{
    private List<Certificado> _certificados = [];
    private int _elegido;

    public SelectorDeCertificado()
    {
        AvaloniaXamlLoader.Load(this);
    }

    /// <summary>Se dispara cuando cambia la selección al elegir una tarjeta.</summary>
    public event EventHandler? CambioLaSeleccion;

    /// <summary>El certificado que está elegido, o <c>null</c> si la lista está vacía.</summary>
    public Certificado? Seleccionado => _elegido >= 0 && _elegido < _certificados.Count ? _certificados[_elegido] : null;

    /// <summary>Muestra los certificados; la vigencia se calcula respecto a la fecha de hoy.</summary>
    public void Mostrar(IReadOnlyList<Certificado> certificados)
    {
        _certificados = [.. certificados];
        // Keeps the previous choice when its index still fits the new list and falls back to the
        // first card otherwise. With an empty list the index stays 0 and Seleccionado returns null
        // through its range check.
        if (_elegido >= _certificados.Count) _elegido = 0;
        Pintar();
    }

    private void AlElegir(object? remitente, PointerPressedEventArgs e)
    {
        if (remitente is Border { Tag: int indice })
        {
            _elegido = indice;
            Pintar();
            // Raised on every click, even when the same card is clicked again.
            CambioLaSeleccion?.Invoke(this, EventArgs.Empty);
        }
    }

    private void Pintar()
    {
        this.FindControl<TextBlock>("vacio")!.IsVisible = _certificados.Count == 0;
        // Rebuilds every row on each call, because the colours and check of every card depend on
        // _elegido. The Tag of each card is its position in this list, which AlElegir reads back.
        this.FindControl<ItemsControl>("lista")!.ItemsSource = _certificados.Select((c, i) =>
        {
            var seleccionado = i == _elegido;
            // Null parts are dropped so the separator only joins present values. When both are
            // missing the text is empty and TieneDetalle hides it.
            var detalle = string.Join(" · ", new[]
                {
                    string.IsNullOrWhiteSpace(c.Emisor) ? null : c.Emisor,
                    c.FechaExpiracion is { } f ? $"vence {f:dd MMM yyyy}" : null,
                }.Where(x => x != null));
            // Expiry is checked against the clock only when painting, so a certificate that
            // expires later stays unbadged until the next repaint.
            return new FilaDeSeleccion(
                i, c.Alias, detalle, detalle.Length > 0,
                c.FechaExpiracion is { } fecha && fecha < DateTime.Now,
                seleccionado,
                Recursos.Pincel(this, seleccionado ? "TinteLima" : "Superficie"),
                seleccionado ? SolidColorBrush.Parse("#96FF01") : Recursos.Pincel(this, "Borde"),
                Recursos.Pincel(this, seleccionado ? "Superficie" : "Superficie2"),
                Recursos.Pincel(this, seleccionado ? "Texto" : "Texto3"),
                seleccionado ? (IBrush)SolidColorBrush.Parse("#96FF01") : Brushes.Transparent,
                Recursos.Pincel(this, "Borde"),
                new Thickness(seleccionado ? 0 : 1.5));
        }).ToList();
    }
}
