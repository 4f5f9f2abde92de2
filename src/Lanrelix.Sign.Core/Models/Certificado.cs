using Newtonsoft.Json;

namespace Lanrelix.Sign.Core.Models;

public class Certificado
{
    /// <summary>
    /// Each new instance gets a fresh GUID as 32 hex digits without hyphens; deserialization
    /// replaces it with the stored value.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Alias { get; set; } = string.Empty;
    public string NombreArchivo { get; set; } = string.Empty;

    /// <summary>Ruta del .p12 en el dispositivo. No se serializa.</summary>
    [JsonIgnore]
    public string? RutaArchivo { get; set; }

    /// <summary>Bytes del .p12. No se serializa.</summary>
    [JsonIgnore]
    public byte[]? Contenido { get; set; }

    public string Cedula { get; set; } = string.Empty;
    public string Emisor { get; set; } = string.Empty;
    public DateTime? FechaExpiracion { get; set; }
}
