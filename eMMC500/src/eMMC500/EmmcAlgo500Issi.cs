/*
 * Sets up an eMMC 5.00 programming algorithm for one ISSI part. The constructor fixes the device's
 * geometry, IDs and help text. Init turns those values into a shared Parameters object, the memory
 * regions and ordered lists of operations, and every operation receives Parameters and SdApi.
 * Validate checks the job and measures the user-area image, then passes that size to the
 * configuration operations and the pre-load limit check. Put later switches Parameters into a read
 * job. Init must run before Validate or Put, because both use Parameters and the operation lists
 * it builds.
 */
using AlgoFoundation;
using Emmc450;
using eMMC;
using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface.Driver;
using SdPhy;
using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace Emmc500
{
    public class EmmcAlgo500Issi : EmmcAlgo500
    {
        /// <summary>
        /// Assigns only fixed values. Fields that other assignments depend on come first: DriverId
        /// needs DeviceId, and FootNotes needs MaxPreLoadingDataSize.
        /// </summary>
        public EmmcAlgo500Issi()
        {
            PsaSupportEnabled = true;
            Keywords = "eMMC 5.00";
            DeviceId = 0x5966;
            MemorySize = "4GByte";  // { 2GByte, 4GByte, 8GByte, 16GByte, 32GByte }
            Manufacturer = ManufacturerList.Issi;
            DeviceMenuName = "IS21ES04G-JQ";
            DevicePackage = "FBGA100";
            AdapterListString = "110006,310006";

            // Memory information
            MinimumProgrammingPageSize = 16384; // Entire Page - Choice of the manufacturer
            // Worked number: 3784704 is about 49.6% of NumUserPages (0x748800 = 7636992), which
            // matches the "~50%" stated in FootNotes.
            MaxPreLoadingDataSize = 3784704 ;
            NumUserPages = 0x748800;
            // 0x1000 = 4096 pages for each boot partition. A non-zero count is what makes Init
            // create and register the boot regions.
            NumBoot1Pages = 0x1000;
            NumBoot2Pages = 0x1000;
            EnhanceUserAreaMaxSize = 233;
            HighCapWriteProtGroupeSize = 16;
            HighCapEraseUnitSize = 1;
            ChipId = new Byte[] { 0x9D, 0x00, 0x49, 0x53, 0x30, 0x30, 0x34, 0x47 }; // IS21ES04G-JQ
            EraseMethod = EmmcEraseMethod.EraseMethod4;
            IoVoltage = SdVoltage.High;
            PartNamesString = "IS21ES04G-JQ,IS22ES04G-JQ";

            // Must stay after the DeviceId assignment, because the ID is computed from it.
            DriverId = CalculateDriverId(DeviceId, Version, AlgoTypeVersion, AlgoFlavor);
            DriverFeature = "User Data Area, Boot Partition 1 & 2  and General User Partition 1 to 4, Boot Configuration, Reset Pin Configuration, Background Debug Operation, FW Config, PowerDown Notification";
            // The interpolation is evaluated once, here. 3784704 / (2 * 1024) = 1848 with integer
            // division, so the text shows 1848 MByte. Changing MaxPreLoadingDataSize later will
            // not update this string.
            FootNotes = $"Enable Erase for programming to get best device performance. \n\n" +
                        $"From factory the device will be in an automatic pre-programming mode - the chip is in pSLC mode.\n" +
                        $"In this mode the chip will allow pre-programming of up to 'Max Pre-Load-Data Size' of about ~50% of the user area size - {MaxPreLoadingDataSize / (2 * 1024) } MByte.\n" +
                        $"Note: This size will be reduced in case of setting up 'General User Partitions'. \n\n" +
                        $"A chip erase will allow to reprogram a previously programmed but it can not keep the device in pSLC mode.\n" +
                        $"The chip will switch to MLC mode once the amount of 'Max Pre-Load-Data Size' data has been programmed.\n\n" +
                        $"The chip will switch automatically from pSLC into MLC mode once the boundary of 'Max Pre-Load-Data Size' has been crossed. This is not reversible.\n\n" +
                        $"The manual PSA mode can be used to pre-program a device regardless of its current state (pSLC or MLC).\n"+
                        $"The manual PSA feature will switch the chip into pSLC mode for programming. \n" +
                        $"Re-programming is not possible with this feature, it can be used only once.\n" +
                        $"Note: The application host needs to set the chip back into Normal mode to finish the manual PSA process.";
        }

        public override void Init()
        {
            EmmcEcsd.Init();    // byte array size 512 bytes, activates additional size info in emmc strings

            // Splits the comma-separated strings from the constructor into lists, giving two
            // adapters and two part names here.
            AdapterIds = CreateAdapterListFromAdapterString(AdapterListString);
            PartNames = CreatePartNamesListFromPartNamesString(PartNamesString);

            if (DoubleSpeedLicense)
            {
                SdFpgaDesign.Logger.Info("TurboBoost license available");
            }
            else
            {
                SdFpgaDesign.Logger.Info("No TurboBoost license available.");
            }
            // Without the license the slow clock is used, and with it the standard clock. This
            // must happen before Parameters is built, because Parameters takes its ClockSpeed
            // value here.
            ClockSpeed = !DoubleSpeedLicense ? SdClock.Slow : SdClock.Standard;

            // Gathers every setting the operations need into one object that all of them receive.
            // BaseAlgoRef gives the operations a reference back to this algorithm.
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
                IoVoltage = IoVoltage,        // default: ~ 3.3V, 1800/3300 mV signaling
                IsHsType = IsHsType,        // default: high speed mode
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


            // The user region covers NumUserPages pages of PageSize each, starting at page 0.
            // MinimumProgrammingPageSize (16384) sets its programming granularity.
            User = new MemoryRegionV3("User Data Area",
                NumUserPages,
                PageSize,
                0,
                BlankState,
                MinimumProgrammingPageSize);

            // Boot1 is created only when its page count is non-zero. The same check guards its
            // registration and its operations further down, so any new use of Boot1 or Boot2 must
            // keep that guard, or it will touch a region that was never created.
            if (NumBoot1Pages != 0)
            {
                Boot1 = new EmmcBoot1MemoryRegion("Boot Area Partition 1",
                    NumBoot1Pages, // Use InitialMaxSize value for Max Size.  This allows page 0 operations
                    PageSize,       // BlockLength,
                    0,         // Why start at page 0 and not InitialMinSize?  resulting signature limits are different and page 0 operations do a complete r-m-w
                    BlankState,
                    MinimumProgrammingPageSize);
            }

            if (NumBoot2Pages != 0)
            {
                Boot2 = new EmmcBoot2MemoryRegion("Boot Area Partition 2",
                    NumBoot2Pages, // Use InitialMaxSize value for Max Size.  This allows page 0 operations
                    PageSize,       // BlockLength,
                    0,         // Why start at page 0 and not InitialMinSize?  resulting signature limits are different and page 0 operations do a complete r-m-w
                    BlankState,
                    MinimumProgrammingPageSize);
            }

            // Each general user partition is given NumUserPages as its size, which is the upper
            // bound the "(max. size)" label refers to, not a configured partition size.
            GeneralUser1 = new EmmcGeneralUser1MemoryRegion("General User Partition 1 (max. size)",
                NumUserPages,
                PageSize,
                0,
                BlankState,
                MinimumProgrammingPageSize);

            GeneralUser2 = new EmmcGeneralUser2MemoryRegion("General User Partition 2 (max. size)",
                NumUserPages,
                PageSize,
                0,
                BlankState,
                MinimumProgrammingPageSize);
            GeneralUser3 = new EmmcGeneralUser3MemoryRegion("General User Partition 3 (max. size)",
                NumUserPages,
                PageSize,
                0,
                BlankState,
                MinimumProgrammingPageSize);

            GeneralUser4 = new EmmcGeneralUser4MemoryRegion("General User Partition 4 (max. size)",
                NumUserPages,
                PageSize,
                0,
                BlankState,
                MinimumProgrammingPageSize);
            // User is added first. Validate selects the user image by MemoryRegionIndex == 0, so
            // changing this order would change which data Validate measures.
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
            // Power-up and power-down are built before the erase and partition-config operations
            // because both of those receive them.
            PowerUp = new EmmcPowerUpOperation(SdApi, Parameters);
            PowerDown = new EmmcPowerDownOperation(SdApi, Parameters);
            // PreRegionOperations[0] is the card-init operation, and it is passed to the erase and
            // partition-config operations. Inserting anything before it would hand them a
            // different operation.
            PreRegionOperations.Add(new EmmcInitCardOperation(SdApi, Parameters, EmmcEcsd));
            PreRegionOperations.Add(new EmmcAlgo500ReadEcsd(SdApi, Parameters, EmmcEcsd));
            PreRegionOperations.Add(new EmmcAlgo500IdCheckOperation(SdApi, Parameters, EmmcEcsd, null));
            // EraseMethod comes from the constructor (EraseMethod4).
            EraseOperation = new EmmcAlgo500EraseOperationFull(SdApi, Parameters, EmmcEcsd, EraseMethod, PowerDown, PowerUp, PreRegionOperations[0]);     // Note: PowerDown references are backup behavior if a user forgets to power-down the card between Erase and a following Ecsd Preregion operation //NONPSA
            // The second pre-region set holds the ECSD configuration steps in the order they
            // appear here. Validate passes these the image size in pages through
            // ProvideDataToPreRegionOperation.
            PreRegionOperationsSet2.Add(new Emmc450Ecsd52_136_156PartitionConfigSkipPreCheck(SdApi, Parameters, EmmcEcsd, PowerDown, PowerUp, PreRegionOperations[0]));
            PreRegionOperationsSet2.Add(new EmmcEcsd162ResetPinConfig(SdApi, Parameters, EmmcEcsd));
            PreRegionOperationsSet2.Add(new EmmcEcsd163BkopsEnable(SdApi, Parameters, EmmcEcsd));
            PreRegionOperationsSet2.Add(new EmmcEcsd169FwConfig(SdApi, Parameters, EmmcEcsd));
            PreRegionOperationsSet2.Add(new EmmcEcsd177_178_179BootConfig(SdApi, Parameters, EmmcEcsd));
            // This is the manual PSA step. PsaSupportEnabled is set to true in the constructor.
            PreRegionOperationsSet2.Add(new EmmcAlgo500NornetraPsaOperation(SdApi, Parameters, EmmcEcsd));
            PreRegionOperationsSet2.Add(new EmmcPowerDownNotificationSetup(SdApi, Parameters, EmmcEcsd));

            // Each region gets write, read and verify operations. The user write operation is the
            // only one given an extra argument, 0.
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

            // After the regions are processed the order is: CRC, return to normal mode, power-down
            // notification, and finally an ECSD read that sees the state after these steps.
            PostRegionOperationsSet2.Add(new EmmcStandAloneCrc(SdApi, Parameters, EmmcEcsd));
            PostRegionOperationsSet2.Add(new EmmcAlgo500PostProductStateAwarenessOperation(SdApi, Parameters, EmmcEcsd, 0));        // must set mode to normal before leaving //NONPSA
            PostRegionOperationsSet2.Add(new EmmcPowerDownNotification(SdApi, Parameters, EmmcEcsd));
            PostRegionOperationsSet2.Add(new EmmcReadFinalEcsd(SdApi, Parameters, EmmcEcsd));
        }

        /// <summary>
        /// Returns true when any error was recorded. Each check runs even after an earlier one
        /// fails, so all errors are collected in one pass.
        /// </summary>
        public override Boolean Validate(ref Collection<DriverValidationError> errors)
        {
            // Call the base class validation first to make sure there are no
            // checks being dropped due to the overriding of the Validate funct
            Boolean errPending = OverallValidate(ref errors);

            // Any other configured version is rejected, but validation still continues.
            if (EmmcVersion != eMMCVersionType.eMMC500)
            {
                errors.Add(new DriverValidationError((Int32)ValidationRule.DependantOperationSequence, $"This Algo supports only version eMMC 5.00 "));
                errPending = true;
            }

            // Image sizes are stored before the sums below read MemoryRanges.
            StoreCurrentImageSizes(MemoryRanges, PageSize);

            // In default case user = 0, other source for user can be set here
            Int64 dataSizeBytes = MemoryRanges.Where(range => range.MemoryRegionIndex == 0).Sum(range => range.SubRangeIndexes.Sum(t => t.ByteLength));
            // dataSizeBytes sums only the sub-ranges that actually hold data. testSizeBytes sums
            // the full length of each range. Both cover region 0, the user area, only.
            Int64 testSizeBytes = MemoryRanges.Where(range => range.MemoryRegionIndex == 0).Sum(range => range.ByteLength);
            // Integer division drops a trailing partial page. For example, with PageSize 512, 1000
            // data bytes give 1 page.
            DataSizeInImages = dataSizeBytes / PageSize;

            // This hands the page count to the partition, boot, PSA and other configuration steps
            // in the second set.
            if (ProvideDataToPreRegionOperation(ref errors, DataSizeInImages, PreRegionOperationsSet2))
            {
                errPending = true;
            }

            if (ValidateOperations(ref errors, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations, PostRegionOperationsSet2))
            {
                errPending = true;
            }

            // Receives both byte counts and Parameters, whose MaxPreLoadSize was copied from
            // MaxPreLoadingDataSize in Init.
            if (MaxPreLoadDataSizeCheck(ref errors, dataSizeBytes, testSizeBytes, Parameters))
            {
                errPending = true;
            }

            return errPending;
        }

        /// <summary>
        /// Only the exact, case-sensitive strings "algo_read" and "algo_lfm" are handled. Any other
        /// command leaves Parameters unchanged and returns "unknown command".
        /// </summary>
        public override string Put(string cmd)
        {
            SdFpgaDesign.Logger.Info($"Dut {DutId}: AlgoEmmc500 --> Put(string cmd) is called with: '{cmd}'");

            // Default return string
            String stringReturn = "unknown command";

            // The two checks are independent, but a command can equal only one string, so at most
            // one branch runs.
            if (cmd == "algo_read")
            {
                SdFpgaDesign.Logger.Info($"  ALGO --> Setup Algo for device 'Read' operation");
                // JobType Read keeps the ECSD-changing operations from writing during a read.
                // LoadType Read selects a direct read from the device.
                Parameters.JobType = EcsdJobOperation.Read;
                Parameters.LoadType = LoadOperationFlag.Read;
                // The reply comes from the operation lists via HandDownStringCommand, and that
                // reply replaces the default string.
                stringReturn = HandDownStringCommand(cmd, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations, PostRegionOperationsSet2);
            }

            if (cmd == "algo_lfm")
            {
                SdFpgaDesign.Logger.Info($"  ALGO --> Setup Algo for 'Load from Master' device read operation");
                // Same as algo_read, but LoadType LoadFromMaster selects the load-from-master path.
                Parameters.JobType = EcsdJobOperation.Read;
                Parameters.LoadType = LoadOperationFlag.LoadFromMaster;
                stringReturn = HandDownStringCommand(cmd, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations, PostRegionOperationsSet2);
            }
            // Returns the default text when no branch matched.
            return stringReturn;
        }
    }
}
