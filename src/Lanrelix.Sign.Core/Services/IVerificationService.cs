/*
 * Contract for verifying a PDF, which may yield null, and for checking a certificate with a clave.
 */
namespace Lanrelix.Sign.Core.Services;
using Lanrelix.Sign.Core.Models;

public interface IVerificationService
{
    Task<ResultadoVerificacion?> VerificarDocumentoAsync(DocumentoPdf documento);
    Task<ResultadoValidacionCertificado> ValidarCertificadoAsync(Certificado certificado, string clave);
}
