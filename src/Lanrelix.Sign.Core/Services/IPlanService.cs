/*
 * Supplies the signing configuration to core code, fetched asynchronously.
 */
namespace Lanrelix.Sign.Core.Services;

public interface IPlanService
{
    Task<Lanrelix.Sign.Core.Models.ConfiguracionFirma> GetConfiguracionAsync();
}
