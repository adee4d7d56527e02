/*
 * Sets up one fixed eMMC 5.0 part for the algorithm framework. The constructor fixes geometry,
 * identity and limits. Init turns these into one shared EmmcParameters object, memory regions and
 * ordered operation lists. Validate checks the job's version, operations and pre-load data size.
 * Put switches the shared parameters into a read mode and passes the command down. Validate and
 * Put both depend on the Parameters object and the operation lists that Init builds, and every
 * operation holds that same Parameters instance, so changes made by Put reach all of them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using AlgoFoundation;
using DataIO.LumenX.Utilities;
using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface.Driver;
using eMMC;
using Emmc450;
using SdPhy;

namespace Emmc500
{
  /// <summary>
  /// Nornetra variant of the eMMC 5.0 algorithm: fixed device geometry and chip ID, plus the
  /// automatic pre-load (PSA) handling and the data-size check before programming.
  /// </summary>
  public class EmmcAlgo500Nornetra : EmmcAlgo500
  {
    #region Member

    /// <summary>
    /// Only assigns fixed values; nothing touches the device here, and Init later reads these
    /// properties to build regions and parameters.
    /// </summary>
    public EmmcAlgo500Nornetra()
    {
      PsaSupportEnabled = true;
      Keywords = "eMMC 5.00, FBGA-Code: JZ099";
      // DeviceId must be set before the driver ID is calculated from it further down in this
      // constructor, or the two would disagree.
      DeviceId = 23157;
      MemorySize = "8GByte";
      Manufacturer = ManufacturerList.Nornetra;
      DeviceMenuName = "MT29TZZZ8D5JKERL-107 W.95E";
      DevicePackage = "FBGA221";
      AdapterListString = "110101";
      // 32 * 1024 = 32768, passed as the last argument to every memory region created in Init.
      MinimumProgrammingPageSize = 32*1024;
      // 7 * 1024 * 1024 = 7340032; it becomes Parameters.MaxPreLoadSize in Init and is also shown
      // in the footnote text below.
      MaxPreLoadingDataSize = 7*1024*1024;

      // These page counts size the User and Boot regions in Init, and a boot count of zero would
      // leave that boot region out entirely.
      NumUserPages   = 14942208;
      NumBoot1Pages  =     4096;
      NumBoot2Pages  =     4096;

      // Copied into Parameters in Init as the enhanced user area limit, the write-protect group
      // size and the erase unit size.
      EnhanceUserAreaMaxSize       = 456;
      HighCapWriteProtGroupeSize   = 16;
      HighCapEraseUnitSize         = 1;
      
      // Chip ID 13 00 51 32 4A 39 35 45
      ChipId = new byte[] { 0x13, 0x00, 0x51, 0x32, 0x4A, 0x39, 0x35, 0x45 };
      // Handed to the full erase operation in Init, which receives it as its erase method
      // argument.
      EraseMethod = EmmcEraseMethod.Discard;
      // Copied into Parameters, so every operation sees the same I/O voltage.
      IoVoltage = SdVoltage.Low;

      // Parsed into the PartNames list in Init.
      PartNamesString = "MT29TZZZ8D5JKERL-107 W.95E";

      // Note: It is important to define the driver Id in this method!
      DriverId = CalculateDriverId(DeviceId, Version, AlgoTypeVersion, AlgoFlavor);
      // Text shown to users; the regions and operations actually created are decided in Init.
      DriverFeature = "User Data Area, Boot Partition 1 & 2  and General User Partition 1 to 4, Boot Configuration, Reset Pin Configuration, Background Debug Operation, FW Config, PowerDown Notification";

      // String.Format puts MaxPreLoadingDataSize / 2048 into {0} using integer division: 7340032 /
      // 2048 = 3584. Labelling that result as MByte treats one unit as 512 bytes.
      FootNotes = String.Format("Enable Erase for programming to get best device performance. \n" +
                                "\n" +
                                "From factory the device will be in an automatic pre-programming mode - the chip is in pSLC mode.\n" +
                                "In this mode the chip will allow pre-programming of up to the PSA 'Max Pre-Load-Data Size' of about ~50% of the user area size - {0} MByte.\n" +
                                "Also, in this mode the write performance will be better than in MLC mode as stated in the datasheet.\n" +
                                "Note: This size will be reduced in case of setting up 'General User Partitions'. \n"+
                                "\n" +
                                "A chip erase will allow to reprogram a previously programmed chip as long as less then 'Max Pre-Load-Data Size' data has been programmed.\n" +
                                "The chip erase will keep the chip in pSLC mode and data can be reprogrammed as before.\n" +
                                "\n" +
                                "The chip will switch automatically from pSLC into MLC mode once the boundary of PSA 'Max Pre-Load-Data Size' has been crossed. This is not reversible.\n" +
                                "\n" +
                                "The manual PSA mode can be used to pre-program a device regardless of its current state (pSLC or MLC).\n" +
                                "The manual PSA feature will switch the chip into pSLC mode for programming. Re-programming is also possible with this feature.\n" +
                                "Note: The application host needs to set the chip back into Normal mode to finish the manual PSA process.", (MaxPreLoadingDataSize / 2048));
    }

    /// <summary>
    /// The order of steps matters: Parameters is built before any operation, because every
    /// operation receives it in its constructor, and the operation lists are filled in the order
    /// they run.
    /// </summary>
    public override void Init()
    {
      // Runs before any operation is given a reference to EmmcEcsd, which the pre and post
      // operations share.
      EmmcEcsd.Init();

      // Interpret the adapter and partname strings
      AdapterIds = CreateAdapterListFromAdapterString(AdapterListString);
      // Turns the configured strings into the adapter ID and part name lists.
      PartNames = CreatePartNamesListFromPartNamesString(PartNamesString);

      // Only logs the license state; the clock choice itself follows below.
      if (DoubleSpeedLicense)
      {
        Logger.Info("TurboBoost license available");
      }
      else
      {
        Logger.Info("No TurboBoost license available.");
      }
      // With the license the clock is SdClock.HighSpeed, without it SdClock.Standard.
      ClockSpeed = DoubleSpeedLicense
                   ? SdClock.HighSpeed
                   : SdClock.Standard;

      // Single shared settings object; BaseAlgoRef = this gives the operations a reference back to
      // this algorithm.
      Parameters = new EmmcParameters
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
                     JobType = EcsdJobOperation,
                     EmmcVersion = EmmcVersion,
                     EmmcMemoryType = EmmcNandMemType,
                     EnhUserDataAreaMaxSize = EnhanceUserAreaMaxSize,
                     HighCapWriteProtGroupeSize = HighCapWriteProtGroupeSize,
                     HighCapEraseUnitSize = HighCapEraseUnitSize,
                     MaxPreLoadSize = MaxPreLoadingDataSize,
                     WriteReliabilitySettingDefaultValue = WriteReliabilitySettingDefaultValue,
                     InterfaceDriveStrength = InterfaceDriveStrength,
                     BaseAlgoRef = this
                   };
      
      // Create the memory regions
      User = new MemoryRegionV3("User Data Area",
                           NumUserPages,
                           PageSize,
                           0,
                           BlankState,
                           MinimumProgrammingPageSize);

      // Create Boot Area Partition 1 Region
      if (NumBoot1Pages != 0)
      {
        // Created only when the page count is non-zero. The same check is repeated when
        // registering regions and adding operations, so a skipped region is never used.
        Boot1 = new EmmcBoot1MemoryRegion("Boot Area Partition 1",
                                          NumBoot1Pages,
                                          PageSize,
                                          0,
                                          BlankState,
                                          MinimumProgrammingPageSize);
      }


      // Create Boot Area Partition 2 Region
      if (NumBoot2Pages != 0)
      {
        // Same rule as Boot1; with 4096 pages both boot regions exist for this part.
        Boot2 = new EmmcBoot2MemoryRegion("Boot Area Partition 2",
                                          NumBoot2Pages,
                                          PageSize,
                                          0,
                                          BlankState,
                                          MinimumProgrammingPageSize);
      }


      // Create General User Partition 1 Region
      GeneralUser1 = new EmmcGeneralUser1MemoryRegion("General User Partition 1 (max. size)",
                                        NumUserPages,
                                        PageSize,
                                        0,
                                        BlankState,
                                        MinimumProgrammingPageSize);

      // Create General User Partition 2 Region
      GeneralUser2 = new EmmcGeneralUser2MemoryRegion("General User Partition 2 (max. size)",
                                        NumUserPages,
                                        PageSize,
                                        0,
                                        BlankState,
                                        MinimumProgrammingPageSize);

      // Create General User Partition 3 Region
      GeneralUser3 = new EmmcGeneralUser3MemoryRegion("General User Partition 3 (max. size)",
                                        NumUserPages,
                                        PageSize,
                                        0,
                                        BlankState,
                                        MinimumProgrammingPageSize);

      // Create General User Partition 4 Region
      GeneralUser4 = new EmmcGeneralUser4MemoryRegion("General User Partition 4 (max. size)",
                                        NumUserPages,
                                        PageSize,
                                        0,
                                        BlankState,
                                        MinimumProgrammingPageSize);

      // Register the memory regions
      MemoryRegions.Add(User);
      // User is registered first. Validate counts only ranges with MemoryRegionIndex 0 when it
      // sizes the image.
      if (NumBoot1Pages != 0)
      {
        // Boot1 is registered only when it was created above.
        MemoryRegions.Add(Boot1);
      }
      // Same guard as at creation, so Boot2 is never added when it was skipped.
      if (NumBoot2Pages != 0)
      {
        // The registration order here sets each region's position in MemoryRegions.
        MemoryRegions.Add(Boot2);
      }
      // The four general user partitions are registered unconditionally, each created with
      // NumUserPages as its size.
      MemoryRegions.Add(GeneralUser1);
      MemoryRegions.Add(GeneralUser2);
      MemoryRegions.Add(GeneralUser3);
      MemoryRegions.Add(GeneralUser4);

      // Power Up Down Operations
      PowerUp = new EmmcPowerUpOperation(SdApi, Parameters);

      // PowerUp and PowerDown are created before the erase and partition-config operations because
      // both receive them.
      PowerDown = new EmmcPowerDownOperation(SdApi, Parameters);

      // Pre Operation List
      PreRegionOperations.Add(new EmmcInitCardOperation(SdApi, Parameters, EmmcEcsd));

      // ECSD is read after card init and before the ID check, which is given the same EmmcEcsd
      // object.
      PreRegionOperations.Add(new EmmcAlgo500ReadEcsd(SdApi, Parameters, EmmcEcsd));

      // Third pre operation; the order of Add calls is the order kept in the list.
      PreRegionOperations.Add(new EmmcAlgo500IdCheckOperation(SdApi, Parameters, EmmcEcsd));


      // PreRegionOperations[0] is the card-init operation added just above, so this line depends
      // on that list order.
      EraseOperation = new EmmcAlgo500EraseOperationFull(SdApi, Parameters, EmmcEcsd, EraseMethod, PowerDown, PowerUp, PreRegionOperations[0]);


      // Pre Operation List 2
      PreRegionOperationsSet2.Add(new Emmc450Ecsd52_136_156PartitionConfigSkipPreCheck(SdApi, Parameters, EmmcEcsd, PowerDown, PowerUp, PreRegionOperations[0]));

      // The numbers in these class names match the ECSD fields they handle; they are added in
      // increasing field order after the partition config.
      PreRegionOperationsSet2.Add(new EmmcEcsd162ResetPinConfig(SdApi, Parameters, EmmcEcsd));
      PreRegionOperationsSet2.Add(new EmmcEcsd163BkopsEnable(SdApi, Parameters, EmmcEcsd));
      PreRegionOperationsSet2.Add(new EmmcEcsd169FwConfig(SdApi, Parameters, EmmcEcsd));
      PreRegionOperationsSet2.Add(new EmmcEcsd177_178_179BootConfig(SdApi, Parameters, EmmcEcsd));

      // The PSA operation comes after the boot configuration and before the power-down
      // notification setup. Validate passes it the image data size through this list.
      PreRegionOperationsSet2.Add(new EmmcAlgo500NornetraPsaOperation(SdApi, Parameters, EmmcEcsd));

	  // Pairs with the EmmcPowerDownNotification post operation added below.
	  PreRegionOperationsSet2.Add(new EmmcPowerDownNotificationSetup(SdApi, Parameters, EmmcEcsd));

      // Slice High Level Operations
      User.Operations.Add(new EmmcWriteOperation(SdApi, Parameters, 0));
      // User uses generic operations; the write operation additionally gets a third argument of 0.
      User.Operations.Add(new EmmcReadOperation(SdApi, Parameters));
      User.Operations.Add(new EmmcVerifyOperation(SdApi, Parameters));


      // Boot Area Partition 1 Operations
      if (NumBoot1Pages != 0)
      {
        // Each boot region gets its own write, read and verify operations.
        Boot1.Operations.Add(new EmmcBoot1WriteOperation(SdApi, Parameters));
        Boot1.Operations.Add(new EmmcBoot1ReadOperation(SdApi, Parameters));
        Boot1.Operations.Add(new EmmcBoot1VerifyOperation(SdApi, Parameters));
      }

      // Boot Area Partition 2 Operations
      if (NumBoot2Pages != 0)
      {
        // Write, read and verify are added in the same order as for Boot1.
        Boot2.Operations.Add(new EmmcBoot2WriteOperation(SdApi, Parameters));
        Boot2.Operations.Add(new EmmcBoot2ReadOperation(SdApi, Parameters));
        Boot2.Operations.Add(new EmmcBoot2VerifyOperation(SdApi, Parameters));
      }


      // General User Partition Operations
      GeneralUser1.Operations.Add(new EmmcGeneralUser1WriteOperation(SdApi, Parameters));
      // Each general user partition follows the same write, read, verify pattern.
      GeneralUser1.Operations.Add(new EmmcGeneralUser1ReadOperation(SdApi, Parameters));
      GeneralUser1.Operations.Add(new EmmcGeneralUser1VerifyOperation(SdApi, Parameters));

      GeneralUser2.Operations.Add(new EmmcGeneralUser2WriteOperation(SdApi, Parameters));
      // Same pattern for partition 2.
      GeneralUser2.Operations.Add(new EmmcGeneralUser2ReadOperation(SdApi, Parameters));
      GeneralUser2.Operations.Add(new EmmcGeneralUser2VerifyOperation(SdApi, Parameters));

      GeneralUser3.Operations.Add(new EmmcGeneralUser3WriteOperation(SdApi, Parameters));
      // Same pattern for partition 3.
      GeneralUser3.Operations.Add(new EmmcGeneralUser3ReadOperation(SdApi, Parameters));
      GeneralUser3.Operations.Add(new EmmcGeneralUser3VerifyOperation(SdApi, Parameters));

      GeneralUser4.Operations.Add(new EmmcGeneralUser4WriteOperation(SdApi, Parameters));
      // Same pattern for partition 4.
      GeneralUser4.Operations.Add(new EmmcGeneralUser4ReadOperation(SdApi, Parameters));
      GeneralUser4.Operations.Add(new EmmcGeneralUser4VerifyOperation(SdApi, Parameters));

      // Post Operation List
      PostRegionOperationsSet2.Add(new EmmcStandAloneCrc(SdApi, Parameters, EmmcEcsd));
      // Runs after the standalone CRC and before the power-down notification, with 0 as its last
      // argument.
      PostRegionOperationsSet2.Add(new EmmcAlgo500PostProductStateAwarenessOperation(SdApi, Parameters, EmmcEcsd, 0));
	  // Runs before the final ECSD read, which is last in the list.
	  PostRegionOperationsSet2.Add(new EmmcPowerDownNotification(SdApi, Parameters, EmmcEcsd));
      // Last post operation, so it reads the ECSD after every other post step.
      PostRegionOperationsSet2.Add(new EmmcReadFinalEcsd(SdApi, Parameters, EmmcEcsd));
	}
    #endregion

    #region Methods

	/// <summary>
	/// Returns true when any error was found. Every check runs, even after a failure, so the errors
	/// collection gathers all problems at once.
	/// </summary>
	public override bool Validate(ref Collection<DriverValidationError> errors)
    {
      bool errorOccured = OverallValidate(ref errors);


      // Only eMMC 5.00 is accepted.
      if (EmmcVersion != eMMCVersionType.eMMC500)
      {
        errors.Add(new DriverValidationError(DriverValidationErrorType.InvalidVersionSetting, "This Algo supports only version eMMC 5.00 "));
        errorOccured = true;
      }

      // Runs before the two sums below, which read the sub-range byte lengths that this call fills
      // in.
      StoreCurrentImageSizes(MemoryRanges, PageSize);

      // Protection for 'Push button' sequence setup
      long totalImageByteLength = MemoryRanges.Where(range => range.MemoryRegionIndex == 0).Sum(range => range.SubRangeIndexes.Sum(t => t.ByteLength));

      // Check if the ranges should be set up so the sum of all ranges covers the filesize
      long dataRangeByteLength = MemoryRanges.Where(range => range.MemoryRegionIndex == 0).Sum(range => range.ByteLength);


      // Integer division drops any partial page. For example, a PageSize of 512 and an image of
      // 1,000,000 bytes give 1953.
      DataSizeInImages = totalImageByteLength / PageSize;

      // Gives the image size in pages to every operation in set 2, which includes the PSA
      // operation.
      if (ProvideDataToPreRegionOperation(ref errors, DataSizeInImages, PreRegionOperationsSet2))
      {
        errorOccured = true;
      }

      // A true result means at least one operation reported an error.
      if (ValidateOperations(ref errors, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations, PostRegionOperationsSet2))
      {
        errorOccured = true;
      }

      // Compares the image bytes with the range bytes and with the pre-load limit carried in
      // Parameters.
      if (MaxPreLoadDataSizeCheck(ref errors, totalImageByteLength, dataRangeByteLength, Parameters))
      {
        errorOccured = true;
      }

      // True means validation failed.
      return errorOccured;
    }

    /// <summary>
    /// Recognises two commands and returns "unknown command" for anything else.
    /// </summary>
    public override string Put(string cmd)
    {
      // Logs every command, including unknown ones.
      Logger.Info("Dut {0}: AlgoEmmc500 --> Put(string cmd) is called with: '{1}'", DutId, cmd);

      // Default return code
      string returnCode = "unknown command";

      // DEVICE READ
      if (cmd == "algo_read")
      {
        Logger.Info("  ALGO --> Setup Algo for device 'Read' operation");
        // Both read commands set JobType to Read and differ only in LoadType.
        Parameters.JobType = EcsdJobOperation.Read;
        Parameters.LoadType = LoadOperationFlag.Read;
        // The shared Parameters are changed before the command is passed down, so the operations
        // see the new job type.
        returnCode = HandDownStringCommand(cmd, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations, PostRegionOperationsSet2);
      }

      // LOAD FROM MASTER READ
      if (cmd == "algo_lfm")
      {
        // Load from master uses the same read job with a different load flag.
        Logger.Info("  ALGO --> Setup Algo for 'Load from Master' device read operation");
        Parameters.JobType = EcsdJobOperation.Read;
        Parameters.LoadType = LoadOperationFlag.LoadFromMaster;
        // Forwarded to the same four operation lists as algo_read.
        returnCode = HandDownStringCommand(cmd, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations, PostRegionOperationsSet2);
      }

      // Holds the handed-down result, or "unknown command" when neither command matched.
      return returnCode;
    }

    #endregion
  }
}
