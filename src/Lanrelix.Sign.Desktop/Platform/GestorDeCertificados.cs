using Lanrelix.Sign.Core.Services;

namespace Lanrelix.Sign.Desktop.Platform;

/// <summary>
/// Crea el servicio de certificados de escritorio, con el almacén seguro y
/// la carpeta de datos de la aplicación y sin módulo PKCS#11.
/// </summary>
internal static class GestorDeCertificados
{
    public static CertificateService Nuevo()
    {
        var sistemaDeFicheros = new DesktopFileSystem();
        // Storage and certificate service share one file system instance, so both use the same
        // data folder.
        return new CertificateService(new DesktopSecureStorage(sistemaDeFicheros), sistemaDeFicheros, false);
    }
}
