/*
 * Builds a modal update window over a parent window, fed by an Actualizador that supplies the
 * installed and available versions, the download size, the release notes, the download and the
 * apply step. Montar creates every control up front, with the later stages hidden, and its click
 * handlers move the window through three states by toggling visibility. The first state offers the
 * update, the second shows download progress, and the third offers restarting now or later.
 * Mostrar only opens modally what Montar returns. The alQuedarAlDia callback runs only from the
 * "Reiniciar después" button.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Lanrelix.Sign.Desktop.Controles;
using Lanrelix.Sign.Desktop.Servicios;

namespace Lanrelix.Sign.Desktop.Pantallas;

// La actualizacion en la misma casa, y no el cuadro nativo de Velopack, para
// que se vean como EasyKey.
internal static class DialogoDeActualizacion
{
    public static void Mostrar(Window padre, Actualizador actualizador, System.Action alQuedarAlDia) =>
        Montar(padre, actualizador, alQuedarAlDia).ShowDialog(padre);

    /// <summary>Aparte de Mostrar para que una prueba la monte y la lea sin abrirla
    /// delante de nadie.</summary>
    public static Window Montar(Window padre, Actualizador actualizador, System.Action alQuedarAlDia)
    {
        // The controls that the click handlers below change after construction, declared together
        // so every handler can reach them.
        Button masTarde = null!, descargar = null!, reiniciarDespues = null!, reiniciarAhora = null!;
        Border listo = null!;
        TextBlock titulo = null!, detalle = null!, porcentaje = null!;
        StackPanel progreso = null!;
        ProgressBar barra = null!;

        titulo = new TextBlock
        {
            Text = "Hay una versión nueva", FontSize = 21, FontWeight = FontWeight.Bold,
            Margin = new Thickness(0, 0, 0, 3), Foreground = Recursos.Pincel(padre, "Texto"),
        };

        // The size is shown in mebibytes with at most one decimal, for example 5,767,168 bytes /
        // 1024 / 1024 = 5.5 shows "5.5 MB" and 1,048,576 bytes shows "1 MB".
        detalle = new TextBlock
        {
            FontSize = 13, Foreground = Recursos.Pincel(padre, "Texto3"),
            Text = $"Versión {actualizador.VersionDisponible} · {actualizador.PesoDisponible / 1024.0 / 1024.0:0.#} MB "
                 + $"· v{actualizador.VersionInstalada} instalada",
        };

        var cabecera = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 16, Margin = new Thickness(0, 0, 0, 22) };
        cabecera.Children.Add(new Border
        {
            Width = 54,
            Height = 54,
            CornerRadius = new CornerRadius(16),
            Background = Recursos.Pincel(padre, "TinteLima"),
            Child = new Icono
            {
                Width = 26,
                Height = 26,
                StrokeThickness = 2,
                Data = Recursos.Geometria(padre, "IconoActualizar"),
                Stroke = Recursos.Pincel(padre, "Texto"),
            },
        });
        cabecera.Children.Add(new StackPanel { VerticalAlignment = VerticalAlignment.Center, Children = { titulo, detalle } });

        // Las novedades del manifiesto traen viñetas en texto plano ("-", "*").
        var lineas = (actualizador.NovedadesDisponibles ?? "")
            .Split('\n', System.StringSplitOptions.RemoveEmptyEntries)
            .Select(l => l.TrimStart('-', '*', ' ').Trim()).Where(l => l.Length > 0).ToList();
        var contenido = new StackPanel { Children = { cabecera } };

        // Parsing "- Firma\r\n* Tema\n -\n" yields ["Firma", "Tema"]. Each piece loses its leading
        // dashes, asterisks and spaces, the final Trim drops the trailing \r, and a bare " -"
        // becomes empty and is filtered out. A null or blank text leaves no lines, and then the
        // whole NOVEDADES panel is left out.
        if (lineas.Count > 0)
        {
            var listaDeNovedades = new StackPanel { Spacing = 9 };
            foreach (var linea in lineas)
            {
                listaDeNovedades.Children.Add(new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 10,
                    Children =
                    {
                        new Ellipse
                        {
                            Width = 5,
                            Height = 5,
                            Fill = SolidColorBrush.Parse("#96FF01"),
                            VerticalAlignment = VerticalAlignment.Top,
                            Margin = new Thickness(0, 7, 0, 0),
                        },
                        new TextBlock
                        {
                            Text = linea, FontSize = 13.5, LineHeight = 20.25,
                            TextWrapping = Avalonia.Media.TextWrapping.Wrap, MaxWidth = 440,
                            Foreground = Recursos.Pincel(padre, "Texto2"),
                        },
                    },
                });
            }

            var panelDeNovedades = new StackPanel
            {
                Children =
                {
                    new TextBlock
                    {
                        Text = "NOVEDADES", FontSize = 12, FontWeight = FontWeight.SemiBold,
                        LetterSpacing = 1.2, Margin = new Thickness(0, 0, 0, 12),
                        Foreground = Recursos.Pincel(padre, "Texto3"),
                    },
                    listaDeNovedades,
                },
            };
            contenido.Children.Add(new Border
            {
                Background = Recursos.Pincel(padre, "Superficie2"),
                CornerRadius = new CornerRadius(16),
                Padding = new Thickness(20, 18),
                Margin = new Thickness(0, 0, 0, 22),
                Child = panelDeNovedades,
            });
        }

        // Stays empty until the first progress report arrives.
        porcentaje = new TextBlock
        {
            FontSize = 13, FontWeight = FontWeight.Bold, Foreground = Recursos.Pincel(padre, "Texto"),
        };

        // The range is 0 to 100 and each reported value is assigned as is, so progress is expected
        // as a percentage.
        barra = new ProgressBar
        {
            Height = 8, CornerRadius = new CornerRadius(999),
            Minimum = 0, Maximum = 100,
            Foreground = SolidColorBrush.Parse("#96FF01"),
        };

        var descargando = new TextBlock
        {
            Text = "Descargando actualización…", FontSize = 13, FontWeight = FontWeight.SemiBold,
            Foreground = Recursos.Pincel(padre, "Texto"),
        };
        Grid.SetColumn(descargando, 0);
        Grid.SetColumn(porcentaje, 1);

        // Hidden until "Descargar e instalar" is clicked, and hidden again once the download
        // returns.
        progreso = new StackPanel
        {
            IsVisible = false, Margin = new Thickness(0, 0, 0, 22),
            Children =
            {
                new Grid
                {
                    // The label takes the remaining width and the percentage sits at the right,
                    // sized to its text.
                    ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                    Margin = new Thickness(0, 0, 0, 9),
                    Children =
                    {
                        descargando,
                        porcentaje,
                    },
                },
                barra,
            },
        };
        contenido.Children.Add(progreso);

        // Shown only after the download returns, and hidden again if applying the update fails.
        listo = new Border
        {
            IsVisible = false,
            Background = Recursos.Pincel(padre, "TinteVerde"),
            BorderBrush = Recursos.Pincel(padre, "Borde"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(16, 14),
            Margin = new Thickness(0, 0, 0, 22),
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 11,
                Children =
                {
                    new Icono
                    {
                        Width = 19,
                        Height = 19,
                        StrokeThickness = 3,
                        VerticalAlignment = VerticalAlignment.Center,
                        Data = Recursos.Geometria(padre, "IconoCheck"),
                        Stroke = Recursos.Pincel(padre, "Correcto"),
                    },
                    new TextBlock
                    {
                        Text = "Descarga completa. Reinicia EasyKey para terminar de instalar.",
                        FontSize = 13, FontWeight = FontWeight.SemiBold, LineHeight = 18.2,
                        TextWrapping = Avalonia.Media.TextWrapping.Wrap, MaxWidth = 420,
                        VerticalAlignment = VerticalAlignment.Center,
                        Foreground = Recursos.Pincel(padre, "Correcto"),
                    },
                },
            },
        };
        contenido.Children.Add(listo);

        masTarde = Boton("Más tarde", primario: false, padre);
        descargar = Boton("Descargar e instalar", primario: true, padre);
        reiniciarDespues = Boton("Reiniciar después", primario: false, padre);
        reiniciarAhora = Boton("Reiniciar ahora", primario: true, padre);
        // All four buttons share one row, and visibility decides which pair shows: "Más tarde" and
        // "Descargar" first, then the two restart buttons.
        reiniciarDespues.IsVisible = reiniciarAhora.IsVisible = false;

        contenido.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 12,
            HorizontalAlignment = HorizontalAlignment.Right,
            Children = { masTarde, descargar, reiniciarDespues, reiniciarAhora }
        });

        // The width is fixed and the height follows the content, so the window re-fits as the
        // progress, ready and error states show or hide panels. The font falls back to the default
        // when there is no current Application or it has no "Poppins" resource.
        var dialogo = new Window
        {
            Title = "Actualización",
            Width = 560,
            CanResize = false,
            WindowDecorations = WindowDecorations.BorderOnly,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            SizeToContent = SizeToContent.Height,
            Background = Recursos.Pincel(padre, "Superficie"),
            FontFamily = (FontFamily?)Application.Current?.FindResource("Poppins") ?? FontFamily.Default,
            Content = new Border { CornerRadius = new CornerRadius(24), Padding = new Thickness(30), Child = contenido },
        };

        // Closes without calling alQuedarAlDia.
        masTarde.Click += (_, _) => dialogo.Close();
        // After a failed apply this same button is relabelled "Cerrar" and still runs
        // alQuedarAlDia before closing.
        reiniciarDespues.Click += (_, _) => { alQuedarAlDia(); dialogo.Close(); };
        reiniciarAhora.Click += (_, _) =>
        {
            // A null result means success. Any string is the message shown to the user.
            var error = actualizador.AplicarYReiniciar();
            if (error is not null)
            {
                // On failure the header turns into the error, and only the former "Reiniciar
                // después" button, now "Cerrar", stays available.
                listo.IsVisible = false;
                titulo.Text = "No se pudo actualizar";
                detalle.Text = error;
                detalle.Foreground = Recursos.Pincel(padre, "Malo");
                reiniciarAhora.IsVisible = false;
                reiniciarDespues.Content = "Cerrar";
                return;
            }

            // On success the app exits with code 0, through the desktop lifetime when there is one
            // and by ending the process otherwise.
            if (Application.Current?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime cierre)
                cierre.Shutdown(0);
            else
                System.Environment.Exit(0);
        };
        descargar.Click += async (_, _) =>
        {
            // Hiding both offer buttons before the await keeps the download from being started a
            // second time.
            masTarde.IsVisible = descargar.IsVisible = false;
            progreso.IsVisible = true;
            // Post queues each update on the UI thread, so progress reported from any thread
            // reaches the controls there. For example, p = 42 sets the bar to 42 and the text to
            // "42 %".
            await actualizador.DescargarAsync(p =>
                Avalonia.Threading.Dispatcher.UIThread.Post(() => { barra.Value = p; porcentaje.Text = $"{p} %"; }));
            // Once the download returns, the window switches to the ready state and offers both
            // restart buttons.
            progreso.IsVisible = false;
            listo.IsVisible = true;
            reiniciarDespues.IsVisible = reiniciarAhora.IsVisible = true;
            titulo.Text = "Todo listo";
        };

        return dialogo;
    }

    /// <summary>
    /// Primary buttons get the lime fill, no border and 30 px side padding. Secondary ones get the
    /// surface colour, a 1.5 px border and 24 px side padding. Both use 14 px vertical padding.
    /// </summary>
    private static Button Boton(string texto, bool primario, Window padre) => new()
    {
        Content = texto,
        FontSize = 14.5,
        FontWeight = FontWeight.SemiBold,
        Padding = new Thickness(primario ? 30 : 24, 14),
        CornerRadius = new CornerRadius(14),
        Background = primario ? SolidColorBrush.Parse("#96FF01") : Recursos.Pincel(padre, "Superficie"),
        Foreground = primario ? SolidColorBrush.Parse("#012842") : Recursos.Pincel(padre, "Texto"),
        BorderBrush = Recursos.Pincel(padre, "Borde"),
        BorderThickness = new Thickness(primario ? 0 : 1.5),
    };
}
