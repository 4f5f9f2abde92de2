namespace Lanrelix.Sign.Core.Models;

public class ResultadoFirma
{
    public bool Exito { get; set; }
    public string NombreArchivoFirmado { get; set; } = string.Empty;
    public string? Mensaje { get; set; }
    /// <summary>
    /// DocumentoFirmado may be null when signing fails.
    /// </summary>
    public DocumentoPdf? DocumentoFirmado { get; set; }
}
