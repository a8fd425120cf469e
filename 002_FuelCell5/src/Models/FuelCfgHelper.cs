/*
 * Groups an anode and a cathode fuel configuration and passes GetIni and SetIni to each in turn,
 * anode first, with the same config object.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using JalteMex;

namespace FuelCell5.Models {
	public partial class FuelCfgHelper : ObservableValidator {
		[ObservableProperty]
		private FuelCfgAnode fca;
		[ObservableProperty]
		private FuelCfgCathode fcc;

		public FuelCfgHelper() {
			Fca = new FuelCfgAnode();
			Fcc = new FuelCfgCathode();
		}

		public void GetIni(TORVAVOConfigIni aIni) {
			Fca.GetIni(aIni);
			Fcc.GetIni(aIni);
		}

		public void SetIni(TORVAVOConfigIni aIni) {
			Fca.SetIni(aIni);
			Fcc.SetIni(aIni);
		}
	}
}
