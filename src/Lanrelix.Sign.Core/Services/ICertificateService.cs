/*
 * Contract for stored certificates: listing, adding, renaming, updating, deleting and reordering
 * by id, plus MaterialAsync, which looks one up by id.
 */
using Lanrelix.Sign.Core.Models;

namespace Lanrelix.Sign.Core.Services;

public interface ICertificateService
{
    Task<List<Certificado>> GetAllAsync();
    Task<Certificado?> AddAsync(Certificado certificado);
    Task<Certificado?> MaterialAsync(string id);
    Task UpdateAliasAsync(string id, string nuevoAlias);
    Task UpdateAsync(Certificado certificado);
    Task DeleteAsync(string id);
    Task ReorderAsync(IList<string> orderedIds);
}
