/*
 * Per-module settings: an address, a gain and eight inputs, each with a scale, offset and latest
 * value; the constructor fills every input slot.
 */
namespace ExeServer
  {
  public class SuperLogic8018InputClass
    {
    public double Scale;
    public double Offset;
    public double Value;
    }

  public class SuperLogic8018ModuleClass
    {
    public int Address;
    public int Gain = -1;
    public SuperLogic8018InputClass[] Inputs = new SuperLogic8018InputClass[8];
    public SuperLogic8018ModuleClass()
      {
      for( int j = 0; j < 8; j++ )
        Inputs[j] = new SuperLogic8018InputClass();
      }
    }
  }
