/*
 * Checks the signatures in a PDF and validates a .p12 certificate. VerificarDocumentoAsync sends
 * an existing file to VerificarReal on a worker thread. VerificarReal reads every embedded
 * signature with iText, checks each one's integrity, tests whether the newest signature covers the
 * whole file, and turns each signature into a Firmante through ConstruirFirmante and ParseDn. When
 * no file is found, DemoPorNombre builds a fixed result from the file name alone.
 * ValidarCertificadoAsync loads the .p12 through P12Loader and reads the names and dates from its
 * subject and issuer.
 */
using System.Security.Cryptography.X509Certificates;

using iText.Kernel.Pdf;
using iText.Signatures;

using Lanrelix.Sign.Core.Models;

namespace Lanrelix.Sign.Core.Services;

/// <summary>
/// Verificación real de firmas digitales PDF con iText.
///
/// Lee las firmas embebidas, valida la integridad de los bytes firmados y la cobertura del
/// documento (detecta modificaciones posteriores), y arma la lista de firmantes con su
/// estado. NO reescribe el PDF: solo lo lee.
/// </summary>
public class VerificationService : IVerificationService
{
    // ------------------------------------------------------------------
    // Verificación de documento: real si existe el archivo; si no, demo.
    // ------------------------------------------------------------------

    public Task<ResultadoVerificacion> VerificarDocumentoAsync(DocumentoPdf documento)
    {
        var ruta = documento.Ruta;
        // A null path, a blank path or a path to a missing file all count as no file.
        bool hayArchivo = !string.IsNullOrWhiteSpace(ruta) && File.Exists(ruta);

        if (!hayArchivo)
        {
            // Modo demo / maqueta: determina por convención de nombre si está alterado.
            return Task.FromResult(DemoPorNombre(documento.NombreArchivo));
        }

        // Task.Run moves the blocking iText read off the caller's thread.
        return Task.Run(() => VerificarReal(documento));
    }

    private ResultadoVerificacion VerificarReal(DocumentoPdf documento)
    {
        var resultado = new ResultadoVerificacion { NombreArchivo = documento.NombreArchivo };

        try
        {
            // Only a reader is passed, so the PDF is opened in read mode and is never written
            // back.
            using var reader = new PdfReader(documento.Ruta!);
            using var pdfDoc = new PdfDocument(reader);
            var signatureUtil = new SignatureUtil(pdfDoc);
            var nombres = signatureUtil.GetSignatureNames();

            // An unsigned PDF is reported invalid on all three flags, with an empty signer list.
            if (nombres == null || nombres.Count == 0)
            {
                resultado.DocumentoValido = false;
                resultado.IntegridadFirma = false;
                resultado.IntegridadDocumento = false;
                return resultado;
            }

            bool todasIntegras = true;
            // GetSignatureNames lists signatures in revision order, so the last name is the newest
            // signature. If that signature covers the whole file, nothing was appended after it.
            // Older signatures in an incrementally signed file cover only their own revision, so
            // they are not tested this way.
            string ultimaFirma = nombres[^1];
            bool coberturaTotal = signatureUtil.SignatureCoversWholeDocument(ultimaFirma);

            foreach (var nombre in nombres)
            {
                var pkcs7 = signatureUtil.ReadSignatureData(nombre);
                bool integra;
                try
                {
                    // If verification throws, that signature is counted as failed and the loop
                    // goes on with the next one.
                    integra = pkcs7.VerifySignatureIntegrityAndAuthenticity();
                }
                catch
                {
                    integra = false;
                }
                // A single failing signature makes the overall result false. For example, results
                // true, false, true give false.
                todasIntegras &= integra;

                resultado.Firmantes.Add(ConstruirFirmante(pkcs7, integra));
            }

            resultado.IntegridadFirma = todasIntegras;
            resultado.IntegridadDocumento = coberturaTotal;
            // The document counts as valid only when every signature is intact and the newest one
            // covers the full file.
            resultado.DocumentoValido = todasIntegras && coberturaTotal;
        }
        catch
        {
            // If opening or parsing fails, including inside ReadSignatureData, all flags become
            // false. Signers added before the failure stay in the list.
            resultado.DocumentoValido = false;
            resultado.IntegridadFirma = false;
            resultado.IntegridadDocumento = false;
        }

        return resultado;
    }

    private Firmante ConstruirFirmante(PdfPKCS7 pkcs7, bool valida)
    {
        string subjectDn = "";
        string issuerDn = "";
        try
        {
            var cert = pkcs7.GetSigningCertificate();
            // Both DNs stay empty if the signing certificate is missing or cannot be read. That
            // leads to empty names and the "Desconocido" issuer further down.
            subjectDn = cert?.GetSubjectDN()?.ToString() ?? "";
            issuerDn = cert?.GetIssuerDN()?.ToString() ?? "";
        }
        catch { }

        var subject = ParseDn(subjectDn);
        string nombreCompleto = subject.GetValueOrDefault("CN", "");
        // The numeric key covers DNs that print the serial number attribute by its OID rather than
        // by name.
        string cedula = subject.GetValueOrDefault("SERIALNUMBER", subject.GetValueOrDefault("2.5.4.5", ""));

        // Si el DN trae GIVENNAME y SURNAME, se usan en lugar del CN.
        string givenName = subject.GetValueOrDefault("GIVENNAME", subject.GetValueOrDefault("2.5.4.42", ""));
        string familyName = subject.GetValueOrDefault("SURNAME", subject.GetValueOrDefault("2.5.4.4", ""));
        string nombresFirmante = !string.IsNullOrWhiteSpace(givenName) ? givenName : nombreCompleto;
        string apellidosFirmante = familyName;

        // Certificados que solo brindan CN: se separa la última palabra del resto.
        if (string.IsNullOrWhiteSpace(apellidosFirmante)
            && !string.IsNullOrWhiteSpace(nombreCompleto)
            && string.IsNullOrWhiteSpace(givenName))
        {
            // With only a CN, the last word goes to Nombres and the rest goes to Apellidos. For
            // example, a CN of "A B C" gives Nombres "C" and Apellidos "A B". A one-word CN stays
            // whole in Nombres.
            var partes = nombreCompleto.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (partes.Length >= 2)
            {
                nombresFirmante = partes[^1];
                apellidosFirmante = string.Join(' ', partes[..^1]);
            }
        }

        var issuer = ParseDn(issuerDn);
        // The issuer name tries CN, then O, then "Desconocido". The entity tries O, then falls
        // back to that issuer name.
        string emisor = issuer.GetValueOrDefault("CN", issuer.GetValueOrDefault("O", "Desconocido"));
        string entidad = issuer.GetValueOrDefault("O", emisor);

        DateTime fechaFirma = DateTime.MinValue;
        // An unreadable sign date stays at MinValue and is replaced by the current local time when
        // the Firmante is built.
        try { fechaFirma = pkcs7.GetSignDate(); } catch { }

        DateTime? sello = null;
        try
        {
            var ts = pkcs7.GetTimeStampDate();
            // MaxValue marks a missing timestamp, so it is mapped to null.
            if (ts != DateTime.MaxValue) sello = ts;
        }
        catch { }

        return new Firmante
        {
            Nombres = nombresFirmante,
            Apellidos = apellidosFirmante,
            Cedula = cedula,
            Emisor = emisor,
            EntidadCertificadora = entidad,
            FechaFirma = fechaFirma == DateTime.MinValue ? DateTime.Now : fechaFirma,
            SelladoTiempo = sello,
            FirmaValida = valida
        };
    }

    private static Dictionary<string, string> ParseDn(string dn)
    {
        var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(dn)) return d;
        // Each comma-separated part is split at its first '=', and parts with no key before '='
        // are skipped. Keys match case-insensitively. For example, "CN=A B, o=Org" yields CN → "A
        // B" and O → "Org".
        foreach (var parte in dn.Split(','))
        {
            int idx = parte.IndexOf('=');
            if (idx > 0)
            {
                var clave = parte[..idx].Trim();
                var valor = parte[(idx + 1)..].Trim();
                // Conserva el primer valor por clave.
                if (!d.ContainsKey(clave)) d[clave] = valor;
            }
        }
        return d;
    }

    // ------------------------------------------------------------------
    // Validación del certificado .p12
    // ------------------------------------------------------------------

    public async Task<ResultadoValidacionCertificado?> ValidarCertificadoAsync(Certificado certificado, string clave)
    {
        var p12 = P12Loader.BytesDe(certificado);
        // Missing certificate bytes return null, and so does any load failure below, so null
        // covers both cases.
        if (p12 is not { Length: > 0 })
            return null;

        return await Task.Run(() =>
        {
            try
            {
                var cert = P12Loader.Cargar(p12, clave).Firmante;
                var subject = ParseDn(cert.Subject);
                var issuer = ParseDn(cert.Issuer);
                // Validity depends only on NotAfter compared with local time. Revocado is always
                // set to false here.
                bool expirado = DateTime.Now > cert.NotAfter;

                // Nombres tries GIVENNAME, then G, then CN. CedulaRuc tries SERIALNUMBER, then its
                // OID, then the Cedula already stored on the certificate.
                return new ResultadoValidacionCertificado
                {
                    Valido = !expirado,
                    Nombres = subject.GetValueOrDefault("GIVENNAME", subject.GetValueOrDefault("G", subject.GetValueOrDefault("CN", ""))),
                    Apellidos = subject.GetValueOrDefault("SURNAME", subject.GetValueOrDefault("SN", "")),
                    CedulaRuc = subject.GetValueOrDefault("SERIALNUMBER",
                        subject.GetValueOrDefault("2.5.4.5", certificado.Cedula)),
                    Emisor = issuer.GetValueOrDefault("CN", issuer.GetValueOrDefault("O", "Desconocido")),
                    FechaEmision = cert.NotBefore,
                    FechaExpiracion = cert.NotAfter,
                    Expirado = expirado,
                    Revocado = false
                };
            }
            catch
            {
                // A wrong password, a damaged file or any parse error all collapse to null.
                return null;
            }
        });
    }

    // ------------------------------------------------------------------
    // Datos de respaldo (modo maqueta)
    // ------------------------------------------------------------------

    private static ResultadoVerificacion DemoPorNombre(string nombreArchivo)
    {
        // A file name containing "alterado" in any letter case sets every flag, and both signers,
        // to invalid. A null name counts as empty.
        bool alterado = (nombreArchivo ?? "").ToLowerInvariant().Contains("alterado");
        var r = new ResultadoVerificacion
        {
            NombreArchivo = nombreArchivo ?? "",
            DocumentoValido = !alterado,
            IntegridadFirma = !alterado,
            IntegridadDocumento = !alterado
        };

        // The same two signers are added whatever the file name is; only their FirmaValida flag
        // changes.
        r.Firmantes.Add(new Firmante
        {
            Nombres = "María Fernanda",
            Apellidos = "López Andrade",
            Cedula = "1712345678",
            Emisor = "Banco Central del Ecuador",
            EntidadCertificadora = "BCE",
            FechaFirma = new DateTime(2026, 6, 6, 14, 32, 0),
            SelladoTiempo = new DateTime(2026, 6, 6, 14, 32, 5),
            FirmaValida = !alterado
        });

        r.Firmantes.Add(new Firmante
        {
            Nombres = "Jorge",
            Apellidos = "Cevallos Mora",
            Cedula = "0923456789",
            Emisor = "Uanataca",
            EntidadCertificadora = "Uanataca",
            FechaFirma = new DateTime(2026, 6, 6, 15, 10, 0),
            SelladoTiempo = new DateTime(2026, 6, 6, 15, 10, 6),
            FirmaValida = !alterado
        });
        return r;
    }
}
