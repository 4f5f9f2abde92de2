namespace Lanrelix.Sign.Core.Services;

public interface IPdfRenderer
{
    /// <summary>
    /// Cuenta las páginas del PDF.
    /// </summary>
    int GetPageCount(string path);

    /// <summary>
    /// Renderiza una página como imagen.
    /// </summary>
    Task<byte[]?> RenderPageAsync(string path, int pageIndex, int targetWidthPx = 1080);

    /// <summary>
    /// Tamaño de la página indicada.
    /// </summary>
    (double Width, double Height) GetPageSize(string path, int pageIndex);
}
