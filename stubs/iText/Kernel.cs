// Sustituto de iText 8 (iText.Kernel): ninguna versión de iText 8 se puede obtener aquí. Solo los
// miembros que llaman SignatureService y VerificationService; el trabajo lo hace
// iTextSharp.LGPLv2.Core.
using Nativo = iTextSharp.text.pdf;

namespace iText.Kernel.Geom
{
    /// <summary>Rectángulo en puntos PDF: esquina inferior izquierda, ancho y alto.</summary>
    public class Rectangle
    {
        private readonly float _x, _y, _ancho, _alto;

        public Rectangle(float x, float y, float width, float height)
        {
            (_x, _y, _ancho, _alto) = (x, y, width, height);
        }

        public float GetWidth() => _ancho;
        public float GetHeight() => _alto;

        internal float Izquierda => _x;
        internal float Arriba => _y + _alto;

        internal iTextSharp.text.Rectangle ANativo() => new(_x, _y, _x + _ancho, _y + _alto);
    }
}

namespace iText.Kernel.Colors
{
    public abstract class Color
    {
        internal iTextSharp.text.BaseColor Nativo { get; init; } = new(0, 0, 0);
    }

    public class DeviceRgb : Color
    {
        public DeviceRgb(int r, int g, int b)
        {
            Nativo = new iTextSharp.text.BaseColor(r, g, b);
        }
    }

    public static class ColorConstants
    {
        public static readonly Color BLACK = new DeviceRgb(0, 0, 0);
    }
}

namespace iText.Kernel.Pdf
{
    using iText.Kernel.Geom;

    public class PdfReader : IDisposable
    {
        internal readonly Nativo.PdfReader Nativo;

        public PdfReader(Stream flujo)
        {
            Nativo = new Nativo.PdfReader(flujo);
        }

        public PdfReader(string ruta)
        {
            Nativo = new Nativo.PdfReader(ruta);
        }

        // La tabla xref se reconstruyó al leer un fichero dañado.
        public virtual bool HasRebuiltXref() => Nativo.IsRebuilt();

        // iTextSharp corrige una xref dañada reconstruyéndola: las dos preguntas tienen la misma
        // respuesta.
        public virtual bool HasFixedXref() => Nativo.IsRebuilt();

        public void Dispose() => Nativo.Close();
    }

    /// <summary>
    /// Documento abierto para leer o, dentro de <c>PdfSigner</c>, para estampar sobre él.
    /// </summary>
    public class PdfDocument : IDisposable
    {
        internal readonly PdfReader Lector;
        internal readonly Nativo.PdfStamper? Estampador;

        public PdfDocument(PdfReader lector) : this(lector, null) { }

        internal PdfDocument(PdfReader lector, Nativo.PdfStamper? estampador)
        {
            Lector = lector;
            Estampador = estampador;
        }

        public int GetNumberOfPages() => Lector.Nativo.NumberOfPages;

        public PdfPage GetPage(int numero) => new(this, numero);

        public void Dispose() => Lector.Dispose();
    }

    public class PdfPage
    {
        private readonly PdfDocument _documento;
        private readonly int _numero;

        internal PdfPage(PdfDocument documento, int numero)
        {
            _documento = documento;
            _numero = numero;
        }

        public Rectangle GetPageSize()
        {
            var caja = _documento.Lector.Nativo.GetPageSize(_numero);
            return new Rectangle(caja.Left, caja.Bottom, caja.Width, caja.Height);
        }

        /// <summary>El contenido que se dibuja encima del de la página.</summary>
        public PdfStream NewContentStreamAfter() =>
            new(_documento.Estampador?.GetOverContent(_numero)
                ?? throw new InvalidOperationException("El documento está abierto solo para leer."));

        public PdfResources GetResources() => new();
    }

    public class PdfStream
    {
        internal readonly Nativo.PdfContentByte Contenido;

        internal PdfStream(Nativo.PdfContentByte contenido) => Contenido = contenido;
    }

    /// <summary>Los recursos de la página los lleva iTextSharp con su contenido.</summary>
    public class PdfResources
    {
    }

    public class PdfArray
    {
        internal readonly float[] Valores;

        public PdfArray(float[] valores) => Valores = valores;
    }

    public class StampingProperties
    {
        internal bool Incremental { get; private set; }

        public StampingProperties UseAppendMode()
        {
            Incremental = true;
            return this;
        }
    }
}

namespace iText.Kernel.Pdf.Xobject
{
    /// <summary>Un formulario (XObject) donde se dibuja; su caja es la de la plantilla.</summary>
    public class PdfFormXObject
    {
        internal readonly Nativo.PdfTemplate Plantilla;

        internal PdfFormXObject(Nativo.PdfTemplate plantilla) => Plantilla = plantilla;

        public PdfFormXObject SetBBox(iText.Kernel.Pdf.PdfArray caja)
        {
            var v = caja.Valores;
            Plantilla.BoundingBox = new iTextSharp.text.Rectangle(v[0], v[1], v[2], v[3]);
            return this;
        }
    }
}

namespace iText.Kernel.Pdf.Canvas
{
    using iText.Kernel.Pdf;

    public class PdfCanvas
    {
        internal readonly Nativo.PdfContentByte Contenido;

        public PdfCanvas(PdfStream flujo, PdfResources recursos, PdfDocument documento)
        {
            Contenido = flujo.Contenido;
        }
    }
}
