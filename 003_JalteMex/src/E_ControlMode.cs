#pragma warning disable format
namespace JalteMex;

public enum E_ControlMode
{
	/// <summary>
	/// Kept at -1, outside the 0 to 5 range of the real modes, so unset never reads as Current.
	/// </summary>
	None = -1,

	/// <summary>
	///     Strommessung
	/// </summary>
	Current = 0,

	/// <summary>
	///     Potenialmessung
	/// </summary>
	Potential = 1,

	/// <summary>
	///     Potenzmessung
	/// </summary>
	Power = 2,

	/// <summary>
	///     Lastmessung
	/// </summary>
	LoadE = 3,

	/// <summary>
	///     Innenwiderstand
	/// </summary>
	PotentialIR = 4,

	/// <summary>
	///     Impedanzmessung: the analyser drives the load during a sweep
	/// </summary>
	Impedance = 5
}
#pragma warning restore format
