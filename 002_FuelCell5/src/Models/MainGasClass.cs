/*
 * Plain record of a main gas valve, its name and fraction.
 */
namespace FuelCell5.Models;

public class MainGasClass
{
    public int Valve;
    public string Name = "";
    public double Fraction = 1.0;
}
