/*
 * Defines the programming algorithm for one Toshiba eMMC 5.00 device. The constructor fixes the
 * device constants, and Init turns them into a shared Parameters object, memory regions and
 * ordered lists of pre-region, per-region and post-region operations. Init has to run before
 * Validate or Put, because both use Parameters and the operation lists that Init fills. Validate
 * measures the image data placed in the user area and sends its page count to every set-2
 * pre-region operation. It then checks that amount against the device's maximum preload size. Put
 * switches Parameters to a read mode and passes the command to all four operation lists.
 */
namespace Emmc500;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Driver = DataIO.Viper.DriverInterface.Driver;

/// <summary>
/// Extends the Toshiba 4.50 algorithm. It overrides Init, Validate and Put and reuses the base
/// class's device properties, such as PageSize, BlankState and the region fields.
/// </summary>
public class EmmcAlgo500Tos : Emmc450.EmmcAlgo450Tos
{
    /// <summary>
    /// Only assigns the device constants. Memory regions and operations are built later, in Init,
    /// from whatever values these properties hold by then.
    /// </summary>
    public EmmcAlgo500Tos()
    {
        Name = "Toshiba 5.00 eMMC support";
        EmmcVersion = eMMC.eMMCVersionType.eMMC500;
        PsaManualOnly = false;                   // default no manual--only feature
        BkOpsDefaultValue = 0;  // Toshiba 5.00
        WriteReliabilitySettingDefaultValue = 0x1F;
        Keywords = "eMMC 5.00";
        DeviceId = 0x58D7;
        MemorySize = "4GByte";
        Manufacturer = AlgoFoundation.ManufacturerList.Toshiba;
        DeviceMenuName = "THGBMNG5D1LBAIL";
        DevicePackage = "WFBGA153";
        AdapterListString = "110008,111008,210008,310008";
        // The value equals NumUserPages, so the constructor takes the short footnote branch. A
        // smaller non-zero value would add the preload and enhanced-area sizes to the footnote.
        MaxPreLoadingDataSize = 0x760000;    // Max. P-L-D-S in pages
        PsaSupportEnabled = false;
        NumUserPages = 0x760000;
        NumBoot1Pages = 0x1000;
        NumBoot2Pages = 0x1000;
        EnhanceUserAreaMaxSize = 0x1D8;
        HighCapWriteProtGroupeSize = 1;
        HighCapEraseUnitSize = 8;
        ChipId = new byte[] { 0x11, 0x00, 0x30, 0x30, 0x34, 0x47, 0x41, 0x30 }; // 0x11, 0x00, '004GA0' 7 ID Blocks + 1 unused
        EraseMethod = eMMC.EmmcEraseMethod.EshHcEu; // always
        IoVoltage = SdPhy.SdVoltage.Low;
        PartNamesString = "THGBMNG5D1LBAIL";

        // Runs after DeviceId is assigned above, so the driver id is computed from this device's
        // id.
        DriverId = CalculateDriverId(DeviceId, Version, AlgoTypeVersion, AlgoFlavor);

        DriverFeature =
            "User Data Area, Boot Partition 1 & 2 and General User Partition 1 to 4, Boot Configuration, Reset Pin Configuration and Background Debug Operation, FW Config, PowerDown Notification";

        // A limit of 0, or one equal to the whole user area, is treated as no limit. In the other
        // branch the footnote gives the limit as a percentage of NumUserPages. For example,
        // 0x3B0000 of 0x760000 pages gives 50%. It also gives the enhanced area as 0x1D8 * 1 * 8 /
        // 2 = 1888 MByte.
        if (MaxPreLoadingDataSize == 0 || MaxPreLoadingDataSize == NumUserPages)
        {
            FootNotes = "Enable Erase for re-programming to get best device performance.";
        }
        else
        {
            FootNotes =
                $"Enable Erase for re-programming to get best device performance. Max Pre-Load-Data Size: ~{((MaxPreLoadingDataSize * 100) / NumUserPages)}% - {((MaxPreLoadingDataSize * PageSize) / 0x100000)} MByte.\nMax. Enhanced User Area: {((EnhanceUserAreaMaxSize * HighCapWriteProtGroupeSize * HighCapEraseUnitSize) / 2)} MByte";
        }
    }

    #region eMMC 5.00 specific public Properties

    /// <summary>
    /// Counted in pages, like NumUserPages. Init copies it into Parameters.MaxPreLoadSize, and
    /// MaxPreLoadDataSizeCheck compares it against the size of the user-area data.
    /// </summary>
    [Driver.Configurable(
        "MAX PRELOAD DATA SIZE",
        access: Driver.ConfigurationAccess.Developer,
        description:
        "eCSD[21:18] - HEX ",presentationType: Driver.ConfigurationPresentation.Manual)]
    public long MaxPreLoadingDataSize { get; set; }

    /// <summary>
    /// Read only in Init, where it decides whether the PSA pre-region and post-region operations
    /// are added. Changing it later has no effect until Init runs again.
    /// </summary>
    [Driver.Configurable(
        "PSA feature supported",
        access: Driver.ConfigurationAccess.Developer,
        description: "This flag will Enable/Disable the PSA feature selection")]
    public bool PsaSupportEnabled { get; set; }

    /// <summary>
    /// Passed to the PSA pre-region operation when Init adds that operation.
    /// </summary>
    [Driver.Configurable(
        "PSA feature - Manual Only Flag",
        access: Driver.ConfigurationAccess.Developer,
        description: "This flag will Enable/Disable the PSA Manual Only selection")]
    public bool PsaManualOnly { get; set; }

    /// <summary>
    /// Written by Validate as the number of whole pages of image data in the user area. The same
    /// value is sent to the set-2 pre-region operations.
    /// </summary>
    [Driver.Configurable(access: Driver.ConfigurationAccess.Hidden)]
    public long DataSizeInImages { get; set; }

    /// <summary>
    /// Copied into Parameters.EmmcMemoryType in Init.
    /// </summary>
    [Driver.Configurable(
        "NAND Technology Type",
        access: Driver.ConfigurationAccess.ReadOnly,
        description: "A selection for SLC / MLC or TLC")]
    public eMMC.EmmcNandMemoryType EmmcNandMemType { get; set; }

    #endregion eMMC 5.00 specific public Properties

    #region Driver Interface

    /// <summary>
    /// Builds the whole operation graph from the current property values. Each operation gets SdApi
    /// and the same Parameters, and most also get the shared EmmcEcsd.
    /// </summary>
    public override void Init()
    {
        EmmcEcsd.Init();
        AdapterIds = CreateAdapterListFromAdapterString(AdapterListString);
        PartNames = CreatePartNamesListFromPartNamesString(PartNamesString);

        if (DoubleSpeedLicense)
        {
            Logger.Info("TurboBoost license available");
        }
        else
        {
            Logger.Info("No TurboBoost license available.");
        }

        // Set before Parameters is built, so the clock chosen from the license is the one the
        // operations receive.
        ClockSpeed = DoubleSpeedLicense ? SdPhy.SdClock.HighSpeed : SdPhy.SdClock.Standard;

        // The property values are read once, here. A configurable setting changed after Init
        // therefore does not reach the operations until Init runs again.
        Parameters = new eMMC.EmmcParameters()
        {
            SdHc = base.SdHc,
            PageSize = base.PageSize,
            DataWidth = (SdPhy.SdDataWidth)base.DataWidth,
            DataMode = base.DataMode,
            ClockSpeed = base.ClockSpeed,
            InitTimeoutMs = base.InitTimeoutMs,
            BusyTimeoutMs = base.BusyTimeoutMs,
            Simulate = SimulateDevice,
            IoVoltage = base.IoVoltage,
            IsHsType = base.IsHsType,
            ChipId = base.ChipId,
            BlankState = base.BlankState,
            NumUserPages = base.NumUserPages,
            NumBoot1Pages = base.NumBoot1Pages,
            NumBoot2Pages = base.NumBoot2Pages,
            EraseTimeoutMs = base.EraseTimeoutMs,
            DutId = base.DutId,
            JobType = base.EcsdJobOperation,
            EmmcVersion = base.EmmcVersion,
            EmmcMemoryType = EmmcNandMemType,
            WriteReliabilitySettingDefaultValue = base.WriteReliabilitySettingDefaultValue,
            EnhUserDataAreaMaxSize = base.EnhanceUserAreaMaxSize,
            HighCapWriteProtGroupeSize = base.HighCapWriteProtGroupeSize,
            HighCapEraseUnitSize = base.HighCapEraseUnitSize,
            MaxPreLoadSize = MaxPreLoadingDataSize,
            InterfaceDriveStrength = base.InterfaceDriveStrength,
            BkOpsDefaultValue = base.BkOpsDefaultValue,
            BaseAlgoRef = this

        };

        #region Sub Slice 1:  User Data Area

        // The user data area covers every user page from offset 0, with a 4K minimum programming
        // size.
        User = new DataIO.Viper.DriverBase.Driver.MemoryRegionV3(name: "User Data Area",
            pages: NumUserPages,
            pageSize: PageSize,
            memoryAddressOffset: 0,
            blank: BlankState,
            minPageProgrammingSize: eMMC.EmmcAlgo.MinimumProgrammingPageSize4K,
            workOnFollowingSlice: false,
            extraEraseSizeBytes: 0);

        #endregion Slice 1:  User Data Area

        #region Slice 2:  Boot 1

        // A boot area is created only when its page count is non-zero. The same test guards the
        // MemoryRegions.Add calls and the operation setup below, so no unassigned region is ever
        // used.
        if (NumBoot1Pages != 0)
        {
            Boot1 = new eMMC.EmmcBoot1MemoryRegion(name: "Boot Area Partition 1",
                pages: NumBoot1Pages,
                pageSize: PageSize,
                memoryAddressOffset: 0,
                blank: BlankState,
                minPageProgrammingSize: eMMC.EmmcAlgo.MinimumProgrammingPageSize4K,
                workOnFollowingSlice: false,
                extraEraseSizeBytes: 0);
        }

        #endregion Slice 2:  Boot 1

        #region Slice 3:  Boot 2

        if (NumBoot2Pages != 0)
        {
            Boot2 = new eMMC.EmmcBoot2MemoryRegion(name: "Boot Area Partition 2",
                pages: NumBoot2Pages,
                pageSize: PageSize,
                memoryAddressOffset: 0,
                blank: BlankState,
                minPageProgrammingSize: eMMC.EmmcAlgo.MinimumProgrammingPageSize4K,
                workOnFollowingSlice: false,
                extraEraseSizeBytes: 0);
        }

        #endregion Slice 3:  Boot 2

        #region Slice 4:  General User Partition 1

        // Each general-purpose partition is declared with the full user-area page count, because
        // its real size is not fixed here; the names say "max. size".
        GeneralUser1 = new eMMC.EmmcGeneralUser1MemoryRegion(name: "General User Partition 1 (max. size)",
            pages: NumUserPages,
            pageSize: PageSize,
            memoryAddressOffset: 0,
            blank: BlankState,
            minPageProgrammingSize: eMMC.EmmcAlgo.MinimumProgrammingPageSize4K,
            workOnFollowingSlice: false,
            extraEraseSizeBytes: 0);

        #endregion Slice 4:  General User Partition 1

        #region Slice 5:  General User Partition 2

        GeneralUser2 = new eMMC.EmmcGeneralUser2MemoryRegion(name: "General User Partition 2 (max. size)",
            pages: NumUserPages,
            pageSize: PageSize,
            memoryAddressOffset: 0,
            blank: BlankState,
            minPageProgrammingSize: eMMC.EmmcAlgo.MinimumProgrammingPageSize4K,
            workOnFollowingSlice: false,
            extraEraseSizeBytes: 0);

        #endregion Slice 5:  General User Partition 2

        #region Slice 6:  General User Partition 3

        GeneralUser3 = new eMMC.EmmcGeneralUser3MemoryRegion(name: "General User Partition 3 (max. size)",
            pages: NumUserPages,
            pageSize: PageSize,
            memoryAddressOffset: 0,
            blank: BlankState,
            minPageProgrammingSize: eMMC.EmmcAlgo.MinimumProgrammingPageSize4K,
            workOnFollowingSlice: false,
            extraEraseSizeBytes: 0);

        #endregion Slice 6:  General User Partition 3

        #region Slice 7:  General User Partition 4

        GeneralUser4 = new eMMC.EmmcGeneralUser4MemoryRegion(name: "General User Partition 4 (max. size)",
            pages: NumUserPages,
            pageSize: PageSize,
            memoryAddressOffset: 0,
            blank: BlankState,
            minPageProgrammingSize: eMMC.EmmcAlgo.MinimumProgrammingPageSize4K,
            workOnFollowingSlice: false,
            extraEraseSizeBytes: 0);

        #endregion Slice 7:  General User Partition 4

        #region Slices

        // The user area is always added first, which makes it region index 0. Validate relies on
        // this when it selects ranges with MemoryRegionIndex 0. When a boot area is missing, the
        // indexes of the general partitions move down.
        MemoryRegions.Add(User);

        if (NumBoot1Pages != 0)
        {
            MemoryRegions.Add(Boot1);
        }

        if (NumBoot2Pages != 0)
        {
            MemoryRegions.Add(Boot2);
        }

        MemoryRegions.Add(GeneralUser1);
        MemoryRegions.Add(GeneralUser2);
        MemoryRegions.Add(GeneralUser3);
        MemoryRegions.Add(GeneralUser4);

        #endregion Slices

        #region Device Specific Setup

        // The power-up operation
        PowerUp = new eMMC.EmmcPowerUpOperation(SdApi, Parameters);

        // The power-down operation
        PowerDown = new eMMC.EmmcPowerDownOperation(SdApi, Parameters);

        // pre-region device specific operations
        PreRegionOperations.Add(new eMMC.EmmcInitCardOperation(SdApi, Parameters, EmmcEcsd));

        // Added after the card-init operation, so the ECSD is read from an initialized card into
        // the shared EmmcEcsd before the ID check uses it.
        PreRegionOperations.Add(new EmmcAlgo500ReadEcsd(SdApi, Parameters, EmmcEcsd));
        // The ID check is last in the first pre-region list. The erase operation and the partition
        // config operation are both given only index 0, the card-init operation.
        PreRegionOperations.Add(new EmmcAlgo500IdCheckOperation(SdApi, Parameters, EmmcEcsd, null));

        // The erase operation will call all pre-init operations from the algo first
        EraseOperation = new eMMC.EmmcAlgo500EraseOperationFull(SdApi,
            Parameters,
            EmmcEcsd,
            EraseMethod,
            PowerDown,
            PowerUp,
            PreRegionOperations[0]);

        // ----------- Set-2 ----------
        PreRegionOperationsSet2.Add(new Emmc450.Emmc450Ecsd52_136_156PartitionConfig(SdApi,
            Parameters,
            EmmcEcsd,
            PowerDown,
            PowerUp,
            PreRegionOperations[0]));

        // The set-2 ECSD configuration operations run in the order they are added here.
        PreRegionOperationsSet2.Add(new eMMC.EmmcEcsd162ResetPinConfig(SdApi, Parameters, EmmcEcsd));

        PreRegionOperationsSet2.Add(new eMMC.EmmcEcsd163BkopsEnable(SdApi, Parameters, EmmcEcsd));

        PreRegionOperationsSet2.Add(new eMMC.EmmcEcsd167WriteRelSetting(SdApi, Parameters, EmmcEcsd));

        PreRegionOperationsSet2.Add(new eMMC.EmmcEcsd169FwConfig(SdApi, Parameters, EmmcEcsd));

        PreRegionOperationsSet2.Add(new eMMC.EmmcEcsd177_178_179BootConfig(SdApi, Parameters, EmmcEcsd));

        // This operation is one of those that receive the user-area data page count from
        // ProvideDataToPreRegionOperation during Validate.
        PreRegionOperationsSet2.Add(new eMMC.EmmcCheckImagesSizes(SdApi, Parameters, EmmcEcsd));

        // PSA Enable operation - (only eMMC 5.0 & 5.01), must be the last PreRegionsOperation
        if (PsaSupportEnabled)
        {
            // Receives PsaManualOnly. It is added only when PSA support is enabled, which keeps it
            // behind the other set-2 configuration operations and before the power-down
            // notification setup.
            PreRegionOperationsSet2.Add(new EmmcAlgo500ProductStateAwarenessOperation(SdApi,
                Parameters,
                EmmcEcsd,
                PsaManualOnly));
        }

        // if this op needed, add as the last pre op
        PreRegionOperationsSet2.Add(new eMMC.EmmcPowerDownNotificationSetup(SdApi, Parameters, EmmcEcsd));

        // Data slice operations
        User.Operations.Add(new eMMC.EmmcWriteOperation(sdApi: SdApi, parameters: Parameters, part: 0));

        // The user area writes through the generic write operation with part 0. Reads and verifies
        // use the Toshiba variants from the 4.50 algorithm.
        User.Operations.Add(new Emmc450.EmmcReadOperationTos(SdApi, Parameters));

        User.Operations.Add(new Emmc450.EmmcVerifyOperationTos(SdApi, Parameters));

        // Boot 1 operations
        if (NumBoot1Pages != 0)
        {
            // Same order as the other regions: write, read, verify.
            Boot1.Operations.Add(new eMMC.EmmcBoot1WriteOperation(SdApi, Parameters));
            Boot1.Operations.Add(new eMMC.EmmcBoot1ReadOperation(SdApi, Parameters));
            Boot1.Operations.Add(new eMMC.EmmcBoot1VerifyOperation(SdApi, Parameters));
        }

        // Boot 2 operations
        if (NumBoot2Pages != 0)
        {
            Boot2.Operations.Add(new eMMC.EmmcBoot2WriteOperation(SdApi, Parameters));
            Boot2.Operations.Add(new eMMC.EmmcBoot2ReadOperation(SdApi, Parameters));
            Boot2.Operations.Add(new eMMC.EmmcBoot2VerifyOperation(SdApi, Parameters));
        }

        // General Purpose User 1 operations
        GeneralUser1.Operations.Add(new eMMC.EmmcGeneralUser1WriteOperation(SdApi, Parameters));
        // The general partitions follow the same write, read, verify pattern, each with its own
        // partition-specific operations.
        GeneralUser1.Operations.Add(new eMMC.EmmcGeneralUser1ReadOperation(SdApi, Parameters));
        GeneralUser1.Operations.Add(new eMMC.EmmcGeneralUser1VerifyOperation(SdApi, Parameters));

        // General Purpose User 2 operations
        GeneralUser2.Operations.Add(new eMMC.EmmcGeneralUser2WriteOperation(SdApi, Parameters));
        GeneralUser2.Operations.Add(new eMMC.EmmcGeneralUser2ReadOperation(SdApi, Parameters));
        GeneralUser2.Operations.Add(new eMMC.EmmcGeneralUser2VerifyOperation(SdApi, Parameters));

        // General Purpose User 3 operations
        GeneralUser3.Operations.Add(new eMMC.EmmcGeneralUser3WriteOperation(SdApi, Parameters));
        GeneralUser3.Operations.Add(new eMMC.EmmcGeneralUser3ReadOperation(SdApi, Parameters));
        GeneralUser3.Operations.Add(new eMMC.EmmcGeneralUser3VerifyOperation(SdApi, Parameters));

        // General Purpose User 4 operations
        GeneralUser4.Operations.Add(new eMMC.EmmcGeneralUser4WriteOperation(SdApi, Parameters));
        GeneralUser4.Operations.Add(new eMMC.EmmcGeneralUser4ReadOperation(SdApi, Parameters));
        GeneralUser4.Operations.Add(new eMMC.EmmcGeneralUser4VerifyOperation(SdApi, Parameters));

        // post-region device specific operations

        if (PsaSupportEnabled)
        {
            // The post-region PSA counterpart is added under the same flag as the pre-region PSA
            // operation, so the two appear together or not at all.
            PostRegionOperations.Add(new EmmcAlgo500PostProductStateAwarenessOperation(SdApi,
                Parameters,
                EmmcEcsd,
                0));
        }

        // if this operation need, add to postset2
        PostRegionOperations.Add(new eMMC.EmmcEcsd173174WpConfig(SdApi, Parameters, EmmcEcsd));

        // The set-2 post-region operations run in this order: stand-alone CRC, then power-down
        // notification, then a final ECSD read.
        PostRegionOperationsSet2.Add(new eMMC.EmmcStandAloneCrc(SdApi, Parameters, EmmcEcsd));

        PostRegionOperationsSet2.Add(new eMMC.EmmcPowerDownNotification(SdApi, Parameters, EmmcEcsd));

        PostRegionOperationsSet2.Add(new eMMC.EmmcReadFinalEcsd(SdApi, Parameters, EmmcEcsd));

        #endregion device specific

    }

    /// <summary>
    /// Returns true when at least one error was found. Every check runs even after an earlier one
    /// fails, so all the messages are gathered in errors at once.
    /// </summary>
    public override bool Validate(ref Collection<Driver.DriverValidationError> errors)
    {
        bool hasErrors = OverallValidate(ref errors);

        // only 5.00 supported by these algo
        if (EmmcVersion != eMMC.eMMCVersionType.eMMC500)
        {
            errors.Add(new Driver.DriverValidationError(Driver.DriverValidationErrorType.InvalidVersionSetting, "This Algo supports only version eMMC 5.00 "));
            hasErrors = true;
        }

        // calculate the size of the image(s) within the user data area
        StoreCurrentImageSizes(MemoryRanges, PageSize);

        // find the first data image one and make a largest header possible the image offsetLBA
        FirstImageMemoryAddress = 0;
        // Takes the first user-area range in list order, not the lowest address, and converts its
        // byte offset to a page address.
        foreach (Driver.MemoryRange range in MemoryRanges)
        {
            if (range.MemoryRegionIndex == 0)
            {
                FirstImageMemoryAddress = (uint)(range.StartByteOffset / PageSize);
                break;
            }
        }

        // Clearing the low 10 bits rounds the page address down to a multiple of 1024 pages. For
        // example, page 0x1234 becomes 0x1000.
        FirstImageMemoryAddress &= 0xFFFFFC00;      // address has to be 1k aligned

        // get total data size
        long allDatSize = MemoryRanges.Where(range => range.MemoryRegionIndex == 0).Sum(
            range => range.SubRangeIndexes.Sum(
                t => t.ByteLength)); // byte size

        // allDatSize adds up only the sub-ranges that hold data, while allFileSize adds up whole
        // range lengths. The two differ when the image data has been optimized, and
        // MaxPreLoadDataSizeCheck uses that difference to pick its message.
        long allFileSize = MemoryRanges.Where(
            range => range.MemoryRegionIndex == 0).Sum(
            range => range.ByteLength);               // byte size

        // calculate and store max preLoad data size
        DataSizeInImages = allDatSize / PageSize;

        // Runs before ValidateOperations, so the set-2 operations already hold the data size when
        // they validate.
        if (ProvideDataToPreRegionOperation(ref errors, DataSizeInImages, PreRegionOperationsSet2))
        {
            hasErrors = true;
        }

        if (ValidateOperations(ref errors, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations,
                PostRegionOperationsSet2))
        {
            hasErrors = true;
        }

        // Uses Parameters.MaxPreLoadSize, the value copied at Init time, not the current property.
        if (MaxPreLoadDataSizeCheck(ref errors, allDatSize, allFileSize, Parameters))
        {
            hasErrors = true;
        }

        return hasErrors;
    }

    /// <summary>
    /// Only "algo_read" and "algo_lfm" are recognized. Any other command returns "unknown command"
    /// and leaves Parameters unchanged.
    /// </summary>
    public override string Put(string cmd)
    {
        Logger.Info("  AlgoEmmc500 --> Put(string cmd) is called with: '{0}'", cmd);
        string result = "unknown command";

        // Both commands set JobType to Read. They differ only in LoadType, which marks a plain
        // read or a load from a master device.
        if (cmd == "algo_read")
        {
            Logger.Info("  ALGO --> Setup Algo for device 'Read' operation");
            Parameters.JobType = eMMC.EcsdJobOperation.Read;
            Parameters.LoadType = eMMC.LoadOperationFlag.Read;
            result = HandDownStringCommand(cmd, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations,
                PostRegionOperationsSet2);
        }

        if (cmd == "algo_lfm")
        {
            Logger.Info("  ALGO --> Setup Algo for 'Load from Master' device read operation");
            Parameters.JobType = eMMC.EcsdJobOperation.Read;
            Parameters.LoadType = eMMC.LoadOperationFlag.LoadFromMaster;
            result = HandDownStringCommand(cmd, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations,
                PostRegionOperationsSet2);
        }

        return result;
    }

    #endregion Driver Interface

    #region Controller Specific local functions

    /// <summary>
    /// Sends the same 12-byte message to every operation in preSet2, in list order. Returns true if
    /// any reply reports an error.
    /// </summary>
    public bool ProvideDataToPreRegionOperation(
        ref Collection<Driver.DriverValidationError> errors,
        long dataSize,
        IList<Driver.IRun> preSet2)
    {
        bool foundError = false;
        int numberOfOperations = preSet2.Count();

        Logger.Info(" Put Data - Data Image Size: 0x{0:X} in pages ", dataSize);
        for (int i = 0; i < numberOfOperations; i++)
        {
            // Layout: bytes 0-3 hold the command id 1, bytes 4-7 the message size 12, and bytes
            // 8-11 the page count. The loop below always overwrites the initial bytes 8-11.
            byte[] opPutData = new byte[12] {
                0x01, 0x00, 0x00, 0x00,     // command ID (1 byte) + padding (3 byte)
                0x0C, 0x00, 0x00, 0x00,     // message size
                0x20, 0x33, 0x00, 0x00,     // image size (will be filled in next for-loop)
            };
            for (int bi = 0; bi < 4; ++bi)
            {
                // Stores the low 32 bits of dataSize in little-endian order. For example, 0x1234
                // pages becomes 34 12 00 00, and higher bits are not sent.
                opPutData[8 + bi] = (byte)((dataSize >> (8 * bi)) & 0xFF);
            }

            // A null or empty reply counts as success. Only a reply whose first byte is non-zero
            // adds an ImageData error.
            byte[] reply = preSet2[i].PutData(opPutData);
            if (reply != null)
            {
                Logger.Info(" Put Data - Operation number {0} - with result ",
                    i);
                if (reply.Length != 0)
                {
                    if (reply[0] != 0x00)
                    {
                        string message = $"Error while placing data insite Pre-Region Operation";
                        errors.Add(new Driver.DriverValidationError(Driver.DriverValidationErrorType.ImageData, message));
                        foundError = true;
                    }
                }
            }
        }

        return foundError;
    }

    /// <summary>
    /// Only a limit larger than the user area returns true. The "Info" and "Note" messages are
    /// added to errors but leave the result false.
    /// </summary>
    public bool MaxPreLoadDataSizeCheck(
        ref Collection<Driver.DriverValidationError> errors,
        long allDatSize,
        long allFileSize,
        eMMC.EmmcParameters parameters)
    {
        bool foundError = false;

        // A limit of 0 or one equal to NumUserPages skips the size comparisons, so these cases
        // never produce a message.
        if (parameters.MaxPreLoadSize > parameters.NumUserPages)
        {
            string message =
                $"Max Pre Loading Data Size('{parameters.MaxPreLoadSize:X}') can not exceed the User Area Size('{NumUserPages:X}')";
            errors.Add(new Driver.DriverValidationError(Driver.DriverValidationErrorType.SettingParameter, message));
            foundError = true;
        }
        else if (parameters.MaxPreLoadSize != parameters.NumUserPages && parameters.MaxPreLoadSize > 0)
        {
            // Page counts are compared after integer division, so a trailing partial page is
            // ignored. For example, with a limit of 0x100 pages, data of exactly 0x100 pages gives
            // this Reserved-type info message.
            if ((allDatSize / parameters.PageSize) == parameters.MaxPreLoadSize)
            {
                string message = $"Info: The data added in the 'User Data Area' reached exact the limit " +
                    $"of the eMMC device 'Max PreLoading Data Size' of: 0x{(PageSize * parameters.MaxPreLoadSize):X}.";
                errors.Add(new Driver.DriverValidationError(Driver.DriverValidationErrorType.Reserved, message));
            }

            // The message is added with SettingParameter type, but foundError stays unchanged.
            if ((allDatSize / parameters.PageSize) > parameters.MaxPreLoadSize)
            {
                // When optimization shrank the data, the message reports both the file size and
                // the optimized data size. Otherwise it reports the single size.
                if (allDatSize != allFileSize)
                {
                    string message = $"Note: The data added in the 'User Data Area' (size from file(s): 0x{allFileSize:X}, " +
                        $"optimized data size: 0x{allDatSize:X}) will exceed " +
                        $"the eMMC device 'Max PreLoading Data Size' of: 0x{(parameters.PageSize * parameters.MaxPreLoadSize):X}.";
                    errors.Add(new Driver.DriverValidationError(Driver.DriverValidationErrorType.SettingParameter, message));
                }
                else
                {
                    string message = $"Note: The data added in the 'User Data Area' (size: 0x{allDatSize:X}) will exceed " +
                        $"the eMMC device 'Max PreLoading Data Size' of: 0x{(parameters.PageSize * parameters.MaxPreLoadSize):X}.";
                    errors.Add(new Driver.DriverValidationError(Driver.DriverValidationErrorType.SettingParameter, message));
                }
            }
        }

        return foundError;
    }

    #endregion Controller Specific local functions
}
