/*
 * Keeps settings for eight modules of eight inputs each, plus an enable flag per module, and moves
 * them to and from a config object. The constructor fills in defaults; GetIni reads sections
 * "Module1" to "Module8", and SetIni writes them back. RS485Address decides whether a module's
 * inputs are read or written. Module index j maps to section j+1, and each input's 1-based Indx
 * maps to its key names.
 */
using System.Collections.ObjectModel;
using FuelCell5.Models;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using JalteMex;

namespace FuelCell5.Models
{
    public partial class DataExp892Helper : ObservableValidator
    {
        /// <summary>
        /// Eight collections, one per module; ModuleEnable holds the matching flag at the same
        /// index.
        /// </summary>
        private ObservableCollection<DE>[] _deModules = new ObservableCollection<DE>[8];
        public ObservableCollection<DE>[] DEModules { get => _deModules; set => _deModules = value; }

        private ObservableCollection<bool> _moduleEnable = new ObservableCollection<bool>();
        public ObservableCollection<bool> ModuleEnable { get => _moduleEnable; set => _moduleEnable = value; }

        public DataExp892Helper()
        {
            for (int m = 0; m < DEModules.Length; m++) // 0-7
            {
                DEModules[m] = new ObservableCollection<DE>();
                ModuleEnable.Add(false);

                // Indx runs 1 to 8, while names count on across modules: m=1, i=0 gives "Volts 9"
                // and m=2, i=7 gives "Temp 24".
                for (int i = 0; i < 8; i++)
                {
                    // start with Temps (even modules) first, odd are Volts
                    if (m % 2 == 0) DEModules[m].Add(new DE(i + 1, true, $"Temp {m * 8 + i + 1}", 1, 0));
                    else DEModules[m].Add(new DE(i + 1, false, $"Volts {m * 8 + i + 1}", 1, 0));
                }

            }
        }

        public void GetIni(TORVAVOConfig aIni)  
        {
            for (int j = 0; j < DEModules.Length; j++)
            {
                string modulestr = $"Module{j + 1}";
                string rs485address = "";

                rs485address = aIni.Read(rs485address, modulestr, "RS485Address");
                // An empty result, which is the value passed in, leaves this module's enable flag
                // and inputs as the constructor or an earlier load set them.
                if (rs485address != "") // only set up if at least RS485 is defined
                {
                    // Any address other than "0", such as "5", enables the module.
                    ModuleEnable[j] = rs485address == "0" ? false : true; // !=0

                    foreach (DE de in DEModules[j])
                    {
                        string use = $"Input{de.Indx}Used";
                        string nam = $"Input{de.Indx}Name";
                        string sca = $"Input{de.Indx}Scale";
                        string off = $"Input{de.Indx}Offset";

                        // Each read passes the current value as its first argument, so constructor
                        // defaults or earlier loads are what go in.
                        de.UseInput.Value = aIni.Read(de.UseInput.Value, modulestr, use);
                        de.Name.Value = aIni.Read(de.Name.Value, modulestr, nam);
                        de.Scale.Value = aIni.Read(de.Scale.Value, modulestr, sca);
                        de.Offset.Value = aIni.Read(de.Offset.Value, modulestr, off);
                    }

                }
            }
        }

        public void SetIni(TORVAVOConfig aIni)
        {
            for (int j = 0; j < DEModules.Length; j++)
            {
                string modulestr = $"Module{j + 1}";
                string rs485address = "0";
                rs485address = aIni.Read(rs485address, modulestr, "RS485Address");

                // if module is disabled, represent as RS485Address = 0 in INI
                if (!ModuleEnable[j]) aIni.Write("0", modulestr, "RS485Address");
                else
                {
                    // An enabled module whose address reads as "0", the value passed in, gets its
                    // module number, e.g. j=2 writes 3; any other stored address is kept.
                    if (rs485address == "0") aIni.Write(j + 1, modulestr, "RS485Address");

                    foreach (DE de in DEModules[j])
                    {
                        string use = $"Input{de.Indx}Used";
                        string nam = $"Input{de.Indx}Name";
                        string sca = $"Input{de.Indx}Scale";
                        string off = $"Input{de.Indx}Offset";

                        // Inputs are written only for enabled modules, so a disabled module's
                        // input keys are left as they were.
                        aIni.Write(de.UseInput.Value, modulestr, use);
                        aIni.Write(de.Name.Value, modulestr, nam);
                        aIni.Write(de.Scale.Value, modulestr, sca);
                        aIni.Write(de.Offset.Value, modulestr, off);
                    }

                }
            }
        }
    }
}
