/*
 * Pairs a current value with its IRDurationI value for calibration.
 */
namespace ExeServer
  {
  public class CalibrateIClass
    {
    public CalibrateIClass( double aCurrent, double aIRDurationI)
      {
      Current = aCurrent;
      IRDurationI = aIRDurationI;
      }

    public double Current;
    public double IRDurationI;
    }
  }
