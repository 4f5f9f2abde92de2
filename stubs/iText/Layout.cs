// Sustituto de iText 8 (iText.Layout): ninguna versión de iText 8 se puede obtener aquí. Solo los
// miembros que llama SignatureService; la maquetación la hace iTextSharp.LGPLv2.Core con PdfPTable.
using iText.Kernel.Colors;
using iText.Kernel.Pdf;
using iText.Kernel.Pdf.Xobject;
using iText.Layout.Borders;
using iText.Layout.Properties;
using Nativo = iTextSharp.text;
using NativoPdf = iTextSharp.text.pdf;

namespace iText.Layout
{
    using iText.Layout.Element;

    /// <summary>
    /// Lienzo de maquetación: lo que se le añade se dibuja desde la esquina superior izquierda de su
    /// área (la caja del formulario, o el rectángulo dado sobre la página).
    /// </summary>
    public class Canvas : IDisposable
    {
        private readonly NativoPdf.PdfContentByte _contenido;
        private readonly float _izquierda;
        private readonly float _arriba;

        public Canvas(PdfFormXObject formulario, PdfDocument documento)
        {
            _contenido = formulario.Plantilla;
            var caja = formulario.Plantilla.BoundingBox;
            (_izquierda, _arriba) = (caja.Left, caja.Top);
        }

        public Canvas(iText.Kernel.Pdf.Canvas.PdfCanvas lienzo, iText.Kernel.Geom.Rectangle area)
        {
            _contenido = lienzo.Contenido;
            (_izquierda, _arriba) = (area.Izquierda, area.Arriba);
        }

        /// <summary>
        /// In this stub only a table can be added, and its rows are written at once from the area's
        /// top-left corner through WriteSelectedRows. iText's Canvas also accepts paragraphs,
        /// images and other block elements.
        /// </summary>
        public Canvas Add(Table tabla)
        {
            tabla.Nativa.WriteSelectedRows(0, -1, _izquierda, _arriba, _contenido);
            return this;
        }

        public void Dispose() { }
    }
}

namespace iText.Layout.Properties
{
    public enum VerticalAlignment
    {
        TOP,
        MIDDLE,
        BOTTOM,
    }

    /// <summary>Un valor en puntos.</summary>
    public class UnitValue
    {
        internal readonly float Puntos;

        private UnitValue(float puntos) => Puntos = puntos;

        public static UnitValue[] CreatePointArray(float[] puntos) =>
            puntos.Select(p => new UnitValue(p)).ToArray();
    }
}

namespace iText.Layout.Borders
{
    /// <summary>Como en iText, «sin borde» es la ausencia de borde: <c>null</c>.</summary>
    public abstract class Border
    {
        public static readonly Border? NO_BORDER = null;
    }
}

namespace iText.Layout.Element
{
    /// <summary>Un tramo de texto con su tamaño, su peso y su color.</summary>
    public class Text
    {
        private readonly string _texto;
        private float _tamano = 12f;
        private bool _negrita;
        private Color _color = ColorConstants.BLACK;

        public Text(string texto) => _texto = texto;

        public Text SetFontSize(float tamano)
        {
            _tamano = tamano;
            return this;
        }

        public Text SetBold()
        {
            _negrita = true;
            return this;
        }

        public Text SetFontColor(Color color)
        {
            _color = color;
            return this;
        }

        internal Nativo.Chunk ANativo() =>
            new(_texto, new Nativo.Font(Nativo.Font.HELVETICA, _tamano,
                _negrita ? Nativo.Font.BOLD : Nativo.Font.NORMAL, _color.Nativo));
    }

    public class Paragraph
    {
        internal readonly Nativo.Paragraph Parrafo = new();

        public Paragraph SetMargin(float margen)
        {
            Parrafo.SpacingBefore = Parrafo.SpacingAfter = margen;
            Parrafo.IndentationLeft = Parrafo.IndentationRight = margen;
            return this;
        }

        public Paragraph SetMultipliedLeading(float factor)
        {
            Parrafo.SetLeading(0, factor);
            return this;
        }

        public Paragraph Add(Text texto)
        {
            Parrafo.Add(texto.ANativo());
            return this;
        }
    }

    /// <summary>Una imagen hecha de un formulario, por ejemplo el de un código QR.</summary>
    public class Image
    {
        internal readonly Nativo.Image Nativa;

        public Image(PdfFormXObject formulario) => Nativa = Nativo.Image.GetInstance(formulario.Plantilla);

        public Image ScaleAbsolute(float ancho, float alto)
        {
            Nativa.ScaleAbsolute(ancho, alto);
            return this;
        }
    }

    public class Cell
    {
        internal readonly NativoPdf.PdfPCell Nativa = new();

        public Cell Add(Image imagen)
        {
            Nativa.AddElement(imagen.Nativa);
            return this;
        }

        public Cell Add(Paragraph parrafo)
        {
            Nativa.AddElement(parrafo.Parrafo);
            return this;
        }

        public Cell SetBorder(Border? borde)
        {
            // Any border other than null is ignored in this stub, so the cell keeps its default
            // iTextSharp border. iText would draw the border it is given.
            if (borde is null) Nativa.Border = Nativo.Rectangle.NO_BORDER;
            return this;
        }

        public Cell SetPadding(float relleno)
        {
            Nativa.Padding = relleno;
            return this;
        }

        public Cell SetPaddingLeft(float relleno)
        {
            Nativa.PaddingLeft = relleno;
            return this;
        }

        public Cell SetVerticalAlignment(VerticalAlignment alineacion)
        {
            Nativa.VerticalAlignment = alineacion switch
            {
                VerticalAlignment.MIDDLE => Nativo.Element.ALIGN_MIDDLE,
                VerticalAlignment.BOTTOM => Nativo.Element.ALIGN_BOTTOM,
                _ => Nativo.Element.ALIGN_TOP,
            };
            return this;
        }
    }

    /// <summary>Tabla de columnas en puntos; el ancho total reparte las columnas en proporción.</summary>
    public class Table
    {
        internal readonly NativoPdf.PdfPTable Nativa;

        public Table(UnitValue[] columnas)
        {
            var anchos = columnas.Select(c => c.Puntos).ToArray();
            Nativa = new NativoPdf.PdfPTable(anchos) { TotalWidth = anchos.Sum(), LockedWidth = true };
        }

        public Table SetWidth(float ancho)
        {
            Nativa.TotalWidth = ancho;
            return this;
        }

        public Table AddCell(Cell celda)
        {
            Nativa.AddCell(celda.Nativa);
            return this;
        }
    }
}
