/*
 * Summarises a document check: overall validity, two integrity flags and the signers found.
 */
namespace Lanrelix.Sign.Core.Models;
public class ResultadoVerificacion
{
    public bool DocumentoValido { get; set; }
    public bool IntegridadFirma { get; set; }
    public bool IntegridadDocumento { get; set; }
    public string NombreArchivo { get; set; } = string.Empty;
    public List<Firmante> Firmantes { get; set; } = new();
    /// <summary>
    /// Both texts read only DocumentoValido, so any invalid result is worded as alteration.
    /// </summary>
    public string TituloEstado => DocumentoValido ? "Documento válido" : "Documento alterado";
    public string DetalleEstado => DocumentoValido ? "El documento es auténtico" : "El documento fue alterado tras firmarse";
}
