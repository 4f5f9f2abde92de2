/*
 * Describes one signer found on a document, with display strings derived from the stored fields.
 */
namespace Lanrelix.Sign.Core.Models;
public class Firmante
{
    public string Nombres { get; set; } = string.Empty;
    public string Apellidos { get; set; } = string.Empty;
    /// <summary>
    /// Trim removes the extra space when either part is empty, so names "X" and "" give "X".
    /// </summary>
    public string NombreCompleto => $"{Nombres} {Apellidos}".Trim();
    public string Cedula { get; set; } = string.Empty;
    public string Emisor { get; set; } = string.Empty;
    public string EntidadCertificadora { get; set; } = string.Empty;
    public DateTime FechaFirma { get; set; }
    public DateTime? SelladoTiempo { get; set; }
    public bool FirmaValida { get; set; }
    public string EstadoTexto => FirmaValida ? "Válida" : "No válida";
}
