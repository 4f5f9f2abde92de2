using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using Lanrelix.Sign.Core.Models;
using Lanrelix.Sign.Core.Services;
using Lanrelix.Sign.Desktop.Platform;

namespace Lanrelix.Sign.Desktop.Pantallas;

/// <summary>
/// Pantalla "Mis certificados". Lista los certificados guardados,
/// permite añadir, renombrar, borrar y reordenar.
/// </summary>
public partial class MisCertificados : UserControl
{
    private readonly ICertificateService _certificados;
    private bool _reordenando;

    public MisCertificados(ICertificateService certificados)
    {
        _certificados = certificados;
        AvaloniaXamlLoader.Load(this);

        this.FindControl<Border>("botonAgregar")!.PointerPressed += async (_, _) => await AgregarAsync();
        this.FindControl<TextBlock>("reordenar")!.PointerPressed += async (_, _) => await ConmutarOrdenAsync();
        // El ItemsControl de filas no hereda el DataContext de la raíz.
        this.FindControl<ItemsControl>("lista")!.DataContext = null;
    }

    public MisCertificados() : this(GestorDeCertificados.Nuevo())
    {
    }

    // Para probar el reordenado.
    public Task ReordenarParaProbar() => ConmutarOrdenAsync();

    private async Task ConmutarOrdenAsync()
    {
        // Each row copies _reordenando when it is built, so toggling the mode has to rebuild every
        // row through RecargarAsync.
        _reordenando = !_reordenando;
        this.FindControl<TextBlock>("reordenar")!.Text = _reordenando ? "Listo" : "Reordenar";
        await RecargarAsync();
    }

    private async Task MoverAsync(int desde, int hasta)
    {
        // Se lee entero otra vez en vez de confiar en lo que se pintó. Entre
        // que se pintó y se pulsa puede haber pasado algo, y el reordenado
        // trabaja sobre un índice que solo es válido si la lista es la misma.
        var lista = await _certificados.GetAllAsync();
        // Indices come from the rows as last drawn. If the list has shrunk since then,
        // out-of-range moves are dropped, and a move onto the same position does nothing.
        if (desde < 0 || desde >= lista.Count || hasta < 0 || hasta >= lista.Count || desde == hasta)
        {
            return;
        }
        // The item is removed before it is inserted, so hasta indexes the shortened list. For
        // [A,B,C] moving 2 to 1, removing gives [A,B] and inserting at 1 gives [A,C,B].
        var movido = lista[desde];
        lista.RemoveAt(desde);
        lista.Insert(hasta, movido);
        // The whole id order is sent, not just the pair that swapped.
        await _certificados.ReorderAsync(lista.Select(c => c.Id).ToList());
        await RecargarAsync();
    }

    public async Task RecargarAsync()
    {
        var todos = await _certificados.GetAllAsync();
        var lista = this.FindControl<ItemsControl>("lista")!;

        // Con lo que ya no vale reordenar, el modo de reordenado se cierra
        // solo.
        if (todos.Count <= 1 && _reordenando)
        {
            // With zero or one certificate there is nothing to reorder, so the mode closes and the
            // button label goes back to "Reordenar".
            _reordenando = false;
            this.FindControl<TextBlock>("reordenar")!.Text = "Reordenar";
        }
        // Each row gets its position and the total count so it can work out which arrows apply;
        // the rows are built after the mode above is settled, since each copies it.
        lista.ItemsSource = todos.Select((c, i) => Fila(c, i, todos.Count)).ToList();
        this.FindControl<TextBlock>("reordenar")!.IsVisible = todos.Count > 1;
        this.FindControl<TextBlock>("pistaDeOrden")!.IsVisible = _reordenando;

        lista.IsVisible = todos.Count > 0;
        this.FindControl<TextBlock>("vacio")!.IsVisible = todos.Count == 0;
        this.FindControl<TextBlock>("resumen")!.Text =
            todos.Count == 1 ? "1 certificado guardado" : $"{todos.Count} certificados guardados";
    }

    private FilaDeCertificado Fila(Certificado c, int posicion, int cuantos)
    {
        return new FilaDeCertificado(
            Alias: c.Alias,
            Archivo: c.NombreArchivo,
            ConArchivo: !string.IsNullOrWhiteSpace(c.NombreArchivo),
            Vencido: c.FechaExpiracion.HasValue && c.FechaExpiracion.Value < DateTime.Now,
            Reordenando: _reordenando,
            PuedesGestionar: !_reordenando,
            PuedeSubir: posicion > 0,
            PuedeBajar: posicion < cuantos - 1,
            AlRenombrar: new Accion(async () => await EditarAliasAsync(c)),
            AlBorrar: new Accion(async () => await BorrarAsync(c)),
            AlSubir: new Accion(async () => await MoverAsync(posicion, posicion - 1)),
            AlBajar: new Accion(async () => await MoverAsync(posicion, posicion + 1)));
    }

    private async Task AgregarAsync()
    {
        var ventana = TopLevel.GetTopLevel(this);
        if (ventana is null) return;

        var archivos = await ventana.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Elige el certificado",
            AllowMultiple = false,
            FileTypeFilter = new[] { new FilePickerFileType("PKCS#12") { Patterns = new[] { "*.p12", "*.pfx" } } },
        });
        if (archivos.Count == 0) return;

        var ruta = archivos[0].Path.LocalPath;
        // The suggested name is the file name without its extension.
        var alias = await Dialogos.PedirTextoAsync((Window)ventana, "Agregar certificado", "Ponle un nombre que reconozcas",
            System.IO.Path.GetFileNameWithoutExtension(ruta));
        // A blank or cancelled name adds nothing.
        if (string.IsNullOrWhiteSpace(alias)) return;

        try
        {
            await _certificados.AddAsync(new Certificado
            {
                Alias = alias,
                NombreArchivo = System.IO.Path.GetFileName(ruta),
                RutaArchivo = ruta,
            });
        }
        catch (Exception e)
        {
            // If the store rejects the certificate, the list is not reloaded and stays as it was.
            await Dialogos.AvisarAsync((Window)ventana, "No se pudo guardar el certificado",
                "El almacén seguro del sistema no aceptó el certificado, así que no se agregó.\n\n" + e.Message);
            return;
        }

        await RecargarAsync();
    }

    private async Task EditarAliasAsync(Certificado c)
    {
        if (TopLevel.GetTopLevel(this) is not Window ventana) return;
        var alias = await Dialogos.PedirTextoAsync(ventana, "Editar alias", "Nombre del certificado", c.Alias);
        // A blank name or the same name skips the write and the reload.
        if (string.IsNullOrWhiteSpace(alias) || alias == c.Alias) return;
        await _certificados.UpdateAliasAsync(c.Id, alias);
        await RecargarAsync();
    }

    private async Task BorrarAsync(Certificado c)
    {
        if (TopLevel.GetTopLevel(this) is not Window ventana) return;
        var borrar = await Dialogos.ConfirmarAsync(ventana, "Eliminar certificado",
            "Se eliminará «" + c.Alias + "» de este equipo. El fichero original no se toca.", "Eliminar");
        if (!borrar) return;
        await _certificados.DeleteAsync(c.Id);
        await RecargarAsync();
    }
}
