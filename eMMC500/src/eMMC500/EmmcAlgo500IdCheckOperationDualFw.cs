/*
 * Compares a device's identity and geometry, read from its CID and extended CSD bytes, against the
 * expected values in the EmmcParameters passed in, and raises one ViperException when any
 * comparison fails. Run calls eight private Verify methods. Each returns true on a mismatch and
 * writes its message to the _err field, so the exception carries the text of the last failing
 * check. Run reads _parms.Cid and _emmcEcsd.EcsdData directly, so both must hold device data
 * before it is called. Besides checking, VerifyMaxPreLoadSize writes the device's pre-load size
 * into _parms.MaxPreLoadSize. In simulation mode nothing is read or checked.
 */
using AlgoFoundation;
using eMMC;
using SdPhy;
using ViperExceptions;
using System;
using System.Collections.ObjectModel;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;

namespace Emmc500
{
    /// <summary>
    /// Keeps no device state of its own beyond the API, parameters and extended CSD references
    /// given to it, the latest error text and one alternative accepted pre-load size.
    /// </summary>
    [Serializable]
    public class EmmcAlgo500IdCheckOperationDualFw : IRun, IOperation
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        /// <summary>
        /// Message of the most recent failing check; each failing Verify method overwrites it, and
        /// Run passes its final value to the exception.
        /// </summary>
        private string _err;
        private readonly ISdApi _api;
        private readonly EmmcParameters _parms;
        private readonly EmmcEcsdAndCo _emmcEcsd;
        /// <summary>
        /// Second accepted MAX_PRE_LOADING_DATA_SIZE value: VerifyMaxPreLoadSize passes a device
        /// value that equals either this or _parms.MaxPreLoadSize.
        /// </summary>
        private long _secondMaxPreLoadSize;

        /// <summary>
        /// Only stores the references and the alternative pre-load size; no device data is read
        /// until Run.
        /// </summary>
        public EmmcAlgo500IdCheckOperationDualFw(ISdApi api, EmmcParameters parms, EmmcEcsdAndCo emmcEcsd, long SecondMaxPreLoadSize)
        {
            _api = api;
            _parms = parms;
            _emmcEcsd = emmcEcsd;
            _secondMaxPreLoadSize = SecondMaxPreLoadSize;
        }

        /// <summary>
        /// Boolean flag to define if this operation is optional or not
        /// </summary>
        public bool Optional => false;

        /// <summary>
        /// Flag to tell VIPER to include this operation in execution.
        /// </summary>
        [Configurable("Device Id Check - Enable", ConfigurationAccess.Production | ConfigurationAccess.Offline, "To enable or disable the device id check operation")]
        public bool Enabled { get; set; }
        /// <summary>
        /// Friendly name ID for this operation.
        /// </summary>
        public string Name
        {
            get { return "Device Id Check"; }
        }

        /// <summary>
        /// Flag to alert VIPER that this operation modifies the Device.  Put false here for operations that do not.
        /// ie;  operations like Device Id Check operation that only test data but don’t modify NAND Flash
        /// </summary>
        public bool ModifiesDevice
        {
            get { return false; }
        }

        /// <summary>
        /// Not Used
        /// </summary>
        public bool RunSerial { get { return false; } }

        public void Run()
        {
            // When _parms.Simulate is set the method returns at once, so no CID or extended CSD
            // bytes are read.
            if (!_parms.Simulate)
            {
                bool fail = false;
                Console.WriteLine("DUT{0}   I D   C H E C K  ", _parms.DutId);
                // The non-short-circuit | makes every check run even after one fails, so each
                // mismatch is printed or logged; _err then holds the message of the last failing
                // check in this order. VerifyEmmcType only logs and never adds a failure.
                fail |=
                      VerifyHighCapEraseUnitSize()
                    | VerifyHighCapWriteProtGroupSize()
                    | VerifyEnhUserAreaMaxSize()
                    | VerifyEmmcType()
                    | VerifyMaxPreLoadSize()
                    | VerifyBootSize()
                    | VerifySectorCount()
                    | VerifyChipId()
                    ;

                if (fail)
                {
                    // All failures are reported as a single ViperException with IdCompareError;
                    // the individual messages appear only on the console or in the log.
                    throw new ViperException(ErrorCodes.IdCompareError, _err);
                }
            }
        }

        /// <summary>
        /// Perform operation specific validation
        /// </summary>
        /// <param name="errors"></param>
        /// <returns></returns>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            // Adds nothing to errors and returns false, so this operation never reports validation
            // problems.
            return false;
        }

        /// <summary>
        /// Declared used for Test Classes... not used in EMMC Legacy algos
        /// </summary>
        /// <param name="errors"></param>
        /// <returns></returns>
        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        /// <summary>
        /// getdata
        /// </summary>
        /// <param name="dat"></param>
        /// <returns></returns>
        public byte[] GetData(byte[] dat)
        {
            // Both data hooks return null; the operation exchanges no data.
            return null;
        }

        /// <summary>
        /// putdata
        /// </summary>
        /// <param name="dat"></param>
        /// <returns></returns>
        public byte[] PutData(byte[] dat)
        {
            return null;
        }

        /// <summary>
        /// String requests and commands are ignored and answered with null.
        /// </summary>
        public string Get(string msg)
        {
            return null;
        }

        public string Put(string cmd)
        {
            return null;
        }

        /// <summary>
        /// Returns true on any mismatch between the expected ChipId bytes and the CID. It needs at
        /// least 8 ChipId bytes and 16 CID bytes, otherwise the indexing throws.
        /// </summary>
        private bool VerifyChipId()
        {
            bool returned = false;
            byte expectedId = _parms.ChipId[0];

            // ChipId[0] is compared with CID byte 15; ChipId[1] is never compared.
            if (_parms.Cid[15] != expectedId)
            {
                _err = $"DUT{_parms.DutId} Expected: 0x{expectedId:X} - From Chip 0x{_parms.Cid[15]:X}.";
                Console.WriteLine(_err);
                returned = true;
            }

            Byte[] idFromCid = new byte[6];
            Byte[] idFromChip = new byte[6];

            // Pairs CID bytes 12 down to 7 with ChipId bytes 2 to 7: i = 0 pairs Cid[12] with
            // ChipId[2], and i = 5 pairs Cid[7] with ChipId[7].
            for (int i = 0; i < 6; i++)
            {
                idFromCid[i] = _parms.Cid[12 - i];
                idFromChip[i] = _parms.ChipId[2 + i];
            }

            for (int i = 0; i < 6; i++)
            {
                // Every mismatching position rewrites the same full message and prints it again;
                // the loop does not stop at the first difference.
                if (idFromCid[i] != idFromChip[i])
                {
                    _err = $"Expected: '{idFromChip[0]:X}-{idFromChip[1]:X}-{idFromChip[2]:X}" +
                                        $"-{idFromChip[3]:X}-{idFromChip[4]:X}-{idFromChip[5]:X}'" +
                                        $" from Chip '{idFromCid[0]:X}-{idFromCid[1]:X}-{idFromCid[2]:X}-{idFromCid[3]:X}-{idFromCid[4]:X}-{idFromCid[5]:X}'.";
                    Console.WriteLine(_err);
                    returned = true;
                }
            }

            return returned;
        }

        /// <summary>
        /// Fails when the device's sector count falls outside the expected range. An exact match
        /// with NumUserPages is required only when no enhanced area is configured.
        /// </summary>
        private bool VerifySectorCount()
        {
            // Little-endian 32-bit value from bytes 212 to 215. Example: byte 215 = 0x80 gives an
            // int of -2147483648 after the shift, and the mask turns it back into 0x80000000 =
            // 2147483648. A count of 30535680 would read 0x00, 0xF0, 0xD1, 0x01.
            long sectorCount = (  _emmcEcsd.EcsdData[212]          // Sector Count (byte 0)
                                    + (_emmcEcsd.EcsdData[213] << 8)    // Sector Count (byte 1)
                                    + (_emmcEcsd.EcsdData[214] << 16)   // Sector Count (byte 2)
                                    + (_emmcEcsd.EcsdData[215] << 24))  // Sector Count (byte 3)
                                    & 0xFFFFFFFFL;                      // When shifting up by 24, the result is sign extendeded to be (-127)*(2^24), we don't want this!

            // Enhanced size in 512-byte sectors. Each of the five 3-byte little-endian fields at
            // offsets 140, 143, 146, 149 and 152 is multiplied by byte 221, byte 224 and 1024.
            // Example: a field of 2 with byte 221 = 16 and byte 224 = 1 adds 2 * 16 * 1 * 1024 =
            // 32768 sectors.
            long enhancedUserRegionSize = ((_emmcEcsd.EcsdData[140]     // ENH_SIZE_MULT [2:0] (byte 0)
                                           + (_emmcEcsd.EcsdData[141] << 8) // ENH_SIZE_MULT [2:0] (byte 1)
                                           + (_emmcEcsd.EcsdData[142] << 16)) // ENH_SIZE_MULT [2:0] (byte 2)
                                           * _emmcEcsd.EcsdData[221]        // HC_WP_GRP_SIZE
                                           * _emmcEcsd.EcsdData[224]        // HC_ERASE_GRP_SIZE
                                           * 1024)                          // 512K is 1024 sectors of 512 bytes
                                           ;

            enhancedUserRegionSize +=  ((_emmcEcsd.EcsdData[143] + (_emmcEcsd.EcsdData[144] << 8) + (_emmcEcsd.EcsdData[145] << 16)) // ENH_SIZE_MULT [2:0] (byte 3)
                                        * _emmcEcsd.EcsdData[221]
                                        * _emmcEcsd.EcsdData[224]
                                        * 1024);

            enhancedUserRegionSize +=  ((_emmcEcsd.EcsdData[146] + (_emmcEcsd.EcsdData[147] << 8) + (_emmcEcsd.EcsdData[148] << 16)) // ENH_SIZE_MULT [2:0] (byte 4)
                                        * _emmcEcsd.EcsdData[221]
                                        * _emmcEcsd.EcsdData[224]
                                        * 1024);

            enhancedUserRegionSize +=  ((_emmcEcsd.EcsdData[149] + (_emmcEcsd.EcsdData[150] << 8) + (_emmcEcsd.EcsdData[151] << 16)) // ENH_SIZE_MULT [2:0] (byte 5)
                                        * _emmcEcsd.EcsdData[221]
                                        * _emmcEcsd.EcsdData[224]
                                        * 1024);

            enhancedUserRegionSize +=  ((_emmcEcsd.EcsdData[152] + (_emmcEcsd.EcsdData[153] << 8) + (_emmcEcsd.EcsdData[154] << 16)) // ENH_SIZE_MULT [2:0] (byte 6)
                                        * _emmcEcsd.EcsdData[221]
                                        * _emmcEcsd.EcsdData[224]
                                        * 1024);

            if (enhancedUserRegionSize != 0)
            {
                // The lower bound subtracts three times the enhanced size for TLCModeCapability
                // and twice that size otherwise. Example: NumUserPages 30535680 and 32768 enhanced
                // sectors on TLC give a window of 30437376 to 30535680, with both ends inclusive.
                long minSizeWindow = _parms.NumUserPages- ((_parms.EmmcMemoryType == EmmcNandMemoryType.TLCModeCapability) ? 3 : 2) * enhancedUserRegionSize;  // 3 for TLC(2bits), 2 for MLC(1bit)
                long maxSizeWindow = _parms.NumUserPages;

                Logger.Info($" Enhancements detected - Memory size from device - 0x{sectorCount:X} needs to be within Min: 0x{minSizeWindow:X} and Max: 0x{maxSizeWindow:X}");
                if (sectorCount < minSizeWindow || sectorCount > maxSizeWindow)
                {
                    _err = $"Memory size from device - 0x{sectorCount:X} is not within the expected size window of Min: 0x{ minSizeWindow:X} and Max: 0x{maxSizeWindow:X}";
                    Logger.Info(_err);
                    return true;
                }
            }
            else if (sectorCount != _parms.NumUserPages)
            {
                // Without enhancement the sector count must equal NumUserPages exactly; this
                // branch sets _err without printing it.
                _err = $"Memory size from device - 0x{sectorCount:X} - does not match expected size of 0x{_parms.NumUserPages:X}";
                return true;
            }

            return false;
        }

        /// <summary>
        /// Converts BOOT_SIZE_MULT from 128 KiB units to pages and compares the result with both
        /// expected boot partition sizes. Example: a multiplier of 32 with PageSize 512 gives 32 *
        /// 131072 / 512 = 8192 pages.
        /// </summary>
        private bool VerifyBootSize()
        {
            byte sizeMult = _emmcEcsd.EcsdData[(int)Emmc5Ecsd.BootSizeMult];
            long bootSize = (sizeMult * 128 * 1024) / _parms.PageSize;  // BOOT_SIZE_MULT is in 128kbyte units

            // An expected page count of zero skips that partition. A Boot1 mismatch returns before
            // Boot2 is checked, and both partitions are compared against the same device value.
            if (_parms.NumBoot1Pages != 0 && bootSize != _parms.NumBoot1Pages)
            {
                _err = $"BOOT_SIZE_MULT from device: {sizeMult}*128k does not match expected size of Boot1 {_parms.NumBoot1Pages}*{_parms.PageSize}.";
                Console.WriteLine(_err);
                return true;
            }

            if (_parms.NumBoot2Pages != 0 && bootSize != _parms.NumBoot2Pages)
            {
                _err = $"BOOT_SIZE_MULT from device: {sizeMult}*128k does not match expected size of Boot2 {_parms.NumBoot2Pages}*{_parms.PageSize}.";
                Console.WriteLine(_err);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Skipped when _parms.MaxPreLoadSize is zero. Otherwise it reads the 4-byte little-endian
        /// device value, masked to 32 bits as in VerifySectorCount, and computes the enhanced area
        /// size from the same five fields.
        /// </summary>
        private bool VerifyMaxPreLoadSize()
        {
            if (_parms.MaxPreLoadSize != 0)
            {
                long maxPreLoadFromDevice = (_emmcEcsd.EcsdData[(int)Emmc5Ecsd.MaxPreLoadingDataSize0] +
                                             (_emmcEcsd.EcsdData[(int)Emmc5Ecsd.MaxPreLoadingDataSize1] << 8) +
                                             (_emmcEcsd.EcsdData[(int)Emmc5Ecsd.MaxPreLoadingDataSize2] << 16) +
                                             (_emmcEcsd.EcsdData[(int)Emmc5Ecsd.MaxPreLoadingDataSize3] << 24)) &
                                            0xFFFFFFFFL;
                 
                var enhRegionSize = (long)( (_emmcEcsd.EcsdData[(int)Emmc5Ecsd.EnhancedUserAreaSizeMult0] +    // ENH_SIZE_MULT [2:0] (byte 0)
                                        (_emmcEcsd.EcsdData[(int)Emmc5Ecsd.EnhancedUserAreaSizeMult1] << 8) +   // ENH_SIZE_MULT [2:0] (byte 1)
                                        (_emmcEcsd.EcsdData[(int)Emmc5Ecsd.EnhancedUserAreaSizeMult2] << 16))   // ENH_SIZE_MULT [2:0] // (byte 2)
                                        * _emmcEcsd.EcsdData[(int)Emmc5Ecsd.HighCapacityWriteProtectGroupSize] 
                                        * _emmcEcsd.EcsdData[(int)Emmc5Ecsd.HighCapacityEraseGroupSize]
                                        * 1024)                                                                 // 512K is 1024 sectors of 512 bytes
                                        + (_emmcEcsd.EcsdData[143] + 
                                        (_emmcEcsd.EcsdData[143 + 1] << 8) + 
                                        (_emmcEcsd.EcsdData[143 + 2] << 16))
                                        * _emmcEcsd.EcsdData[(int)Emmc5Ecsd.HighCapacityWriteProtectGroupSize] 
                                        * _emmcEcsd.EcsdData[(int)Emmc5Ecsd.HighCapacityEraseGroupSize]
                                        * 1024
                                        + (_emmcEcsd.EcsdData[146] + 
                                        (_emmcEcsd.EcsdData[146 +1] << 8) + 
                                        (_emmcEcsd.EcsdData[146 +2] << 16))
                                        * _emmcEcsd.EcsdData[(int)Emmc5Ecsd.HighCapacityWriteProtectGroupSize] 
                                        * _emmcEcsd.EcsdData[(int)Emmc5Ecsd.HighCapacityEraseGroupSize] 
                                        * 1024
                                        + (_emmcEcsd.EcsdData[149] + 
                                        (_emmcEcsd.EcsdData[149 + 1] << 8) + 
                                        (_emmcEcsd.EcsdData[149 + 2] << 16))
                                        * _emmcEcsd.EcsdData[(int)Emmc5Ecsd.HighCapacityWriteProtectGroupSize] 
                                        * _emmcEcsd.EcsdData[(int)Emmc5Ecsd.HighCapacityEraseGroupSize] 
                                        * 1024
                                        + (_emmcEcsd.EcsdData[152] + 
                                        (_emmcEcsd.EcsdData[152 + 1] << 8) + 
                                        (_emmcEcsd.EcsdData[152 + 2] << 16))
                                        * _emmcEcsd.EcsdData[(int)Emmc5Ecsd.HighCapacityWriteProtectGroupSize] 
                                        * _emmcEcsd.EcsdData[(int)Emmc5Ecsd.HighCapacityEraseGroupSize] 
                                        * 1024;

                // A mismatch counts only when no enhanced area is defined and the device value
                // equals neither accepted size; when an enhanced area exists, any device value
                // passes.
                if (enhRegionSize == 0 
                        && _parms.MaxPreLoadSize != maxPreLoadFromDevice 
                        && _secondMaxPreLoadSize != maxPreLoadFromDevice) // Max Pre-Load only available when no enhanced user data area region defined
                {
                    _err = $"MAX_PRE_LOADING_DATA_SIZE from device: 0x{maxPreLoadFromDevice:X} does not match expected size of 0x{_parms.MaxPreLoadSize:X} or 0x{_secondMaxPreLoadSize:X}.";
                    Console.WriteLine(_err);
                    return true;
                }
                // On every non-failing path the configured expected value is replaced by what the
                // device reports.
                _parms.MaxPreLoadSize = maxPreLoadFromDevice;
            }

            return false;
        }

        /// <summary>
        /// Only logs a difference between the expected eMMC version and the extended CSD revision
        /// byte, and always returns false, so it never makes Run throw.
        /// </summary>
        private bool VerifyEmmcType()
        {
            if ((byte)_parms.EmmcVersion != _emmcEcsd.EcsdData[(int)Emmc5Ecsd.ExtCsdRevision])
            {
                Logger.Info("   DUT{0} - eCSD 'Extended CSD REVISIONS' does not match {1} - 1.{2}",
                    _parms.DutId,
                    _parms.EmmcVersion,
                    _emmcEcsd.EcsdData[(int)Emmc5Ecsd.ExtCsdRevision]);
            }

            return false;
        }

        private bool VerifyEnhUserAreaMaxSize()
        {
            // Zero disables the check. Bytes 157 to 159 form a little-endian value; for example
            // 0x6D, 0x02, 0x00 give 0x26D = 621.
            if (_parms.EnhUserDataAreaMaxSize != 0)
            {
                int csdECsdEnhanceMax = (_emmcEcsd.EcsdData[157]
                                        + _emmcEcsd.EcsdData[158] * 256
                                        + _emmcEcsd.EcsdData[159] * 65536);
                if (_parms.EnhUserDataAreaMaxSize != csdECsdEnhanceMax)
                {
                    _err = $"eCSD[159:157] - MAX_ENH_SIZE_MULT does not match: Expected 0x{_parms.EnhUserDataAreaMaxSize:X} - from device 0x{csdECsdEnhanceMax :X}.";
                    Console.WriteLine(_err);
                    return true;
                }
            }

            return false;
        }

        private bool VerifyHighCapWriteProtGroupSize()
        {
            // The expected value is cast to byte before the comparison, so only its low 8 bits are
            // checked against the device byte.
            if ((byte)_parms.HighCapWriteProtGroupeSize != _emmcEcsd.EcsdData[(int)Emmc5Ecsd.HighCapacityWriteProtectGroupSize])
            {
                _err = $"eCSD[221] - HC_WP_GRP_SIZE does not match: Expected {(byte)_parms.HighCapWriteProtGroupeSize} - from device {_emmcEcsd.EcsdData[(int)Emmc5Ecsd.HighCapacityWriteProtectGroupSize]}.";
                Console.WriteLine(_err);
                return true;
            }

            return false;
        }

        private bool VerifyHighCapEraseUnitSize()
        {
            // Same byte-cast comparison as the write-protect group check, applied to the erase
            // group size byte.
            if ((byte)_parms.HighCapEraseUnitSize != _emmcEcsd.EcsdData[(int)Emmc5Ecsd.HighCapacityEraseGroupSize])
            {
                _err = $"eCSD[224] - HC_ERASE_GRP_SIZE does not match: Expected {(byte)_parms.HighCapEraseUnitSize} - from device {_emmcEcsd.EcsdData[(int)Emmc5Ecsd.HighCapacityEraseGroupSize]}.";
                Console.WriteLine(_err);
                return true;
            }

            return false;
        }

    }
}
