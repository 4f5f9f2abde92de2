/*
 * Carries the outcome of checking a certificate: the holder's identity, issue and expiry dates,
 * and status flags, plus Spanish texts ready for display.
 */
namespace Lanrelix.Sign.Core.Models;
public class ResultadoValidacionCertificado
{
    public bool Valido { get; set; }
    public string Nombres { get; set; } = string.Empty;
    public string Apellidos { get; set; } = string.Empty;
    public string NombreCompleto => $"{Nombres} {Apellidos}".Trim();
    public string CedulaRuc { get; set; } = string.Empty;
    public string Emisor { get; set; } = string.Empty;
    public DateTime FechaEmision { get; set; }
    public DateTime FechaExpiracion { get; set; }
    public bool Expirado { get; set; }
    public bool Revocado { get; set; }
    /// <summary>
    /// The text depends only on Valido; Expirado and Revocado are kept as separate flags and are
    /// not folded in here.
    /// </summary>
    public string EstadoTexto => Valido ? "Certificado válido" : "Certificado no válido";
    public string ExpiradoTexto => Expirado ? "Sí" : "No";
    public string RevocadoTexto => Revocado ? "Sí" : "No";
}
