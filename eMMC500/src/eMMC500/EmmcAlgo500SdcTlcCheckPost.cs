using System;
using System.Collections.ObjectModel;
using AlgoFoundation;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using eMMC;
using SdPhy;

namespace Emmc500
{
	/// <summary>
	/// Sandisk specific check, requirements:
	/// Caption:           "'Auto SLC'",
	/// Detailed message: "SDIN9 has 'auto' SLC mode, TLC mode is NOT supported by SDIN - Pre programming",
	/// Affected Operation: 'NAND Programming'
	/// Checked feature / status: "Device mode register, TLC vs. auto SLC NAND, under test condition: Temp. = -20, 25 and 90",
	/// </summary>
	[Serializable]
	public class EmmcAlgo500SdcTlcCheckPost : IRun, IOperation
	{
		// ReSharper disable once InconsistentNaming
		// ReSharper disable once ConvertToConstant.Global
		// ReSharper disable once FieldCanBeMadeReadOnly.Local
		private const byte Ecsd85VendorFieldTlcFlag = 1;

		private ISdApi _api;
		private EmmcParameters _parms;
		/// <summary>
		/// Shared data for extended CSD between operations
		/// </summary>
		private EmmcEcsdAndCo _emmcEcsd;
		private bool _doTlcCheck;

		public EmmcAlgo500SdcTlcCheckPost(ISdApi api, EmmcParameters parms, EmmcEcsdAndCo emmcEcsd, bool doTlcCheck)
		{
			_api = api;
			_parms = parms;
			_emmcEcsd = emmcEcsd;
			Enabled = true;
			_doTlcCheck = doTlcCheck;
		}
		#region IRun

		public bool Optional
		{
			get { return false; }
		}

		public bool Enabled { get; set; }

		public string Name
		{
			get
			{
				return "SanDisk TLC Mode Check - Post programming";
			}
		}

		public bool ModifiesDevice
		{
			get { return false; }
		}

		public bool RunSerial
		{
			// Runs serially, since it sends a command to the device.
			get { return true; }
		}

		/// <summary>
		/// Reads the extended CSD again after every job but a read
		/// and checks that the device is still not in TLC mode.
		/// </summary>
		public void Run()
		{
			// In simulation the ECSD is not read again and nothing is checked.
			if (!_parms.Simulate)
			{
				switch (_parms.JobType)
				{
					case EcsdJobOperation.Program:
					case EcsdJobOperation.Disabled:
					case EcsdJobOperation.Verify:
					case EcsdJobOperation.NotDefined:
						{
							// Unlike the pre check, the log line and the ECSD read happen only
							// when the option is on, so the device sees no command when it is off.
							if (_doTlcCheck)
							{
								// The ECSD is read again into EcsdTempData, because EcsdData still
								// holds the state from before programming.
								ReadExtCsd();
								Console.WriteLine("DUT{0}   SanDisk TLC status: 0x{1:X} ", _parms.DutId, _emmcEcsd.EcsdTempData[85]);
								// Byte 85 must still be 1 after programming; if the job pushed the
								// device into TLC mode, the run ends with an error.
								if (_emmcEcsd.EcsdTempData[85] != Ecsd85VendorFieldTlcFlag)
								{
									throw new ViperExceptions.ViperException(ErrorCodes.AlgoDriverSpecificError,
										string.Format("DUT{0} - Device is in TLC mode - unsafe condition for pre-programming. ", _parms.DutId));
								}
							}
							break;
						}
				}
			}
		}

		#endregion

		#region IOperation

		public bool Validate(Collection<DriverValidationError> errors)
		{
			return false;
		}

		public virtual bool Test(Collection<DriverValidationError> errors)
		{
			return false;
		}

		public byte[] GetData(byte[] dat)
		{
			return null;
		}

		public byte[] PutData(byte[] dat)
		{
			return null;
		}
		#endregion

		public string Get(string msg)
		{
			return null;
		}

		public string Put(string cmd)
		{
			var retVal = "unknown command"; // return value
			switch (cmd)
			{
				case "algo_read":
				case "algo_lfm":
				{
					Enabled = true;
					retVal = "ok";

					break;
				}
			}
			return retVal;
		}
		private void ReadExtCsd()
		{
			_api.SendCommand(EmmcCommand.Cmd8SendExtCsd, SdResponseType.R1, false);
			// Reads one 512-byte block; a failed read throws, so byte 85 is never checked against
			// stale data.
			if (_api.ReadDataEcsd(1, 512, _emmcEcsd.EcsdTempData, _parms.BusyTimeoutMs).Fail)
			{
				throw new ViperExceptions.ViperException(ErrorCodes.ErrorInReceivedData,
					string.Format("DUT{0}: CMD8 - Read eCSD - Time out error.",
					  _parms.DutId));
			}
		}

		protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

	}
}
