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
	public class EmmcAlgo500SdcTlcCheck : IRun, IOperation
	{
		// ReSharper disable once LocalizableElement

		private const byte Ecsd85VendorFieldTlcFlag = 1;

		private ISdApi _api;
		private EmmcParameters _parms;
		/// <summary>
		/// Shared data for extended CSD between operations
		/// </summary>
		private readonly EmmcEcsdAndCo _emmcEcsd;
		private bool _doTlcCheck;

		/// <summary>
		/// doTlcCheck comes from the algorithm's TlcStatusCheck option.
		/// </summary>
		public EmmcAlgo500SdcTlcCheck(ISdApi api, EmmcParameters parms, EmmcEcsdAndCo emmcEcsd, bool doTlcCheck)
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
			get {
					return "SanDisk TLC Mode Check - Pre programming";
			}
		}

		public bool ModifiesDevice
		{
			get { return false; }
		}

		public bool RunSerial
		{
			get { return false; }
		}

		/// <summary>
		/// Checks the TLC status held in the already read extended CSD
		/// before every job but a read.
		/// </summary>
		public void Run()
		{
			// In simulation nothing is logged or checked.
			if (!_parms.Simulate)
			{
				Console.WriteLine("DUT{0}   SanDisk TLC status: 0x{1:X} ", _parms.DutId, _emmcEcsd.EcsdData[85]);
				// Every job but a read is checked; read jobs set by Put pass through.
				switch (_parms.JobType)
				{
					case EcsdJobOperation.Program:
					case EcsdJobOperation.Disabled:
					case EcsdJobOperation.Verify:
					case EcsdJobOperation.NotDefined:
						{

							// Byte 85 of the ECSD held in EcsdData must equal 1; any other value
							// is treated as TLC mode and stops the job before programming. The
							// check runs only when the option is on.
							if (_doTlcCheck && _emmcEcsd.EcsdData[85] != Ecsd85VendorFieldTlcFlag)
							{
								throw new ViperExceptions.ViperException(ErrorCodes.AlgoDriverSpecificError,
									string.Format("DUT{0} - Device is in TLC mode - unsafe condition for pre-programming. ", _parms.DutId));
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

		/// <summary>
		/// Read commands keep this check enabled and return "ok"; anything else returns "unknown
		/// command".
		/// </summary>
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

		protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

	}
}
