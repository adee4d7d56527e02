/*
 * Describes one eMMC 5.00 device and builds the sequence of operations used to program, read and
 * check it. The constructor fills in fixed device data. Init turns those settings into one shared
 * parameter object, the memory regions and ordered lists of operations that run before regions,
 * per region and after regions. Validate measures the user-area image in pages and pushes that
 * count into the second pre-region set before those operations validate themselves. Put switches
 * the shared parameters to read mode and passes the command down to every operation list.
 */
namespace Emmc500
{
    using AlgoFoundation;
    using DataIO.Viper.DriverBase;
    using DataIO.Viper.DriverBase.Driver;
    using DataIO.Viper.DriverInterface.Driver;
    using SdPhy;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;

    public class EmmcAlgo500 : Emmc450.EmmcAlgo450
    {

        public EmmcAlgo500()
        {
            // DriverId is computed from DeviceId further down, so DeviceId must be assigned before
            // that call.
            Name = "Standard 5.00 eMMC support";
            EmmcVersion = eMMC.eMMCVersionType.eMMC500;
            //Default NAND memory type settings as needed - Please keep in mind that some feature compatibility might be checked at validation phase.
            EmmcNandMemType = eMMC.EmmcNandMemoryType.TLCModeCapability;
            SkipClockPin = false;
            IncludeAllPartitionsInPsaSize = false;
            FullEnhancedFromFactory = false;
            Keywords = "eMMC 5.00";
            DeviceId = 0x8F96;
            MemorySize = "4GByte";
            Manufacturer = ManufacturerList.Toshiba;
            DeviceMenuName = "THGBMBG5D1KBAIT";
            DevicePackage = "WFBGA153";
            AdapterListString = "110009";
            MinimumProgrammingPageSize = 16384;
            MaxPreLoadingDataSize = 3866624;
            PsaSupportEnabled = false;

            // Sizes are counted in pages of PageSize bytes. MaxPreLoadingDataSize above uses the
            // same unit, since it is compared against NumUserPages and multiplied by PageSize.
            NumUserPages = 7733248;
            NumBoot1Pages = 4096;
            NumBoot2Pages = 4096;
            EnhanceUserAreaMaxSize = 472;
            HighCapWriteProtGroupeSize = 1;
            HighCapEraseUnitSize = 8;

            ChipId = new byte[] { 0x11, 0x00, 0x30, 0x30, 0x34, 0x47, 0x45, 0x30 };
            EraseMethod = eMMC.EmmcEraseMethod.EmmcSanitise;
            IoVoltage = SdVoltage.Low;

            PartNamesString = "THGBMBG5D1KBAIT";
            DriverId = CalculateDriverId(DeviceId, Version, AlgoTypeVersion, AlgoFlavor);
            DriverFeature = "User Data Area, Boot Partition 1 & 2 and General User Partition 1 to 4, Boot Configuration, Reset Pin Configuration, Background Debug Operation, FW Config, PowerDown Notification";

            // The size note is added only when a pre-load limit exists that is smaller than the
            // user area. With the values above, 3866624 * 100 / 7733248 gives ~50%. A 512-byte
            // page would give 3866624 * 512 / 1048576 = 1888 MByte. Both divisions are integer and
            // truncate.
            if (MaxPreLoadingDataSize == 0 || MaxPreLoadingDataSize == NumUserPages)
            {
                FootNotes = "Enable Erase for re-programming to get best device performance.";
            }
            else
            {
                FootNotes = string.Format("Enable Erase for re-programming to get best device performance. Max Pre-Load-Data Size: ~{0}% - {1} MByte.", MaxPreLoadingDataSize * 100 / NumUserPages, MaxPreLoadingDataSize * PageSize / (1024 * 1024));
            }
        }

        #region Supported Settings

        public bool SkipClockPin { get; set; }

        /// <summary>
        /// Held in pages, not bytes. Zero or a value equal to NumUserPages means no pre-load limit
        /// in the footnote and in MaxPreLoadDataSizeCheck.
        /// </summary>
        [Configurable("MAX PRELOAD DATA SIZE", ConfigurationAccess.Advanced, "eCSD[21:18] - HEX " , ConfigurationPresentation.HexInt)]
        public long MaxPreLoadingDataSize { get; set; }

        /// <summary>
        /// Set by Validate to the page count of the optimized user-area data; it is the value sent
        /// to the second pre-region set.
        /// </summary>
        [Configurable(ConfigurationAccess.Cookies)]
        public long DataSizeInImages { get; set; }

        [Configurable("PSA feature supported", ConfigurationAccess.Advanced, "This flag will Enable/Disable the PSA feature selection")]
        public bool PsaSupportEnabled { get; set; }

        [Configurable("PSA feature - Manual Only Flag", ConfigurationAccess.Advanced, "This flag will Enable/Disable the PSA Manual Only selection")]
        public bool PsaManualOnly { get; set; }

        [Configurable("PSA feature - Automatic Only Flag", ConfigurationAccess.Advanced, "This flag will Enable/Disable the PSA Automatic Only selection")]
        public bool PsaAutoOnly { get; set; }

        [Configurable(ConfigurationAccess.Cookies)]
        public bool EnforcedPsaFeature { get; set; }

        [Configurable("NAND Technology Type", ConfigurationAccess.SpecialFlags, "A selection for SLC / MLC or TLC")]
        public eMMC.EmmcNandMemoryType EmmcNandMemType { get; set; }

        public bool IncludeAllPartitionsInPsaSize { get; set; }

        public bool IncludeGeneralUserPartitionInPsaSize { get; set; }

        public bool FullEnhancedFromFactory { get; set; }

        public bool SupportsGeneralUserPartition { get; set; }

        #endregion

        #region Init

        /// <summary>
        /// Builds the whole run in a fixed order: parameters, then regions, then operation lists.
        /// Every operation shares the one Parameters instance, so later changes to it, such as
        /// those made by Put, are seen by all of them. Settings such as PsaSupportEnabled or the
        /// boot page counts are read only here; changing them afterwards needs another Init.
        /// </summary>
        public override void Init()
        {
            // The ECSD object is reset before any operation that receives it is created.
            EmmcEcsd.Init();
            AdapterIds = CreateAdapterListFromAdapterString(AdapterListString);

            PartNames = CreatePartNamesListFromPartNamesString(PartNamesString);

            InitFpgaParameter(DoubleSpeedLicense);
            // Prepare default values of device specific parameters
            Parameters = new eMMC.EmmcParameters
            {
                SdHc = SdHc,
                PageSize = PageSize,
                DataWidth = (SdPhy.SdDataWidth)this.DataWidth,
                DataMode = DataMode,
                ClockSpeed = ClockSpeed,               
                InitTimeoutMs = this.InitTimeoutMs,
                BusyTimeoutMs = this.BusyTimeoutMs,
                Simulate = SimulateDevice,
                IoVoltage = this.IoVoltage,
                IsHsType = this.IsHsType,
                ChipId = base.ChipId,
                BlankState = this.BlankState,
                NumUserPages = this.NumUserPages,
                NumBoot1Pages = this.NumBoot1Pages,
                NumBoot2Pages = this.NumBoot2Pages,
                EraseTimeoutMs = this.EraseTimeoutMs,
                DutId = this.DutId,
                JobType = this.EcsdJobOperation,
                EmmcVersion = EmmcVersion,
                EmmcMemoryType = EmmcNandMemType,
                EnhUserDataAreaMaxSize = EnhanceUserAreaMaxSize,
                HighCapWriteProtGroupeSize = HighCapWriteProtGroupeSize,
                HighCapEraseUnitSize = HighCapEraseUnitSize,
                MaxPreLoadSize = MaxPreLoadingDataSize,
                WriteReliabilitySettingDefaultValue = WriteReliabilitySettingDefaultValue,
                InterfaceDriveStrength = InterfaceDriveStrength,
                BaseAlgoRef = this,
            };

            // Boot regions exist only when their page count is nonzero; otherwise Boot1 and Boot2
            // stay unassigned here. Every later use of them sits behind the same check. Each
            // general user region is given the full user page count as its largest possible size.
            User = new MemoryRegionV3("User Data Area", NumUserPages, PageSize, 0, BlankState, MinimumProgrammingPageSize, false, 0);
            if (NumBoot1Pages != 0)
            {
                Boot1 = new eMMC.EmmcBoot1MemoryRegion("Boot Area Partition 1", NumBoot1Pages, PageSize, 0, BlankState, MinimumProgrammingPageSize, false, 0);
            }
            if (NumBoot2Pages != 0)
            {
                Boot2 = new eMMC.EmmcBoot2MemoryRegion("Boot Area Partition 2", NumBoot2Pages, PageSize, 0, BlankState, MinimumProgrammingPageSize, false, 0);
            }
            GeneralUser1 = new eMMC.EmmcGeneralUser1MemoryRegion("General User Partition 1 (max. size)", NumUserPages, PageSize, 0, BlankState, MinimumProgrammingPageSize, false, 0);
            GeneralUser2 = new eMMC.EmmcGeneralUser2MemoryRegion("General User Partition 2 (max. size)", NumUserPages, PageSize, 0, BlankState, MinimumProgrammingPageSize, false, 0);
            GeneralUser3 = new eMMC.EmmcGeneralUser3MemoryRegion("General User Partition 3 (max. size)", NumUserPages, PageSize, 0, BlankState, MinimumProgrammingPageSize, false, 0);
            GeneralUser4 = new eMMC.EmmcGeneralUser4MemoryRegion("General User Partition 4 (max. size)", NumUserPages, PageSize, 0, BlankState, MinimumProgrammingPageSize, false, 0);

            // User is added first, which is why Validate finds user-area data under region index
            // 0.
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

            PowerUp = new eMMC.EmmcPowerUpOperation(base.SdApi, Parameters);
            PowerDown = new eMMC.EmmcPowerDownOperation(base.SdApi, Parameters);

            // Order matters: the card-init operation must stay at index 0, because the erase and
            // partition-config operations below take PreRegionOperations[0] together with the
            // power-down and power-up operations.
            PreRegionOperations.Add(new eMMC.EmmcInitCardOperation(base.SdApi, Parameters, EmmcEcsd));            
            PreRegionOperations.Add(new EmmcAlgo500ReadEcsd(base.SdApi, Parameters, EmmcEcsd));
            PreRegionOperations.Add(new EmmcAlgo500IdCheckOperation(base.SdApi, Parameters, EmmcEcsd, null));

            EraseOperation = new eMMC.EmmcAlgo500EraseOperationFull(base.SdApi, Parameters, EmmcEcsd, EraseMethod, PowerDown, PowerUp, PreRegionOperations[0]);

            PreRegionOperationsSet2.Add(new Emmc450.Emmc450Ecsd52_136_156PartitionConfig(base.SdApi, Parameters, EmmcEcsd, PowerDown, PowerUp, PreRegionOperations[0]));
            PreRegionOperationsSet2.Add(new eMMC.EmmcEcsd162ResetPinConfig(base.SdApi, Parameters, EmmcEcsd));
            PreRegionOperationsSet2.Add(new eMMC.EmmcEcsd163BkopsEnable(base.SdApi, Parameters, EmmcEcsd));
            PreRegionOperationsSet2.Add(new eMMC.EmmcEcsd169FwConfig(base.SdApi, Parameters, EmmcEcsd));

            PreRegionOperationsSet2.Add(new eMMC.EmmcEcsd177_178_179BootConfig(base.SdApi, Parameters, EmmcEcsd));
            PreRegionOperationsSet2.Add(new eMMC.EmmcCheckImagesSizes(base.SdApi, Parameters, EmmcEcsd));
            // The product state awareness operations, here and in the post-region list, are added
            // only when the flag is set at Init time.
            if (PsaSupportEnabled)
            {
                PreRegionOperationsSet2.Add(new EmmcAlgo500ProductStateAwarenessOperation(base.SdApi, Parameters, EmmcEcsd, false)); // Setttings specific to this operation
            }
            PreRegionOperationsSet2.Add(new eMMC.EmmcPowerDownNotificationSetup(base.SdApi, Parameters, EmmcEcsd));
            

            User.Operations.Add(new eMMC.EmmcWriteOperation(base.SdApi, Parameters, 0));
            User.Operations.Add(new eMMC.EmmcReadOperation(base.SdApi, Parameters));
            User.Operations.Add(new eMMC.EmmcVerifyOperation(base.SdApi, Parameters));
            if (NumBoot1Pages != 0)
            {
                Boot1.Operations.Add(new eMMC.EmmcBoot1WriteOperation (base.SdApi, Parameters));
                Boot1.Operations.Add(new eMMC.EmmcBoot1ReadOperation(base.SdApi, Parameters));
                Boot1.Operations.Add(new eMMC.EmmcBoot1VerifyOperation(base.SdApi, Parameters));
            }
            if (NumBoot2Pages != 0)
            {
                Boot2.Operations.Add(new eMMC.EmmcBoot2WriteOperation(base.SdApi, Parameters));
                Boot2.Operations.Add(new eMMC.EmmcBoot2ReadOperation(base.SdApi, Parameters));
                Boot2.Operations.Add(new eMMC.EmmcBoot2VerifyOperation(base.SdApi, Parameters));
            }
            GeneralUser1.Operations.Add(new eMMC.EmmcGeneralUser1WriteOperation(base.SdApi, Parameters));
            GeneralUser1.Operations.Add(new eMMC.EmmcGeneralUser1ReadOperation(base.SdApi, Parameters));
            GeneralUser1.Operations.Add(new eMMC.EmmcGeneralUser1VerifyOperation(base.SdApi, Parameters));
            GeneralUser2.Operations.Add(new eMMC.EmmcGeneralUser2WriteOperation(base.SdApi, Parameters));
            GeneralUser2.Operations.Add(new eMMC.EmmcGeneralUser2ReadOperation(base.SdApi, Parameters));
            GeneralUser2.Operations.Add(new eMMC.EmmcGeneralUser2VerifyOperation(base.SdApi, Parameters));
            GeneralUser3.Operations.Add(new eMMC.EmmcGeneralUser3WriteOperation(base.SdApi, Parameters));
            GeneralUser3.Operations.Add(new eMMC.EmmcGeneralUser3ReadOperation(base.SdApi, Parameters));
            GeneralUser3.Operations.Add(new eMMC.EmmcGeneralUser3VerifyOperation(base.SdApi, Parameters));
            GeneralUser4.Operations.Add(new eMMC.EmmcGeneralUser4WriteOperation(base.SdApi, Parameters));
            GeneralUser4.Operations.Add(new eMMC.EmmcGeneralUser4ReadOperation(base.SdApi, Parameters));
            GeneralUser4.Operations.Add(new eMMC.EmmcGeneralUser4VerifyOperation(base.SdApi, Parameters));
            // With PSA disabled, PostRegionOperations receives nothing from this method.
            if (PsaSupportEnabled)
            {
                PostRegionOperations.Add(new EmmcAlgo500PostProductStateAwarenessOperation(base.SdApi, Parameters, EmmcEcsd, 0));
            }

            PostRegionOperationsSet2.Add(new eMMC.EmmcStandAloneCrc(base.SdApi, Parameters, EmmcEcsd));
            PostRegionOperationsSet2.Add(new eMMC.EmmcPowerDownNotification(base.SdApi, Parameters, EmmcEcsd));
            PostRegionOperationsSet2.Add(new eMMC.EmmcReadFinalEcsd(base.SdApi, Parameters, EmmcEcsd));
            
        }
        #endregion

        #region Validation

        /// <summary>
        /// Returns true once any check has added an error. Steps run in a fixed order: overall
        /// validation, version check, image size capture, page count, handing that count to the
        /// second pre-region set, operation validation and the pre-load size check.
        /// </summary>
        public override bool Validate(ref Collection<DriverValidationError> errors)
        {
            bool retValue = OverallValidate(ref errors);
            if (EmmcVersion != eMMC.eMMCVersionType.eMMC500)
            {
                errors.Add(new DriverValidationError(DriverValidationErrorType.InvalidVersionSetting, "This Algo supports only version eMMC 5.00 "));
                retValue = true;
            }
            // Stored before the sizes below are summed, so the operations see the same image sizes
            // that Validate measures.
            StoreCurrentImageSizes(MemoryRanges, PageSize);

            // allDat sums the byte lengths of the sub-ranges inside each user-area range, which is
            // the data left after optimization. allFile sums the full range lengths as loaded from
            // file. The two differ when ranges hold gaps.
            long allDat = MemoryRanges.Where(range => range.MemoryRegionIndex == 0).Sum(range => range.SubRangeIndexes.Sum(t => t.ByteLength));
            long allFile = MemoryRanges.Where(range => range.MemoryRegionIndex == 0).Sum(range => range.ByteLength);
            // Integer division drops any partial last page. For example, 1000 bytes with a
            // 512-byte page count as 1 page.
            DataSizeInImages = allDat / PageSize;

            // Must run before ValidateOperations, so the second pre-region set already holds the
            // data size when it validates.
            if (ProvideDataToPreRegionOperation(ref errors, DataSizeInImages, PreRegionOperationsSet2)) retValue = true;

            if (ValidateOperations(ref errors, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations, PostRegionOperationsSet2))
            {
                retValue = true;
            }

            if (MaxPreLoadDataSizeCheck(ref errors, allDat, allFile, Parameters)) retValue = true;

            return retValue;
        }

        #endregion

        #region Put

        /// <summary>
        /// Recognizes only "algo_read" and "algo_lfm". Any other command is not passed on and
        /// returns "unknown command". Both commands set the job type to Read on the shared
        /// parameters and differ only in LoadType. The result is whatever the operation lists
        /// return for the command.
        /// </summary>
        public override string Put(string cmd)
        {
            SdFpgaDesign.Logger.Info("Dut {0}: AlgoEmmc500 --> Put(string cmd) is called with: '{1}'", DutId, cmd);
            string retValue = "unknown command";
            if (cmd == "algo_read")
            {
                SdFpgaDesign.Logger.Info("  ALGO --> Setup Algo for device 'Read' operation");
                Parameters.JobType = eMMC.EcsdJobOperation.Read;
                Parameters.LoadType = eMMC.LoadOperationFlag.Read;
                retValue = HandDownStringCommand(cmd, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations, PostRegionOperationsSet2);
            }
            if (cmd == "algo_lfm")
            {
                SdFpgaDesign.Logger.Info("  ALGO --> Setup Algo for 'Load from Master' device read operation");
                Parameters.JobType = eMMC.EcsdJobOperation.Read;
                Parameters.LoadType = eMMC.LoadOperationFlag.LoadFromMaster;
                retValue = HandDownStringCommand(cmd, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations, PostRegionOperationsSet2);
            }
            return retValue;
        }

        #endregion

        #region Helper

        /// <summary>
        /// Sends each operation in the list its own 12-byte buffer carrying the page count. A null
        /// reply is ignored, and so is an empty one. A reply whose first byte is nonzero adds an
        /// ImageData error and makes the method return true, but every operation is still called.
        /// </summary>
        public bool ProvideDataToPreRegionOperation(ref Collection<DriverValidationError> errors, long dataSize, IList<IRun> preSet2)
        {
            bool retValue = false;
            int numberOfOperations = preSet2.Count();
            SdFpgaDesign.Logger.Info(" Put Data - Data Image Size: 0x{0:X} in pages ", dataSize);
            for (int optnum = 0; optnum < numberOfOperations; optnum++)
            {
                // A new buffer is built for each operation, so changes one operation makes to its
                // buffer never reach the next.
                byte[] dat2put = new byte[12] { 1, 0, 0, 0, 0x0c, 0, 0, 0, 0x20, 0x33, 0, 0 };
                // Writes the low 32 bits of dataSize into bytes 8 to 11, least significant byte
                // first. For example, 0x1234 pages gives 0x34, 0x12, 0x00, 0x00. This replaces
                // whatever those positions held, and bits above 32 are dropped.
                for (int j = 0; j < 4; j++)
                {
                    dat2put[8 + j] = (byte)(dataSize >> (8 * j) & 0xFF);
                }
                byte[] dat = preSet2[optnum].PutData(dat2put);
                if (dat != null)
                {
                    SdFpgaDesign.Logger.Info(" Put Data - Operation number {0} - with result ", optnum);
                    if (dat.Length != 0 && dat[0] != 0)
                    {
                        errors.Add(new DriverValidationError(DriverValidationErrorType.ImageData, "Error while placing data insite Pre-Region Operation"));
                        retValue = true;
                    }
                }
            }
            return retValue;
        }

        /// <summary>
        /// This error fires if the data to load into a MMC goes beyond what is supported by the device.
        /// </summary>
        /// <param name="errors">The list of validation errors.</param>
        /// <param name="allDatSize">Data Size in Total.</param>
        /// <param name="allFileSize">File Size in Total.</param>
        public bool MaxPreLoadDataSizeCheck(ref Collection<DriverValidationError> errors, long allDatSize, long allFileSize, eMMC.EmmcParameters parameters)
        {
            // Only the first branch, a limit larger than the user area, makes the method return
            // true. The exact-limit and over-limit cases add entries to errors but still return
            // false.
            bool retValue = false;

            // MaxPreLoadDataSizeCheck
            if (parameters.MaxPreLoadSize > parameters.NumUserPages)
            {
                string message = string.Format("Max Pre Loading Data Size('{0:X}') can not exceed the User Area Size('{1:X}')", parameters.MaxPreLoadSize, NumUserPages);
                errors.Add(new DriverValidationError(DriverValidationErrorType.SettingParameter, message));
                retValue = true;
            }
            else if (parameters.MaxPreLoadSize != parameters.NumUserPages && parameters.MaxPreLoadSize > 0)
            {
                // Data is compared in whole pages via integer division. With a 3866624-page limit,
                // data of exactly 3866624 pages adds the Reserved-type info entry. Data below the
                // next full page above the limit adds no note.
                if ((allDatSize / parameters.PageSize) == parameters.MaxPreLoadSize)
                {
                    string message = string.Format("Info: The data added in the 'User Data Area' reached exact the limit of the eMMC device 'Max PreLoading Data Size' of: 0x{0:X}.", PageSize * parameters.MaxPreLoadSize);
                    errors.Add(new DriverValidationError(DriverValidationErrorType.Reserved, message ));
                }
                if ((allDatSize / parameters.PageSize) > parameters.MaxPreLoadSize)
                {
                    // When optimization shrank the data, the note gives both the file size and the
                    // optimized size. Otherwise it gives one size. The limit appears in bytes, as
                    // pages times PageSize.
                    if (allDatSize != allFileSize)
                    {
                        string message = string.Format("Note: The data added in the 'User Data Area' (size from file(s): 0x{0:X}, optimized data size: 0x{1:X}) will exceed the eMMC device 'Max PreLoading Data Size' of: 0x{2:X}.", allFileSize, allDatSize, parameters.PageSize * parameters.MaxPreLoadSize);
                        errors.Add(new DriverValidationError(DriverValidationErrorType.SettingParameter, message));
                    }
                    else
                    {
                        string message = string.Format("Note: The data added in the 'User Data Area' (size: 0x{0:X}) will exceed the eMMC device 'Max PreLoading Data Size' of: 0x{1:X}.", allDatSize, parameters.PageSize * parameters.MaxPreLoadSize);
                        errors.Add(new DriverValidationError(DriverValidationErrorType.SettingParameter, message));
                    }
                }
            }

            return retValue;
        }
        #endregion
    }
}
