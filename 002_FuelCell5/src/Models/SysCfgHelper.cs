/*
 * Holds the system configuration switches and control-loop speeds as observable parameters and
 * moves them to and from a TORVAVOConfig. GetIni loads each value from a section and key, and
 * SetIni writes them back under the same keys. The current-loop speed is written only when it
 * differs from the value last loaded, so GetIni should run before SetIni for that comparison to
 * mean anything.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JalteMex;
using JalteMex.Param;
using System.Windows;
using System.Windows.Controls;

namespace FuelCell5.Models
{
    public partial class SysCfgHelper : ObservableValidator
    {

        #region Variables

        #region P a r a m e t e r s

        // For cell controller
        [ObservableProperty] private ParamB systemCellTemp = new ParamB(true, "", "Cell temp", "Use Cell Temperature Controller", "enable cell temperature controller");
        [ObservableProperty] private ParamB systemCellTempRamp = new ParamB(false, "", "cell temp ramp", "Ramp Cell Temperature", "ramp cell temperature");

        // For Aux controller
        [ObservableProperty] private ParamB systemAuxTemp = new ParamB(false, "", "Aux temp", "Use Aux Temperature Controller", "enable Aux temperature controller");
        [ObservableProperty] private ParamB systemAuxTempRamp = new ParamB(false, "", "Aux temp ramp", "Ramp Aux Temperature", "ramp Aux temperature");
        /// <summary>
        /// The accepted range is 0 to 99 inclusive, and the value is stored in the ini under the
        /// RS485 section.
        /// </summary>
        [ObservableProperty] private ParamI systemAuxAddress = new ParamI(0, "", "Aux address", "Aux Controller Address", "Aux controller address", 0, ">=", 99, "<=");

        // For Alarm system
        [ObservableProperty] private ParamB systemAlarmTempRamp = new ParamB(false, "", "alarm temp ramp", "Alarms Ramp Down Temperature", "alarm temperature ramp");

        // For Current and Voltage Controllers
        [ObservableProperty] private ParamF systemSpeedI = new ParamF(5.0, "", "current control loop speed", "Current Control Loop Speed", "current control loop speed", -1000, ">=", 10, "<=");
        [ObservableProperty] private ParamF systemSpeedP = new ParamF(5.0, "", "power control loop speed", "Power Control Loop Speed", "power control loop speed", -200, ">=", 10, "<=");
        [ObservableProperty] private ParamF systemSpeedV = new ParamF(5.0, "", "voltage control loop speed", "Voltage Control Loop Speed", "voltage control loop speed", -1000, ">=", 10, "<=");


        #endregion

        /// <summary>
        /// Holds the current-loop speed as last loaded, set by the constructor and again by GetIni.
        /// SetIni compares against it to decide whether CalibrateI Slope is written.
        /// </summary>
        double oldCISlope;
        #endregion

        #region Constructors

        public SysCfgHelper()
        {
            oldCISlope = SystemSpeedI.Value;
        }

        #endregion

        #region ReadWriteIni Methods

        public void GetIni(TORVAVOConfig aIni)
        {
            // Each Read is given the parameter's current value together with a section and key,
            // and its result replaces that value.
            SystemCellTemp.Value = aIni.Read<bool>(SystemCellTemp.Value, "System", "EnableCellTemp");
            SystemCellTempRamp.Value = aIni.Read<bool>(SystemCellTempRamp.Value, "System", "EnableCellTempRamp");

            SystemAuxTemp.Value = aIni.Read(SystemAuxTemp.Value, "System", "EnableAuxTemp");
            SystemAuxTempRamp.Value = aIni.Read(SystemAuxTempRamp.Value, "System", "EnableAuxTempRamp");
            SystemAuxAddress.Value = aIni.Read(SystemAuxAddress.Value, "RS485", "AuxAddress");

            SystemAlarmTempRamp.Value = aIni.Read(SystemAlarmTempRamp.Value, "Alarms", "TemperatureRamp");

            SystemSpeedI.Value = aIni.Read<double>(SystemSpeedI.Value, "CalibrateI", "Slope");
            SystemSpeedP.Value = aIni.Read<double>(SystemSpeedP.Value, "CalibrateP", "Slope");
            SystemSpeedV.Value = aIni.Read<double>(SystemSpeedV.Value, "CalibrateE", "Slope");

            oldCISlope = SystemSpeedI.Value;
        }
        public void SetIni(TORVAVOConfig aIni)
        {
            aIni.Write<bool>(SystemCellTemp.Value, "System", "EnableCellTemp");
            aIni.Write<bool>(SystemCellTempRamp.Value, "System", "EnableCellTempRamp");

            aIni.Write(SystemAuxTemp.Value, "System", "EnableAuxTemp");
            aIni.Write(SystemAuxTempRamp.Value, "System", "EnableAuxTempRamp");
            aIni.Write(SystemAuxAddress.Value, "RS485", "AuxAddress");

            aIni.Write(SystemAlarmTempRamp.Value, "Alarms", "TemperatureRamp");

            // Written only when changed: after loading 5.0, leaving it at 5.0 writes nothing,
            // while changing it to 3.0 writes 3.0. The power and voltage speeds below are always
            // written.
            if (SystemSpeedI.Value != oldCISlope) aIni.Write<double>(SystemSpeedI.Value, "CalibrateI", "Slope");
            aIni.Write<double>(SystemSpeedP.Value, "CalibrateP", "Slope");
            aIni.Write<double>(SystemSpeedV.Value, "CalibrateE", "Slope");

        }
        #endregion

    }

}
