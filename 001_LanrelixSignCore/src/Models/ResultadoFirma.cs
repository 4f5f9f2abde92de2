namespace Lanrelix.Sign.Core.Models;

/// <summary>Resultado de firmar un documento.</summary>
public class ResultadoFirma
{
    public bool Exito { get; set; }
    public string? NombreArchivoFirmado { get; set; }
    public string? Mensaje { get; set; }
    public DocumentoPdf? DocumentoFirmado { get; set; }
}
