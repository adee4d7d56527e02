/*
 * Checks an eMMC device's identity and geometry against expected values without writing to it.
 * Each operation's Run compares registers from the cached eCSD buffer, and CID bytes held in the
 * parameters, with configured expectations. Every Verify method returns 0x00 on a match and 0x01
 * on a mismatch, and a failing check stores its message in the shared _err field. Run ORs all
 * results together, so every check executes, and then throws with the last message written if any
 * check failed. The first class adds a per-byte ID mask and a secondary chip ID, and skips size
 * checks when general-purpose partitions are configured; the OnEnh class compares everything
 * exactly.
 */
namespace Emmc500
{
    using ViperExceptions;
    using System;
    using System.Collections.ObjectModel;
    using DataIO.Logger;
    using DataIO.Viper.DriverInterface.Driver;
    using SdPhy;
    using eMMC;
    using AlgoFoundation;

    /// <summary>
    /// Masked-ID variant. _idMask is fixed at six bytes at construction, and _err is shared by all
    /// checks within one Run, so only the last failing check's message reaches the exception.
    /// </summary>
    [Serializable]
    public class EmmcAlgo500IdCheckOperation : IRun, IOperation
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        /// <summary>
        /// Message of the most recent failing check. It is written only on failure and never
        /// cleared, so it can still hold text from an earlier run.
        /// </summary>
        string _err;
        private ISdApi _api;
        private EmmcParameters _parms;
        private readonly EmmcEcsdAndCo _emmcEcsd;
        /// <summary>
        /// Six mask bytes applied in order to the manufacturer, OEM and four name bytes of the ID.
        /// </summary>
        private byte[] _idMask;

        public EmmcAlgo500IdCheckOperation(ISdApi api, EmmcParameters parms, EmmcEcsdAndCo emmcEcsd, byte[] idMask = null)
        {
            _api = api;
            _parms = parms;
            _emmcEcsd = emmcEcsd;
            // A null mask defaults to all 0xFF, so every bit of every ID byte must match. A
            // supplied array is kept by reference and must hold exactly six bytes, otherwise
            // construction fails with BadInputs.
            _idMask = idMask == null ? new byte[] { 0xff, 0xff, 0xff, 0xff, 0xff, 0xff } : idMask;
            if (_idMask.Length != 6)
            {
                throw new ViperException(ErrorCodes.BadInputs, "ID Mask Length needs to be 6");
            }
        }

        public bool Optional => false;

        [Configurable("Device Id Check - Enable", ConfigurationAccess.Mandatory | ConfigurationAccess.Edit | ConfigurationAccess.Advanced, "To enable or disable the device id check operation")]
        public bool Enabled { get; set; }

        public string Name => "Device Id Check";

        /// <summary>
        /// Reports that the operation does not modify the device and need not run serially.
        /// </summary>
        public bool ModifiesDevice => false;

        public bool RunSerial => false;

        public void Run()
        {
            // In simulation no checks run and Run returns without reading any data.
            if (_parms.Simulate) return;

            // The non-short-circuit | makes every check run and log even after an earlier one
            // fails. Order matters because _err keeps the last failing message, and VerifyChipId
            // runs last so its secondary-ID path can restore what the earlier checks wrote.
            byte id = (byte)(
                VerifyHighCapEraseUnitSize()
                | VerifyHighCapWriteProtGroupSize()
                | VerifyEnhUserAreaMaxSize()
                | VerifyEmmcType()
                | VerifyMaxPreLoadSize()
                | VerifyBootSize()
                | VerifySectorCount()
                | VerifyChipId(_idMask)
                );

            if (id != 0)
            {
                // The exception carries only the last failing check's message; earlier messages
                // appear only in the log or on the console.
                throw new ViperException(ErrorCodes.DeviceTestFailed, _err);
            }
        }

        /// <summary>
        /// The validation and test hooks report false and leave errors untouched; the data and
        /// string accessors below return null.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public byte[] GetData(byte[] dat)
        {
            return null;
        }

        public byte[] PutData(byte[] dat)
        {
            return null;
        }

        public string Get(string msg)
        {
            return null;
        }

        public string Put(string cmd)
        {
            return null;
        }

        /// <summary>
        /// Compares ChipId[0] with Cid[15], then ChipId[2..7] with Cid[12] down to Cid[7] under the
        /// mask. If either part fails and ChipId2Nd is set, the same comparison is repeated with
        /// the secondary ID, and only that second result is returned.
        /// </summary>
        private byte VerifyChipId(byte[] idMask)
        {
            byte ret = 0x00;
            // Saved so that a failure resolved by the secondary ID can restore the message left by
            // the earlier checks.
            string earlierErr = _err;
            byte myChipId = _parms.ChipId[0];
            if (_parms.Cid[15] != myChipId)
            {
                _err = $"DUT{_parms.DutId} Expected: 0x{myChipId:X} - From Chip 0x{_parms.Cid[15]:X}.";
                System.Console.WriteLine(_err);
                ret = 0x01;
            }

            byte[] actualID = new byte[6]; //Manufacturer, OEM, Name0, Name1, Name2, Name3
            byte[] fileID = new byte[6]; //Manufacturer, OEM, Name0, Name1, Name2, Name3
            for (int i = 0; i < 6; i++)
            {
                // CID bytes are taken in descending order: i = 0 reads Cid[12] and i = 5 reads
                // Cid[7]. The expected bytes come from ChipId[2] to ChipId[7], so ChipId needs at
                // least eight bytes, and ChipId[1] is never compared.
                actualID[i] = _parms.Cid[12 - i];
                fileID[i] = _parms.ChipId[2 + i];
            }

            bool mismatch = false;

            string strFileID = "Expected: '";
            string strActualID = "' From Chip '";
            for (int i = 0; i < 6; i++)
            {
                // Only a full 0xFF mask byte prints both values. Any other mask byte prints XX,
                // even a partial one such as 0xF0 that still compares the high nibble.
                if (idMask[i] == 0xFF)
                {
                    strFileID += $"{fileID[i]:X2} ";
                    strActualID += $"{actualID[i]:X2} ";                    
                }
                else
                {
                    strFileID += "XX ";
                    strActualID += "XX ";
                }

                // A byte matches when the bits set in its mask byte agree. With the default
                // all-0xFF mask every bit must match. A mask byte of 0x00 makes that byte always
                // match.
                if ((actualID[i] & idMask[i]) != (fileID[i] & idMask[i]))
                {
                    mismatch = true;
                }
            }
            // Closes the quote, so the combined message reads Expected: '<six bytes> ' From Chip
            // '<six bytes> '.
            strActualID += "'.";

            if (mismatch)
            {
                _err = $"{strFileID}{strActualID}";
                Logger.Info(_err);
                ret = 0x01;
            }

            // The secondary ID is consulted only after a primary failure, so its eight-byte length
            // is enforced only when it is actually used.
            if (ret == 0x01 && _parms.ChipId2Nd != null)
            {
                if (_parms.ChipId2Nd.Length != 8)
                {
                    throw new ViperException(ErrorCodes.BadInputs, "2nd Chip ID Length needs to be 8");
                }

                Logger.Info("Expected ID not found - check for secondary ID in CID");
                // Reset before the secondary check so that a primary failure alone does not fail
                // the job, nor its message stand for an earlier check's failure.
                ret = 0;
                _err = earlierErr;

                // actualID is reused from the primary pass; only fileID is reloaded, from
                // ChipId2Nd[2..7].
                mismatch = false;
                myChipId = _parms.ChipId2Nd[0];
                if (_parms.Cid[15] != myChipId)
                {
                    _err = $"DUT{_parms.DutId} Expected: 0x{myChipId:X} - From Chip 0x{_parms.Cid[15]:X}.";
                    System.Console.WriteLine(_err);
                    ret = 0x01;
                }

                for (int i = 0; i < 6; i++)
                {
                    fileID[i] = _parms.ChipId2Nd[2 + i];
                }

                strFileID = "Expected: '";
                strActualID = "' From Chip '";
                for (int i = 0; i < 6; i++)
                {
                    if (idMask[i] == 0xFF)
                    {
                        strFileID += $"{fileID[i]:X2} ";
                        strActualID += $"{actualID[i]:X2} ";
                    }
                    else
                    {
                        strFileID += "XX ";
                        strActualID += "XX ";
                    }

                    if ((actualID[i] & idMask[i]) != (fileID[i] & idMask[i]))
                    {
                        mismatch = true;
                    }
                }
                strActualID += "'.";

                if (mismatch)
                {
                    _err = $"{strFileID}{strActualID}";
                    Logger.Info(_err);
                    ret = 0x01;
                }
            }

            return ret;
        }

        /// <summary>
        /// Compares the 32-bit little-endian SECTOR_COUNT at eCSD[212..215] with NumUserPages. The
        /// bytes are promoted to int, so a top byte of 0x80 or more makes the sum negative. The
        /// &amp; 0xFFFFFFFFL mask restores the unsigned value; for example, bytes 00 00 00 80 give
        /// 0x80000000.
        /// </summary>
        private byte VerifySectorCount()
        {
            long mem_size = (_emmcEcsd.EcsdData[212] + (_emmcEcsd.EcsdData[213] << 8) + (_emmcEcsd.EcsdData[214] << 16) + (_emmcEcsd.EcsdData[215] << 24)) & 0xFFFFFFFFL;
            // Sums the five three-byte general-purpose size multipliers at eCSD[140..154], each
            // scaled by eCSD[221], eCSD[224] and 1024. Only whether the total is non-zero is used:
            // eCSD[140] = 1 with both factors equal to 1 gives 1024, so the size comparison is
            // skipped.
            long generalPurposePartitionSizes = (long)((_emmcEcsd.EcsdData[140] + (_emmcEcsd.EcsdData[141] << 8) + (_emmcEcsd.EcsdData[142] << 16)) * _emmcEcsd.EcsdData[221] * _emmcEcsd.EcsdData[224] * 1024)
                                               + ((_emmcEcsd.EcsdData[143] + (_emmcEcsd.EcsdData[144] << 8) + (_emmcEcsd.EcsdData[145] << 16)) * _emmcEcsd.EcsdData[221] * _emmcEcsd.EcsdData[224] * 1024)
                                               + ((_emmcEcsd.EcsdData[146] + (_emmcEcsd.EcsdData[147] << 8) + (_emmcEcsd.EcsdData[148] << 16)) * _emmcEcsd.EcsdData[221] * _emmcEcsd.EcsdData[224] * 1024)
                                               + ((_emmcEcsd.EcsdData[149] + (_emmcEcsd.EcsdData[150] << 8) + (_emmcEcsd.EcsdData[151] << 16)) * _emmcEcsd.EcsdData[221] * _emmcEcsd.EcsdData[224] * 1024)
                                               + ((_emmcEcsd.EcsdData[152] + (_emmcEcsd.EcsdData[153] << 8) + (_emmcEcsd.EcsdData[154] << 16)) * _emmcEcsd.EcsdData[221] * _emmcEcsd.EcsdData[224] * 1024);

            // When any general-purpose size is non-zero and FullEnhancedFromFactory is false, no
            // comparison is made: the device value is only logged and the check passes.
            if (generalPurposePartitionSizes > 0 && !_parms.FullEnhancedFromFactory)
            {
                Logger.Info(" Enhancements detected - Skip SECTOR_COUNT size test. Value from device: 0x{0:X}", mem_size);
            }
            else if (mem_size != _parms.NumUserPages)
            {
                _err = $"Memory size from device - 0x{mem_size:X} - does not match expected size of 0x{_parms.NumUserPages:X}";
                Logger.Info(_err);
                return 0x01;
            }
            return 0x00;
        }

        /// <summary>
        /// Converts BOOT_SIZE_MULT (eCSD[226]) to pages as multiplier × 128 KiB / PageSize; for
        /// example, 32 × 131072 / 512 = 8192. Boot1 and Boot2 are both compared with this one
        /// value, and an expected count of 0 skips that partition. A Boot1 mismatch returns before
        /// Boot2 is examined.
        /// </summary>
        private byte VerifyBootSize()
        {
            byte sizeMult = _emmcEcsd.EcsdData[226];
            long bootSize = (((long)sizeMult * 128 * 1024) / _parms.PageSize);

            if (_parms.NumBoot1Pages != 0 && bootSize != _parms.NumBoot1Pages)
            {
                _err = $"BOOT_SIZE_MULT from device: {sizeMult}*128k does not match expected size of Boot1 {_parms.NumBoot1Pages}*{_parms.PageSize}.";
                System.Console.WriteLine(_err);
                return 0x01;
            }

            if (_parms.NumBoot2Pages != 0 && bootSize != _parms.NumBoot2Pages)
            {
                _err = $"BOOT_SIZE_MULT from device: {sizeMult}*128k does not match expected size of Boot2 {_parms.NumBoot2Pages}*{_parms.PageSize}.";
                Logger.Info(_err);
                return 0x01;
            }

            return 0x00;
        }

        /// <summary>
        /// Runs only when an expected MaxPreLoadSize is configured. The device value is the 32-bit
        /// little-endian eCSD[18..21], masked in the same way as SECTOR_COUNT, and the same
        /// general-purpose-partition skip applies.
        /// </summary>
        private byte VerifyMaxPreLoadSize()
        {
            if (_parms.MaxPreLoadSize != 0)
            {
                long maxPreLoadSize = (_emmcEcsd.EcsdData[18] + (_emmcEcsd.EcsdData[19] << 8) + (_emmcEcsd.EcsdData[20] << 16) + (_emmcEcsd.EcsdData[21] << 24)) & 0xFFFFFFFFL;
                long generalPurposePartitionSizes = (long)((_emmcEcsd.EcsdData[140] + (_emmcEcsd.EcsdData[141] << 8) + (_emmcEcsd.EcsdData[142] << 16)) * _emmcEcsd.EcsdData[221] * _emmcEcsd.EcsdData[224] * 1024)
                                               + ((_emmcEcsd.EcsdData[143] + (_emmcEcsd.EcsdData[144] << 8) + (_emmcEcsd.EcsdData[145] << 16)) * _emmcEcsd.EcsdData[221] * _emmcEcsd.EcsdData[224] * 1024)
                                               + ((_emmcEcsd.EcsdData[146] + (_emmcEcsd.EcsdData[147] << 8) + (_emmcEcsd.EcsdData[148] << 16)) * _emmcEcsd.EcsdData[221] * _emmcEcsd.EcsdData[224] * 1024)
                                               + ((_emmcEcsd.EcsdData[149] + (_emmcEcsd.EcsdData[150] << 8) + (_emmcEcsd.EcsdData[151] << 16)) * _emmcEcsd.EcsdData[221] * _emmcEcsd.EcsdData[224] * 1024)
                                               + ((_emmcEcsd.EcsdData[152] + (_emmcEcsd.EcsdData[153] << 8) + (_emmcEcsd.EcsdData[154] << 16)) * _emmcEcsd.EcsdData[221] * _emmcEcsd.EcsdData[224] * 1024);

                if (generalPurposePartitionSizes > 0 && !_parms.FullEnhancedFromFactory)
                {
                    Logger.Info(" Enhancements detected - Skip MAX_PRE_LOADING_DATA_SIZE test. Value from device: 0x{0:X}", maxPreLoadSize);
                }
                else if (_parms.MaxPreLoadSize != maxPreLoadSize)
                {
                    _err = $"MAX_PRE_LOADING_DATA_SIZE from device: 0x{maxPreLoadSize:X} does not match expected size of 0x{_parms.MaxPreLoadSize:X}.";
                    Logger.Info(_err);
                    return 0x01;
                }
            }
            return 0x00;
        }

        /// <summary>
        /// Compares EmmcVersion, cast to byte, with the revision in eCSD[192] but only logs a
        /// difference. It always returns 0x00, so it can never fail Run.
        /// </summary>
        private byte VerifyEmmcType()
        {
            if ((byte)_parms.EmmcVersion != _emmcEcsd.EcsdData[192])
            {
                Logger.Info("   DUT{0} - eCSD 'Extended CSD REVISIONS' does not match {1} - 1.{2}", _parms.DutId, _parms.EmmcVersion, _emmcEcsd.EcsdData[192]);
            }
            return 0x00;
        }

        /// <summary>
        /// Skipped when the expected value is 0. Otherwise eCSD[157..159] are combined
        /// little-endian into at most 0xFFFFFF, which fits in an int without masking; for example,
        /// 00 10 00 gives 0x1000.
        /// </summary>
        private byte VerifyEnhUserAreaMaxSize()
        {
            if (_parms.EnhUserDataAreaMaxSize != 0)
            {
                int user_enh_area_max_size = _emmcEcsd.EcsdData[157] + _emmcEcsd.EcsdData[158] * 256 + _emmcEcsd.EcsdData[159] * 65536;
                if (_parms.EnhUserDataAreaMaxSize != user_enh_area_max_size)
                {
                    _err = $"eCSD[159:157] - MAX_ENH_SIZE_MULT does not match: Expected 0x{_parms.EnhUserDataAreaMaxSize:X} - from device 0x{user_enh_area_max_size:X}.";
                    Logger.Info(_err);
                    return 0x01;
                }
            }
            return 0x00;
        }

        /// <summary>
        /// This check and the erase-size check below compare the parameter, truncated to a byte,
        /// with the raw register. These two registers are also the scale factors in the
        /// general-purpose size sums used by the skip logic.
        /// </summary>
        private byte VerifyHighCapWriteProtGroupSize()
        {
            if ((byte)_parms.HighCapWriteProtGroupeSize != _emmcEcsd.EcsdData[221])
            {
                _err = $"eCSD[221] - HC_WP_GRP_SIZE does not match: Expected {(byte)_parms.HighCapWriteProtGroupeSize} - from device {_emmcEcsd.EcsdData[221]}.";
                Logger.Info(_err);
                return 0x01;
            }
            return 0x00;
        }

        /// <summary>
        /// This check runs first in Run, so any later failing check replaces its message in _err.
        /// </summary>
        private byte VerifyHighCapEraseUnitSize()
        {
            if ((byte)_parms.HighCapEraseUnitSize != _emmcEcsd.EcsdData[224])
            {
                _err = $"eCSD[224] - HC_ERASE_GRP_SIZE does not match: Expected {(byte)_parms.HighCapEraseUnitSize} - from device {_emmcEcsd.EcsdData[224]}.";
                Logger.Info(_err);
                return 0x01;
            }
            return 0x00;
        }
    }

    /// <summary>
    /// Variant without an ID mask or secondary ID. Sector count and pre-load size are compared even
    /// when general-purpose partitions exist, and Run prints a console line before checking.
    /// </summary>
    [Serializable]
    public class EmmcAlgo500IdCheckOperationOnEnh : IRun, IOperation
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        string _err;
        private ISdApi _api;
        private EmmcParameters _parms;
        private readonly EmmcEcsdAndCo _emmcEcsd;

        public EmmcAlgo500IdCheckOperationOnEnh(ISdApi api, EmmcParameters parms, EmmcEcsdAndCo emmcEcsd)
        {
            _api = api;
            _parms = parms;
            _emmcEcsd = emmcEcsd;
        }

        public bool Optional => false;

        [Configurable("Device Id Check - Enable", ConfigurationAccess.Mandatory | ConfigurationAccess.Edit | ConfigurationAccess.Advanced, "To enable or disable the device id check operation")]
        public bool Enabled { get; set; }

        public string Name => "Device Id Check";

        public bool ModifiesDevice => false;

        public bool RunSerial => false;

        public void Run()
        {
            if (_parms.Simulate) return;

            // Printed once per Run for this DUT, before any check.
            System.Console.WriteLine("DUT{0}   I D   C H E C K  ", _parms.DutId);
            byte id = (byte)(
                VerifyHighCapEraseUnitSize()
                | VerifyHighCapWriteProtGroupSize()
                | VerifyEnhUserAreaMaxSize()
                | VerifyEmmcType()
                | VerifyMaxPreLoadSize()
                | VerifyBootSize()
                | VerifySectorCount()
                | VerifyChipId()
                );

            if (id != 0)
            {
                throw new ViperException(ErrorCodes.DeviceTestFailed, _err);
            }
        }

        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public byte[] GetData(byte[] dat)
        {
            return null;
        }

        public byte[] PutData(byte[] dat)
        {
            return null;
        }

        public string Get(string msg)
        {
            return null;
        }

        public string Put(string cmd)
        {
            return null;
        }

        /// <summary>
        /// Uses the same byte layout as the masked class, but every byte must match exactly.
        /// </summary>
        private byte VerifyChipId()
        {
            byte ret = 0x00;
            byte myChipId = _parms.ChipId[0];
            if (_parms.Cid[15] != myChipId)
            {
                _err = $"DUT{_parms.DutId} Expected: 0x{myChipId:X} - From Chip 0x{_parms.Cid[15]:X}.";
                System.Console.WriteLine(_err);
                ret = 0x01;
            }

            byte[] actualID = new byte[6]; //Manufacturer, OEM, Name0, Name1, Name2, Name3
            byte[] fileID = new byte[6]; //Manufacturer, OEM, Name0, Name1, Name2, Name3
            for (int i = 0; i < 6; i++)
            {
                actualID[i] = _parms.Cid[12 - i];
                fileID[i] = _parms.ChipId[2 + i];
            }

            for (int i = 0; i < 6; i++)
            {
                // Each mismatching byte rewrites and logs the same full message, so one log line
                // appears per differing byte while the result stays 0x01.
                if (actualID[i] != fileID[i])
                {
                    _err = $"Expected: '{fileID[0]:X}-{fileID[1]:X}-{fileID[2]:X}-{fileID[3]:X}-{fileID[4]:X}-{fileID[5]:X}' " +
                           $"from Chip '{actualID[0]:X}-{actualID[1]:X}-{actualID[2]:X}-{actualID[3]:X}-{actualID[4]:X}-{actualID[5]:X}'.";
                    Logger.Info(_err);
                    ret = 0x01;
                }
            }

            return ret;
        }

        /// <summary>
        /// There is no general-purpose partition skip here: SECTOR_COUNT must always equal
        /// NumUserPages.
        /// </summary>
        private byte VerifySectorCount()
        {
            long mem_size = (_emmcEcsd.EcsdData[212] + (_emmcEcsd.EcsdData[213] << 8) + (_emmcEcsd.EcsdData[214] << 16) + (_emmcEcsd.EcsdData[215] << 24)) & 0xFFFFFFFFL;
            if (mem_size != _parms.NumUserPages)
            {
                _err = $"Memory size from device - 0x{mem_size:X} - does not match expected size of 0x{_parms.NumUserPages:X}";
                Logger.Info(_err);
                return 0x01;
            }
            return 0x00;
        }

        /// <summary>
        /// Uses the same page conversion as the masked class; a multiplier of 0 yields 0 pages and
        /// fails any non-zero expected boot count.
        /// </summary>
        private byte VerifyBootSize()
        {
            byte sizeMult = _emmcEcsd.EcsdData[226];
            long bootSize = (((long)sizeMult * 128 * 1024) / _parms.PageSize);

            if (_parms.NumBoot1Pages != 0 && bootSize != _parms.NumBoot1Pages)
            {
                _err = $"BOOT_SIZE_MULT from device: {sizeMult}*128k does not match expected size of Boot1 {_parms.NumBoot1Pages}*{_parms.PageSize}.";
                System.Console.WriteLine(_err);
                return 0x01;
            }

            if (_parms.NumBoot2Pages != 0 && bootSize != _parms.NumBoot2Pages)
            {
                _err = $"BOOT_SIZE_MULT from device: {sizeMult}*128k does not match expected size of Boot2 {_parms.NumBoot2Pages}*{_parms.PageSize}.";
                Logger.Info(_err);
                return 0x01;
            }

            return 0x00;
        }

        /// <summary>
        /// Skipped only when the expected size is 0; otherwise eCSD[18..21] must match exactly,
        /// with no general-purpose partition exception.
        /// </summary>
        private byte VerifyMaxPreLoadSize()
        {
            if (_parms.MaxPreLoadSize != 0)
            {
                long maxPreLoadSize = (_emmcEcsd.EcsdData[18] + (_emmcEcsd.EcsdData[19] << 8) + (_emmcEcsd.EcsdData[20] << 16) + (_emmcEcsd.EcsdData[21] << 24)) & 0xFFFFFFFFL;
                if (_parms.MaxPreLoadSize != maxPreLoadSize)
                {
                    _err = $"MAX_PRE_LOADING_DATA_SIZE from device: 0x{maxPreLoadSize:X} does not match expected size of 0x{_parms.MaxPreLoadSize:X}.";
                    Logger.Info(_err);
                    return 0x01;
                }
            }
            return 0x00;
        }

        private byte VerifyEmmcType()
        {
            if ((byte)_parms.EmmcVersion != _emmcEcsd.EcsdData[192])
            {
                Logger.Info("   DUT{0} - eCSD 'Extended CSD REVISIONS' does not match {1} - 1.{2}", _parms.DutId, _parms.EmmcVersion, _emmcEcsd.EcsdData[192]);
            }
            return 0x00;
        }

        private byte VerifyEnhUserAreaMaxSize()
        {
            if (_parms.EnhUserDataAreaMaxSize != 0)
            {
                int user_enh_area_max_size = _emmcEcsd.EcsdData[157] + _emmcEcsd.EcsdData[158] * 256 + _emmcEcsd.EcsdData[159] * 65536;
                if (_parms.EnhUserDataAreaMaxSize != user_enh_area_max_size)
                {
                    _err = $"eCSD[159:157] - MAX_ENH_SIZE_MULT does not match: Expected 0x{_parms.EnhUserDataAreaMaxSize:X} - from device 0x{user_enh_area_max_size:X}.";
                    Logger.Info(_err);
                    return 0x01;
                }
            }
            return 0x00;
        }

        private byte VerifyHighCapWriteProtGroupSize()
        {
            if ((byte)_parms.HighCapWriteProtGroupeSize != _emmcEcsd.EcsdData[221])
            {
                _err = $"eCSD[221] - HC_WP_GRP_SIZE does not match: Expected {(byte)_parms.HighCapWriteProtGroupeSize} - from device {_emmcEcsd.EcsdData[221]}.";
                Logger.Info(_err);
                return 0x01;
            }
            return 0x00;
        }

        private byte VerifyHighCapEraseUnitSize()
        {
            if ((byte)_parms.HighCapEraseUnitSize != _emmcEcsd.EcsdData[224])
            {
                _err = $"eCSD[224] - HC_ERASE_GRP_SIZE does not match: Expected {(byte)_parms.HighCapEraseUnitSize} - from device {_emmcEcsd.EcsdData[224]}.";
                Logger.Info(_err);
                return 0x01;
            }
            return 0x00;
        }
    }
}
