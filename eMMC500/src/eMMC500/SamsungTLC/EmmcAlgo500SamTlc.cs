/*
 * Configures one eMMC 5.00 TLC device profile and wires the operations that program it. The
 * constructor only fills fixed device constants such as page counts, timeouts, bus settings and
 * the packed DriverId. Init copies those constants into one EmmcParameters object handed to every
 * operation, builds the memory regions, and fills the pre-region, per-region and post-region
 * operation lists in a fixed order. Validate pushes the User Data Area image size into each
 * pre-region operation, runs their own checks and compares the image with the pre-load limit. Put
 * and HandDownStringCommand set Parameters and fan two string commands out to the operations, so
 * both Validate and Put rely on Init having run first.
 */
namespace Emmc500.SamsungTLC
{
    using System;
    using System.Collections.ObjectModel;
    using System.Linq;
    using AlgoFoundation;
    using Emmc450;
    using DataIO.Viper.DriverBase.Driver;
    using DataIO.Viper.DriverInterface.Driver;
    using eMMC;
    using Sd;

    // This is the Algo for Samsung TLC 32.0G.
    public class EmmcAlgo500SamTlc : EmmcAlgo500
    {
        /// <summary>
        /// Initializes a new instance of the EmmcAlgo500SamTlc class.
        /// </summary>
        public EmmcAlgo500SamTlc()
        {
            // The constructor does no device I/O; Init reads these values later, so changing one
            // here only takes effect on the next Init.
            this.ReleaseStatus = DriverReleaseStatus.Released;
            this.Name = "Standard 5.00 eMMC support";
            this.EmmcVersion = eMMCVersionType.eMMC500;

            this.AlgoFlavor = 0x00;                                   // Is used to specify certain derivative of the algo e.g for specific material or test interface configuration;
            this.EmmcNandMemType = EmmcNandMemoryType.TLCModeCapability;
            this.AlgoTypeVersion = 0x08;
            this.Version = 1;

            this.Keywords = "eMMC 5.00";
            //  Samsung TLC 32.0G:
            this.DeviceId = 0x9750;

            // A display string only; the real capacity comes from NumUserPages times PageSize.
            this.MemorySize = "32GByte";

            this.Manufacturer = ManufacturerList.Toshiba;
            this.DeviceMenuName = "THGBMBG8D4KBAIR";
            this.DevicePackage = "VFBGA153";
            this.AdapterListString = "110008,310008";
            // Handed to the User and boot regions in Init as their minimum programming unit.
            this.MinimumProgrammingPageSize = 0x00020000;    // 128K

            // Counted in pages, not bytes. Validate compares it with NumUserPages and with the
            // image size in pages. Here 0xE90000 is below 0x03A3E000, so Validate takes the
            // limit-check branch rather than the error branch.
            this.MaxPreLoadingDataSize = 0xE90000;

            // With PageSize 512, 61071360 pages give 31268536320 bytes of User Data Area; the same
            // count sizes the User region and each optional general purpose region.
            this.NumUserPages = 0x03A3E000;       // (61071360 pages in dec.)
            // A non-zero count makes Init create, register and equip Boot1; 8192 pages × 512 bytes
            // = 4194304 bytes.
            this.NumBoot1Pages = 0x00002000;          // (8192 pages in dec.)
            // Same rule as Boot1: zero here would drop the Boot2 region and all its operations.
            this.NumBoot2Pages = 0x00002000;          // (8192 pages in dec.)

            // Passed through unchanged as Parameters.EnhUserDataAreaMaxSize.
            this.EnhanceUserAreaMaxSize = 1864;

            // Both high-capacity sizes are copied into Parameters in Init and are not used
            // elsewhere in this class.
            this.HighCapWriteProtGroupeSize = 2;           // (2 multiplicator)
            this.HighCapEraseUnitSize = 8;

            // Reaches the operations only through Parameters.ChipId.
            this.ChipId =
                new byte[] { 0x11, 0x00, 0x30, 0x33, 0x32, 0x47, 0x45, 0x34 }; // ASCII: 032GE4	  

            // Given to the erase pre-region operation in Init.
            this.EraseMethod = EmmcEraseMethod.DevSpecific;

            // This option is used to setup the IO Voltage used during the communication to the device
            this.IoVoltage = SdPhy.SdVoltage.Low;

            this.PartNamesString = "THGBMBG8D4KBAIR";

            // Packs fields at fixed bit offsets: DeviceId × 2^40, Version × 2^32, AlgoTypeVersion
            // × 2^20, AlgoFlavor × 2^8. For 0x9750, 1, 0x08 and 0x00 this gives 0x97500000000000 +
            // 0x100000000 + 0x800000 = 0x97500100800000. The fields stay apart only while Version
            // fits 8 bits and AlgoTypeVersion and AlgoFlavor fit 12 bits each.
            this.DriverId = (this.DeviceId * 0x0000010000000000UL) + (this.Version * 0x0000000100000000UL) +
                (this.AlgoTypeVersion * 0x0000000000100000UL) + (this.AlgoFlavor * 0x0000000000000100UL);
            this.DriverFeature = "User Data Area, Boot Partition 1 & 2 and Boot Configuration, Reset "
                + "Pin Configuration, Background Debug Operation";
            this.IsEmmc = true;
            // Copied into Parameters.IsHsType in Init.
            this.IsHsType = false;

            this.FootNotes = "Enable Erase for re-programming to get best device performance";


            // Additional eMMC parameter settings :
            this.SdHc = true;

            // General Purpose User Partition 1-4 enabling
            this.GeneralUserPartition1Enabled = false;
            this.GeneralUserPartition2Enabled = false;
            this.GeneralUserPartition3Enabled = false;
            this.GeneralUserPartition4Enabled = false;

            // Timeout Settings
            this.InitTimeoutMs = 2000;                   // Timeout in ms for card init operation
            this.BusyTimeoutMs = 1000;                    // Timeout in ms for busy operation
            // 90 seconds, copied into Parameters for the erase work.
            this.EraseTimeoutMs = 90000;

            // Bytes per page. Validate divides byte totals by it to get pages, and Init uses it as
            // the page size of every region.
            this.PageSize = 512;

            // This options are used for pre-boot setup :
            this.DataWidth = 8;
            this.DataMode = SdPhy.SdDataMode.SdrMode;           // SDR, DDR, HS type ( = Sdr)
            this.ClockSpeed = SdPhy.SdClock.Standard;     // 100k...52M Clock - possible

            // Left NotDefined, so Validate reports InvalidEcsdJobOperation until a job type is
            // chosen.
            this.EcsdJobOperation = EcsdJobOperation.NotDefined;

            this.BlanckCheck = false;
            // Copied into Parameters and into every region built in Init.
            this.BlankState = 0x00;

            // The ten lines match DataWidth 8: clock, command and eight data lines.
            this.PinResourceFilter = new[]
            {
                //// This pins (Lines) are active means used by the algo during the 
                //// memory test and can be included in the pin list
                "CLK", "CMD",
                "DATA0", "DATA1", "DATA2", "DATA3",
                "DATA4", "DATA5", "DATA6", "DATA7",
            };

            // One instance shared by every pre-region operation that takes an EmmcEcsd argument
            // and by the post-region notification, so they all work on the same ECSD state.
            this.EmmcEcsd = new EmmcEcsdAndCo();
            this.AlgoVersioning = new AlgoVersioning(); 
            this.AlgoPerformance = new AlgoPerformance();
        }

        /// <summary>
        /// Order matters here: EmmcEcsd.Init and Parameters come first because every operation
        /// below is built with them, and regions must exist before their operations are attached.
        /// </summary>
        public override void Init()
        {
            // Setup Memory Operations and Pre-/Post Operations
            this.EmmcEcsd.Init();

            // Both lists are built from the comma-separated strings set in the constructor.
            this.AdapterIds = this.CreateAdapterListFromAdapterString(this.AdapterListString);
            this.PartNames = this.CreatePartNamesListFromPartNamesString(this.PartNamesString);

            // Values are read from the properties at this moment, so later property changes are
            // not seen through these fields until Init runs again.
            this.Parameters = new EmmcParameters
            {
                // SD settings
                SdHc = this.SdHc,

                PageSize = this.PageSize,
                DataWidth = (SdPhy.SdDataWidth)this.DataWidth,
                DataMode = this.DataMode,
                ClockSpeed = this.ClockSpeed,

                InitTimeoutMs = this.InitTimeoutMs,
                BusyTimeoutMs = this.BusyTimeoutMs,
                Simulate = this.SimulateDevice,
                IoVoltage = this.IoVoltage,
                IsHsType = this.IsHsType,

                // Boot ChipID
                ChipId = this.ChipId,

                BlankState = this.BlankState,
                NumUserPages = this.NumUserPages,
                NumBoot1Pages = this.NumBoot1Pages,
                NumBoot2Pages = this.NumBoot2Pages,
                EraseTimeoutMs = this.EraseTimeoutMs,

                DutId = this.DutId,

                JobType = this.EcsdJobOperation,
                EmmcVersion = this.EmmcVersion,
                EmmcMemoryType = this.EmmcNandMemType,

                EnhUserDataAreaMaxSize = this.EnhanceUserAreaMaxSize,
                HighCapWriteProtGroupeSize = this.HighCapWriteProtGroupeSize,
                HighCapEraseUnitSize = this.HighCapEraseUnitSize,
                MaxPreLoadSize = 0,

                // General Purpose User Partition Sizes (in Bytes):
                GenPurposePartSize1 = 0,
                GenPurposePartSize2 = 0,
                GenPurposePartSize3 = 0,
                GenPurposePartSize4 = 0,
            };

            // The User Data Area is always created; it spans NumUserPages pages of PageSize bytes.
            this.User = new MemoryRegion(
                "User Data Area",
                this.NumUserPages,
                this.PageSize,
                0,
                this.BlankState,
                this.MinimumProgrammingPageSize,
                false,
                0);

            // For eMMC Chip without 'Boot Area Partition' make NumBootXPages = 0
            if (this.NumBoot1Pages != 0)
            {
                // Created only for a non-zero page count; the same test guards its registration
                // and its operations, so a null Boot1 is never touched.
                this.Boot1 = new EmmcBoot1MemoryRegion(
                 "Boot Area Partition 1",
                 this.NumBoot1Pages,
                 this.PageSize,
                 0,
                 this.BlankState,
                 this.MinimumProgrammingPageSize,
                 false,
                 0);
            }

            // Same guard as Boot1, repeated in all three later places that use Boot2.
            if (this.NumBoot2Pages != 0)
            {
                this.Boot2 = new EmmcBoot2MemoryRegion(
                  "Boot Area Partition 2",
                  this.NumBoot2Pages,
                  this.PageSize,
                  0,
                  this.BlankState,
                  this.MinimumProgrammingPageSize,
                  false,
                  0);
            }

            // General Purpose User Partition Memory Region ( 1-4)
            // For eMMC Chip do not make General Purpose User Partition available 
            // delete Partition by excluding the MemoryRegionCreation block statement or 
            // by setting value of PartitionEnabled to 'false'.
            
            if (this.GeneralUserPartition1Enabled) 
            {
                // Each general purpose region reuses NumUserPages as its page count, matching the
                // "(max. size)" label. All four are disabled by the constructor, so none is built
                // here.
                this.GeneralUser1 = new EmmcGeneralUser1MemoryRegion(
                    "General User Partition 1 (max. size)",
                    this.NumUserPages,
                    this.PageSize,
                    0,
                    this.BlankState);
            }

            if (this.GeneralUserPartition2Enabled)
            {
                this.GeneralUser2 = new EmmcGeneralUser2MemoryRegion(
                    "General User Partition 2 (max. size)",
                    this.NumUserPages,
                    this.PageSize,
                    0,
                    this.BlankState);
            }

            if (this.GeneralUserPartition3Enabled)
            {
                this.GeneralUser3 = new EmmcGeneralUser3MemoryRegion(
                "General User Partition 3 (max. size)",
                    this.NumUserPages,
                    this.PageSize,
                    0,
                    this.BlankState);
            } 

            if (this.GeneralUserPartition4Enabled)
            {
               this.GeneralUser4 = new EmmcGeneralUser4MemoryRegion(
                    "General User Partition 4 (max. size)",
                    this.NumUserPages,
                    this.PageSize,
                    0,
                    this.BlankState);
            }

            // User is added before the others; Validate filters ranges on MemoryRegionIndex 0 and
            // its messages treat that region as the User Data Area.
            this.MemoryRegions.Add(this.User);

            // Add Registers if existing
            if (this.NumBoot1Pages != 0)
            {
                this.MemoryRegions.Add(this.Boot1);
            }

            if (this.NumBoot2Pages != 0)
            {
                this.MemoryRegions.Add(this.Boot2);
            }

            // Add General Purpose User Partition 1-4
            if (this.GeneralUserPartition1Enabled)
            {
                this.MemoryRegions.Add(this.GeneralUser1);
            }

            if (this.GeneralUserPartition2Enabled)
            {
                this.MemoryRegions.Add(this.GeneralUser2);
            }
            
            if (this.GeneralUserPartition3Enabled)
            {
                this.MemoryRegions.Add(this.GeneralUser3);
            }
            
            if (this.GeneralUserPartition4Enabled)
            {
                this.MemoryRegions.Add(this.GeneralUser4);
            }

            // Setup global Pre/Post Destination Specific Operations.
            this.PowerUp = new EmmcPowerUpOperation(this.SdApi, this.Parameters);
            // PowerUp and PowerDown must exist before the erase and partition-config operations,
            // which take them as arguments.
            this.PowerDown = new EmmcPowerDownOperation(this.SdApi, this.Parameters);
            // The first three pre-region operations run in this order; index 1 ends up as
            // EmmcInitCardOperation.
            this.PreRegionOperations.Add(new EmmcAlgo500InitEcsdMask(this.SdApi, this.Parameters, this.EmmcEcsd));
            this.PreRegionOperations.Add(new EmmcInitCardOperation(this.SdApi, this.Parameters, this.EmmcEcsd));
            this.PreRegionOperations.Add(new EmmcAlgo500ReadEcsd(this.SdApi, this.Parameters, this.EmmcEcsd));
            this.PreRegionOperations.Add(new EmmcAlgo500IdCheckOperation(this.SdApi, this.Parameters, this.EmmcEcsd));
            // PreRegionOperations[1] is picked by position to give this operation the card-init
            // step, so inserting anything before EmmcInitCardOperation would hand it a different
            // operation.
            this.PreRegionOperations.Add(new EmmcAlgo500EraseOperation(
                this.SdApi,
                this.Parameters,
                this.EmmcEcsd,
                this.EraseMethod,
                this.PowerDown,
                this.PowerUp,
                this.PreRegionOperations[1]));
            // Also receives the card-init operation by index 1, so the same ordering rule applies.
            this.PreRegionOperations.Add(new Emmc450Ecsd52_136_156PartitionConfig(
                this.SdApi,
                this.Parameters,
                this.EmmcEcsd,
                this.PowerDown,
                this.PowerUp,
                this.PreRegionOperations[1]));
            // The remaining ECSD settings, then the high-speed switch, are appended in this order
            // and run after erase and partition configuration.
            this.PreRegionOperations.Add(new EmmcEcsd162ResetPinConfig(
                this.SdApi,
                this.Parameters,
                this.EmmcEcsd));

            this.PreRegionOperations.Add(new EmmcEcsd163BkopsEnable(
                this.SdApi,
                this.Parameters,
                this.EmmcEcsd));
            this.PreRegionOperations.Add(new EmmcEcsd177_178_179BootConfig(
                this.SdApi,
                this.Parameters,
                this.EmmcEcsd));
            this.PreRegionOperations.Add(new EmmcSetHighSpeedModeOperation(
                this.SdApi,
                this.Parameters,
                this.EmmcEcsd));

            // Set up Operations per Memory Region.
            this.User.Operations.Add(new EmmcWriteOperation(this.SdApi, this.Parameters));
            this.User.Operations.Add(new EmmcReadOperation(this.SdApi, this.Parameters));
            this.User.Operations.Add(new EmmcVerifyOperation(this.SdApi, this.Parameters));

            // Setup memory oparations for Registers
            if (this.NumBoot1Pages != 0)
            {
                // Boot regions use their own partition-specific write, read and verify classes
                // rather than the User ones.
                this.Boot1.Operations.Add(new EmmcBoot1WriteOperation(this.SdApi, this.Parameters));
                this.Boot1.Operations.Add(new EmmcBoot1ReadOperation(this.SdApi, this.Parameters));
                this.Boot1.Operations.Add(new EmmcBoot1VerifyOperation(this.SdApi, this.Parameters));
            }

            if (this.NumBoot2Pages != 0)
            {
                this.Boot2.Operations.Add(new EmmcBoot2WriteOperation(this.SdApi, this.Parameters));
                this.Boot2.Operations.Add(new EmmcBoot2ReadOperation(this.SdApi, this.Parameters));
                this.Boot2.Operations.Add(new EmmcBoot2VerifyOperation(this.SdApi, this.Parameters));
            }

            // Setup memory oparations for General Purpose User Partition 1-4
            if (this.GeneralUserPartition1Enabled)
            {
                // Reached only if GeneralUserPartition1Enabled is true, which also guarantees
                // GeneralUser1 was created above.
                this.GeneralUser1.Operations.Add(new EmmcGeneralUser1WriteOperation(this.SdApi, this.Parameters));
                this.GeneralUser1.Operations.Add(new EmmcGeneralUser1ReadOperation(this.SdApi, this.Parameters));
                this.GeneralUser1.Operations.Add(new EmmcGeneralUser1VerifyOperation(this.SdApi, this.Parameters));
            }

            if (this.GeneralUserPartition2Enabled)
            {
                this.GeneralUser2.Operations.Add(new EmmcGeneralUser2WriteOperation(this.SdApi, this.Parameters));
                this.GeneralUser2.Operations.Add(new EmmcGeneralUser2ReadOperation(this.SdApi, this.Parameters));
                this.GeneralUser2.Operations.Add(new EmmcGeneralUser2VerifyOperation(this.SdApi, this.Parameters));
            }
            
            if (this.GeneralUserPartition3Enabled)
            {
                this.GeneralUser3.Operations.Add(new EmmcGeneralUser3WriteOperation(this.SdApi, this.Parameters));
                this.GeneralUser3.Operations.Add(new EmmcGeneralUser3ReadOperation(this.SdApi, this.Parameters));
                this.GeneralUser3.Operations.Add(new EmmcGeneralUser3VerifyOperation(this.SdApi, this.Parameters));
            }

            if (this.GeneralUserPartition4Enabled)
            {
                this.GeneralUser4.Operations.Add(new EmmcGeneralUser4WriteOperation(this.SdApi, this.Parameters));
                this.GeneralUser4.Operations.Add(new EmmcGeneralUser4ReadOperation(this.SdApi, this.Parameters));
                this.GeneralUser4.Operations.Add(new EmmcGeneralUser4VerifyOperation(this.SdApi, this.Parameters));
            }

            // The only post-region operation; HandDownStringCommand also passes commands to it.
            this.PostRegionOperations.Add(new EmmcPowerDownNotification(this.SdApi, this.Parameters, this.EmmcEcsd));
        }

        /// <summary>
        /// Returns true when any error was added or any operation reported a change. The info and
        /// "Note" entries about the pre-load limit are added without setting the flag.
        /// </summary>
        public override bool Validate(ref Collection<DriverValidationError> errors)
        {
            // Error codes for DriverValidationError; GenericValidationError (0) is used only for
            // the informational message.
            const int InvalidEcsdJobOperation = 112;
            const int InvalidEmmcVersion = 111;
            const int InvalidPutData = 1000017;
            const int InvalidPreLoadDataSize = 1000018;
            const int GenericValidationError = 0;

            BasicSdDriver.Logger.Info(" Start Algo Validation ");
            // Set whenever a blocking error is found, and becomes the return value.
            bool valueChanged = false;

            // Check for valid eCSD processing operation:
            if (this.EcsdJobOperation == EcsdJobOperation.NotDefined)
            {
                errors.Add(new DriverValidationError(
                        InvalidEcsdJobOperation,
                        "eCSD operation setting - please select a valid Processing type for this job."));
                valueChanged = true;
            }

            // Guards against the version field being changed after construction.
            if (this.EmmcVersion != eMMCVersionType.eMMC500)
            {
                errors.Add(new DriverValidationError(
                        InvalidEmmcVersion,
                        "This Algo supports only version eMMC 5.00 "));
                valueChanged = true;
            }

            // Get amount of data defined from initial integration 
            // in Op#0 eg iIntgrtd + oIntgrtdFNM 
            var totalDataLength = this.MemoryRanges.Where(
                range => range.MemoryRegionIndex == 0).Sum(
                range => range.SubRangeIndexes.Sum(
                    t => t.ByteLength));

            // Both totals cover only ranges in region 0; with no such ranges each Sum yields 0, so
            // DataSizeInImages becomes 0.
            var totalRangeLength = this.MemoryRanges.Where(
                range => range.MemoryRegionIndex == 0).Sum(
                range => range.ByteLength);

            // Info for user for manual pre-loading in Vector-Dataview ( Tab: Partitions)
            this.DataSizeInImages = totalDataLength / this.PageSize;

            // Each pre-region operation is visited twice: first to receive the size, then to
            // validate.
            int poCount = this.PreRegionOperations.Count();
            BasicSdDriver.Logger.Info(" Put Data - Data Image Size: 0x{0:X} in pages ", this.DataSizeInImages);

            // A fresh buffer is built for each operation, so changes one operation makes to its
            // buffer cannot reach the next.
            for (int i = 0; i < poCount; i++)
            {
                byte[] optionCtrlPar = new byte[]
                {
                    0x01, 0x00, 0x00, 0x00, 0x0C, 0x00, 0x00, 0x00, 0x20, 0x33, 0x00, 0x00
                };

                for (int j = 0; j < 4; j++)
                {
                    // Writes DataSizeInImages little-endian into bytes 8 to 11, replacing the
                    // defaults there. For 0x12345 the bytes become 0x45, 0x23, 0x01, 0x00. Only
                    // the low 32 bits are kept.
                    optionCtrlPar[8 + j] = (byte)((this.DataSizeInImages >> (8 * j)) & 0xff);
                }

                var optionCtrlRes = this.PreRegionOperations[i].PutData(optionCtrlPar);

                // A null result means the operation did not respond to the data and is not an
                // error.
                if (optionCtrlRes != null)
                {
                    BasicSdDriver.Logger.Info(
                        " Put Data - Operation number {0} - with result ",
                        i);

                    // An empty result or a first byte of 0 counts as success; any other first byte
                    // adds InvalidPutData.
                    if (optionCtrlRes.Length > 0 && optionCtrlRes[0] != 0)
                    {
                        string err = string.Format("Error while placing data insite Pre-Region Operation");
                        errors.Add(new DriverValidationError(
                            InvalidPutData,
                            err));
                        valueChanged = true;
                    }
                }
            }

            // Runs only after every operation has its size, so each Validate sees the data placed
            // above.
            for (int poIndex = 0; poIndex < poCount; poIndex++)
            {
                bool isValueChanged = ((IOperation)this.PreRegionOperations[poIndex]).Validate(errors);
                if (isValueChanged)
                {
                    valueChanged = true;
                }
            }

            // A limit larger than the User Data Area is a blocking error, and the image checks
            // below are skipped.
            if (this.MaxPreLoadingDataSize > this.NumUserPages)
            {
                string err = string.Format(
                "Max Pre Loading Data Size('{0:X}') can not exceed the User Area Size('{1:X}')",
                this.MaxPreLoadingDataSize,
                this.NumUserPages);
                errors.Add(new DriverValidationError(
                    InvalidPreLoadDataSize,
                    err));
                valueChanged = true;
            }
            else if (this.MaxPreLoadingDataSize != this.NumUserPages && this.MaxPreLoadingDataSize > 0)
            {
                // Sizes are compared in whole pages by integer division, so 1000 bytes count as 1
                // page. This branch runs only when the limit is positive and differs from
                // NumUserPages. Exact equality adds only an informational entry.
                if (totalDataLength / this.PageSize == this.MaxPreLoadingDataSize)
                {
                    string err = string.Format(
                        "Info: The data added in the 'User Data Area' reached exact the limit of the "
                        + "eMMC device 'Max PreLoading Data Size' of: 0x{0:X}.",
                        this.PageSize * this.MaxPreLoadingDataSize);
                    errors.Add(new DriverValidationError(
                        GenericValidationError,
                        err));
                }

                // Going over the limit adds a note but does not set valueChanged, so it does not
                // by itself change the return value.
                if (totalDataLength / this.PageSize > this.MaxPreLoadingDataSize)
                {
                    // totalDataLength sums the sub-ranges, and totalRangeLength the whole ranges.
                    // When they differ, both are shown so the file size and the size actually
                    // loaded can be told apart.
                    if (totalDataLength != totalRangeLength)
                    {
                        // The limit is turned back into bytes as PageSize × MaxPreLoadingDataSize
                        // so it can be compared with the byte totals shown.
                        string err = string.Format(
                            "Note: The data added in the 'User Data Area' (size from file(s): 0x{0:X}, optimized "
                            + "data size: 0x{1:X}) will exceed the eMMC device 'Max PreLoading Data Size' "
                            + "of: 0x{2:X}.",
                            totalRangeLength,
                            totalDataLength,
                            this.PageSize * this.MaxPreLoadingDataSize);
                        errors.Add(new DriverValidationError(
                            InvalidPreLoadDataSize,
                            err));
                    }
                    else
                    {
                        string err = string.Format(
                            "Note: The data added in the 'User Data Area' (size: 0x{0:X}) will exceed the "
                            + "eMMC device 'Max PreLoading Data Size' of: 0x{1:X}.",
                            totalDataLength,
                            this.PageSize * this.MaxPreLoadingDataSize);
                        errors.Add(new DriverValidationError(
                            InvalidPreLoadDataSize,
                            err));
                    }
                }
            }

            // True if any blocking error was found or any pre-region operation reported a change.
            return valueChanged;
        }

        /// <summary>
        /// Distinguish between Manual / Embedded Mode and send additional Commands.
        /// </summary>
        /// <param name="cmd">Emmc_Devicename
        /// algo_read
        /// algo_lfm
        /// </param>
        /// <returns>string of ok/fail/result</returns>
        public override string Put(string cmd)
        {
            // Every call is logged with the DUT id, including unrecognised commands.
            BasicSdDriver.Logger.Info(
                "Dut {0}: AlgoEmmc500SamTlc --> Put(string cmd) is called with: '{1}'",
                this.DutId,
                cmd);

            // handle algo_read // ccu_t_t //
            string result = "unknown command";
            // Comparison is exact and case-sensitive. Any string other than "algo_read" or
            // "algo_lfm" returns "unknown command" without touching Parameters or any operation.
            if (cmd == "algo_read")
            {
                BasicSdDriver.Logger.Info("  ALGO --> Setup Algo for device 'Read' operation");
                // JobType is reset and LoadType set before the command is passed to the
                // operations.
                this.Parameters.JobType = eMMC.EcsdJobOperation.NotDefined;
                this.Parameters.LoadType = eMMC.LoadOperationFlag.Read;
                result = this.HandDownStringCommand(cmd);
            }

            // handle algo_lfm // ccu_t_t //
            if (cmd == "algo_lfm")
            {
                // Same path as "algo_read"; only the LoadType differs.
                BasicSdDriver.Logger.Info("  ALGO --> Setup Algo for 'Load from Master' device read operation");
                this.Parameters.JobType = eMMC.EcsdJobOperation.NotDefined;
                //// Temperatury Test errors: Changed from static LoadTypeManualOperation to LoadTypeEmbeddedOperation for LfM in ACC
                this.Parameters.LoadType = eMMC.LoadOperationFlag.LoadFromMaster;
                result = this.HandDownStringCommand(cmd);
            }

            // Either "unknown command" or the combined result from HandDownStringCommand.
            return result;
        }

        /// <summary>
        /// Folds the answers of all pre-region, then post-region, operations into one result. It
        /// starts as "unknown command", the first "ok" changes it to "ok", and "fail" sticks and
        /// ends both loops. Null and any other string are ignored. Answers null, "ok", "busy",
        /// "fail" give "unknown command", then "ok", "ok", "fail", and no later or post-region
        /// operation is called.
        /// </summary>
        private string HandDownStringCommand(string cmd)
        {
            string result = "unknown command";
            int poCount = this.PreRegionOperations.Count();
            // The result != "fail" test stops the loop as soon as an operation fails.
            for (int poIndex = 0; poIndex < poCount && result != "fail"; poIndex++)
            {
                string res = ((IOperation)this.PreRegionOperations[poIndex]).Put(cmd);
                if (res != null)
                {
                    // The if statement with '& unk' is used to keep return state 
                    // on 'fail' through complete pass sequenc
                    switch (res)
                    {
                        case "ok":
                            // Only changes "unknown command"; a later "ok" never clears an earlier
                            // "fail", because the loop has already ended by then.
                            if (result == "unknown command")
                            {
                                // Put set to okay
                                result = "ok";
                            }

                            break;
                        case "fail":
                            result = "fail";
                            break;
                    }
                }
            }

            // poCount is reused for the post-region list. Its loop also checks for "fail", so a
            // failure in the pre-region pass skips every post-region operation.
            poCount = this.PostRegionOperations.Count();
            for (int poIndex = 0; poIndex < poCount && result != "fail"; poIndex++)
            {
                string res = ((IOperation)this.PostRegionOperations[poIndex]).Put(cmd);
                if (res != null)
                {
                    // The number 'n' <> 'fail' or 'ok' means that the value
                    // is handed 'n' hand down to the next loop
                    switch (res)
                    {
                        case "ok":
                            if (result == "unknown command")
                            {
                                // Put set to okay
                                result = "ok";
                            }

                            break;
                        case "fail":
                            result = "fail";
                            break;
                    }
                }
            }

            // Returns "unknown command" if no operation answered "ok" or "fail".
            return result;
        }       
    }
}
