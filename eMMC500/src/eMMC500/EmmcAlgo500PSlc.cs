using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using DataIO.Viper.DriverInterface.Driver;
using Emmc450;
using Emmc500;
using eMMC;
using SdPhy;

namespace Emmc500;

/// <summary>
/// This class provides the eMMC 5.00 support for the new P-SLC eMMC 5.0 devices.  This support was added to provide the  
/// P-SLC eMMC hardware checks, JEDEC and NAND operations.  Plus, other new errata checks were also added for this new optimisation.
/// </summary>
public class EmmcAlgo500PSlc : EmmcAlgo450
{
	#region Constructor and Implemented Virtual Methods

	public EmmcAlgo500PSlc()
	{
		Name = "Standard 5.00 eMMC support";
		EmmcVersion = eMMCVersionType.eMMC500;
		EmmcNandMemType = EmmcNandMemoryType.Slc;

		// BitWise Flags to represent optional Algo Features
		Keywords = "eMMC 5.00";

		// The DeviceId and MemorySize will be used to create a Unique Alpha Numeric Part Id, 
		// which will be displayed in the GUI for the user to select.
		DeviceId = 0xEB29;
		MemorySize = "4GByte";
		Manufacturer = AlgoFoundation.ManufacturerList.SwissBit;
		DeviceMenuName = "SFEM4096B1EA1TO-I-GE-111-E02";
		DevicePackage = "BGA153";

		// Add Adapter ID here. This is used to check for correct adapter
		// during Seacrh Device and Auto ID
		AdapterListString = "110008,111008,210008,310008";

		// Set MaxPreLoadingDataSize
		MaxPreLoadingDataSize = 1875968;
		// 16384 bytes is 32 pages of 512 bytes.
		MinimumProgrammingPageSize = 16384;

		// Page counts assume 512-byte pages: 3817472 × 512 bytes is about 1.82 GiB for the User
		// Area, and 4096 × 512 is 2 MiB per boot partition.
		NumUserPages = 3817472;
		NumBoot1Pages = 4096;
		NumBoot2Pages = 4096;

		// SwissBits eMMC 5.00 P-SLC - EnhanceUserAreaMaxSize = 233 * 256KB
		EnhanceUserAreaMaxSize = 233;
		// HighCapWriteProtGroupeSize = WPsize * 512KB / 2MB = 16 * 512KB / 2MB = 8MB / 2MB (1 => 2MB Group Size)	
		HighCapWriteProtGroupeSize = 16;

		// HighCapEraseUnitSize= Erase * 512KB / 2MB = 1 * 512KB / 2MB = 512KB / 2MB (0 => 512KB, 1 => 2MB Erase Unit Size)
		HighCapEraseUnitSize = 1;

		// Compared against the device during the ID check operation.
		ChipId = [0xDA, 0x00, 0x45, 0x30, 0x30, 0x30, 0x32, 0x47];

		// Set Erase Method
		EraseMethod = EmmcEraseMethod.Method07;

		// Set Voltage
		IoVoltage = SdVoltage.Low;

		PartNamesString = "SFEM4096B1EA1TO-I-GE-111-E02";

		// Calculate Driver Id
		DriverId = CalculateDriverId(DeviceId, Version, AlgoTypeVersion, AlgoFlavor);

		// Driver Features, Constant Text Added
		DriverFeature = "User Data Area, Boot Partition 1 & 2, Boot Configuration, Reset Pin Configuration, Background Debug Operation, FW Config, PowerDown Notification";

		// The two strings are joined without a space between the sentences.
		FootNotes = "Enable Erase for re-programming to get best device performance."
					   + "User Area has been full enhanced, therefore no partition setup can be performed.";
	}

	#endregion

	#region Configurable Properties

	/// <summary>
	/// This properties provides the data size of the image(s) in terms of pages.
	/// </summary>
	[Configurable("MAX PRELOAD DATA SIZE", ConfigurationAccess.Normal, "eCSD[21:18] - HEX ", ConfigurationPresentation.Hexadecimal)]
	public long MaxPreLoadingDataSize { get; set; }

	/// <summary>
	/// Set by Validate to the User Area image size in pages; read-only to the user.
	/// </summary>
	[Configurable(ConfigurationAccess.ReadOnly)]
	public long DataSizeInImages { get; set; }

	[Configurable("NAND Technology Type", ConfigurationAccess.ChangeUnloaded, "A selection for SLC / MLC or TLC")]
	public EmmcNandMemoryType EmmcNandMemType { get; set; }

	#endregion

	#region Implemented Virtual Methods

	/// <summary>
	/// Initiailses the Algo with all the relevant parameters, memory regions 
	/// and programmable operations
	/// </summary>
	public override void Init()
	{

		// Create eMMC specific registers for use with driver.
		EmmcEcsd.Init();

		AdapterIds = CreateAdapterListFromAdapterString(AdapterListString);
		PartNames = CreatePartNamesListFromPartNamesString(PartNamesString);

		// Runs before Parameters is built, which reads the FPGA-related settings such as
		// ClockSpeed and DataMode.
		InitFpgaParameter(DoubleSpeedLicense);

		// Create and Fill the eMMC Parameter Structure using the configurable parameters"
		Parameters = new EmmcParameters()
		{
			SdHc = SdHc,
			PageSize = PageSize,
			DataWidth = (SdDataWidth)DataWidth,
			DataMode = DataMode,
			ClockSpeed = ClockSpeed,
			InitTimeoutMs = InitTimeoutMs,
			BusyTimeoutMs = BusyTimeoutMs,
			Simulate = SimulateDevice,
			IoVoltage = IoVoltage,
			IsHsType = IsHsType,
			ChipId = ChipId,
			BlankState = BlankState,
			NumUserPages = NumUserPages,
			NumBoot1Pages = NumBoot1Pages,
			NumBoot2Pages = NumBoot2Pages,
			EraseTimeoutMs = EraseTimeoutMs,
			DutId = DutId,
			JobType = EcsdJobOperation,// This must be set for the EmmcJobCoder Command to work.
			EmmcVersion = EmmcVersion,

			EmmcMemoryType = EmmcNandMemType,
			EnhUserDataAreaMaxSize = EnhanceUserAreaMaxSize,
			HighCapWriteProtGroupeSize = HighCapWriteProtGroupeSize,
			HighCapEraseUnitSize = HighCapEraseUnitSize,
			MaxPreLoadSize = MaxPreLoadingDataSize,
			WriteReliabilitySettingDefaultValue = WriteReliabilitySettingDefaultValue,
			InterfaceDriveStrength = InterfaceDriveStrength,
			// Add reference to Base Algo, which is required for CheckHealthAfterJobOp calls for situation dependent eCSD updates.
			BaseAlgoRef = this
		};

		// Create User Area Memory Region and add any operations.
		User = new DataIO.Viper.DriverBase.Driver.MemoryRegionV3("User Data Area", NumUserPages,
			PageSize, 0, BlankState, MinimumProgrammingPageSize, false, 0);

		// Create Boot 1& 2 Memory Regions and add any operations.
		if (NumBoot1Pages != 0)
		{
			// Boot regions are created only for a non-zero page count; the later Add calls and
			// operation setup use the same test, so a zero count leaves Boot1 or Boot2 unset and
			// unused.
			Boot1 = new EmmcBoot1MemoryRegion("Boot Area Partition 1", NumBoot1Pages, PageSize, 0,
				BlankState, MinimumProgrammingPageSize, false, 0);
		}

		if (NumBoot2Pages != 0)
		{
			Boot2 = new EmmcBoot2MemoryRegion("Boot Area Partition 2", NumBoot2Pages, PageSize, 0,
				BlankState, MinimumProgrammingPageSize, false, 0);
		}

		// Add Regions
		MemoryRegions.Add(User);

		// Regions are added in the order User, Boot1, Boot2, so the User Area is always at index
		// 0, as Validate assumes.
		if (NumBoot1Pages != 0)
		{
			MemoryRegions.Add(Boot1);
		}

		if (NumBoot2Pages != 0)
		{
			MemoryRegions.Add(Boot2);
		}

		// Power Up the adapters VCC power supply to establish communication. This step is optional
		PowerUp = new EmmcPowerUpOperation(SdApi, Parameters);
		// Power down the adapters VCC power supply
		PowerDown = new EmmcPowerDownOperation(SdApi, Parameters);

		// Operations that will be performed at the beginning of a Job.
		PreRegionOperations.Add(new EmmcInitCardOperation(SdApi, Parameters, EmmcEcsd));
		// Placed after the init-card operation because it reads the eCSD that the ID check after
		// it relies on.
		PreRegionOperations.Add(new EmmcAlgo500ReadEcsd(SdApi, Parameters, EmmcEcsd));// Capability of PowerUpOperation used.
		PreRegionOperations.Add(new EmmcAlgo500IdCheckOperationOnEnh(SdApi, Parameters, EmmcEcsd));

		// Add an optional Erase operation before any programming occurs.
		// Enable Erase for re-programming to get best device performance.
		// Power down/up the adapter at this point to cycle the FPGA RAM.
		EraseOperation = new EmmcAlgo500EraseOperationFull(SdApi, Parameters, EmmcEcsd,
				EraseMethod, PowerDown, PowerUp, PreRegionOperations[0]);


		// Main Operations that will be performed after each region is 
		//  loaded/erased/verified.

		// Set Reset Pin Configuration
		PreRegionOperationsSet2.Add(new EmmcEcsd162ResetPinConfig(SdApi,
												Parameters, EmmcEcsd));

		// Background Operations Enable
		PreRegionOperationsSet2.Add(new EmmcEcsd163BkopsEnable(SdApi,
						Parameters, EmmcEcsd));

		// Firmware Version Set 
		PreRegionOperationsSet2.Add(new EmmcEcsd169FwConfig(SdApi, Parameters, EmmcEcsd));

		// Boot Configuration Set 
		PreRegionOperationsSet2.Add(new EmmcEcsd177_178_179BootConfig(SdApi,
														Parameters, EmmcEcsd));

		// Check Image Sizes 
		PreRegionOperationsSet2.Add(new EmmcCheckImagesSizes(SdApi,
														Parameters, EmmcEcsd));

		// Set Power Down Notification if not Power Protected
		PreRegionOperationsSet2.Add(new EmmcPowerDownNotificationSetup(SdApi, Parameters, EmmcEcsd));

		// Program Data.
		User.Operations.Add(new EmmcWriteOperation(SdApi, Parameters, 0));

		// Read User Data.
		User.Operations.Add(new EmmcReadOperation(SdApi, Parameters));

		// Verify User Data.
		User.Operations.Add(new EmmcVerifyOperation(SdApi, Parameters));

		// Program Boot1 Data.
		if (NumBoot1Pages != 0)
		{
			Boot1.Operations.Add(new EmmcBoot1WriteOperation(SdApi, Parameters));

			// Read BOOT1 Data.
			Boot1.Operations.Add(new EmmcBoot1ReadOperation(SdApi, Parameters));

			// Verify BOOT1 Data.
			Boot1.Operations.Add(new EmmcBoot1VerifyOperation(SdApi, Parameters));
		}


		// Program Boot2 Data.
		if (NumBoot2Pages != 0)
		{
			Boot2.Operations.Add(new EmmcBoot2WriteOperation(SdApi, Parameters));

			// Read BOOT2 Data.
			Boot2.Operations.Add(new EmmcBoot2ReadOperation(SdApi, Parameters));

			// Verify BOOT2 Data.
			Boot2.Operations.Add(new EmmcBoot2VerifyOperation(SdApi, Parameters));
		}

		// Operations that will be performed at the end of the job once all regions
		// operations have been performed.
		// Get Stand Alone CRC. Enabled in this eMMC Algo, 
		// to allow the user to perform a CRC check using this 
		// Algo, without loading NPI.
		PostRegionOperationsSet2.Add(new EmmcStandAloneCrc(SdApi,
			Parameters, EmmcEcsd));

		// Set Power Down Notification if not Power Protected
		PostRegionOperationsSet2.Add(new EmmcPowerDownNotification(SdApi,
			Parameters, EmmcEcsd));

		// Kept last so the eCSD read reflects every register change made earlier in the job.
		PostRegionOperationsSet2.Add(new EmmcReadFinalEcsd(SdApi, Parameters, EmmcEcsd));

	}

	/// <summary>
	/// This method is used by an GUI application. It will provide a list of errors if any are found.
	/// This method can also be used any thing the driver is left in the ready state.
	/// </summary>
	/// <param name="errors">A sequential container collection for validation errors</param>
	/// <returns></returns>
	public override bool Validate(ref Collection<DriverValidationError> errors)
	{
		// Errors accumulate; later checks still run after a failure so the caller receives the
		// full list.
		bool isError = OverallValidate(ref errors);

		// Only supports JEDEC eMMC version 5.00, The P-SLC + eMMC P/N is under development.
		// So the Algo will allow the user to manually change the configuration like a vanilla eMMC, 
		// which is not intended.  
		if (EmmcVersion != eMMCVersionType.eMMC500)
		{
			errors.Add(new DriverValidationError(DriverValidationErrorType.InvalidVersionSetting, $"This Algo supports only version eMMC 5.00 "));
			isError = true;
		}

		StoreCurrentImageSizes(MemoryRanges, PageSize);
		// Only region index 0 (the User Data Area, added first to MemoryRegions) is counted; boot
		// partition data does not count towards the size passed on.
		long allDataSize = MemoryRanges.Where(range => range.MemoryRegionIndex == 0)
			.Sum(range => range.SubRangeIndexes.Sum(t => t.ByteLength));
		// Total byte length of the User Area ranges as loaded from file, which can differ from the
		// summed sub-range lengths above.
		long allFileSize = MemoryRanges.Where(range => range.MemoryRegionIndex == 0).Sum(range => range.ByteLength);
		// Integer division truncates, so a trailing partial page is not counted. Example: 16384 +
		// 100 bytes with a 512-byte page gives 32 pages, not 33.
		DataSizeInImages = allDataSize / PageSize;

		// If the PreRegionOperationSet2 supports required Data, e.g. Image Data Sizes. Provide data here using the PutData mechanism.
		// Although this places a burden on the PreRegionOperation call to know the relative index of the call in the system, this was
		//	considered the best option due to geometry parsing restrictions during the validate calls in the GUI. E.g. GUI does not fully populate
		// the Parameters structure for every validate call AND the GUI has no knowledge of the data.   
		// It was decided allowing PreRegion Operation select this information from upstream to stop situations related to low-level driver developers not 
		// knowing how to update the paramater structure during Validation.
		if (ProvideDataToPreRegionOperation(ref errors, DataSizeInImages, PreRegionOperationsSet2))
		{
			isError = true;
		}

		if (ValidateOperations(ref errors, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations, PostRegionOperationsSet2))
		{
			isError = true;
		}

		if (MaxPreLoadDataSizeCheck(ref errors, allDataSize, allFileSize, Parameters))
		{
			isError = true;
		}

		return isError;
	}

	/// <summary>
	/// Method overloaded from interface, used to input commands to driver
	/// This is useful when using driver in standalised mode i.e. without NPT or any application.
	/// </summary>
	/// <param name="cmd"></param>
	/// <returns></returns>
	public override string Put(string cmd)
	{
		Logger.Info("Dut {0}: AlgoEmmc500 --> Put(string cmd) is called with: '{1}'", DutId, cmd);

		// Ensure warning free compilation due to inherited interface.	
		string result = "unknown command";

		// #####################################################################
		// Support the following example command strings:
		//		result = Put("algo_read");							// 'ReadOperation' Algo Read', not FW Download or UDA.
		//		result = Put("algo_lfm");							// 'Load from Master'
		// #####################################################################
		if (cmd == "algo_read")
		{
			Logger.Info($"  ALGO --> Setup Algo for device 'Read' operation");
			// =============================================================
			// The following descending command will only execute the Operations
			// required for the NormalDevice flow i.e. the device FW EXISTS, 
			// Hence, NO FW download process will occur.
			Parameters.JobType = EcsdJobOperation.Read;
			// JobType and LoadType are written into the shared Parameters object, so they stay in
			// effect for later jobs until changed again.
			Parameters.LoadType = LoadOperationFlag.Read;
			// Only one of the two command branches can match; any other string returns "unknown
			// command" without touching Parameters.
			result = HandDownStringCommand(cmd,
												 PreRegionOperations, PreRegionOperationsSet2,
												 PostRegionOperations, PostRegionOperationsSet2);
		}

		if (cmd == "algo_lfm")
		{
			Logger.Info($"  ALGO --> Setup Algo for 'Load from Master' device read operation");
			// =============================================================
			// The following descending command will only execute the Operations
			// required for the NormalDevice flow i.e. the device FW EXISTS, 
			// Hence, NO FW download process will occur.
			Parameters.JobType = EcsdJobOperation.Read;
			// Same Read flow as "algo_read", differing only in the load source.
			Parameters.LoadType = LoadOperationFlag.LoadFromMaster;
			result = HandDownStringCommand(cmd,
												 PreRegionOperations, PreRegionOperationsSet2,
												 PostRegionOperations, PostRegionOperationsSet2);
		}

		return result;

	}
	#endregion

	#region Local Methods

	/// <summary>
	/// Sends the same 12-byte command, carrying the image size in pages, to every operation in
	/// preSet2, so each operation must pick out or ignore the data itself. Returns true if any
	/// operation answers with a non-zero first byte.
	/// </summary>
	public bool ProvideDataToPreRegionOperation(ref Collection<DriverValidationError> errors, long dataSize, IList<IRun> preSet2)
	{
		bool isError = false;
		// An empty operation list sends nothing and returns false.
		int nums = preSet2.Count();
		Logger.Info(" Put Data - Data Image Size: 0x{0:X} in pages ", dataSize);
		for (var i = 0; i < nums; i++)
		{
			// #####################################
			// Build Command + Parameter Structure
			// pre-region
			// ReadConfig Class
			var commandArray = new byte[12];

			// Need to set the command number for the .
			// Set Command number, index = 0 to 3. 
			// Needs to be before build parameters.
			commandArray[0] = 0x01;

			// Number of parameter bytes to follow command block, ignore unused bytes
			// in command block, e.g. set bytesToFollow = 12, even when not needed.
			// index = 4 to 7
			commandArray[4] = 0x0C;
			// Bytes 8 and 9 are set here but always overwritten by the loop below, which writes
			// the low four bytes of dataSize into indexes 8 to 11.
			commandArray[8] = 0x20;
			commandArray[9] = 0x33;

			// Note, FPGA device, PC is little endian native.
			for (var j = 0; j < 4; j++)
			{
				// Little-endian packing of the low 32 bits of dataSize; bits above 32 are dropped.
				// Example: 0x1CA000 pages gives bytes 00 A0 1C 00.
				commandArray[8 + j] = (byte)((dataSize >> (8 * j)) & 0xFF);
			}

			// Send command using Put method
			var result = preSet2[i].PutData(commandArray);
			// A null or empty reply is taken as success; only a non-zero first byte is reported as
			// an error.
			if (result != null)
			{
				Logger.Info(" Put Data - Operation number {0} - with result ", i);
				if (result.Length != 0 && result[0] != 0)
				{
					string error = "Error while placing data insite Pre-Region Operation";
					errors.Add(new DriverValidationError(DriverValidationErrorType.ImageData, error));
					isError = true;
				}
			}
		}
		return isError;
	}


	/// <summary>
	/// Validate Max Preload Data Size vs Data Size
	/// </summary>
	/// <param name="errors"></param>
	/// <param name="allDatSize"></param>
	/// <param name="allFileSize"></param>
	/// <param name="parameters"></param>
	/// <returns></returns>
	public bool MaxPreLoadDataSizeCheck(ref Collection<DriverValidationError> errors, long allDatSize, long allFileSize, EmmcParameters parameters)
	{
		bool isError = false;
		// A limit of zero, or one equal to the full User Area, skips the data checks entirely.
		if (parameters.MaxPreLoadSize > parameters.NumUserPages)
		{
			var error = string.Format("Max Pre Loading Data Size('{0:X}') can not exceed the User Area Size('{1:X}')", parameters.MaxPreLoadSize, NumUserPages);
			errors.Add(new DriverValidationError(DriverValidationErrorType.SettingParameter, error));
			isError = true;
		}
		else if (parameters.MaxPreLoadSize != parameters.NumUserPages && parameters.MaxPreLoadSize > 0)
		{
			// allDatSize is in bytes and MaxPreLoadSize in pages, so the data size is converted to
			// pages before comparing; truncation means a partial page over the limit still matches
			// exactly.
			if (allDatSize / parameters.PageSize == parameters.MaxPreLoadSize)
			{
				// ########################################################################################
				// Info Sub-Event: Inform user, dataSize for UDA has equaled Limit for UDA Max PreLoaded Data,
				var error = string.Format("Info: The data added in the 'User Data Area' reached exact the limit of the eMMC device 'Max PreLoading Data Size' of: 0x{0:X}.", PageSize * parameters.MaxPreLoadSize);
				// Reserved marks an informational entry rather than a failure.
				errors.Add(new DriverValidationError(DriverValidationErrorType.Reserved, error));
			}
			// Exceeding the limit adds a SettingParameter entry but does not set isError,
			// so the method only returns true when the limit itself is larger than the User Area.
			if (allDatSize / parameters.PageSize > parameters.MaxPreLoadSize)
			{
				// #######################################################
				// If data is a FW image, data = custom FW size, else 
				// data = sum of seperate image sizes.
				if (allDatSize != allFileSize)
				{
					var error = string.Format("Note: The data added in the 'User Data Area' (size from file(s): 0x{0:X}, optimized data size: 0x{1:X})" +
						" will exceed the eMMC device 'Max PreLoading Data Size' of: 0x{2:X}.", allFileSize, allDatSize, parameters.PageSize * parameters.MaxPreLoadSize);
					errors.Add(new DriverValidationError(DriverValidationErrorType.SettingParameter, error));
				}
				else
				{
					var error = string.Format("Note: The data added in the 'User Data Area' (size: 0x{0:X}) will exceed the eMMC device 'Max PreLoading Data Size' of: " +
						"0x{1:X}.", allDatSize, parameters.PageSize * parameters.MaxPreLoadSize);
					errors.Add(new DriverValidationError(DriverValidationErrorType.SettingParameter, error));
				}
			}
		}
		return isError;
	}
	#endregion
}
