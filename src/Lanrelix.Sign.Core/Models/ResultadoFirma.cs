/*
 * Carries a signing outcome: success flag, output file name, optional message and signed document.
 */
namespace Lanrelix.Sign.Core.Models;

/// <summary>Resultado de firmar un documento.</summary>
public class ResultadoFirma
{
    public bool Exito { get; set; }
    public string NombreArchivoFirmado { get; set; } = string.Empty;
    public string? Mensaje { get; set; }
    public DocumentoPdf? DocumentoFirmado { get; set; }
}
