using System;
using System.Windows.Input;

namespace Lanrelix.Sign.Desktop.Pantallas;

// Una orden sencilla que no asoma a ningun API de Avalonia en su fachada
// publica. Avalonia solo la consume.
public sealed class Accion : ICommand
{
    /// <summary>
    /// Runs on every Execute. The command parameter is ignored.
    /// </summary>
    private readonly Action _ejecutar;

    public Accion(Action ejecutar) => _ejecutar = ejecutar;

    // Un boton deshabilitado se vuelve neutro y deja de indicar, asi que
    // toda orden visible termina en su mensaje y nunca en un clic muerto.
    public event EventHandler? CanExecuteChanged { add { } remove { } }

    public bool CanExecute(object? parametro) => true;

    public void Execute(object? parametro) => _ejecutar();
}
