/*
 * Holds where a signature stamp goes: a page plus X and Y fractions.
 */
namespace Lanrelix.Sign.Core.Models;

public class FirmaPosicion
{
    public int Pagina { get; set; } = 1;
    public double X { get; set; } = 0.5; // 0..1
    public double Y { get; set; } = 0.5; // 0..1

    public bool Estampada { get; set; }
}
