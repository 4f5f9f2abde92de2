/*
 * Signs a SolicitudFirma with the given clave string and returns a ResultadoFirma.
 */
using Lanrelix.Sign.Core.Models;

namespace Lanrelix.Sign.Core.Services;

public interface ISignatureService
{
    Task<ResultadoFirma> FirmarAsync(SolicitudFirma solicitud, string clave);
}
