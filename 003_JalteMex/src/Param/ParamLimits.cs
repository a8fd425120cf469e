/*
 * Holds a minimum and a maximum value, each paired with a string, stored as given without any
 * checking.
 */
namespace JalteMex.Param
{
	public class ParamLimits<T>
	{
		public ParamLimits(T minVal, string minComp, T maxVal, string maxComp)
		{
			MinVal = minVal; MinComp = minComp; MaxVal = maxVal; MaxComp = maxComp;
		}

		public T MinVal { get; set; }
		public string MinComp { get; set; }
		public T MaxVal { get; set; }
		public string MaxComp { get; set; }
	}
}
