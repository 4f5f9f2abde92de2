/*
 * Creates a SignatureService over the desktop file system and CarpetaDeSalida's folder.
 */
using Lanrelix.Sign.Core.Platform;
using Lanrelix.Sign.Core.Services;

namespace Lanrelix.Sign.Desktop.Platform;

internal static class ServicioDeFirma
{
    public static SignatureService Nuevo() =>
        new(new DesktopFileSystem(), CarpetaDeSalida.Carpeta());
}
