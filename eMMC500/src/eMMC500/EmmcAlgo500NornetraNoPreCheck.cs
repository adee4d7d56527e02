using AlgoFoundation;
using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface.Driver;
using eMMC;
using Emmc450;
using SdPhy;
using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace Emmc500
{
  /// <summary>
  /// eMMC device algorithm for eMMC 5.00 devices from Nornetra.
  /// No pre-check calculation is done at validation because the target
  /// device has a firmware bug at enhanced area. Therefore AE-1513 does not fix this problem.
  /// This algo variant is intended to test/verify the fix (cache card module) in AE-1513.
  /// </summary>
  public class EmmcAlgo500NornetraNoPreCheck : EmmcAlgo500
  {
    public EmmcAlgo500NornetraNoPreCheck()
    {
      // Not connected to any GUI! For some identification purposes only!
      Name = "Nornetra 5.00 eMMC support";
      // Init reads this flag to decide whether the product state awareness operations are added,
      // so it has to be final before Init runs. With false, neither the pre nor the post PSA
      // operation is registered.
      PsaSupportEnabled = false;
      // A value of 0 is handed to Parameters.MaxPreLoadSize in Init and is used later by
      // MaxPreLoadDataSizeCheck during validation.
      MaxPreLoadingDataSize = 0;  // ADA-297
      Keywords = "eMMC 5.00, FBGA-Code: D9TYY";
      // DeviceId must be set before DriverId is calculated further down, because it is one of the
      // inputs to CalculateDriverId.
      DeviceId = 0x78D7;

      MemorySize = "8GByte";
      Manufacturer = ManufacturerList.Nornetra;
      DeviceMenuName = "MTFC8GACAENS-K1 AIT";
      DevicePackage = "TFBGA153";
      AdapterListString = "110008,210008,310008";

      // 262144 is passed as the minimum programming page size to every memory region created in
      // Init.
      MinimumProgrammingPageSize = 262144;
      NumUserPages = 15269888;
      // 128 * 128 = 16384 pages per boot partition. The same value is used for Boot2, and the
      // footnote derives its kByte figure from it.
      NumBoot1Pages = 128 * 128;
      NumBoot2Pages = 128 * 128;
      EnhanceUserAreaMaxSize = 463;  // ADA-297
      HighCapWriteProtGroupeSize = 16;  // ADA-297
      HighCapEraseUnitSize = 1;  // ADA-297

      // Since this is not a extended CID mode we need to supply a chip id
      // that is used for eule modes. It is added when providing data
      // to the header 16 bytes, but the minimum size is 8 bytes.
      // If we set it to 16 bytes it will end up in the CID verify operation.
      ChipId = new byte[] { 0x13, 0x00, 0x52, 0x31, 0x4A, 0x35, 0x35, 0x41 };

      EraseMethod = EmmcEraseMethod.TrimAndSecureErase;
      IoVoltage = SdVoltage.Low;

      // For user information only

      PartNamesString = "MTFC8GACAENS-K1 AIT";

      // Device driver ID with calculation from helper function plus manual calculation

      // The driver ID is automatically computed using the operation versions of each operation as well as
      // the version of this algo itself. By default, the driver ID is only used to get the language
      // and adapter combination (from the eule and tvif source code repositories).
      // It may optionally be configured to use the driver ID as part of the operation naming convention (computed name)
      // and to help get the operation (from the operation source code repository).

      // The driver ID value is a bit-field.  The driver ID may instantaneously change from run to run as you
      // change the algo code, so it is strongly recommended that you keep this value as constant as possible.
      // In addition to computing the driver ID with current helper functions, it is recommended that you
      // generate and store the driver ID in your algo.  Refer to 'Documentation/TVI Operation Marking Guidelines.pdf'
      // for additional details on driver ID generation.

      DriverId = CalculateDriverId(DeviceId, Version, AlgoTypeVersion, AlgoFlavor);

      // Some feature information about a Algo

      DriverFeature = $"User Data Area, Boot Partition 1 & 2  and General User Partition 1 to 4, Boot Configuration, Reset Pin Configuration, Background Debug Operation, FW Config, PowerDown Notification";

      // The boot size shown is NumBoot1Pages * PageSize / 1024. With a 512 byte page, for example,
      // 16384 * 512 / 1024 = 8192 kByte.
      FootNotes = $"Enable Erase for re-programming to get best device performance." +
        $"\nThis support is using a Boot Partition size of {NumBoot1Pages * PageSize / 1024} kByte.";

      // With NumUserPages at 15269888, which is below 128 * 1024 * 1024 = 134217728, this
      // condition is false for this device and the cache card note is never appended.
      if (NumUserPages > 128 * 1024 * 1024)
        FootNotes += "\n\nThis support will require the 128 GByte cache card module if more than 64GByte of are added to the job.";
    }

    public override void Init()
    {
      // The ECSD object is initialised first because the pre-region, erase and post-region
      // operations built below all receive this same instance.
      EmmcEcsd.Init();

      // Convert the adapter list string to a list
      AdapterIds = CreateAdapterListFromAdapterString(AdapterListString);

      // Convert the part names string to a list
      PartNames = CreatePartNamesListFromPartNamesString(PartNamesString);

      if (DoubleSpeedLicense)
        Logger.Info("TurboBoost license available");
      else
        Logger.Info("No TurboBoost license available.");

      // ClockSpeed has to be decided before Parameters is built, because the initializer copies it
      // in. Without the license the bus runs at default speed.
      ClockSpeed = DoubleSpeedLicense ? SdClock.HighSpeed : SdClock.Standard;

      // This object is built from the properties as they stand at this point. It is then passed to
      // every operation created below, so any property that is changed later does not reach it
      // through this initializer.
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

      // Create the memory regions supported by this flash device...

      // ...user data area, always available
      User = new MemoryRegionV3(
      name: "User Data Area",
      pages: NumUserPages,
      pageSize: PageSize,
      memoryAddressOffset: 0,
      blank: BlankState,
      minPageProgrammingSize: MinimumProgrammingPageSize,
      workOnFollowingSlice: false,
      extraEraseSizeBytes: 0
      );

      // ...boot partition 1 or
      if (NumBoot1Pages != 0)
      {
        // Boot regions are created only when their page count is non-zero. The later Add calls and
        // the operation lists check the same condition, so all three places have to stay in step,
        // or a null region would be used.
        Boot1 = new EmmcBoot1MemoryRegion(
        name: "Boot Area Partition 1",
        pages: NumBoot1Pages,
        pageSize: PageSize,
        memoryAddressOffset: 0,
        blank: BlankState,
        minPageProgrammingSize: MinimumProgrammingPageSize,
        workOnFollowingSlice: false,
        extraEraseSizeBytes: 0
        );
      }

      // ...boot partition 2
      if (NumBoot2Pages != 0)
      {
        Boot2 = new EmmcBoot2MemoryRegion(
        name: "Boot Area Partition 2",
        pages: NumBoot2Pages,
        pageSize: PageSize,
        memoryAddressOffset: 0,
        blank: BlankState,
        minPageProgrammingSize: MinimumProgrammingPageSize,
        workOnFollowingSlice: false,
        extraEraseSizeBytes: 0
        );
      }

      // ...GP1, GP2, GP3 and GP4
      GeneralUser1 = new EmmcGeneralUser1MemoryRegion(
        name: "General User Partition 1 (max. size)",
        pages: NumUserPages,  // Temp. value
        pageSize: PageSize,
        memoryAddressOffset: 0,
        blank: BlankState,
        minPageProgrammingSize: MinimumProgrammingPageSize,
        workOnFollowingSlice: false,
        extraEraseSizeBytes: 0
        );

      // Each general user partition starts with the full user page count as its size. The size
      // actually used comes from the partition setup done during the pre-region operations.
      GeneralUser2 = new EmmcGeneralUser2MemoryRegion(
        name: "General User Partition 2 (max. size)",
        pages: NumUserPages,  // Temp. value
        pageSize: PageSize,
        memoryAddressOffset: 0,
        blank: BlankState,
        minPageProgrammingSize: MinimumProgrammingPageSize,
        workOnFollowingSlice: false,
        extraEraseSizeBytes: 0
        );

      GeneralUser3 = new EmmcGeneralUser3MemoryRegion(
        name: "General User Partition 3 (max. size)",
        pages: NumUserPages,  // Temp. value
        pageSize: PageSize,
        memoryAddressOffset: 0,
        blank: BlankState,
        minPageProgrammingSize: MinimumProgrammingPageSize,
        workOnFollowingSlice: false,
        extraEraseSizeBytes: 0
        );

      GeneralUser4 = new EmmcGeneralUser4MemoryRegion(
        name: "General User Partition 4 (max. size)",
        pages: NumUserPages,  // Temp. value
        pageSize: PageSize,
        memoryAddressOffset: 0,
        blank: BlankState,
        minPageProgrammingSize: MinimumProgrammingPageSize,
        workOnFollowingSlice: false,
        extraEraseSizeBytes: 0
        );

      // Add the memory regions that where created above...

      // ...user data area, always available
      MemoryRegions.Add(User);

      // Boot1 / Boot2 support is optional
      if (NumBoot1Pages != 0)
      {
        // The user area is added first, so it has region index 0. Validate relies on that index to
        // select user data ranges.
        MemoryRegions.Add(Boot1);
      }

      if (NumBoot2Pages != 0)
      {
        MemoryRegions.Add(Boot2);
      }

      // ...general user partition 1, 2, 3 and 4
      MemoryRegions.Add(GeneralUser1);
      MemoryRegions.Add(GeneralUser2);
      MemoryRegions.Add(GeneralUser3);
      MemoryRegions.Add(GeneralUser4);

      // Create the operations supported by this flash device...

      // ...power up operation
      PowerUp = new EmmcPowerUpOperation(SdApi, Parameters);

      // ...power down operation
      PowerDown = new EmmcPowerDownOperation(SdApi, Parameters);

      // ...pre-region operations for:
      // --> company host controller initialisation
      PreRegionOperations.Add(new EmmcInitCardOperation(SdApi, Parameters, EmmcEcsd));
      // --> Ecsd read
      PreRegionOperations.Add(new EmmcAlgo500ReadEcsd(SdApi, Parameters, EmmcEcsd));
      // --> algorithm TVI EMMC500 IdCheck
      PreRegionOperations.Add(new EmmcAlgo500IdCheckOperation(SdApi, Parameters, EmmcEcsd));

      // ...pre-region operation devices if erase is enabled
      EraseOperation = new EmmcAlgo500EraseOperationFull(
        SdApi, Parameters, EmmcEcsd, EraseMethod,
        (IRun)PowerDown, (IRun)PowerUp, (IRun)PreRegionOperations[0]);  // Change 7.8.15

      // ...second set of pre-region operations for device ecsd setup, these are common also if erase is enabled
      PreRegionOperationsSet2.Add(new Emmc450Ecsd52_136_156PartitionConfigSkipPreCheck(SdApi, Parameters, EmmcEcsd, PowerDown, PowerUp, PreRegionOperations[0]));  // ADA-297 Emmc500.AdjustSectorCountForEnhancedUserDataArea
      // These ECSD setup steps run in the order they are added, after the partition configuration.
      // The partition step is the variant that skips the pre-check calculation.
      PreRegionOperationsSet2.Add(new EmmcEcsd162ResetPinConfig(SdApi, Parameters, EmmcEcsd));
      PreRegionOperationsSet2.Add(new EmmcEcsd163BkopsEnable(SdApi, Parameters, EmmcEcsd));
      PreRegionOperationsSet2.Add(new EmmcEcsd169FwConfig(SdApi, Parameters, EmmcEcsd));
      PreRegionOperationsSet2.Add(new EmmcEcsd177_178_179BootConfig(SdApi, Parameters, EmmcEcsd));
      // This only takes effect if PsaSupportEnabled is true, and the constructor sets it to false.
      if (PsaSupportEnabled)
        PreRegionOperationsSet2.Add(new EmmcAlgo500ProductStateAwarenessOperation(SdApi, Parameters, EmmcEcsd, false)); // ADA-297 Optionally enable PSA Support
      PreRegionOperationsSet2.Add(new EmmcPowerDownNotificationSetup(SdApi, Parameters, EmmcEcsd));

      // User data area operations
      User.Operations.Add(new EmmcWriteOperation(SdApi, Parameters, (int)EmmcAlgo500Versions.V24));
      // Each region lists its write, read and verify operations in that order.
      User.Operations.Add(new EmmcReadOperation(SdApi, Parameters));
      User.Operations.Add(new EmmcVerifyOperationResponse1(SdApi, Parameters));

      // Boot partitiion 1 region read/write/verify operations
      if (NumBoot1Pages != 0)
      {
        // This block is guarded by the same condition as the creation of Boot1, so Boot1 is never
        // null here.
        Boot1.Operations.Add(new EmmcBoot1WriteOperation(SdApi, Parameters));
        Boot1.Operations.Add(new EmmcBoot1ReadOperation(SdApi, Parameters));
        Boot1.Operations.Add(new EmmcBoot1VerifyOperation(SdApi, Parameters));
      }

      // Boot partitiion 2 region read/write/verify operations
      if (NumBoot2Pages != 0)
      {
        Boot2.Operations.Add(new EmmcBoot2WriteOperation(SdApi, Parameters));
        Boot2.Operations.Add(new EmmcBoot2ReadOperation(SdApi, Parameters));
        Boot2.Operations.Add(new EmmcBoot2VerifyOperation(SdApi, Parameters));
      }

      // General user partition 1 area read/write/verify operations
      GeneralUser1.Operations.Add(new EmmcGeneralUser1WriteOperation(SdApi, Parameters));
      GeneralUser1.Operations.Add(new EmmcGeneralUser1ReadOperation(SdApi, Parameters));
      GeneralUser1.Operations.Add(new EmmcGeneralUser1VerifyOperation(SdApi, Parameters));

      // General user partition 2 area read/write/verify operations
      GeneralUser2.Operations.Add(new EmmcGeneralUser2WriteOperation(SdApi, Parameters));
      GeneralUser2.Operations.Add(new EmmcGeneralUser2ReadOperation(SdApi, Parameters));
      GeneralUser2.Operations.Add(new EmmcGeneralUser2VerifyOperation(SdApi, Parameters));

      // General user partition 3 area read/write/verify operations
      GeneralUser3.Operations.Add(new EmmcGeneralUser3WriteOperation(SdApi, Parameters));
      GeneralUser3.Operations.Add(new EmmcGeneralUser3ReadOperation(SdApi, Parameters));
      GeneralUser3.Operations.Add(new EmmcGeneralUser3VerifyOperation(SdApi, Parameters));

      // General user partition 4 area read/write/verify operations
      GeneralUser4.Operations.Add(new EmmcGeneralUser4WriteOperation(SdApi, Parameters));
      GeneralUser4.Operations.Add(new EmmcGeneralUser4ReadOperation(SdApi, Parameters));
      GeneralUser4.Operations.Add(new EmmcGeneralUser4VerifyOperation(SdApi, Parameters));

      // Add the optional post programming operations...

      if (PsaSupportEnabled)
        PostRegionOperationsSet2.Add(new EmmcAlgo500PostProductStateAwarenessOperation(SdApi, Parameters, EmmcEcsd)); // ADA-297 Optionally enable PSA Support

      // ...stand alone CRC generation for program operations in user area
      // This run instance will calculate the CRC for the user are in the Ecsd register
      PostRegionOperationsSet2.Add(new EmmcStandAloneCrc(SdApi, Parameters, EmmcEcsd));

      // ...power down notification to make sure data is committed HPI operation if needed
      PostRegionOperationsSet2.Add(new EmmcPowerDownNotification(SdApi, Parameters, EmmcEcsd));

      // ...CMD8 Read and check ECSD
      PostRegionOperationsSet2.Add(new EmmcReadFinalEcsd(SdApi, Parameters, EmmcEcsd));
    }

    // Do the device parameter verification (with translated parameters) here...
    public override bool Validate(ref Collection<DriverValidationError> errors)    // Changes 26.8.15
    {
      // In this method true means failure. Each later check can only set the flag, never clear it,
      // so a single failing check makes the whole validation fail.
      bool validationFailed = OverallValidate(ref errors);
      if (EmmcVersion != eMMCVersionType.eMMC500)
      {
        // Any other eMMC version is rejected as an invalid version setting. The remaining checks
        // still run, so all errors are collected in one pass.
        errors.Add(new DriverValidationError(DriverValidationErrorType.InvalidVersionSetting, "This Algo supports only version eMMC 5.00 "));
        validationFailed = true;
      }

      // Store the range size for each image ready for use at PutBuffer time
      StoreCurrentImageSizes(MemoryRanges, PageSize); // ADA-297 restructured this function

      // ##### ADA-297 historical note: For pre-check calculation no partitioning support is available up to now >>>> (16.10.17) #####
      //
      // Emmc500 is the first eMMC algo that is using a user defineable partition table for a pre-check calculation if the devices contains
      // a enhanced user area. The pre-check calculation above is normally only taken from the first image provided for a run.
      // now all Images which will be programmed are handed over to this function.  ### ADA-297 ###
      // This pre-check calculation is needed because the device is only buildable and hence the capacity is only known after a specific
      // EC of the device is set. Validation takes place after the first partition table setup and this is too late to get an exception
      // if we supply to much data which will not fit into the memory via the pre-check flag in the Validation function. Therefore this is
      // the only way to provide some protection against oversized images. This check can be made only on image data basis and does not
      // include areas which are not provided by images. Protection must be provided for these cases in prog-data application.
      // Please note that segments which do have the blank flag are not included in the range calculation. This is also true for images
      // which do contain data in all segments but have no enhanced area infos set.

      // Last images size, or '0' in case of no images available
      long userSizeInBytes = MemoryRanges.Where(range => range.MemoryRegionIndex == 0).Sum(range => range.SubRangeIndexes.Sum(t => t.ByteLength));
      // This sums the full byte length of each range in region 0. The line above sums only the
      // sub-ranges, which leaves out segments flagged as blank. The first value is the data
      // actually supplied, and this one is the load size compared against it.
      long maxLoadSizeInBytes = MemoryRanges.Where(range => range.MemoryRegionIndex == 0).Sum(range => range.ByteLength);

      // Integer division drops a partial last page. For example, 1000 bytes with a 512 byte page
      // gives 1 page.
      DataSizeInImages = userSizeInBytes / PageSize;

      // The page count derived from all user images is handed to the second pre-region set, which
      // includes the partition configuration. This must happen after StoreCurrentImageSizes, which
      // records the image sizes first.
      if (ProvideDataToPreRegionOperation(ref errors, DataSizeInImages, PreRegionOperationsSet2))  // ADA-297  All available images as data size
        validationFailed = true;
      // The operations are validated after they have received the data size from the previous
      // step.
      if (ValidateOperations(ref errors, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations, PostRegionOperationsSet2))  // Change 26.8.15
        validationFailed = true;
      // This compares the real data size with the loaded range size against
      // Parameters.MaxPreLoadSize, which is 0 for this device.
      if (MaxPreLoadDataSizeCheck(ref errors, userSizeInBytes, maxLoadSizeInBytes, Parameters))  // Change 10.9.15
        validationFailed = true;

      return validationFailed;
    }

    // Algo command interface
    public override string Put(string cmd)
    {
      // Any command other than the two handled below returns "unknown command" without changing
      // Parameters.
      Logger.Info("Dut {0}: AlgoEmmc500 --> Put(string cmd) is called with: '{1}'", DutId, cmd);
      string response = "unknown command";

      if (cmd == "algo_read")
      {
        Logger.Info("  ALGO --> Setup Algo for device 'Read' operation");
        // For a device read, the ECSD job is cleared and the load type is set before the command
        // is handed down, so the operations see the read setup when they handle it.
        Parameters.JobType = EcsdJobOperation.Read;
        Parameters.LoadType = LoadOperationFlag.Read;
        response = HandDownStringCommand(cmd, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations, PostRegionOperationsSet2);
      }
      // This is a separate if rather than an else-if. The two command strings are different, so at
      // most one branch runs.
      if (cmd == "algo_lfm")
      {
        Logger.Info("  ALGO --> Setup Algo for 'Load from Master' device read operation");
        Parameters.JobType = EcsdJobOperation.Read;
        // This branch matches the read branch except for the load type, which marks the read as
        // load from master.
        Parameters.LoadType = LoadOperationFlag.LoadFromMaster;
        response = HandDownStringCommand(cmd, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations, PostRegionOperationsSet2); // New PSA 3.2
      }

      return response;
    }
  }
}
