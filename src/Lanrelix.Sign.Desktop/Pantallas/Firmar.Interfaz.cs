using System;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Lanrelix.Sign.Desktop.Controles;

namespace Lanrelix.Sign.Desktop.Pantallas
{
    public partial class Firmar : UserControl
    {
        /// <summary>
        /// Builds the whole tree in code. Every named element goes into one NameScope, which is
        /// attached to the root at the end so elements can be looked up by name from there.
        /// </summary>
        private static void ConstruirInterfaz(Firmar raiz)
        {
            // This scope holds the names from every step. Register throws on a name that is
            // already taken, so names must stay unique across the whole screen, not just within
            // one step.
            var nombres = new NameScope();

            // Fixed ARGB colours; the leading FF makes them fully opaque. Unlike the
            // EnlazarRecurso bindings, these do not change with the theme variant.
            IBrush azul = new ImmutableSolidColorBrush(0xFF0093FEu);
            IBrush lima = new ImmutableSolidColorBrush(0xFF96FF01u);
            IBrush marino = new ImmutableSolidColorBrush(0xFF012842u);
            IBrush verdeOscuro = new ImmutableSolidColorBrush(0xFF3F7E00u);
            IBrush blanco = new ImmutableSolidColorBrush(0xFFFFFFFFu);

            var contenedor = new StackPanel();
            // MaxWidth 1040 with centre alignment keeps the content in a centred column on wide
            // windows. Below that width, the border fills the viewport.
            var marco = new Border
            {
                MaxWidth = 1040,
                HorizontalAlignment = HorizontalAlignment.Center,
                Padding = new Thickness(52, 38, 52, 46),
                Child = contenedor
            };
            // With horizontal scrolling disabled, the content is measured to the viewport width,
            // so wrapping text wraps instead of scrolling sideways.
            raiz.Content = new ScrollViewer
            {
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Content = marco
            };

            // Indicador de pasos
            var pasos = Nombrar(nombres, new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,*,*"),
                ColumnSpacing = 22,
                Margin = new Thickness(0, 0, 0, 32)
            }, "pasos");
            // CrearIndicador puts each indicator in column numero - 1, so 1, 2 and 3 fill the
            // three star columns in order.
            pasos.Children.Add(CrearIndicador(nombres, 1, "Seleccionar documento"));
            pasos.Children.Add(CrearIndicador(nombres, 2, "Ubicar la firma"));
            pasos.Children.Add(CrearIndicador(nombres, 3, "Certificado y clave"));
            contenedor.Children.Add(pasos);

            // Paso 1: seleccionar el documento
            var paso1 = Nombrar(nombres, new StackPanel(), "paso1");
            paso1.Children.Add(CrearTitulo("Selecciona el documento", 8));
            paso1.Children.Add(ConClase(new TextBlock
            {
                Text = "Arrastra el PDF aquí o búscalo en tu equipo.",
                Margin = new Thickness(0, 0, 0, 24)
            }, "bajada"));

            // A Panel stacks its children on top of each other. The dashed rectangle sits behind
            // the invitation and takes its size from it.
            var zonaSoltar = Nombrar(nombres, new Panel { Cursor = new Cursor(StandardCursorType.Hand) }, "zonaSoltar");
            // Dash lengths are multiples of the stroke thickness. With thickness 2, «3, 2» draws 6
            // px dashes with 4 px gaps.
            var marcoSoltar = Nombrar(nombres, new Rectangle
            {
                StrokeThickness = 2,
                StrokeDashArray = new AvaloniaList<double> { 3, 2 },
                RadiusX = 22,
                RadiusY = 22
            }, "marcoSoltar");
            // Resource bindings update when the resource changes, so the drop zone follows the
            // light and dark variants.
            EnlazarRecurso(marcoSoltar, Shape.StrokeProperty, "Borde");
            EnlazarRecurso(marcoSoltar, Shape.FillProperty, "Superficie2");
            zonaSoltar.Children.Add(marcoSoltar);

            var iconoSubir = CrearIcono(raiz, "IconoDocumentoSubir", 37);
            iconoSubir.StrokeThickness = 1.8;
            iconoSubir.Stroke = azul;
            // The shadow string reads offset x, offset y, blur, spread, colour. The negative
            // spread of -18 pulls the 30 px blur in, so only a soft shadow shows below the box.
            var cajaIcono = new Border
            {
                Width = 80,
                Height = 80,
                CornerRadius = new CornerRadius(24),
                Margin = new Thickness(0, 0, 0, 20),
                HorizontalAlignment = HorizontalAlignment.Center,
                BorderThickness = new Thickness(1),
                BoxShadow = BoxShadows.Parse("0 14 30 -18 #66012842"),
                Child = iconoSubir
            };
            EnlazarRecurso(cajaIcono, Border.BackgroundProperty, "Superficie");
            EnlazarRecurso(cajaIcono, Border.BorderBrushProperty, "Borde");

            var textoArrastra = new TextBlock
            {
                Text = "Arrastra aquí tu PDF",
                FontSize = 19,
                FontWeight = FontWeight.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 6)
            };
            EnlazarRecurso(textoArrastra, TextBlock.ForegroundProperty, "Texto");

            var textoClic = new TextBlock
            {
                Text = "o haz clic para abrir el explorador de archivos",
                FontSize = 14,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            EnlazarRecurso(textoClic, TextBlock.ForegroundProperty, "Texto3");

            var invitacion = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(30, 52, 30, 52)
            };
            invitacion.Children.Add(cajaIcono);
            invitacion.Children.Add(textoArrastra);
            invitacion.Children.Add(textoClic);
            zonaSoltar.Children.Add(invitacion);
            paso1.Children.Add(zonaSoltar);

            // Top alignment with a 1 px nudge keeps the icon level with the first line when the
            // notice wraps onto several lines.
            var iconoAvisoA4 = CrearIcono(raiz, "IconoAviso", 20);
            iconoAvisoA4.VerticalAlignment = VerticalAlignment.Top;
            iconoAvisoA4.Margin = new Thickness(0, 1, 0, 0);
            EnlazarRecurso(iconoAvisoA4, Icono.StrokeProperty, "TextoAmbar");

            // 20.15 is 13 × 1.55, a line height in proportion to the font size. Change them
            // together.
            var textoA4 = new TextBlock
            {
                FontSize = 13,
                LineHeight = 20.15,
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 820
            };
            EnlazarRecurso(textoA4, TextBlock.ForegroundProperty, "TextoAmbar");
            // Three runs so that only « A4» is bold. The leading space sits inside the bold run,
            // and the next run starts with the full stop.
            textoA4.Inlines!.Add(new Run("La firma está optimizada para formato"));
            textoA4.Inlines.Add(new Run(" A4") { FontWeight = FontWeight.Bold });
            textoA4.Inlines.Add(new Run(". En otras dimensiones la posición del sello podría variar."));

            var filaA4 = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
            filaA4.Children.Add(iconoAvisoA4);
            filaA4.Children.Add(textoA4);
            var avisoA4 = new Border
            {
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(16),
                Padding = new Thickness(18, 16, 18, 16),
                Margin = new Thickness(0, 20, 0, 0),
                Child = filaA4
            };
            EnlazarRecurso(avisoA4, Border.BackgroundProperty, "TinteAmbar");
            EnlazarRecurso(avisoA4, Border.BorderBrushProperty, "Borde");
            paso1.Children.Add(avisoA4);
            contenedor.Children.Add(paso1);

            // Paso 2: ubicar la firma
            var paso2 = Nombrar(nombres, new StackPanel { IsVisible = false }, "paso2");

            // The controls column is Auto, so the zoom and page groups keep their natural width.
            // The titles take the rest and wrap.
            var encabezado2 = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                Margin = new Thickness(0, 0, 0, 18)
            };
            var textos2 = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, 20, 0)
            };
            Grid.SetColumn(textos2, 0);
            textos2.Children.Add(CrearTitulo("Ubica la firma", 6));
            textos2.Children.Add(ConClase(new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                Text = "Arrastra el sello hacia donde se estampará la firma."
            }, "bajada"));
            encabezado2.Children.Add(textos2);

            var controles2 = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 10,
                VerticalAlignment = VerticalAlignment.Bottom
            };
            Grid.SetColumn(controles2, 1);
            // The label MinWidth keeps each group from changing width as its text changes: 48 for
            // the zoom label, 104 for the page label.
            controles2.Children.Add(CrearGrupo(raiz, nombres, "menosZoom", "IconoMenos", "rotuloZoom", 48, "masZoom", "IconoMas"));
            controles2.Children.Add(CrearGrupo(raiz, nombres, "anterior", "IconoChevronIzq", "rotuloPagina", 104, "siguiente", "IconoChevron"));
            encabezado2.Children.Add(controles2);
            paso2.Children.Add(encabezado2);

            // Uniform keeps the page's aspect ratio whatever size the sheet is given.
            var paginaPdf = Nombrar(nombres, new Image { Stretch = Stretch.Uniform }, "paginaPdf");

            var isotipo = new Image { Width = 26, Height = 26, Stretch = Stretch.Uniform };
            // The Bitmap constructor decodes the stream, so the stream can be closed as soon as
            // the constructor returns.
            using (var flujo = AssetLoader.Open(new Uri("avares://Lanrelix.Sign.Desktop/Assets/easykey_isotipo_lima.png")))
            {
                isotipo.Source = new Bitmap(flujo);
            }

            var textosSello = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            textosSello.Children.Add(new TextBlock
            {
                Text = "Firmado digitalmente",
                FontSize = 9.5,
                FontWeight = FontWeight.Bold,
                LineHeight = 10.9,
                Padding = new Thickness(0, 0, 0, 3),
                Foreground = marino
            });
            // No text is set here. The seal's name line stays empty until something assigns it.
            textosSello.Children.Add(Nombrar(nombres, new TextBlock
            {
                FontSize = 9,
                FontWeight = FontWeight.SemiBold,
                LineHeight = 11.25,
                Padding = new Thickness(0, 0, 0, 2),
                Foreground = verdeOscuro
            }, "selloNombre"));

            var contenidoSello = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            contenidoSello.Children.Add(isotipo);
            contenidoSello.Children.Add(textosSello);

            // The seal uses fixed brushes only, so it looks the same in both theme variants.
            var sello = Nombrar(nombres, new Border
            {
                Background = blanco,
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(8, 6, 8, 6),
                Cursor = new Cursor(StandardCursorType.SizeAll),
                BorderBrush = lima,
                BorderThickness = new Thickness(1.5),
                Child = contenidoSello
            }, "sello");

            // A Canvas places the seal at absolute coordinates. It asks for no size of its own, so
            // the sheet's size comes from the page image alone.
            var lienzoSello = Nombrar(nombres, new Canvas(), "lienzoSello");
            lienzoSello.Children.Add(sello);

            // Without stretching, the sheet is as large as the page image. The image and the seal
            // canvas then share the same top-left origin.
            var hoja = Nombrar(nombres, new Panel
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Top
            }, "hoja");
            hoja.Children.Add(paginaPdf);
            hoja.Children.Add(lienzoSello);

            // The fixed height of 560 matters because the outer ScrollViewer gives unlimited
            // height. Without it, the inner ScrollViewer would grow to the page and never scroll.
            var visor = new Border
            {
                CornerRadius = new CornerRadius(18),
                Padding = new Thickness(24),
                Height = 560,
                BoxShadow = BoxShadows.Parse("inset 0 2 10 0 #38000000"),
                Child = new ScrollViewer { Content = hoja }
            };
            EnlazarRecurso(visor, Border.BackgroundProperty, "FondoPapel");
            paso2.Children.Add(visor);

            // The empty star column between the two Auto columns pushes «Atrás» to the left edge
            // and the main action to the right.
            var pie2 = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                Margin = new Thickness(0, 20, 0, 0)
            };
            var atras2 = ConClase(Nombrar(nombres, new Button { Content = "Atrás" }, "atras2"), "secundario");
            Grid.SetColumn(atras2, 0);
            pie2.Children.Add(atras2);
            var estampar = ConClase(Nombrar(nombres, new Button { Content = "Estampar firma aquí" }, "estampar"), "primario");
            Grid.SetColumn(estampar, 2);
            pie2.Children.Add(estampar);
            paso2.Children.Add(pie2);
            contenedor.Children.Add(paso2);

            // Paso 3: certificado y clave
            var paso3 = Nombrar(nombres, new StackPanel { IsVisible = false }, "paso3");
            paso3.Children.Add(CrearTitulo("Certificado y clave", 8));
            paso3.Children.Add(ConClase(new TextBlock
            {
                Text = "Elige con qué certificado firmar e ingresa su clave.",
                Margin = new Thickness(0, 0, 0, 22)
            }, "bajada"));

            var iconoDocumento = CrearIcono(raiz, "IconoDocumento", 21);
            iconoDocumento.Stroke = azul;
            var cajaDocumento = new Border
            {
                Width = 44,
                Height = 44,
                CornerRadius = new CornerRadius(12),
                Margin = new Thickness(0, 0, 14, 0),
                Child = iconoDocumento
            };
            Grid.SetColumn(cajaDocumento, 0);
            EnlazarRecurso(cajaDocumento, Border.BackgroundProperty, "TinteAzul");

            var nombreDocumento = Nombrar(nombres, new TextBlock
            {
                FontSize = 15,
                FontWeight = FontWeight.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis
            }, "nombreDocumento");
            // The tooltip follows the text, so a name cut off by the ellipsis can still be read in
            // full on hover.
            nombreDocumento.Bind(ToolTip.TipProperty, nombreDocumento.GetObservable(TextBlock.TextProperty));
            EnlazarRecurso(nombreDocumento, TextBlock.ForegroundProperty, "Texto");

            var dondeElSello = Nombrar(nombres, new TextBlock
            {
                FontSize = 12.5,
                TextTrimming = TextTrimming.CharacterEllipsis
            }, "dondeElSello");
            EnlazarRecurso(dondeElSello, TextBlock.ForegroundProperty, "Texto3");

            var datosDocumento = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(datosDocumento, 1);
            datosDocumento.Children.Add(nombreDocumento);
            datosDocumento.Children.Add(dondeElSello);

            // The star column limits the text's width, which the ellipsis trimming needs. Together
            // with the resumen MaxWidth of 580, long file names are cut instead of widening the
            // card.
            var filaResumen = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
            filaResumen.Children.Add(cajaDocumento);
            filaResumen.Children.Add(datosDocumento);

            var resumen = new Border
            {
                CornerRadius = new CornerRadius(16),
                Padding = new Thickness(18, 15, 18, 15),
                MaxWidth = 580,
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 0, 0, 26),
                Child = filaResumen
            };
            EnlazarRecurso(resumen, Border.BackgroundProperty, "Superficie2");
            paso3.Children.Add(resumen);

            // After the 34 px spacing, the rest is split 1.1 : 0.9. For 1000 px that gives 966 px,
            // or 531.3 and 434.7.
            var columnas3 = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("1.1*,0.9*"),
                ColumnSpacing = 34
            };

            var columnaCertificado = new StackPanel();
            Grid.SetColumn(columnaCertificado, 0);
            columnaCertificado.Children.Add(ConClase(new TextBlock
            {
                Text = "Elige tu certificado",
                Margin = new Thickness(0, 0, 0, 12)
            }, "rotulo"));
            columnaCertificado.Children.Add(Nombrar(nombres, new SelectorDeCertificado(), "selector"));
            columnas3.Children.Add(columnaCertificado);

            var columnaClave = new StackPanel();
            Grid.SetColumn(columnaClave, 1);
            columnaClave.Children.Add(ConClase(new TextBlock
            {
                Text = "Clave del certificado",
                Margin = new Thickness(0, 0, 0, 12)
            }, "rotulo"));
            columnaClave.Children.Add(Nombrar(nombres, new CampoDeClave(), "clave"));

            var notaClave = new TextBlock
            {
                Text = "Tu clave nunca se almacena. Se usa solo para firmar este documento.",
                FontSize = 12,
                LineHeight = 18,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(2, 11, 2, 0)
            };
            EnlazarRecurso(notaClave, TextBlock.ForegroundProperty, "Texto3");
            columnaClave.Children.Add(notaClave);

            var avisoIcono = Nombrar(nombres, CrearIcono(raiz, "IconoAviso", 18), "avisoIcono");
            avisoIcono.VerticalAlignment = VerticalAlignment.Center;
            var avisoTexto = Nombrar(nombres, new TextBlock
            {
                FontSize = 12.5,
                FontWeight = FontWeight.SemiBold,
                LineHeight = 17,
                Padding = new Thickness(0, 0, 0, 3),
                TextWrapping = TextWrapping.Wrap
            }, "avisoTexto");
            var filaAviso = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
            filaAviso.Children.Add(avisoIcono);
            filaAviso.Children.Add(avisoTexto);

            // Hidden at first. Only the border brush is bound here; the icon and text have no
            // colour set yet.
            var aviso = Nombrar(nombres, new Border
            {
                IsVisible = false,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(15, 13, 15, 13),
                Margin = new Thickness(0, 16, 0, 0),
                Child = filaAviso
            }, "aviso");
            EnlazarRecurso(aviso, Border.BorderBrushProperty, "Borde");
            columnaClave.Children.Add(aviso);
            columnas3.Children.Add(columnaClave);
            paso3.Children.Add(columnas3);

            var pie3 = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                Margin = new Thickness(0, 30, 0, 0)
            };
            var atras3 = ConClase(Nombrar(nombres, new Button { Content = "Atrás" }, "atras3"), "secundario");
            Grid.SetColumn(atras3, 0);
            pie3.Children.Add(atras3);

            var acciones3 = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
            Grid.SetColumn(acciones3, 2);
            acciones3.Children.Add(ConClase(Nombrar(nombres, new Button { Content = "Cancelar" }, "cancelar"), "secundario"));
            acciones3.Children.Add(ConClase(Nombrar(nombres, new Button
            {
                Content = "Firmar",
                Padding = new Thickness(46, 15, 46, 15)
            }, "firmar"), "primario"));
            pie3.Children.Add(acciones3);
            paso3.Children.Add(pie3);
            contenedor.Children.Add(paso3);

            // Resultado
            var resultado = Nombrar(nombres, new StackPanel
            {
                IsVisible = false,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 26, 0, 0)
            }, "resultado");

            var iconoCheck = CrearIcono(raiz, "IconoCheck", 48);
            iconoCheck.StrokeThickness = 3;
            iconoCheck.Stroke = marino;
            // A corner radius of half the side turns the square into a circle: 92 → 46 here, 130 →
            // 65 below, 22 → 11 in the step numbers.
            var circuloInterior = new Border
            {
                Width = 92,
                Height = 92,
                CornerRadius = new CornerRadius(46),
                Background = lima,
                BoxShadow = BoxShadows.Parse("0 14 30 -8 #BF96FF01"),
                Child = iconoCheck
            };
            var circuloExterior = new Border
            {
                Width = 130,
                Height = 130,
                CornerRadius = new CornerRadius(65),
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 26),
                Child = circuloInterior
            };
            EnlazarRecurso(circuloExterior, Border.BackgroundProperty, "TinteLima");
            resultado.Children.Add(circuloExterior);

            // LetterSpacing -0.68 is -0.02 × 34, the same ratio as CrearTitulo's -0.6 for 30.
            var tituloResultado = new TextBlock
            {
                Text = "Documento firmado",
                FontSize = 34,
                FontWeight = FontWeight.Bold,
                LetterSpacing = -0.68,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 10)
            };
            EnlazarRecurso(tituloResultado, TextBlock.ForegroundProperty, "Texto");
            resultado.Children.Add(tituloResultado);

            var detalleResultado = Nombrar(nombres, new TextBlock
            {
                FontSize = 15.5,
                LineHeight = 24,
                MaxWidth = 460,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 20)
            }, "detalleResultado");
            EnlazarRecurso(detalleResultado, TextBlock.ForegroundProperty, "Texto2");
            resultado.Children.Add(detalleResultado);

            resultado.Children.Add(ConClase(Nombrar(nombres, new Button
            {
                Content = "Volver a firmar",
                HorizontalAlignment = HorizontalAlignment.Stretch,
                MaxWidth = 700,
                Margin = new Thickness(0, 0, 0, 14)
            }, "volverAFirmar"), "primario"));

            // Four equal columns. CrearAccion is given each action's column index, 0 to 3,
            // explicitly.
            var accionesResultado = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,*,*,*"),
                ColumnSpacing = 14,
                MaxWidth = 700
            };

            var iconoOjo = CrearIcono(raiz, "IconoOjo", 24);
            EnlazarRecurso(iconoOjo, Icono.StrokeProperty, "Texto");
            var textoVisualizar = new TextBlock { Text = "Visualizar" };
            EnlazarRecurso(textoVisualizar, TextBlock.ForegroundProperty, "Texto");
            accionesResultado.Children.Add(CrearAccion(nombres, "verDocumento", 0, iconoOjo, textoVisualizar));

            var iconoVerificar = CrearIcono(raiz, "IconoVerificar", 24);
            iconoVerificar.Stroke = azul;
            var textoVerificar = new TextBlock { Text = "Verificar" };
            EnlazarRecurso(textoVerificar, TextBlock.ForegroundProperty, "Texto");
            accionesResultado.Children.Add(CrearAccion(nombres, "verificarFirmado", 1, iconoVerificar, textoVerificar));

            var iconoCompartir = CrearIcono(raiz, "IconoCompartir", 24);
            EnlazarRecurso(iconoCompartir, Icono.StrokeProperty, "Texto");
            var textoCompartir = new TextBlock { Text = "Compartir" };
            EnlazarRecurso(textoCompartir, TextBlock.ForegroundProperty, "Texto");
            accionesResultado.Children.Add(CrearAccion(nombres, "compartir", 2, iconoCompartir, textoCompartir));

            var iconoInicio = CrearIcono(raiz, "IconoInicio", 24);
            iconoInicio.Stroke = lima;
            var textoInicio = new TextBlock { Text = "Volver al inicio", Foreground = blanco };
            // This tile takes its background from the «Navy» resource, but its text and icon are
            // fixed white and lima. Only the background follows the theme.
            var alInicio = CrearAccion(nombres, "alInicio", 3, iconoInicio, textoInicio);
            EnlazarRecurso(alInicio, Border.BackgroundProperty, "Navy");
            accionesResultado.Children.Add(alInicio);

            resultado.Children.Add(accionesResultado);
            contenedor.Children.Add(resultado);

            // Complete runs last, after every Nombrar call in this method, so all names are in the
            // scope when it is closed.
            NameScope.SetNameScope(raiz, nombres);
            nombres.Complete();
        }

        /// <summary>
        /// Sets Name and registers that same name, then returns the control so the call can wrap a
        /// constructor inline.
        /// </summary>
        private static T Nombrar<T>(NameScope nombres, T control, string nombre) where T : StyledElement
        {
            control.Name = nombre;
            nombres.Register(nombre, control);
            return control;
        }

        private static T ConClase<T>(T control, string clase) where T : StyledElement
        {
            control.Classes.Add(clase);
            return control;
        }

        /// <summary>
        /// A live resource binding: the property gets the resource's value and is updated again
        /// when that resource changes, for example when the theme variant changes.
        /// </summary>
        private static void EnlazarRecurso(Control control, AvaloniaProperty propiedad, string clave)
        {
            control.Bind(propiedad, control.GetResourceObservable(clave));
        }

        /// <summary>
        /// A one-time lookup. It tries the root first, then falls back to the application
        /// resources. The value is read once, so later theme changes do not reach it.
        /// </summary>
        private static object? RecursoEstatico(Control raiz, string clave)
        {
            if (raiz.TryFindResource(clave, out var valor))
                return valor;
            return Application.Current?.FindResource(clave);
        }

        /// <summary>
        /// Square icon. Its data is a static lookup, unlike the stroke bindings the callers add.
        /// </summary>
        private static Icono CrearIcono(Control raiz, string datos, double lado)
        {
            var icono = new Icono { Width = lado, Height = lado };
            icono.SetValue(Icono.DataProperty, RecursoEstatico(raiz, datos));
            return icono;
        }

        private static TextBlock CrearTitulo(string texto, double margenInferior)
        {
            return ConClase(new TextBlock
            {
                FontSize = 30,
                LetterSpacing = -0.6,
                Text = texto,
                Margin = new Thickness(0, 0, 0, margenInferior)
            }, "titulo");
        }

        /// <summary>
        /// Names get the step number as a suffix (barra1, numero1, numeroTexto1, rotulo1). Each
        /// number may be used once, or Register throws.
        /// </summary>
        private static StackPanel CrearIndicador(NameScope nombres, int numero, string texto)
        {
            // A radius of 999 is far more than half the 5 px height, so both ends of the bar come
            // out fully rounded.
            var barra = Nombrar(nombres, new Border
            {
                Height = 5,
                CornerRadius = new CornerRadius(999)
            }, "barra" + numero);

            var numeroTexto = Nombrar(nombres, new TextBlock
            {
                Text = numero.ToString(),
                FontSize = 11.5,
                FontWeight = FontWeight.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }, "numeroTexto" + numero);

            var circulo = Nombrar(nombres, new Border
            {
                Width = 22,
                Height = 22,
                CornerRadius = new CornerRadius(11),
                Child = numeroTexto
            }, "numero" + numero);

            var rotulo = Nombrar(nombres, new TextBlock
            {
                Text = texto,
                FontSize = 13,
                VerticalAlignment = VerticalAlignment.Center
            }, "rotulo" + numero);

            var fila = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 9 };
            fila.Children.Add(circulo);
            fila.Children.Add(rotulo);

            var indicador = new StackPanel { Spacing = 10 };
            Grid.SetColumn(indicador, numero - 1);
            indicador.Children.Add(barra);
            indicador.Children.Add(fila);
            return indicador;
        }

        /// <summary>
        /// A Border styled by the «boton» class, not a Button. Its icon stroke follows the «Texto»
        /// resource.
        /// </summary>
        private static Border CrearBoton(Control raiz, NameScope nombres, string nombre, string datosIcono)
        {
            var icono = CrearIcono(raiz, datosIcono, 17);
            icono.StrokeThickness = 2.3;
            EnlazarRecurso(icono, Icono.StrokeProperty, "Texto");
            return ConClase(Nombrar(nombres, new Border { Child = icono }, nombre), "boton");
        }

        private static Border CrearGrupo(Control raiz, NameScope nombres, string nombreMenos, string iconoMenos,
            string nombreRotulo, double anchoRotulo, string nombreMas, string iconoMas)
        {
            var rotulo = Nombrar(nombres, new TextBlock
            {
                FontSize = 12.5,
                FontWeight = FontWeight.SemiBold,
                MinWidth = anchoRotulo,
                TextAlignment = TextAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }, nombreRotulo);
            EnlazarRecurso(rotulo, TextBlock.ForegroundProperty, "Texto");

            var fila = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
            fila.Children.Add(CrearBoton(raiz, nombres, nombreMenos, iconoMenos));
            fila.Children.Add(rotulo);
            fila.Children.Add(CrearBoton(raiz, nombres, nombreMas, iconoMas));

            var grupo = new Border
            {
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(5),
                Child = fila
            };
            EnlazarRecurso(grupo, Border.BackgroundProperty, "Superficie");
            EnlazarRecurso(grupo, Border.BorderBrushProperty, "Borde");
            return grupo;
        }

        /// <summary>
        /// Changes the icon and text passed in, setting their alignment and font directly, before
        /// wrapping them.
        /// </summary>
        private static Border CrearAccion(NameScope nombres, string nombre, int columna, Icono icono, TextBlock texto)
        {
            icono.HorizontalAlignment = HorizontalAlignment.Center;
            texto.FontSize = 13.5;
            texto.FontWeight = FontWeight.SemiBold;
            texto.HorizontalAlignment = HorizontalAlignment.Center;

            var contenido = new StackPanel { Spacing = 11, HorizontalAlignment = HorizontalAlignment.Center };
            contenido.Children.Add(icono);
            contenido.Children.Add(texto);

            var accion = ConClase(Nombrar(nombres, new Border { Child = contenido }, nombre), "accion");
            Grid.SetColumn(accion, columna);
            return accion;
        }
    }
}
