/*
 * Runs CertificateService against the in-memory AlmacenEnMemoria and a temporary data folder. The
 * tests cover adding, renaming, updating, reading back, deleting, where the .p12 bytes go with and
 * without a disk copy, moving an old certs.json into the store, and reordering. A second class
 * checks DocumentoPdf's readable size.
 */
using Lanrelix.Sign.Core.Models;
using Lanrelix.Sign.Core.Services;
using Newtonsoft.Json;
using Xunit;

namespace Lanrelix.Sign.Tests;

/// <summary>CertificateService con un almacén seguro en memoria.</summary>
public class CertificadosTests
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test starts with its own empty folder
    /// and empty store.
    /// </summary>
    private readonly string _datos = Directory.CreateTempSubdirectory("lanrelix-datos-").FullName;
    private readonly AlmacenEnMemoria _almacen = new();

    /// <summary>
    /// Each call builds a new service over the same store and folder. Reading through a fresh one
    /// shows what was actually persisted, not what one instance keeps in memory.
    /// </summary>
    private CertificateService Servicio(bool enDisco = false) => new(_almacen, new CarpetaDeDatos(_datos), enDisco);

    /// <summary>
    /// RutaArchivo points at the temporary .p12, and NombreArchivo takes its file name, "firma.p12"
    /// from P12EnDisco.
    /// </summary>
    private static Certificado Nuevo(string alias, string rutaP12) =>
        new() { Alias = alias, NombreArchivo = Path.GetFileName(rutaP12), RutaArchivo = rutaP12 };

    [Fact]
    public async Task Agrega_lista_trae_el_material_renombra_actualiza_y_borra()
    {
        var servicio = Servicio();
        var p12 = Apoyo.P12EnDisco();
        var agregado = await servicio.AddAsync(Nuevo("Mi firma", p12));

        await servicio.UpdateAliasAsync(agregado.Id, "Firma de trabajo");
        await servicio.UpdateAsync(new Certificado { Id = agregado.Id, Alias = "Firma de trabajo", Emisor = "BCE", Cedula = "1712345678" });
        // The assertion expects NombreArchivo to survive from the add, even though the object
        // passed to UpdateAsync leaves it unset.
        var guardado = Assert.Single(await Servicio().GetAllAsync());
        Assert.Equal(("Firma de trabajo", "BCE", "1712345678", "firma.p12"),
            (guardado.Alias, guardado.Emisor, guardado.Cedula, guardado.NombreArchivo));

        var material = await Servicio().MaterialAsync(agregado.Id);
        // A new service returns the exact file bytes for a known id and null for an unknown one.
        Assert.Equal(await File.ReadAllBytesAsync(p12), material!.Contenido);
        Assert.Null(await servicio.MaterialAsync("no-existe"));

        await servicio.DeleteAsync(agregado.Id);
        Assert.Empty(await Servicio().GetAllAsync());
        // Deleting must also drop the .p12 entry, stored under "ek_p12_" plus the id.
        Assert.DoesNotContain("ek_p12_" + agregado.Id, _almacen.Valores.Keys);
    }

    [Fact]
    public async Task Sin_copia_en_disco_los_bytes_van_al_almacen_y_no_queda_ruta()
    {
        var p12 = Apoyo.P12EnDisco();
        var agregado = await Servicio().AddAsync(Nuevo("Mi firma", p12));

        Assert.Null(agregado.RutaArchivo);
        // Without a disk copy the store holds the .p12 as Base64, and no certs folder is created.
        Assert.Equal(Convert.ToBase64String(await File.ReadAllBytesAsync(p12)), _almacen.Valores["ek_p12_" + agregado.Id]);
        Assert.False(Directory.Exists(Path.Combine(_datos, "certs")));
    }

    [Fact]
    public async Task Si_el_almacen_falla_al_agregar_no_se_agrega_nada()
    {
        var servicio = Servicio();
        // With Falla set, SetAsync throws IOException, and the test expects no partial entry to
        // stay listed.
        _almacen.Falla = true;

        await Assert.ThrowsAsync<IOException>(() => servicio.AddAsync(Nuevo("Mi firma", Apoyo.P12EnDisco())));

        Assert.Empty(await servicio.GetAllAsync());
    }

    [Fact]
    public async Task Con_copia_en_disco_el_p12_queda_en_la_carpeta_certs()
    {
        var p12 = Apoyo.P12EnDisco();
        var agregado = await Servicio(enDisco: true).AddAsync(Nuevo("Mi firma", p12));

        var copia = Path.Combine(_datos, "certs", agregado.Id + ".p12");
        Assert.Equal(copia, agregado.RutaArchivo);
        Assert.Equal(await File.ReadAllBytesAsync(p12), await File.ReadAllBytesAsync(copia));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("esto no es json")]
    public async Task Un_indice_vacio_o_ilegible_trae_el_certs_json_antiguo_al_almacen(string? indice)
    {
        // With null the index key is left absent; otherwise it holds text that is not JSON. Either
        // way the old certs.json is expected to be read.
        if (indice is not null) _almacen.Valores["ek_certs_index"] = indice;
        var certs = Directory.CreateDirectory(Path.Combine(_datos, "certs")).FullName;
        var antiguo = new Certificado { Id = "antiguo", Alias = "Firma antigua", NombreArchivo = "firma.p12" };
        await File.WriteAllTextAsync(Path.Combine(certs, "certs.json"), JsonConvert.SerializeObject(new[] { antiguo }));
        var bytes = Apoyo.P12();
        await File.WriteAllBytesAsync(Path.Combine(certs, "antiguo.p12"), bytes);

        var lista = await Servicio().GetAllAsync();

        Assert.Equal("Firma antigua", Assert.Single(lista).Alias);
        Assert.Equal(Convert.ToBase64String(bytes), _almacen.Valores["ek_p12_antiguo"]);
        Assert.Contains("Firma antigua", _almacen.Valores["ek_certs_index"]);
        // Sin copia en disco, el .p12 ya guardado en el almacén no se queda suelto en la carpeta.
        Assert.False(File.Exists(Path.Combine(certs, "antiguo.p12")));
    }

    [Fact]
    public async Task Reordenar_ignora_mayusculas_gana_la_primera_repeticion_y_lo_no_nombrado_va_al_final()
    {
        var servicio = Servicio();
        foreach (var id in new[] { "a", "b", "c", "d" })
            await servicio.AddAsync(new Certificado { Id = id, Alias = id });

        // "C" matches c regardless of case and takes first place. "a" comes next, and the second
        // "c" is a repeat and is dropped. b and d are not named, so they follow in their original
        // order, giving c, a, b, d.
        await servicio.ReorderAsync(new[] { "C", "a", "c" });

        Assert.Equal(new[] { "c", "a", "b", "d" }, (await Servicio().GetAllAsync()).Select(c => c.Id));
    }
}

public class DocumentoPdfTests
{
    /// <summary>
    /// Apoyo's module initializer sets the invariant culture, so 1536 / 1024 shows as "1.5 KB". 3 ×
    /// 1024 × 1024 = 3145728 bytes gives "3 MB", 1023 stays in bytes, and 0 gives an empty string.
    /// </summary>
    [Theory]
    [InlineData(0, "")]
    [InlineData(1023, "1023 B")]
    [InlineData(1536, "1.5 KB")]
    [InlineData(3 * 1024 * 1024, "3 MB")]
    public void El_tamano_legible_cambia_de_unidad_en_cada_limite(long bytes, string esperado) =>
        Assert.Equal(esperado, new DocumentoPdf { Tamano = bytes }.TamanoLegible);
}
