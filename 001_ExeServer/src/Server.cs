using System;
using System.Collections.Generic;
using LibUsbDotNet.LibUsb;
using LibUsbDotNet.Main;
using DWORD = System.UInt32;

namespace ExeServer
{
	/// <summary>
	/// Keeps opened devices keyed by serial number, so each device is opened and claimed once.
	/// </summary>
	public class WinUSBHelper
	{
		public readonly UsbContext usbCtx;
		public UsbDeviceCollection ralritecDevices;
		public readonly Dictionary<int, IUsbDevice> DevDict = new Dictionary<int, IUsbDevice>();

		public WinUSBHelper()
		{
			usbCtx = new UsbContext();
		}

		/// <summary>
		/// Returns the USB devices with the given serial number. If the device has been connected already it will return the previously opened devices
		/// </summary>
		/// <param name="serialNumber"></param>
		/// <param name="dev"></param>
		/// <returns>true if the device was found and opened now</returns>
		public bool GetRalritecDevice(int serialNumber, out IUsbDevice dev)
		{
			// A cached device is returned in dev but with false, because false here means "not
			// newly opened".
			bool retval = false;
			// check if this device has been opened already
			if (DevDict.TryGetValue(serialNumber, out dev))
				return retval;
			
			// Every matching VID/PID device is opened to read its serial. Non-matching ones are
			// closed again. Serial strings must parse as integers.
			ralritecDevices = usbCtx.FindAll(RalritecFinder);
			foreach(var d in ralritecDevices)
			{
				if (d.TryOpen())
				{
					int n = Convert.ToInt32(d.Info.SerialNumber);
					if (n == serialNumber)
					{
						// Claims the first interface of the first configuration before the device
						// is stored.
						d.ClaimInterface(d.Configs[0].Interfaces[0].Number);
						DevDict.Add(n, d);
						dev = d;
						retval = true;
					}
					else 
						d.Close();
				}
			}
			return retval;
		}

		public static UsbDeviceFinder RalritecFinder = new UsbDeviceFinder
		{
			Vid = 0x3EB,    // Atmel Vendor ID
			Pid = 0x8007    // Ralritec Pro device ID
		};
	}

	/// <summary>
	/// Single-byte ASCII commands. The trailing comment gives the character and its decimal value.
	/// </summary>
	public enum CMD_880 : byte
	{
		GENBIAS = 0x56, // 'V' 86
		STATUS = 0x73,  // 's' 115
		V1GAIN = 0x45,  // 'E' 69
		V2GAIN = 0x41,  // 'A' 65
		ID = 0x69,      // 'i' 105
		MEASURE = 0x4D, // 'M' 77
		FREQ = 0x46,    // 'F' 70
		STMODE = 0x53,  // 'S' 83
		INTCYC = 0x49,  // 'I' 73
		READF = 0x66,   // 'f' 102
		AMP = 0x50,     // 'P' 80
		SETADDR = 0x52, // 'R' 82
		SETBAUD = 0x42, // 'B' 66
		VERSION = 0x76, // 'v' 118
		RV1CALG = 0x67, // 'g' 103
		RV1CALS = 0x6F, // 'o' 111
		RV2CALG = 0x63, // 'c' 99
		RV2CALS = 0x6C, // 'l' 108
		WRESET = 0x57,  // 'W' 87
		CMDERROR = 0x2E // '.' 46
	}

	public enum E_AlarmIniActions
	{
		None = 0,
		RemoveL = 1,
		RemoveLF = 2,
		ReduceL = 3,
		RemoveLFT = 4,
		RemoveL_RemoveSoftT = 5,
		Notify = 6,
		RemoveSoftT = 7,
		RemoveSoftAnodeT = 8,
		RemoveSoftCathodeT = 9,
		EnterStandby = 10,
		EnterStandby_FuelOff = 11
	}

	/// <summary>
	/// Values are ASCII characters, so they can be sent as one byte.
	/// </summary>
	public enum E_AlmActionType
	{
		None = 'N',
		RemoveL = 'L',
		RemoveLF = 'F',
		RemoveLFT = 'T',
		EnterStandby = 'S',
		EnterStandbyZ = 'Z'
	}

	public enum E_AlmSetType
	{
		EStop = 0,
		N2Pressure = 1,
		CathodePressure = 2,
		AnodePressure = 3,
		LoadTemperature = 4,
		Aux1 = 5,
		Aux2 = 6,
		Aux3 = 7,
		OverCurrent = 8,
		UnderVoltage = 9,
		OverPower = 10,
		CellTemperature = 11,
		HostComms = 12
	}

	public enum E_CellMode
	{
		Pstat = 0,
		Gstat = 1
	}

	public enum E_CellState
	{
		Load = 0,
		Unknown = 1,
		CellOff = 2,
		CellOn = 3
	}

	public enum E_ChillerType
	{
		AC200 = 0,
		Huber240 = 1
	}

	public enum E_ConnectState
	{
		Load = 0,
		Start = 1,
		Cell = 2,
		OC1 = 3,
		OC2 = 4,
		Next = 5,
		Booster = 6,
		Measure = 7,
		Skip = 8,
		SkipToEnd = 9,
		Paused = 10,
		Stopping = 11,
		Stopped = 12
	}

	public enum E_ControlMode
	{
		Current = 0,
		Voltage = 1,
		Power = 2,
		LoadE = 3,
		VoltageIR = 4,
		Impedance = 5
	}

	public enum E_Enable893
	{
		None = 0,
		ABCSwitch = 1,
		ABCManualSwitch = 2,
		RawBits = 3
	}

	public enum E_EnableGas
	{
		None = 0,
		SingleMainController = 1,
		LiquidMainController = 2,
		DualRangeMainController = 3
	}

	public enum E_EnablePurge
	{
		None = 0,
		PurgeAtCurrentControlRate = 1,
		PurgeAtMinimum = 2
	}

	public enum E_ExcessFlowType
	{
		/// <summary>
		/// -1 marks no excess flow, separate from the zero-based types.
		/// </summary>
		None = -1,
		Excess = 0,
		Fixed = 1
	}
}
