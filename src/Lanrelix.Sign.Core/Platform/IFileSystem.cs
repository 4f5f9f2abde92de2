/*
 * Lets core code find the app data directory without platform dependencies.
 */
namespace Lanrelix.Sign.Core.Platform;

public interface IFileSystem
{
    string AppDataDirectory { get; }
}
