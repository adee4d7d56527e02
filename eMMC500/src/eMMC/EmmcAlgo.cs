/*
 * Holds the state every eMMC driver shares and the helpers that act on it. The configurable
 * properties carry the device geometry and job settings that are saved with the configuration. The
 * [XmlIgnore] objects are built at run time: the eCSD store, the parameters, the erase operation,
 * the set-2 operation lists and the regions. OverallValidate and ValidateOperations add to one
 * error collection and return true when anything was wrong. StoreCurrentImageSizes turns the image
 * ranges into per-partition page counts in Parameters.ImageSizes, and HandDownStringCommand
 * forwards a text command to the given lists and the erase. Parameters and EraseOperation are not
 * set here and must be assigned before the helpers that use them run.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Xml.Serialization;
using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface.Driver;
using Sd;
using SdPhy;

namespace eMMC
{
    /// <summary>
    /// What all eMMC drivers share: the device geometry and settings, the eCSD store, the shared
    /// parameters, the regions and the second set of pre- and post-region operations, and the
    /// helpers their Init, Validate and Put use.
    /// </summary>
    public class EmmcAlgo : BasicSdDriver
    {
        public const long MinimumProgrammingPageSize4K = 4096;

        /// <summary>
        /// Defaults to 512-byte pages and programming units, a 20 s erase timeout and the job type
        /// NotDefined. The eCSD store and both set-2 lists are created here, so they are never
        /// null; Parameters, EraseOperation and the regions stay null until a driver assigns them.
        /// </summary>
        public EmmcAlgo()
        {
            AlgoTypeVersion = 5;
            PageSize = 512;
            MinimumProgrammingPageSize = 512;
            EraseTimeoutMs = 20000;
            EcsdJobOperation = EcsdJobOperation.NotDefined;
            EmmcEcsd = new EmmcEcsdAndCo();
            PreRegionOperationsSet2 = new List<IRun>();
            PostRegionOperationsSet2 = new List<IRun>();
        }

        #region configurable properties

        [Configurable(ConfigurationAccess.AdminReadWriteEngineer)]
        public eMMCVersionType EmmcVersion { get; set; }

        [Configurable("eCSD job operation", ConfigurationAccess.AdminReadWriteEngineerOperator, "How the job treats the eCSD settings: Program, Verify or Disabled")]
        public EcsdJobOperation EcsdJobOperation { get; set; }

        [Configurable("Erase method", ConfigurationAccess.AdminReadWriteEngineer, "Bits 7..0: the method, bits 31..8: the step in sectors")]
        public EmmcEraseMethod EraseMethod { get; set; }

        [Configurable(ConfigurationAccess.AdminReadWriteEngineer)]
        public long PageSize { get; set; }

        [Configurable(ConfigurationAccess.AdminReadWriteEngineer)]
        public long NumBoot1Pages { get; set; }

        [Configurable(ConfigurationAccess.AdminReadWriteEngineer)]
        public long NumBoot2Pages { get; set; }

        [Configurable("MAX_ENH_SIZE_MULT", ConfigurationAccess.AdminReadWriteEngineer, "eCSD[159:157]")]
        public long EnhanceUserAreaMaxSize { get; set; }

        [Configurable("HC_WP_GRP_SIZE", ConfigurationAccess.AdminReadWriteEngineer, "eCSD[221]")]
        public long HighCapWriteProtGroupeSize { get; set; }

        [Configurable("HC_ERASE_GRP_SIZE", ConfigurationAccess.AdminReadWriteEngineer, "eCSD[224]")]
        public long HighCapEraseUnitSize { get; set; }

        [Configurable(ConfigurationAccess.AdminReadWriteEngineer)]
        public long MinimumProgrammingPageSize { get; set; }

        [Configurable(ConfigurationAccess.AdminReadWriteEngineer)]
        public long StartPage { get; set; }

        [Configurable(ConfigurationAccess.AdminReadEngineer)]
        public UInt32 AlgoTypeVersion { get; set; }

        [Configurable(ConfigurationAccess.AdminReadEngineer)]
        public UInt32 AlgoFlavor { get; set; }

        [Configurable(ConfigurationAccess.AdminReadWriteEngineer)]
        public bool IsHsType { get; set; }

        [Configurable(ConfigurationAccess.AdminReadWriteEngineer)]
        public byte BlankState { get; set; }

        [Configurable(ConfigurationAccess.AdminReadWriteEngineerDisabledOperator)]
        public long EraseTimeoutMs { get; set; }

        [Configurable(ConfigurationAccess.AdminReadWriteEngineer)]
        public byte InterfaceDriveStrength { get; set; }

        [Configurable(ConfigurationAccess.AdminReadWriteEngineer)]
        public bool BlanckCheck { get; set; }

        [Configurable(ConfigurationAccess.AdminReadWriteEngineer)]
        public bool GeneralUserPartition1Enabled { get; set; }

        [Configurable(ConfigurationAccess.AdminReadWriteEngineer)]
        public bool GeneralUserPartition2Enabled { get; set; }

        [Configurable(ConfigurationAccess.AdminReadWriteEngineer)]
        public bool GeneralUserPartition3Enabled { get; set; }

        [Configurable(ConfigurationAccess.AdminReadWriteEngineer)]
        public bool GeneralUserPartition4Enabled { get; set; }

        [Configurable("WR_REL_SET default", ConfigurationAccess.AdminReadWriteEngineer, "eCSD[167]")]
        public byte WriteReliabilitySettingDefaultValue { get; set; }

        #endregion

        #region operations and regions

        /// <summary>
        /// From here on the properties are run-time objects, kept out of the XML form of the
        /// configuration by [XmlIgnore].
        /// </summary>
        [XmlIgnore]
        public EmmcEcsdAndCo EmmcEcsd { get; set; }
        [XmlIgnore]
        public EmmcParameters Parameters { get; set; }
        [XmlIgnore]
        public IRun EraseOperation { get; set; }
        /// <summary>
        /// Every item must also implement IOperation, because ValidateOperations and
        /// HandDownStringCommand treat list items as IOperation.
        /// </summary>
        [XmlIgnore]
        public IList<IRun> PreRegionOperationsSet2 { get; set; }
        [XmlIgnore]
        public IList<IRun> PostRegionOperationsSet2 { get; set; }
        [XmlIgnore]
        public MemoryRegion User { get; set; }
        [XmlIgnore]
        public MemoryRegion Boot1 { get; set; }
        [XmlIgnore]
        public MemoryRegion Boot2 { get; set; }
        [XmlIgnore]
        public MemoryRegion GeneralUser1 { get; set; }
        [XmlIgnore]
        public MemoryRegion GeneralUser2 { get; set; }
        [XmlIgnore]
        public MemoryRegion GeneralUser3 { get; set; }
        [XmlIgnore]
        public MemoryRegion GeneralUser4 { get; set; }

        #endregion

        #region helpers

        /// <summary>DeviceId from bit 40, Version from bit 32, AlgoTypeVersion from bit 20, AlgoFlavor from bit 8.</summary>
        public static UInt64 CalculateDriverId(UInt32 deviceId, UInt32 version, UInt32 algoTypeVersion, UInt32 algoFlavor)
        {
            // The fields are added, not OR-ed, so each must fit its width (Version 8 bits,
            // AlgoTypeVersion and AlgoFlavor 12 bits) or it carries into the field above. Example:
            // deviceId 1, version 2, algoTypeVersion 5 and flavor 0 give 0x10200500000.
            return ((UInt64)deviceId << 40) + ((UInt64)version << 32) + ((UInt64)algoTypeVersion << 20) + ((UInt64)algoFlavor << 8);
        }

        /// <summary>The adapter numbers of a comma-separated list.</summary>
        public List<UInt32> CreateAdapterListFromAdapterString(string adapters)
        {
            List<UInt32> adapterList = new List<UInt32>();
            // Uses the name splitter, so spaces and empty entries are dropped: " 1, ,3" gives [1,
            // 3]. UInt32.Parse throws on an entry that is not a non-negative number fitting 32
            // bits.
            foreach (string adapter in CreatePartNamesListFromPartNamesString(adapters))
            {
                adapterList.Add(UInt32.Parse(adapter));
            }
            return adapterList;
        }

        /// <summary>The names of a comma-separated list, trimmed, without empty entries.</summary>
        public List<string> CreatePartNamesListFromPartNamesString(string partNames)
        {
            List<string> partNamesList = new List<string>();
            // A null string splits like an empty one and gives an empty list; trimming before the
            // length test drops entries made only of spaces, so "A, ,B," gives ["A", "B"].
            foreach (string partName in (partNames ?? string.Empty).Split(','))
            {
                if (partName.Trim().Length != 0)
                {
                    partNamesList.Add(partName.Trim());
                }
            }
            return partNamesList;
        }

        /// <summary>The bus clock: doubled only with the double speed licence.</summary>
        public void InitFpgaParameter(bool doubleSpeedLicense)
        {
            ClockSpeed = doubleSpeedLicense ? SdClock.HighSpeed : SdClock.Standard;
        }

        /// <summary>Every image range must lie in an existing region. True when one does not.</summary>
        public bool OverallValidate(ref Collection<DriverValidationError> errors)
        {
            bool retValue = false;
            // Every range is checked without stopping at the first error, so one call reports them
            // all.
            foreach (MemoryRange range in MemoryRanges)
            {
                // A bad index is reported and the range is not size-checked, which also keeps
                // MemoryRegions from being indexed out of range.
                if (range.MemoryRegionIndex < 0 || range.MemoryRegionIndex >= MemoryRegions.Count)
                {
                    errors.Add(new DriverValidationError(DriverValidationErrorType.ImageData,
                        string.Format("Image data for region {0}, which this device does not have.", range.MemoryRegionIndex)));
                    retValue = true;
                }
                else if (range.StartByteOffset + range.ByteLength > MemoryRegions[range.MemoryRegionIndex].SizeInPages * MemoryRegions[range.MemoryRegionIndex].SliceSizeBytes)
                {
                    // The region holds SizeInPages × SliceSizeBytes bytes. With 1024 pages of 512
                    // bytes that is 524288, so a range starting at 524000 with 512 bytes ends at
                    // 524512 and is rejected; a range ending exactly at 524288 passes.
                    errors.Add(new DriverValidationError(DriverValidationErrorType.ImageData,
                        string.Format("Image data ends past the end of '{0}'.", MemoryRegions[range.MemoryRegionIndex].Name)));
                    retValue = true;
                }
            }
            return retValue;
        }

        /// <summary>Stores each partition's image size in pages in Parameters.ImageSizes.</summary>
        public void StoreCurrentImageSizes(IList<MemoryRange> ranges, long pageSize)
        {
            // Cleared first so that sizes from an earlier image do not survive. Ranges with a bad
            // region index are skipped below; OverallValidate reports them.
            Parameters.ImageSizes.Clear();
            foreach (MemoryRange range in ranges)
            {
                if (range.MemoryRegionIndex < 0 || range.MemoryRegionIndex >= MemoryRegions.Count)
                {
                    continue;
                }
                EmmcPartitionMemoryRegion region = MemoryRegions[range.MemoryRegionIndex] as EmmcPartitionMemoryRegion;
                // Regions that are not eMMC partition regions count as partition 0.
                int partition = region == null ? 0 : region.Partition;
                // Rounds the range's end up to whole pages, counted from the start of the region.
                // Start 0 with length 1000 and page size 512 gives (1000 + 511) / 512 = 2 pages;
                // offset 4096 with 512 bytes gives 9.
                long pages = (range.StartByteOffset + range.ByteLength + pageSize - 1) / pageSize;
                // Several ranges in one partition keep the largest end. GetValueOrDefault gives 0
                // for a partition seen for the first time.
                Parameters.ImageSizes[partition] = Math.Max(pages, Parameters.ImageSizes.GetValueOrDefault(partition));
            }
        }

        /// <summary>Validates every operation of the lists; true when one found an error.</summary>
        public bool ValidateOperations(ref Collection<DriverValidationError> errors, params IList<IRun>[] lists)
        {
            bool retValue = false;
            foreach (IList<IRun> list in lists)
            {
                // The foreach casts each IRun to IOperation and throws InvalidCastException for an
                // item that is not one.
                foreach (IOperation op in list)
                {
                    // The |= keeps calling Validate after a failure, so every operation adds its
                    // errors before the result is returned.
                    retValue |= op.Validate(errors);
                }
            }
            return retValue;
        }

        /// <summary>
        /// Hands a command to every operation of the lists and to the erase. Null and other replies
        /// are ignored; "ok" replaces "unknown command"; "fail" is the answer at once.
        /// </summary>
        public string HandDownStringCommand(string cmd, params IList<IRun>[] lists)
        {
            List<IOperation> operations = new List<IOperation>();
            foreach (IList<IRun> list in lists)
            {
                operations.AddRange(list);
            }
            // The erase gets the command last, after the list items in the order the lists were
            // passed.
            operations.Add(EraseOperation);

            // This stays the answer unless some operation replies "ok". A null or any other reply
            // leaves it unchanged.
            string retValue = "unknown command";
            foreach (IOperation op in operations)
            {
                string reply = op.Put(cmd);
                // A "fail" returns at once, and operations later in the order never get the
                // command. Replies null, "ok", "fail" give "fail".
                if (reply == "fail")
                {
                    return reply;
                }
                if (reply == "ok")
                {
                    retValue = reply;
                }
            }
            return retValue;
        }

        #endregion
    }
}
