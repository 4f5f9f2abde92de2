/*
 * Key-value string storage contract; reads are async and may return null.
 */
namespace Lanrelix.Sign.Core.Platform;

public interface ISecureStorage
{
    Task<string?> GetAsync(string key);
    Task SetAsync(string key, string value);
    bool Remove(string key);
}
