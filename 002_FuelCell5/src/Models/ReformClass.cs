/*
 * Plain record of a reformate valve, its component, scale, PPM and fraction.
 */
namespace FuelCell5.Models;

public class ReformClass
{
    public int Valve;
    public string Name = "";
    public string Component = "";
    public double Scale = 1.0;
    public double PPM = 1e6;
    public double Fraction = 1.0;
}
