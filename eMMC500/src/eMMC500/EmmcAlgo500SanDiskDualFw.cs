/*
 * Sets up the driver for a 16 GByte eMMC 5.0 device that comes with either of two firmware
 * variants, each with its own pre-load data limit. The constructor fixes the device identity,
 * geometry and limits. Init turns them into one EmmcParameters object and builds the memory
 * regions and the ordered operation lists, each of which receives that object. Validate works out
 * the user-area image size, hands it to the second pre-region set and checks it against the
 * pre-load limit. Put switches the job and load type on Parameters and forwards the command to all
 * four operation lists.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface.Driver;
using AlgoFoundation;
using Emmc450;
using eMMC;
using SdPhy;

namespace Emmc500;
public class EmmcAlgo500SanDiskDualFw : EmmcAlgo500
{
    /// <summary>
    /// Pre-load limit of firmware variant A, shown read-only in hex. It is kept apart from
    /// MaxPreLoadingDataSize because Init passes it only to the dual-firmware ID check, while
    /// Parameters carries the other limit.
    /// </summary>
    [Configurable("MAX PRELOAD DATA SIZE - FW Type A",
        ConfigurationAccess.ReadOnly,
        "eCSD[21:18] - HEX ",
        ConfigurationPresentation.Hex)]
    public long MaxPreLoadingDataSizeFwA{ get; set;}
    
    /// <summary>
    /// Only fixed values are set here. Init later reads them to build the regions and operations,
    /// so anything that changes geometry belongs here.
    /// </summary>
    public EmmcAlgo500SanDiskDualFw()
    {
        Keywords = "eMMC 5.00";
        DeviceId = 0x94B3;
        MemorySize = "16GByte";
        Manufacturer = ManufacturerList.SanDisk;
        DeviceMenuName = "SDIN9DW4-16G";
        DevicePackage = "TFBGA153";
        AdapterListString = "110008,210008,310008";

        // The regions built in Init are given MinimumProgrammingPageSize4K, not this value.
        MinimumProgrammingPageSize = 65536L;
        // This is the variant B limit: the footnote prints it as the second figure, and Init
        // copies it into Parameters.MaxPreLoadSize.
        MaxPreLoadingDataSize = 13874361L;
        // Per the comment in Validate these limits are counted in sectors, so the footnote divides
        // them by 2048 to show MByte.
        MaxPreLoadingDataSizeFwA = 7718901L;
        PsaSupportEnabled = true;
        
        // When the four general user regions are created, each of them also takes this user page
        // count as its size.
        NumUserPages            = 30777344L;
        // A non-zero count makes Init create, register and equip the matching boot region. A zero
        // count skips that region entirely.
        NumBoot1Pages           = 8192L;
        NumBoot2Pages           = 8192L;   
        // Zero makes Init pick the partition configuration operation that has no user-area
        // enhancement.
        EnhanceUserAreaMaxSize  =   0L;
        HighCapWriteProtGroupeSize = 16L;
        HighCapEraseUnitSize = 1L;
         
        // Copied unchanged into Parameters.ChipId.
        ChipId = new byte[] { 0x45, 0x00, 0x53, 0x44, 0x57, 0x31, 0x36, 0x47 };    // 8 values
        EraseMethod = EmmcEraseMethod.HighCapacityEraseGroup; 
        IoVoltage = SdVoltage.High; 


        
        PartNamesString = "SDIN9DW4-16G";
        
        // Called after DeviceId is set, because the ID is one of its inputs.
        DriverId = CalculateDriverId(DeviceId, Version, AlgoTypeVersion, AlgoFlavor);

        DriverFeature = "User Data Area, Boot Partition 1 & 2 and General User Partition 1 to 4, Boot Configuration, Reset Pin Configuration, Background Debug Operation, FW Config, PowerDown Notification"; 

        FootNotes = "Enable Erase for re-programming to get best device performance\n\n" +
                    "From factory the device will be in an automatic pre-programming mode - the chip is in pSLC mode.\n" +
                    "In this mode the chip will allow pre-programming of up to the PSA 'Max Pre-Load-Data Size'.\n" +
                    "This device has two FW configurations with different PSA 'Max Pre-Load-Data Size'.\n" +
                    "FW A - ~25% = ~{0} MByte\n" +
                    "FW B - ~45% = ~{1} MByte\n" +
                    "Also, in this mode the write performance will be better than in MLC mode as stated in the data sheet.\n" +
                    "Note: This size will be reduced in case of setting up \'General User Partitions\'. \n\n" +
                    "The chip will switch to MLC mode and stay in that mode once more data than \n" +
                    "'Max Pre-Load-Data Size' has been written to the chip.";
        // Fills the {0} and {1} placeholders with integer MByte values. For example, 7718901 /
        // 2048 truncates to 3768 for FW A, and 13874361 / 2048 gives 6774 for FW B.
        FootNotes = string.Format(FootNotes, (this.MaxPreLoadingDataSizeFwA / 2048L), 
                                            (this.MaxPreLoadingDataSize / 2048L) );
    }

    /// <summary>
    /// The order of the steps matters. Parameters must exist before any region or operation is
    /// created, and each operation list is filled in the order it will be handed commands.
    /// </summary>
    public override void Init()
    {
        EmmcEcsd.Init();
        // Create DUTs from the available DUT sockets. 
        AdapterIds = CreateAdapterListFromAdapterString(AdapterListString);
        PartNames = CreatePartNamesListFromPartNamesString(PartNamesString);

        // Check if license is available and corresponding information on the console
        if (DoubleSpeedLicense)
        {
            SdFpgaDesign.Logger.Info("TurboBoost license available");
        }
        else
        {
            SdFpgaDesign.Logger.Info("No TurboBoost license available.");
        }
        // Chosen before Parameters is built, so the parameter object picks up the licensed clock.
        ClockSpeed = DoubleSpeedLicense ? SdClock.HighSpeed : SdClock.Standard;


        // One parameter object collects the device settings, and every operation below receives
        // it. Put later changes JobType and LoadType on this object.
        Parameters = new EmmcParameters
                     {
                         SdHc = SdHc, PageSize = PageSize, DataWidth = (SdDataWidth)DataWidth, DataMode = DataMode,
                         ClockSpeed = ClockSpeed, InitTimeoutMs = InitTimeoutMs, BusyTimeoutMs = BusyTimeoutMs,
                         Simulate = SimulateDevice, IoVoltage = IoVoltage, IsHsType = IsHsType, ChipId = ChipId,
                         BlankState = BlankState, NumUserPages = NumUserPages, NumBoot1Pages = NumBoot1Pages,
                         NumBoot2Pages = NumBoot2Pages, EraseTimeoutMs = EraseTimeoutMs, DutId = DutId,
                         JobType = EcsdJobOperation, EmmcVersion = EmmcVersion, EmmcMemoryType = EmmcNandMemType,
                         EnhUserDataAreaMaxSize = EnhanceUserAreaMaxSize,
                         HighCapWriteProtGroupeSize = HighCapWriteProtGroupeSize, HighCapEraseUnitSize = HighCapEraseUnitSize,
                         MaxPreLoadSize = MaxPreLoadingDataSize,
                         InterfaceDriveStrength = InterfaceDriveStrength, BaseAlgoRef = this
                     };


        // The user area is added to MemoryRegions first. Validate relies on that, because it
        // treats MemoryRegionIndex 0 as the user area.
        User = new MemoryRegionV3("User Data Area", NumUserPages, PageSize, 0L, BlankState, MinimumProgrammingPageSize4K, false, 0L);

        // The same page-count guard is repeated wherever Boot1 or Boot2 is used. When the count is
        // zero the region is never created, so an unguarded use would hit an unset region.
        if (NumBoot1Pages != 0)
        {
            Boot1 = new EmmcBoot1MemoryRegion("Boot Area Partition 1", NumBoot1Pages, PageSize, 0L, BlankState, MinimumProgrammingPageSize4K, false, 0L);
        }
        if (NumBoot2Pages != 0)
        {
            Boot2 = new EmmcBoot2MemoryRegion("Boot Area Partition 2", NumBoot2Pages, PageSize, 0L, BlankState, MinimumProgrammingPageSize4K, false, 0L);
        }

        // Each general user partition is labelled as its maximum size and built with the full user
        // page count.
        GeneralUser1 = new EmmcGeneralUser1MemoryRegion("General User Partition 1 (max. size)", NumUserPages, PageSize, 0L, BlankState, MinimumProgrammingPageSize4K, false, 0L);
        GeneralUser2 = new EmmcGeneralUser2MemoryRegion("General User Partition 2 (max. size)", NumUserPages, PageSize, 0L, BlankState, MinimumProgrammingPageSize4K, false, 0L);
        GeneralUser3 = new EmmcGeneralUser3MemoryRegion("General User Partition 3 (max. size)", NumUserPages, PageSize, 0L, BlankState, MinimumProgrammingPageSize4K, false, 0L);
        GeneralUser4 = new EmmcGeneralUser4MemoryRegion("General User Partition 4 (max. size)", NumUserPages, PageSize, 0L, BlankState, MinimumProgrammingPageSize4K, false, 0L);


        // The order of regions in this list is User, Boot1, Boot2, then general user 1 to 4.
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

        PowerUp = new EmmcPowerUpOperation(SdApi, Parameters);
        PowerDown = new EmmcPowerDownOperation(SdApi, Parameters);

        // The card initialisation must stay at index 0. The erase and partition configuration
        // operations pick it up by that index, together with PowerDown and PowerUp.
        PreRegionOperations.Add(new EmmcInitCardOperation(SdApi, Parameters, EmmcEcsd));
        PreRegionOperations.Add(new EmmcAlgo500ReadEcsd(SdApi, Parameters, EmmcEcsd));
        // Receives the FW A limit directly, because Parameters only holds the FW B value.
        PreRegionOperations.Add(new EmmcAlgo500IdCheckOperationDualFw(SdApi, Parameters, EmmcEcsd, this.MaxPreLoadingDataSizeFwA));
        EraseOperation = new EmmcAlgo500EraseOperationFull(SdApi, Parameters, EmmcEcsd, EraseMethod, PowerDown, PowerUp,
                                                           PreRegionOperations[0]);


        // Picks between the two partition configuration operations according to whether enhanced
        // user area is supported.
        if (EnhanceUserAreaMaxSize != 0L)
        {
            PreRegionOperationsSet2.Add(new Emmc450Ecsd52_136_156PartitionConfig(SdApi, Parameters, EmmcEcsd, PowerDown, PowerUp,
                                                                                 PreRegionOperations[0]));
        } else
        {
            PreRegionOperationsSet2.Add(new Emmc450Ecsd52_136_156PartitionConfigNoUserEnhancement(SdApi, Parameters, EmmcEcsd, PowerDown, PowerUp,
                                                                                 PreRegionOperations[0]));
        }                                                               
        // Fills the second pre-region set in a fixed order: reset pin, background operations,
        // firmware configuration, boot configuration, image size check, optional PSA auto mode,
        // and power-down notification setup.
        PreRegionOperationsSet2.Add(new EmmcEcsd162ResetPinConfig(SdApi, Parameters, EmmcEcsd));
        PreRegionOperationsSet2.Add(new EmmcEcsd163BkopsEnable(SdApi, Parameters, EmmcEcsd));
        PreRegionOperationsSet2.Add(new EmmcEcsd169FwConfig(SdApi, Parameters, EmmcEcsd));
        PreRegionOperationsSet2.Add(new EmmcEcsd177_178_179BootConfig(SdApi, Parameters, EmmcEcsd));
        PreRegionOperationsSet2.Add(new EmmcCheckImagesSizes(SdApi, Parameters, EmmcEcsd));
        // Product-state-awareness operations are added only when PSA support is enabled, here and
        // again in the post-region list.
        if (PsaSupportEnabled)
        {
            PreRegionOperationsSet2.Add(new EmmcAlgo500PsaOpAutoModeOnly(SdApi, Parameters, EmmcEcsd));
        }
        PreRegionOperationsSet2.Add(new EmmcPowerDownNotificationSetup(SdApi, Parameters, EmmcEcsd));

        // Every region gets write, read and verify operations in that order.
        User.Operations.Add(new EmmcWriteOperation(SdApi, Parameters, 0));
        User.Operations.Add(new EmmcReadOperation(SdApi, Parameters));
        User.Operations.Add(new EmmcVerifyOperation(SdApi, Parameters));
        if (NumBoot1Pages != 0)
        {
            Boot1.Operations.Add(new EmmcBoot1WriteOperation(SdApi, Parameters));
            Boot1.Operations.Add(new EmmcBoot1ReadOperation(SdApi, Parameters));
            Boot1.Operations.Add(new EmmcBoot1VerifyOperation(SdApi, Parameters));
        }
        if (NumBoot2Pages != 0)
        {
            Boot2.Operations.Add(new EmmcBoot2WriteOperation(SdApi, Parameters));
            Boot2.Operations.Add(new EmmcBoot2ReadOperation(SdApi, Parameters));
            Boot2.Operations.Add(new EmmcBoot2VerifyOperation(SdApi, Parameters));
        }
        GeneralUser1.Operations.Add(new EmmcGeneralUser1WriteOperation(SdApi, Parameters));
        GeneralUser1.Operations.Add(new EmmcGeneralUser1ReadOperation(SdApi, Parameters));
        GeneralUser1.Operations.Add(new EmmcGeneralUser1VerifyOperation(SdApi, Parameters));
        GeneralUser2.Operations.Add(new EmmcGeneralUser2WriteOperation(SdApi, Parameters));
        GeneralUser2.Operations.Add(new EmmcGeneralUser2ReadOperation(SdApi, Parameters));
        GeneralUser2.Operations.Add(new EmmcGeneralUser2VerifyOperation(SdApi, Parameters));
        GeneralUser3.Operations.Add(new EmmcGeneralUser3WriteOperation(SdApi, Parameters));
        GeneralUser3.Operations.Add(new EmmcGeneralUser3ReadOperation(SdApi, Parameters));
        GeneralUser3.Operations.Add(new EmmcGeneralUser3VerifyOperation(SdApi, Parameters));
        GeneralUser4.Operations.Add(new EmmcGeneralUser4WriteOperation(SdApi, Parameters));
        GeneralUser4.Operations.Add(new EmmcGeneralUser4ReadOperation(SdApi, Parameters));
        GeneralUser4.Operations.Add(new EmmcGeneralUser4VerifyOperation(SdApi, Parameters));

        if (PsaSupportEnabled)
        {
            // The PSA post-region operation is created with an argument of 0.
            PostRegionOperations.Add(new EmmcAlgo500PostProductStateAwarenessOperation(SdApi, Parameters, EmmcEcsd, 
                0));
        }
        
        // Runs after the region operations in this order: standalone CRC, power-down notification,
        // then the final ECSD read.
        PostRegionOperationsSet2.Add(new EmmcStandAloneCrc(SdApi, Parameters, EmmcEcsd));
        PostRegionOperationsSet2.Add(new EmmcPowerDownNotification(SdApi, Parameters, EmmcEcsd));
        PostRegionOperationsSet2.Add(new EmmcReadFinalEcsd(SdApi, Parameters, EmmcEcsd));
    }

    /// <summary>
    /// Returns true when any error was found, not when validation passed. Each check still runs
    /// after an earlier failure, so all errors end up in the collection.
    /// </summary>
    public override bool Validate(ref Collection<DriverValidationError> errors)
    {
        var foundErrors = OverallValidate(ref errors);

        // Rejects every eMMC version setting except 5.00.
        if (EmmcVersion != eMMCVersionType.eMMC500)
        {
            errors.Add(new DriverValidationError(DriverValidationErrorType.InvalidVersionSetting,
                                                 "This Algo supports only version eMMC 5.00 "));
            foundErrors = true;
        }




        // Create image size
        StoreCurrentImageSizes(MemoryRanges, PageSize);
        // Counts only bytes actually covered by the sub-ranges of the user area (region index 0).
        // For example, sub-ranges of 4096 and 8192 bytes give 12288.
        long imageSizeInBytes = MemoryRanges.Where(range => range.MemoryRegionIndex == 0).Sum(range => range.SubRangeIndexes.Sum(t => t.ByteLength)); 
        // The allowed size is the full byte length of the user-area ranges, unlike the image size
        // above, which counts only the bytes in their sub-ranges.
        long imageMaxSize = MemoryRanges.Where(range => range.MemoryRegionIndex == 0).Sum(range => range.ByteLength);
        
        // Integer division turns bytes into pages and drops any partial page. With a PageSize of
        // 512, 12288 bytes give 24.
        DataSizeInImages = imageSizeInBytes / this.PageSize;
        
        // Provide Image Data Size to operations
        if (ProvideDataToPreRegionOperation(ref errors, DataSizeInImages, PreRegionOperationsSet2)){
            foundErrors = true;
        }
        
        // Validate operation within Algo
        if (ValidateOperations(ref errors,
                               PreRegionOperations,PreRegionOperationsSet2,
                               PostRegionOperations,PostRegionOperationsSet2))
        {
            foundErrors = true;
        }
        
        // Check for Image too big, e.g. > MAX_PRE_LOAD_DATA_SIZE. note: Max_Pre_Load_Data_Size is in [sector]
        if (MaxPreLoadDataSizeCheck(ref errors,imageSizeInBytes, imageMaxSize ,Parameters))
        {
           foundErrors = true;
        }
        
        
        return foundErrors;
    }

    /// <summary>
    /// Str message handler.
    /// </summary>
    /// <param name="cmd">The String message</param>
    /// <returns>The result of the command.</returns>
    public override string Put(string cmd)
    {
        // The read and load-from-master branches are separate checks. A command that matches
        // neither keeps the "unknown command" result.
        SdFpgaDesign.Logger.Info($"Dut {DutId}: AlgoEmmc500 --> Put(string cmd) is called with: '{cmd}'");
        string result = "unknown command";
        #region Read

        if (cmd == "algo_read")
        {
            // Both branches set the job type to Read and differ only in LoadType. The change is
            // made before the command is handed down, so the operations can act on it.
            SdFpgaDesign.Logger.Info("  ALGO --> Setup Algo for device \'Read\' operation");
            // preperation of the ALGO
            Parameters.JobType = EcsdJobOperation.Read;
            Parameters.LoadType = LoadOperationFlag.Read;

            // The result of the hand-down replaces the default result.
            result = HandDownStringCommand(cmd, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations,PostRegionOperationsSet2);
        }

        #endregion

        #region LFM

        if (cmd == "algo_lfm")
        {
            SdFpgaDesign.Logger.Info(
                "  ALGO --> Setup Algo for \'Load from Master\' device read operation");
            // preperation of the ALGO
            Parameters.JobType = EcsdJobOperation.Read;
            // Load from master also sets the job type to Read, but marks the load as coming from a
            // master device.
            Parameters.LoadType = LoadOperationFlag.LoadFromMaster;

            result = HandDownStringCommand(cmd, PreRegionOperations,  PreRegionOperationsSet2,PostRegionOperations,PostRegionOperationsSet2);
        }
        #endregion
        
        return result;
    }
}
