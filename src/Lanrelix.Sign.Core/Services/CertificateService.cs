/*
 * Keeps the list of certificates in secure storage as one JSON index under a fixed key, and stores
 * each certificate's PKCS#12 bytes separately as base64 under a prefixed key. Every public method
 * first calls LoadAsync, which fills an in-memory list once. When that index is absent or
 * unreadable, LoadAsync migrates from an older certs.json on disk. The constructor flag decides
 * whether bytes are also kept as .p12 files in an app-data folder or only in secure storage, in
 * which case leftover files are moved in and deleted. Mutations change the cached list in place
 * and then rewrite the whole index, and most storage errors are swallowed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Lanrelix.Sign.Core.Models;
using Lanrelix.Sign.Core.Platform;

namespace Lanrelix.Sign.Core.Services;

public class CertificateService : ICertificateService
{
    /// <summary>
    /// Secure-storage key holding the JSON array of all entries; PersistIndexAsync rewrites it
    /// whole on each change.
    /// </summary>
    private const string IndexKey = "ek_certs_index";
    /// <summary>
    /// Joined with a certificate Id to form the key of that certificate's base64 bytes, e.g. Id
    /// "abc" gives "ek_p12_abc".
    /// </summary>
    private const string P12Prefix = "ek_p12_";

    private readonly ISecureStorage _secureStorage;
    private readonly string _dir;
    /// <summary>
    /// When true, bytes are also written to &lt;dir&gt;/&lt;Id&gt;.p12 and RutaArchivo points
    /// there; when false, bytes live only in secure storage and in Contenido.
    /// </summary>
    private readonly bool _cachearEnDisco;
    /// <summary>
    /// Null until the first LoadAsync; afterwards the one shared list that every method mutates and
    /// PersistIndexAsync serializes.
    /// </summary>
    private List<Certificado>? _cache;

    /// <summary>
    /// Older on-disk index, read only by MigrarDesdeDiscoAsync.
    /// </summary>
    private string LegacyJsonPath => Path.Combine(_dir, "certs.json");

    public CertificateService(ISecureStorage secureStorage, IFileSystem fileSystem, bool cachearEnDisco = true)
    {
        _secureStorage = secureStorage;
        _dir = Path.Combine(fileSystem.AppDataDirectory, "certs");
        _cachearEnDisco = cachearEnDisco;
    }

    /// <summary>
    /// After the first call this returns the same cached list. A missing index, a read failure or a
    /// parse failure all leave lista null and lead to migration. Each entry is then reconciled with
    /// the disk according to _cachearEnDisco.
    /// </summary>
    private async Task<List<Certificado>> LoadAsync()
    {
        if (_cache != null)
            return _cache;

        List<Certificado>? lista = null;
        try
        {
            var json = await _secureStorage.GetAsync(IndexKey).ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(json))
                lista = JsonConvert.DeserializeObject<List<Certificado>>(json);
        }
        catch
        {
        }

        // Migration sets _cache and persists the index itself.
        if (lista == null)
            lista = await MigrarDesdeDiscoAsync().ConfigureAwait(false);

        _cache = lista ?? new List<Certificado>();

        // Runs only on the first load, since later calls return at the cache check.
        foreach (var c in _cache)
        {
            if (_cachearEnDisco)
                await MaterializarAsync(c).ConfigureAwait(false);
            else
                await RecogerCacheAntiguaAsync(c).ConfigureAwait(false);
        }

        return _cache;
    }

    /// <summary>
    /// A failed write is ignored, so the in-memory list can be ahead of storage until the next
    /// successful write.
    /// </summary>
    private async Task PersistIndexAsync()
    {
        try
        {
            await _secureStorage.SetAsync(IndexKey, JsonConvert.SerializeObject(_cache)).ConfigureAwait(false);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Returns the cached entry with its bytes made reachable, in this order: bytes already in
    /// Contenido, an existing file when disk caching is on, or bytes decoded from secure storage
    /// into Contenido. Null means only an unknown Id; if no bytes are found the entry is still
    /// returned without them.
    /// </summary>
    public async Task<Certificado?> MaterialAsync(string id)
    {
        var certificados = await LoadAsync().ConfigureAwait(false);
        var c = certificados.FirstOrDefault(x => x.Id == id);
        if (c == null)
            return null;

        if (c.Contenido is { Length: > 0 })
            return c;

        if (_cachearEnDisco && !string.IsNullOrWhiteSpace(c.RutaArchivo) && File.Exists(c.RutaArchivo))
            return c;

        try
        {
            // A base64 decode failure falls into the catch and leaves Contenido unchanged.
            var secure = await _secureStorage.GetAsync(P12Prefix + c.Id).ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(secure))
                c.Contenido = Convert.FromBase64String(secure);
        }
        catch
        {
        }

        return c;
    }

    /// <summary>
    /// Used when disk caching is off. A leftover &lt;Id&gt;.p12 is copied into secure storage if
    /// the key is empty. The file is deleted only after re-reading the key shows it holds data, so
    /// a failed write keeps the file.
    /// </summary>
    private async Task RecogerCacheAntiguaAsync(Certificado c)
    {
        var local = Path.Combine(_dir, c.Id + ".p12");
        if (!File.Exists(local))
            return;

        try
        {
            var cached = await _secureStorage.GetAsync(P12Prefix + c.Id);
            if (string.IsNullOrWhiteSpace(cached))
            {
                var bytes = await File.ReadAllBytesAsync(local).ConfigureAwait(false);
                await _secureStorage.SetAsync(P12Prefix + c.Id, Convert.ToBase64String(bytes)).ConfigureAwait(false);
            }
            if (!string.IsNullOrWhiteSpace(await _secureStorage.GetAsync(P12Prefix + c.Id).ConfigureAwait(false)))
                TryDeleteFile(local);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Used when disk caching is on. An existing non-empty &lt;Id&gt;.p12 is adopted as
    /// RutaArchivo; otherwise the file is recreated from secure-storage bytes. Entries with no
    /// stored bytes are left untouched.
    /// </summary>
    private async Task MaterializarAsync(Certificado c)
    {
        if (string.IsNullOrWhiteSpace(c.Id))
            return;

        try
        {
            var local = Path.Combine(_dir, c.Id + ".p12");
            if (File.Exists(local) && new FileInfo(local).Length > 0)
            {
                c.RutaArchivo = local;
                return;
            }

            var b64 = await _secureStorage.GetAsync(P12Prefix + c.Id);
            if (string.IsNullOrWhiteSpace(b64))
                return;

            // The folder may not exist yet on first use.
            Directory.CreateDirectory(_dir);
            var bytes = Convert.FromBase64String(b64);
            await File.WriteAllBytesAsync(local, bytes).ConfigureAwait(false);
            c.RutaArchivo = local;
        }
        catch
        {
        }
    }

    /// <summary>
    /// Reads certs.json, copies each entry's &lt;Id&gt;.p12 into secure storage, then makes the
    /// legacy list the cache and writes the index, so migration is not repeated once the index
    /// exists. A per-entry failure skips only that entry's bytes. Entries without Id stay in the
    /// list but get no bytes copied. A failure reading or parsing the JSON yields an empty list.
    /// </summary>
    private async Task<List<Certificado>> MigrarDesdeDiscoAsync()
    {
        try
        {
            if (!File.Exists(LegacyJsonPath))
                return new List<Certificado>();

            var json = await File.ReadAllTextAsync(LegacyJsonPath).ConfigureAwait(false);
            var legacy = JsonConvert.DeserializeObject<List<Certificado>>(json) ?? new List<Certificado>();

            foreach (var c in legacy)
            {
                if (string.IsNullOrWhiteSpace(c.Id))
                    continue;
                try
                {
                    var p12 = Path.Combine(_dir, c.Id + ".p12");
                    if (File.Exists(p12))
                    {
                        var bytes = await File.ReadAllBytesAsync(p12).ConfigureAwait(false);
                        await _secureStorage.SetAsync(P12Prefix + c.Id, Convert.ToBase64String(bytes)).ConfigureAwait(false);
                    }
                }
                catch
                {
                }
            }

            // Must be set before persisting, because PersistIndexAsync serializes _cache rather
            // than the local list.
            _cache = legacy;
            await PersistIndexAsync().ConfigureAwait(false);
            return legacy;
        }
        catch
        {
            return new List<Certificado>();
        }
    }

    /// <summary>
    /// Returns a new list so callers cannot change the cached membership or order; the Certificado
    /// objects themselves are shared.
    /// </summary>
    public async Task<List<Certificado>> GetAllAsync()
    {
        var lista = await LoadAsync().ConfigureAwait(false);
        return lista.ToList();
    }

    /// <summary>
    /// Assigns a 32-hex-digit Id when none is given ("N" format has no dashes). If RutaArchivo
    /// names an existing file, its bytes are either copied into the app folder and secure storage,
    /// or stored only in secure storage and Contenido. There is no duplicate-Id check: the entry is
    /// always appended and the index rewritten.
    /// </summary>
    public async Task<Certificado> AddAsync(Certificado certificado)
    {
        if (string.IsNullOrWhiteSpace(certificado.Id))
            certificado.Id = Guid.NewGuid().ToString("N");

        var lista = await LoadAsync().ConfigureAwait(false);

        if (!string.IsNullOrWhiteSpace(certificado.RutaArchivo) && File.Exists(certificado.RutaArchivo))
        {
            var bytes = await File.ReadAllBytesAsync(certificado.RutaArchivo).ConfigureAwait(false);
            if (_cachearEnDisco)
            {
                try
                {
                    Directory.CreateDirectory(_dir);
                    var dest = Path.Combine(_dir, certificado.Id + ".p12");
                    await File.WriteAllBytesAsync(dest, bytes).ConfigureAwait(false);
                    // Set only after the copy is written, so if the copy fails RutaArchivo keeps
                    // the caller's path.
                    certificado.RutaArchivo = dest;

                    try
                    {
                        await _secureStorage.SetAsync(P12Prefix + certificado.Id, Convert.ToBase64String(bytes)).ConfigureAwait(false);
                    }
                    catch
                    {
                    }
                }
                catch
                {
                }
            }
            else
            {
                // Not inside a try, so a storage failure here propagates and the certificate is
                // not added.
                await _secureStorage.SetAsync(
                        P12Prefix + certificado.Id,
                        Convert.ToBase64String(bytes))
                    .ConfigureAwait(false);

                certificado.Contenido = bytes;

                // nunca dejar rutas de archivo del original
                certificado.RutaArchivo = null;
            }
        }

        lista.Add(certificado);
        await PersistIndexAsync().ConfigureAwait(false);
        return certificado;
    }

    /// <summary>
    /// An unknown Id is a silent no-op.
    /// </summary>
    public async Task UpdateAliasAsync(string id, string nuevoAlias)
    {
        var lista = await LoadAsync().ConfigureAwait(false);
        var c = lista.FirstOrDefault(x => x.Id == id);
        if (c != null)
        {
            c.Alias = nuevoAlias;
            await PersistIndexAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Copies only these four descriptive fields; Id, bytes and file path are left as they are.
    /// </summary>
    public async Task UpdateAsync(Certificado certificado)
    {
        var lista = await LoadAsync().ConfigureAwait(false);
        var c = lista.FirstOrDefault(x => x.Id == certificado.Id);
        if (c != null)
        {
            c.Cedula = certificado.Cedula;
            c.Emisor = certificado.Emisor;
            c.FechaExpiracion = certificado.FechaExpiracion;
            c.Alias = certificado.Alias;
            await PersistIndexAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Removes both the stored bytes and the app-folder file regardless of mode, then drops the
    /// entry; removal failures are ignored.
    /// </summary>
    public async Task DeleteAsync(string id)
    {
        var lista = await LoadAsync().ConfigureAwait(false);
        var c = lista.FirstOrDefault(x => x.Id == id);
        if (c != null)
        {
            try
            {
                _secureStorage.Remove(P12Prefix + id);
            }
            catch
            {
            }

            TryDeleteFile(Path.Combine(_dir, id + ".p12"));

            lista.Remove(c);
            await PersistIndexAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Sorts by each Id's first position in orderedIds, ignoring case, and puts unlisted Ids last
    /// in their current order. E.g. [A,B,C] with orderedIds [C,A] gives [C,A,B].
    /// </summary>
    public async Task ReorderAsync(IList<string> orderedIds)
    {
        var lista = await LoadAsync().ConfigureAwait(false);

        var pos = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < orderedIds.Count; i++)
            if (!pos.ContainsKey(orderedIds[i])) pos[orderedIds[i]] = i;

        // The original index i breaks ties, so unlisted entries, all ranked int.MaxValue, keep
        // their relative order.
        var reordenada = lista
            .Select((c, i) => (c, i))
            .OrderBy(t => pos.TryGetValue(t.c.Id ?? "", out var p) ? p : int.MaxValue)
            .ThenBy(t => t.i)
            .Select(t => t.c)
            .ToList();

        // Refills the same list object so _cache stays the list every method shares.
        lista.Clear();
        lista.AddRange(reordenada);
        await PersistIndexAsync().ConfigureAwait(false);
    }

    private static void TryDeleteFile(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch { }
    }
}
