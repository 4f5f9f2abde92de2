/*
 * Holds the public price list for electronic signatures. A ConfiguracionFirma carries the
 * PlanFirma entries plus the tax note, the WhatsApp contact fields and a headline, and every text
 * field has a default.
 */
namespace Lanrelix.Sign.Core.Models;

/// <summary>
/// Configuración pública de precios de firma electrónica.
/// </summary>
public class PlanFirma
{
    public int VigenciaAnios { get; set; }
    public string VigenciaTexto { get; set; } = string.Empty;
    /// <summary>
    /// Precio and PrecioTexto are set separately, and nothing here keeps the text in step with the
    /// number.
    /// </summary>
    public decimal Precio { get; set; }
    public string PrecioTexto { get; set; } = string.Empty;
    public string NotaImpuesto { get; set; } = "+ IVA";
    public string Badge { get; set; } = string.Empty;
    public bool Popular { get; set; }
    public string Id { get; set; } = string.Empty;
}

public class ConfiguracionFirma
{
    public List<PlanFirma> Planes { get; set; } = new();
    public string NotaImpuestos { get; set; } = "Los valores no incluyen IVA";
    public string WhatsAppNumero { get; set; } = string.Empty;
    public string WhatsAppMensaje { get; set; } = string.Empty;
    public string Titular { get; set; } = "Tu firma electrónica, sin filas ni trámites.";
}
