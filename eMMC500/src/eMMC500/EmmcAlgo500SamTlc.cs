/*
 * Describes one TLC eMMC 5.0 device for the EmmcAlgo500 base class. The constructor fixes its
 * identity, geometry and features, and Init turns those values into an EmmcParameters object, the
 * memory regions, and the ordered operation lists that run before, within and after the regions.
 * Validate checks the version, the loaded image sizes, the operations and the pre-load limit, and
 * collects every problem in the errors collection. Put switches Parameters to a read or
 * load-from-master job and forwards the command to the operation lists. Validate and Put both use
 * Parameters and lists that Init fills, so Init must come first.
 */
using Emmc450;
using AlgoFoundation;
using eMMC;
using ViperExceptions;
using DataIO.Logger;
using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.LumenX.Utilities;
using System.Collections.ObjectModel;
using System.Linq;
using SdPhy;

namespace Emmc500
{
    public class EmmcAlgo500SamTlc : EmmcAlgo500
    {
        /// <summary>
        /// Only assigns device constants. DriverId is computed last because it depends on DeviceId,
        /// which is set earlier.
        /// </summary>
        public EmmcAlgo500SamTlc()
        {
            EmmcNandMemType = EmmcNandMemoryType.TLCModeCapability;

            Keywords = "eMMC 5.00";
            DeviceId = 35041;
            MemorySize = "16GByte";
            Manufacturer = ManufacturerList.Samsung;
            DeviceMenuName = "KLMAG2WEPD-B031";
            DevicePackage = "FBGA153";
            AdapterListString = "110008,310008";

            MinimumProgrammingPageSize = 256 * MemoryUnit.Kibi(1);
            MaxPreLoadingDataSize = 10*MemoryUnit.Mebi(1);
            NumUserPages = 30535680;
            NumBoot1Pages = 8192;
            NumBoot2Pages = 8192;
            // Init copies these three values into Parameters as EnhUserDataAreaMaxSize,
            // HighCapWriteProtGroupeSize and HighCapEraseUnitSize.
            EnhanceUserAreaMaxSize = 621;
            HighCapWriteProtGroupeSize = 16;
            HighCapEraseUnitSize = 1;
            ChipId = new byte[] { 0x15, 0x00, 0x41, 0x57, 0x50, 0x44, 0x33, 0x52};
            EraseMethod = EmmcEraseMethod.NormalAndPhysicalErase;
            IoVoltage = SdVoltage.Low;
            PartNamesString = "KLMAG2WEPD-B031";
            DriverId = CalculateDriverId(DeviceId, Version, AlgoTypeVersion, AlgoFlavor);
            DriverFeature = "User Data Area, Boot Partition 1 & 2 and General User Partition 1 to 4, Boot Configuration, Reset Pin Configuration, Background Debug Operation, FW Config, PowerDown Notification";
            FootNotes = "Enable Erase for re-programming to re-enable SLC mode. Max Pre-Load-Data Size: 5GByte";
        }

        /// <summary>
        /// Order matters here. The eCSD object is initialised first. Parameters must exist before
        /// any operation is built, because each operation receives it. PowerUp, PowerDown and the
        /// first pre-region operation must exist before the erase and partition operations that
        /// take them.
        /// </summary>
        public override void Init()
        {
            // Create eCSD object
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

            // A TurboBoost license selects the HighSpeed clock, otherwise Standard is used; the
            // choice is then copied into Parameters.
            ClockSpeed = DoubleSpeedLicense ? SdClock.HighSpeed : SdClock.Standard;

            // Every field is copied from the algorithm's own properties except MaxPreLoadSize,
            // which starts at zero.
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
                MaxPreLoadSize = 0,
                InterfaceDriveStrength = InterfaceDriveStrength,
                BaseAlgoRef = this,
            };

            // User and the four general partitions are always created at NumUserPages. The boot
            // regions exist only when their page count is nonzero, so every later use of Boot1 or
            // Boot2 is guarded by the same test.
            User = new MemoryRegionV3("User Data Area", NumUserPages, PageSize, StartPage, BlankState, MinimumProgrammingPageSize4K, false, 0);
            if (NumBoot1Pages != 0)
                Boot1 = new EmmcBoot1MemoryRegion("Boot Area Partition 1", NumBoot1Pages, PageSize, StartPage, BlankState, MinimumProgrammingPageSize4K, false, 0);
            if (NumBoot2Pages != 0)
                Boot2 = new EmmcBoot2MemoryRegion("Boot Area Partition 2", NumBoot2Pages, PageSize, StartPage, BlankState, MinimumProgrammingPageSize4K, false, 0);

            // Create GP1-GP4 subRegion
            // GP1-GP4 size, default is equal to User Data Area size, user can use ECSD to configure the size
            GeneralUser1 = new EmmcGeneralUser1MemoryRegion("General User Partition 1 (max. size)", NumUserPages, PageSize, StartPage, BlankState, MinimumProgrammingPageSize4K, false, 0);
            GeneralUser2 = new EmmcGeneralUser2MemoryRegion("General User Partition 2 (max. size)", NumUserPages, PageSize, StartPage, BlankState, MinimumProgrammingPageSize4K, false, 0);
            GeneralUser3 = new EmmcGeneralUser3MemoryRegion("General User Partition 3 (max. size)", NumUserPages, PageSize, StartPage, BlankState, MinimumProgrammingPageSize4K, false, 0);
            GeneralUser4 = new EmmcGeneralUser4MemoryRegion("General User Partition 4 (max. size)", NumUserPages, PageSize, StartPage, BlankState, MinimumProgrammingPageSize4K, false, 0);

            // User is added first, followed by any boot regions and then the four general
            // partitions.
            MemoryRegions.Add(User);
            if (NumBoot1Pages != 0)
                MemoryRegions.Add(Boot1);
            if (NumBoot2Pages != 0)
                MemoryRegions.Add(Boot2);

            MemoryRegions.Add(GeneralUser1);
            MemoryRegions.Add(GeneralUser2);
            MemoryRegions.Add(GeneralUser3);
            MemoryRegions.Add(GeneralUser4);


            PowerUp = new EmmcPowerUpOperation(SdApi, Parameters);

            PowerDown = new EmmcPowerDownOperation(SdApi, Parameters);

            // The init-card operation becomes PreRegionOperations[0], which the erase and
            // partition-config operations receive; adding another operation before it would hand
            // them a different one.
            PreRegionOperations.Add(new EmmcInitCardOperation(SdApi, Parameters, EmmcEcsd));

            PreRegionOperations.Add(new EmmcAlgo500ReadEcsd(SdApi, Parameters, EmmcEcsd));

            PreRegionOperations.Add(new EmmcAlgo500IdCheckOperation(SdApi, Parameters, EmmcEcsd, null));


            // Erase operation (full)
            EraseOperation = new EmmcAlgo500EraseOperationFull(SdApi, Parameters, EmmcEcsd, EraseMethod, PowerDown, PowerUp, PreRegionOperations[0]);

            //Set 2 Pre-Region Operations
            PreRegionOperationsSet2.Add(new Emmc450Ecsd52_136_156PartitionConfig(SdApi, Parameters, EmmcEcsd, PowerDown, PowerUp,
                PreRegionOperations[0]));

            PreRegionOperationsSet2.Add(new EmmcEcsd162ResetPinConfig(base.SdApi, Parameters, base.EmmcEcsd));

            PreRegionOperationsSet2.Add(new EmmcEcsd163BkopsEnable(base.SdApi, Parameters, base.EmmcEcsd));

            PreRegionOperationsSet2.Add(new EmmcEcsd169FwConfig(base.SdApi, Parameters, base.EmmcEcsd));

            PreRegionOperationsSet2.Add(new EmmcEcsd177_178_179BootConfig(base.SdApi, Parameters, base.EmmcEcsd));

            // This image-size check sits in set 2, the list that Validate passes to
            // ProvideDataToPreRegionOperation together with the image page count.
            PreRegionOperationsSet2.Add(new EmmcCheckImagesSizes(SdApi, Parameters, EmmcEcsd));

            PreRegionOperationsSet2.Add(new EmmcPowerDownNotificationSetup(SdApi, Parameters, EmmcEcsd));


            // Slice based operations
            User.Operations.Add(new EmmcWriteOperation(base.SdApi, Parameters, 0));
            // Each region receives write, read and verify operations in that order; only the user
            // write operation takes an extra 0 argument.
            User.Operations.Add(new EmmcReadOperation(SdApi, Parameters));
            User.Operations.Add(new EmmcVerifyOperation(SdApi, Parameters));
            if (NumBoot1Pages != 0)
                Boot1.Operations.Add(new EmmcBoot1WriteOperation(SdApi, Parameters));
            if (NumBoot1Pages != 0)
                Boot1.Operations.Add(new EmmcBoot1ReadOperation(SdApi, Parameters));
            if (NumBoot1Pages != 0)
                Boot1.Operations.Add(new EmmcBoot1VerifyOperation(SdApi, Parameters));
            if (NumBoot2Pages != 0)
                Boot2.Operations.Add(new EmmcBoot2WriteOperation(SdApi, Parameters));
            if (NumBoot2Pages != 0)
                Boot2.Operations.Add(new EmmcBoot2ReadOperation(SdApi, Parameters));
            if (NumBoot2Pages != 0)
                Boot2.Operations.Add(new EmmcBoot2VerifyOperation(SdApi, Parameters));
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


            // After the regions, set 2 adds the CRC, power-down notification and final eCSD read
            // operations in this order.
            PostRegionOperationsSet2.Add(new EmmcStandAloneCrc(base.SdApi, Parameters, base.EmmcEcsd));
            PostRegionOperationsSet2.Add(new EmmcPowerDownNotification(SdApi, Parameters, EmmcEcsd));
            PostRegionOperationsSet2.Add(new EmmcReadFinalEcsd(SdApi, Parameters, EmmcEcsd));
        }

        /// <summary>
        /// Returns true when any check finds a problem. Each later check still runs after an
        /// earlier one fails, so all errors are gathered in one pass.
        /// </summary>
        public override bool Validate(ref Collection<DriverValidationError> errors)
        {
            bool retVal = OverallValidate(ref errors);

            // Any EmmcVersion other than eMMC500 is rejected with InvalidVersionSetting.
            if (EmmcVersion != eMMCVersionType.eMMC500)
            {
                errors.Add(new DriverValidationError(DriverValidationErrorType.InvalidVersionSetting,
                    "This Algo supports only version eMMC 5.00 "));
                retVal = true;
            }

            // If the operation set is validated then see if we have any images loaded to program,
            // if so we will check them by completing algo chain set 2
            StoreCurrentImageSizes(MemoryRanges, PageSize);

            // Records how many pages that need to be filled in boot and user region i.e. all 000000s then xxxx real data then all 0000s
            long dataToLoad = MemoryRanges.Where(range => range.MemoryRegionIndex == 0)
                .Sum(range => range.SubRangeIndexes.Sum(t => t.ByteLength));
            // dataToLoad adds the sub-range byte lengths, while sumOfDataLength adds whole range
            // lengths; both count only ranges with MemoryRegionIndex 0. Example: one 1048576-byte
            // range holding sub-ranges of 4096 and 8192 bytes gives 12288 and 1048576.
            long sumOfDataLength = MemoryRanges.Where(range => range.MemoryRegionIndex == 0)
                .Sum(range => range.ByteLength);
           
            // Convert Byets to pages
            DataSizeInImages = dataToLoad / PageSize;
           
            // DataSizeInImages comes from integer division, so a partial page is dropped: with
            // PageSize 512, both 12288 and 12300 bytes give 24 pages. That count is handed to the
            // set 2 operations.
            if (ProvideDataToPreRegionOperation(ref errors, DataSizeInImages, PreRegionOperationsSet2))
            {
                retVal = true;
            }

            if (ValidateOperations(ref errors, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations, PostRegionOperationsSet2))
            {
                retVal = true;
            }

            // The pre-load limit check receives both byte totals and Parameters.
            if (MaxPreLoadDataSizeCheck(ref errors, dataToLoad, sumOfDataLength, Parameters))
            {
                retVal = true;
            }

            return retVal;
        }

        /// <summary>
        /// Recognises only algo_read and algo_lfm; any other command is answered with unknown
        /// command and changes nothing.
        /// </summary>
        public override string Put(string cmd)
        {
            Logger.Info($"Dut {DutId}: AlgoEmmc500SamTlc --> Put(string cmd) is called with: '{cmd}'");
            string resultValue = "unknown command";

            // Both commands set JobType to Read and differ only in LoadType. The parameters are
            // changed before the command is handed down to all four operation lists, and their
            // combined result is returned.
            if (cmd == "algo_read")
            {
                Logger.Info("  ALGO --> Setup Algo for device 'Read' operation");
                Parameters.JobType = EcsdJobOperation.Read;
                Parameters.LoadType = LoadOperationFlag.Read;
                resultValue = HandDownStringCommand(cmd, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations, PostRegionOperationsSet2);
            }

            if (cmd == "algo_lfm")
            {
                Logger.Info("  ALGO --> Setup Algo for 'Load from Master' device read operation");
                Parameters.JobType = EcsdJobOperation.Read;
                Parameters.LoadType = LoadOperationFlag.LoadFromMaster;
                resultValue = HandDownStringCommand(cmd, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations, PostRegionOperationsSet2);
            }

            return resultValue;
        }

    }
}
