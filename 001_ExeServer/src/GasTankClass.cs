/*
 * Plain settings record for one gas tank, with three scale, valve and character sets plus offsets,
 * fraction and flow. The constructor sets the type, empty character strings and a fraction of 1.
 */
namespace ExeServer
  {
  public class GasTankClass
    {
    public GasTankClass( E_GasTank aGasType )
      {
      GasType = aGasType;
      Char = "";
      Char2 = "";
      Char3 = "";
      Fraction = 1.0;
      }

    public E_GasTank GasType;

    public string TankName;
    public double PPM;
    public double Scale;
    public int Valve;
    public string Char;

    public double Scale2;
    public int Valve2;
    public string Char2;

    public double Scale3;
    public int Valve3;
    public string Char3;

    public double Offsetcc;
    public double MinV;
    public double OffsetV;

    public double Fraction;
    public double Flow;
    }
  }
