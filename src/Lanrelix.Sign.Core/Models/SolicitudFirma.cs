/*
 * Bundles what a signing call needs: the document, the stamp position and an optional certificate.
 */
namespace Lanrelix.Sign.Core.Models;

public class SolicitudFirma
{
    public DocumentoPdf Documento { get; set; } = new();
    public FirmaPosicion Posicion { get; set; } = new();
    public Certificado? Certificado { get; set; }
}
