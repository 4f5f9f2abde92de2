namespace Lanrelix.Sign.Core.Models;

public class DocumentoPdf
{
    public string NombreArchivo { get; set; } = string.Empty;
    public string? Ruta { get; set; }
    public long Tamano { get; set; }

    /// <summary>
    /// Retorna el tamaño en formato legible — ej: "350 KB" o "1.2 MB"
    /// </summary>
    public string TamanoLegible
    {
        get
        {
            // Zero or negative sizes yield an empty string, so an unknown size shows nothing.
            if (Tamano <= 0) return string.Empty;
            if (Tamano < 1024) return $"{Tamano} B";
            // Below 1 MiB, shown in KB with one optional decimal, e.g. 1536 bytes gives "1.5 KB".
            if (Tamano < 1024 * 1024) return $"{Tamano / 1024.0:0.#} KB";
            return $"{Tamano / (1024.0 * 1024.0):0.#} MB";
        }
    }
}
