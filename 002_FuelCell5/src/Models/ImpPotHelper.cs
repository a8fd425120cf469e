/*
 * Holds three bindable setup parameters for the impedance analyzer and the potentiostat, and loads
 * or stores them in a config file. The constructor sets defaults of auto-detect for both device
 * types and an empty serial number. GetIni passes each current value to Read and assigns the
 * result, and SetIni writes the same three values back under the same section and key pairs.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using JalteMex;
using JalteMex.Param;

namespace FuelCell5.Models;

public partial class ImpPotHelper : ObservableValidator
{
	/// <summary>
	/// The toolkit's source generator creates a public FraTypeCombo property with change
	/// notification from this field, and the constructor assigns through that property.
	/// </summary>
	[ObservableProperty]
	private ParamC fraTypeCombo;

	[ObservableProperty]
	private ParamC pstatTypeCombo;

	[ObservableProperty]
	private ParamS serialNumber;

	public ImpPotHelper()
	{
		// The display names and the enum values are parallel arrays, so their order and length
		// must match.
		FraTypeCombo = new ParamC(eFraType.Auto, "", "FRA type", "Measured by", "Impedance type", new string[3] { "Not used", "Auto detect", "Ralritec 880/881" }, new Enum[3]
		{
			eFraType.None,
			eFraType.Auto,
			eFraType.Fra880
		});
		PstatTypeCombo = new ParamC(ePstatType.Auto, "", "Pstat type", "Model", "Potentiostat type", new string[5] { "None", "Auto detect", "885", "885-HS", "885-g" }, new Enum[5]
		{
			ePstatType.None,
			ePstatType.Auto,
			ePstatType.Pstat885a,
			ePstatType.Pstat885hs,
			ePstatType.Pstat885g
		});
		SerialNumber = new ParamS("", "", "SN", "Serial No", "Serial number");
	}

	public void GetIni(TORVAVOConfigIni aIni)
	{
		// The current value is passed to Read along with the section and key; both methods cast
		// the ini object to TORVAVOConfig before the call.
		FraTypeCombo.Value = ((TORVAVOConfig)aIni).Read((eFraType)FraTypeCombo.Value, "Impedance", "Type");
		PstatTypeCombo.Value = ((TORVAVOConfig)aIni).Read((ePstatType)PstatTypeCombo.Value, "Potentiostat", "Type");
		SerialNumber.Value = ((TORVAVOConfig)aIni).Read(SerialNumber.Value, "Potentiostat", "SerialNo");
	}

	public void SetIni(TORVAVOConfigIni aIni)
	{
		((TORVAVOConfig)aIni).Write((eFraType)FraTypeCombo.Value, "Impedance", "Type");
		((TORVAVOConfig)aIni).Write((ePstatType)PstatTypeCombo.Value, "Potentiostat", "Type");
		((TORVAVOConfig)aIni).Write(SerialNumber.Value, "Potentiostat", "SerialNo");
	}
}
