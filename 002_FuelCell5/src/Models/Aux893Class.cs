/*
 * Plain record of one auxiliary gas port's settings and values.
 */
namespace FuelCell5.Models;

public class Aux893Class
{
    public bool Used;
    public string Name = "";
    public double PureFraction = 1.0;
    public double FlowCorrection = 1.0;
}
