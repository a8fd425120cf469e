/*
 * Conversion constants and per-unit current ranges and E values; Bit16toV and VtoBit16 are
 * reciprocals.
 */
namespace ExeServer
  {
  public class RomScaling
    {
    public static readonly double Bit16toV = 0.0003051851;
    public static readonly double VtoBit16 = 3276.7;

    public static readonly double kPa_per_Psi = 6.8948;

    public double[] IRanges = new double[3];
    public double IUnit;
    public double E;
    public double EComp;
    public double ERef;
    public double ERefComp;
    }
  }
