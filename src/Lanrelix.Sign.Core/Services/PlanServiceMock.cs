/*
 * Returns a fixed signing-plan configuration with four plans valid for one to four years, with no
 * I/O or state. Each plan carries Precio as a decimal for computation and PrecioTexto preformatted
 * with a comma decimal for display, and the two-year plan is flagged Popular.
 */
using System.Threading.Tasks;
using Lanrelix.Sign.Core.Models;

namespace Lanrelix.Sign.Core.Services;

public class PlanServiceMock : IPlanService
{
    /// <summary>
    /// Each call builds a fresh ConfiguracionFirma, so a caller that modifies it does not affect
    /// later calls.
    /// </summary>
    public Task<ConfiguracionFirma> GetConfiguracionAsync() =>
        Task.FromResult(new ConfiguracionFirma
        {
            Titular = "Tu firma electrónica, sin filas ni trámites.",
            NotaImpuestos = "Los valores no incluyen IVA",
            WhatsAppNumero = "+593990000000",
            WhatsAppMensaje = "Hola, quiero obtener mi firma electrónica [app]",
            Planes =
            {
                new PlanFirma { Id = "1a", VigenciaAnios = 1, VigenciaTexto = "1 año",  Precio = 19.90m, PrecioTexto = "19,90", NotaImpuesto = "+ IVA" },
                new PlanFirma { Id = "2a", VigenciaAnios = 2, VigenciaTexto = "2 años", Precio = 31.60m, PrecioTexto = "31,60", NotaImpuesto = "+ IVA", Popular = true, Badge = "Popular" },
                new PlanFirma { Id = "3a", VigenciaAnios = 3, VigenciaTexto = "3 años", Precio = 45.30m, PrecioTexto = "45,30", NotaImpuesto = "+ IVA" },
                new PlanFirma { Id = "4a", VigenciaAnios = 4, VigenciaTexto = "4 años", Precio = 57.13m, PrecioTexto = "57,13", NotaImpuesto = "+ IVA", Badge = "Mejor valor" },
            },
        });
}
