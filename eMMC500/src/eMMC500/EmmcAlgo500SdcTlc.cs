using System;
using System.Collections.ObjectModel;
using System.Linq;
using eMMC;
using Driver = DataIO.Viper.DriverInterface.Driver;
using Emmc450;

namespace Emmc500
{
    /// <summary>
    /// This Algo Dll is specific for the eMMC 5.00 device 
    /// Used by Sandisk
    /// </summary>
    public class EmmcAlgo500SdcTlc : EmmcAlgo500   
    {

        #region Constructor

        /// <summary>
        /// Sets up default parameters
        /// </summary>
        public EmmcAlgo500SdcTlc()
        {
            EmmcNandMemType = EmmcNandMemoryType.TLCModeCapability;

            // Passed to both TLC check operations; when true, a TLC status fails the job and an
            // image over the pre-loading limit fails validation.
            TlcStatusCheck = true;
            Keywords = "eMMC 5.00";

            //<<<<<Chip specific:

            DeviceId = 0x89DCu;
            MemorySize = "64GByte";
            Manufacturer = AlgoFoundation.ManufacturerList.SanDisk;

            // Device Marketing Name
            DeviceMenuName = "SDIN9DS2-64G";
            DevicePackage = "TFBGA153";

            AdapterListString = "110008,310008";
            // Used as the minimum programming unit of every region built in Init.
            MinimumProgrammingPageSize = 0x8000;

            // Limit in pages of PageSize bytes, not bytes; Validate compares it with the user
            // image size divided by PageSize and prints it multiplied by PageSize.
            MaxPreLoadingDataSize = 0x2676999;

            //<<<<<User (Page) Section:
            // eSDMT

            NumUserPages = 0x747C000;

            //<<<<<<Boot Operations (Area) Section with internal page size 512 bytes:
            // eSDMT 2-4KByte only for debug

            NumBoot1Pages = 128*32*2;   // 4MByte
            NumBoot2Pages = 128*32*2;   // 4MByte
    
            //Skip Enhance User Area:
            EnhanceUserAreaMaxSize = 0;

            HighCapWriteProtGroupeSize = 0x10;
            // Passed into Parameters unchanged; the value must fit the byte layout the shared ECSD
            // operations expect.
            HighCapEraseUnitSize = 0x01; // 0x01 = Or 1 [512KB] “High-Capacity Erase Unit Size

            // Compared by the ID check operation against the identification the device reports, so
            // it must match this exact part.
            ChipId = new byte[] { 0x45, 0x00, 0x44, 0x53, 0x32, 0x30, 0x36, 0x34 };

            //<<<<<eMMC specific:
            //(Configurations bits in brackets mean supported as of eMMC Specification 5.00)
            EraseMethod = EmmcEraseMethod.Arased;      // New 'High Capacity Erase Commands' method is supported
            IoVoltage = SdPhy.SdVoltage.Low;

            //<<<<<Flash strings for tester:

            //Full part names with picture code correctly placed
            PartNamesString = "SDIN9DS2-64G";
            // Depends on DeviceId and the version fields, so it must stay after DeviceId is set.
            DriverId = CalculateDriverId(DeviceId, Version, AlgoTypeVersion, AlgoFlavor);

            // Note: This is a short, user friendly description as to what the specific algo does
            DriverFeature = "User Data Area, Boot Partition 1 & 2 and General User Partition 1 to 4, " +
                            "Boot Configuration, Reset Pin Configuration, Background Debug Operation, FW Config, PowerDown Notification";

            FootNotes = "Enable Erase for programming to get best device performance";
        }

        /// <summary>
        /// The attribute exposes this flag to the user as a run option; its texts are what the user
        /// sees.
        /// </summary>
        [Driver.ProcessAttributes(
            "Auto SLC mode check - Status will be checked before and after proramming:",
            "'Auto SLC' vs 'TLC' mode check, The irreversible TLC mode is unsafe for pre programming",
            typeof(Driver.IRun))]
        public bool TlcStatusCheck { get; set; }

        #endregion


        #region Overridden Public  methods

        /// <summary>
        /// This is first one out of the gate, overrides the base class
        /// and continues down the chain until it gets to the base class
        /// </summary>
        public override void Init()
        {
            // ECSD storage is reset first because every operation built below shares this
            // instance.
            EmmcEcsd.Init();

            // Set the device's adapter ids using the adapter list string built from attributes
            AdapterIds = CreateAdapterListFromAdapterString(AdapterListString);
            // Built from the strings set in the constructor, so any change to those strings shows
            // up here on the next Init.
            PartNames = CreatePartNamesListFromPartNamesString(PartNamesString);

            // The licence only picks the clock speed and the log text; every other setting is the
            // same either way.
            if (DoubleSpeedLicense)
            {
                Logger.Info("TurboBoost license available");
            }
            else
            {
                Logger.Info("No TurboBoost license available.");
            }

            // Establish the speed (clock) ...
            ClockSpeed = DoubleSpeedLicense ? SdPhy.SdClock.HighSpeed : SdPhy.SdClock.Standard; // Full speed option

            // One Parameters object is shared by every operation, so a later change to it, such as
            // JobType in Put, reaches all of them.
            Parameters = new EmmcParameters
                                {
                                    // Algo host basics
                                    SdHc = SdHc,
                                    PageSize = PageSize,
                                    DataWidth = (SdPhy.SdDataWidth)DataWidth,
                                    DataMode = DataMode,
                                    ClockSpeed = ClockSpeed,
                                    InitTimeoutMs = InitTimeoutMs,
                                    BusyTimeoutMs = BusyTimeoutMs,

                                    // Special parameters for the SD Test driver
                                    Simulate = SimulateDevice,
                                    IoVoltage = (SdPhy.SdVoltage)IoVoltage,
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

                                    EmmcMemoryType = this.EmmcNandMemType,
                                    EnhUserDataAreaMaxSize = EnhanceUserAreaMaxSize,
                                    HighCapWriteProtGroupeSize = HighCapWriteProtGroupeSize,
                                    HighCapEraseUnitSize = HighCapEraseUnitSize,
                                    MaxPreLoadSize = MaxPreLoadingDataSize,
                                    InterfaceDriveStrength = InterfaceDriveStrength,
                                    BaseAlgoRef = this
                                };


            // Regions

            User = new DataIO.Viper.DriverBase.Driver.MemoryRegionV3("User Data Area", NumUserPages, PageSize, 0, BlankState, MinimumProgrammingPageSize, false, 0);

            // A boot region exists only when its page count is nonzero; the same test guards its
            // registration and its operations below, so all three checks must stay in step.
            if (NumBoot1Pages != 0)
            {
                Boot1 = new EmmcBoot1MemoryRegion("Boot Area Partition 1", NumBoot1Pages, PageSize, 0, BlankState, MinimumProgrammingPageSize, false, 0);
            }

            if (NumBoot2Pages != 0)
            {
                Boot2 = new EmmcBoot2MemoryRegion("Boot Area Partition 2", NumBoot2Pages, PageSize, 0, BlankState, MinimumProgrammingPageSize, false, 0);
            }

            // Each general partition is sized at the full user page count as an upper bound; the
            // real sizes come from the partition configuration.
            GeneralUser1 = new EmmcGeneralUser1MemoryRegion("General User Partition 1 (max. size)", NumUserPages, PageSize, 0, BlankState, MinimumProgrammingPageSize, false, 0);
            GeneralUser2 = new EmmcGeneralUser2MemoryRegion("General User Partition 2 (max. size)", NumUserPages, PageSize, 0, BlankState, MinimumProgrammingPageSize, false, 0);
            GeneralUser3 = new EmmcGeneralUser3MemoryRegion("General User Partition 3 (max. size)", NumUserPages, PageSize, 0, BlankState, MinimumProgrammingPageSize, false, 0);
            GeneralUser4 = new EmmcGeneralUser4MemoryRegion("General User Partition 4 (max. size)", NumUserPages, PageSize, 0, BlankState, MinimumProgrammingPageSize, false, 0);

            // Validate takes region index 0 as the user area, so User must stay the first region
            // added.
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

            // PowerDown and PowerUp are built before the erase and partition operations that take
            // them as arguments.
            PowerUp = new EmmcPowerUpOperation(SdApi, Parameters);
            PowerDown = new EmmcPowerDownOperation(SdApi, Parameters);

            //Pre-Region Operations ...
            PreRegionOperations.Add(new EmmcInitCardOperation(SdApi, Parameters,EmmcEcsd));
         
            //Read-Ecsd should be done first to copy original contents of the ECSD and verify before erase operation later
            PreRegionOperations.Add(new EmmcAlgo500ReadEcsd(SdApi, Parameters,EmmcEcsd));
            // The ID check follows the ECSD read so it can use the ECSD already read.
            PreRegionOperations.Add(new EmmcAlgo500IdCheckOperation(SdApi, Parameters, EmmcEcsd, null));
            // The pre-programming TLC check reads ECSD byte 85 from this earlier read and sends no
            // command itself, so it must stay after EmmcAlgo500ReadEcsd.
            PreRegionOperations.Add(new EmmcAlgo500SdcTlcCheck(SdApi, Parameters, EmmcEcsd, TlcStatusCheck)); 

            //Erase should be done here after BUSY-CHECK which is done in Init card operation
            EraseOperation = new EmmcAlgo500EraseOperationFull(SdApi, Parameters, EmmcEcsd, EraseMethod, PowerDown, PowerUp, PreRegionOperations[0]);

            //Set2 of Pre-Region Operations ...
            PreRegionOperationsSet2.Add(new Emmc450Ecsd52_136_156PartitionConfigNoUserEnhancement(SdApi, Parameters, EmmcEcsd, PowerDown, PowerUp, PreRegionOperations[0]));

            // Each ECSD setup step below writes its own configuration field after the partition
            // configuration.
            PreRegionOperationsSet2.Add(new EmmcEcsd162ResetPinConfig(SdApi, Parameters, EmmcEcsd));
            PreRegionOperationsSet2.Add(new EmmcEcsd163BkopsEnable(SdApi, Parameters, EmmcEcsd));
            PreRegionOperationsSet2.Add(new EmmcEcsd169FwConfig(SdApi, Parameters, EmmcEcsd));
            PreRegionOperationsSet2.Add(new EmmcEcsd177_178_179BootConfig(SdApi, Parameters, EmmcEcsd));
            PreRegionOperationsSet2.Add(new EmmcPowerDownNotificationSetup(SdApi, Parameters, EmmcEcsd));
            //Operations for classes: User-Boot1-Boot2-General partitions-EnhancedUserArea-
            // Add program operation with 'blank before programming' and 'finish programming with a flush operation'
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

            //General Partitions:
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

            // Runs after all region operations so the status is checked once programming has
            // finished.
            PostRegionOperations.Add(new EmmcAlgo500SdcTlcCheckPost(SdApi, Parameters, EmmcEcsd, TlcStatusCheck));


            //Post-Region-Set2 Operations
            PostRegionOperationsSet2.Add(new EmmcStandAloneCrc(SdApi, Parameters, EmmcEcsd));
            // Power-down notification is sent after the CRC step; the final ECSD read comes last
            // so it records the state left at the end.
            PostRegionOperationsSet2.Add(new EmmcPowerDownNotification(SdApi, Parameters, EmmcEcsd));

            PostRegionOperationsSet2.Add(new EmmcReadFinalEcsd(SdApi, Parameters, EmmcEcsd));
        }

        /// <summary>
        /// This does validation for the Algo driver. This should let the user
        /// know if all required fields are set correctly, and possibly forces
        /// them to change something
        /// </summary>
        /// <param name="errors"></param>
        /// <returns></returns>
        public override bool Validate(ref Collection<Driver.DriverValidationError> errors)
        {
            // A true return means validation failed; every later check only ever sets retVal to
            // true and never clears it.
            bool retVal = OverallValidate(ref errors);

            // Ensure that the device is an eMMC 5.00 device
            if (EmmcVersion != eMMCVersionType.eMMC500)
            {
                errors.Add(new Driver.DriverValidationError(ValidationErrorCodes.AlgoNotCorrectForDevice, "This Algo supports only version eMMC 5.00 "));
                retVal = true;
            }

            // Recorded before the sizes below are summed from the same MemoryRanges.
            StoreCurrentImageSizes(MemoryRanges, PageSize);

            // get the total image size for user region, sum all ranges ...
            var dataInBytes = MemoryRanges.Where(range => range.MemoryRegionIndex == 0)
                .Sum(range => range.SubRangeIndexes.Sum(t => t.ByteLength));

            // Full size of the ranges in the files, used only in the message that appears when it
            // differs from the optimized size.
            var sumForAllDataInBytes = MemoryRanges.Where(range => (range.MemoryRegionIndex == 0)).Sum(range => range.ByteLength);


            // for calculation of opt. param descriptor 6: 
            DataSizeInImages = dataInBytes /PageSize; // divided by 512 byte - eMMC 4.5


            // The partition setup operations need the user data size before they can validate.
            if (ProvideDataToPreRegionOperation(ref errors, DataSizeInImages, PreRegionOperationsSet2))
            {
                retVal = true;
            }

            if (ValidateOperations(ref errors, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations, PostRegionOperationsSet2))
            {
                retVal = true;
            }

            //================ get MaxPreLoad value in millions (multiply it by page size to actually compare with real size: (* PageSize)
            if (MaxPreLoadingDataSize > NumUserPages)
            {
                var valStr = "Max Pre Loading Data Size('" + string.Format("{0:X}", MaxPreLoadingDataSize) + "') can not exceed the User Area Size('" + string.Format("{0:X}", NumUserPages) + "')";
                errors.Add(new Driver.DriverValidationError(ValidationErrorCodes.GenericAlgoSpecificValidationError, valStr));
                retVal = true;
            }
            else if ((MaxPreLoadingDataSize != NumUserPages) && (MaxPreLoadingDataSize > 0))
            {
                // Exactly at the limit counts only as information and does not fail validation.
                if ((dataInBytes / PageSize) == MaxPreLoadingDataSize)
                {
                    var dataStr = "Info: The data added in the 'User Data Area' reached exact the limit of the eMMC device 'Max PreLoading Data Size' of: 0x" + string.Format("{0:X}", PageSize * MaxPreLoadingDataSize) + ".";
                    errors.Add(new Driver.DriverValidationError(ValidationErrorCodes.Success, dataStr));
                }
                
                // Over the limit, the warning is added on every run, but validation fails only
                // when TlcStatusCheck is on. Example: 0x2677000 data pages against a limit of
                // 0x2676999 is over.
                if ((dataInBytes / PageSize) > MaxPreLoadingDataSize)
                {
                    // Both sizes appear only when the optimized size differs from the full file
                    // size.
                    if (dataInBytes != sumForAllDataInBytes)
                    {
                        var dataStr = "Note: The data added in the 'User Data Area' (size from file(s): 0x" + string.Format("{0:X}", sumForAllDataInBytes) + ", optimized data size: 0x" + string.Format("{0:X}", dataInBytes) + ") will exceed the eMMC device 'Max PreLoading Data Size' of: 0x" + string.Format("{0:X}", PageSize * MaxPreLoadingDataSize) + ". Not recommended - Chip will enter TLC mode.";
                        errors.Add(new Driver.DriverValidationError(ValidationErrorCodes.GenericAlgoSpecificValidationError, dataStr));
                    }
                    else
                    {
                        var dataStr = "Note: The data added in the 'User Data Area' (size: 0x" + string.Format("{0:X}", dataInBytes) + ") will exceed the eMMC device 'Max PreLoading Data Size' of: 0x" + string.Format("{0:X}", PageSize * MaxPreLoadingDataSize) + ". Not recommended - Chip will enter TLC mode.";
                        errors.Add(new Driver.DriverValidationError(ValidationErrorCodes.GenericAlgoSpecificValidationError, dataStr));
                    }

                    if (TlcStatusCheck)
                    {
                        //Flag error:
                        retVal = true;
                    }
                }
            }

            return retVal;
        }

        /// <summary>
        /// This function allows event command from Javascript when there is no specified item in the applicaiton
        /// On Demand commands - for services etc ...
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns></returns>
        public override string Put(string cmd)
        {
            Logger.Info("Dut {0}: AlgoEmmc500SdcTlc --> Put(string cmd) is called with: '{1}'", DutId, cmd);

            string retVal = "unknown command";   // return value

            // Both commands switch the shared Parameters to a read job before passing the command
            // on, so the TLC checks skip their test for that job.
            if (cmd == "algo_read")
            {
                //Debug Print
                Logger.Info("  ALGO --> Setup Algo for device 'Read' operation");

                Parameters.JobType = EcsdJobOperation.Read;
                Parameters.LoadType = LoadOperationFlag.Read;
                
                retVal = HandDownStringCommand(cmd, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations, PostRegionOperationsSet2);
            }

            if (cmd == "algo_lfm")
            {
                //Debug Print
                Logger.Info("  ALGO --> Setup Algo for 'Load from Master' device read operation");

                Parameters.JobType = EcsdJobOperation.Read;
                Parameters.LoadType = LoadOperationFlag.LoadFromMaster;
                
                retVal = HandDownStringCommand(cmd, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations, PostRegionOperationsSet2);
            }


            return retVal;
        }

        #endregion

    }
}
