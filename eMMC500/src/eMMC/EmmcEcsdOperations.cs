/*
 * Each class writes or checks one group of eCSD bytes, or does one other device step, as an IRun
 * that a driver puts in its operation lists. The abstract base decides what Run does from the
 * parameters' JobType. Program writes the Settings list by CMD6 and reads the eCSD back to
 * compare. Verify only compares, unless WriteOnVerify is set. Any other job type, or a simulated
 * run, leaves the device untouched. Most subclasses only supply Settings; the rest override Run to
 * check image sizes, compute CRCs or log, and the eCSD readback goes into the shared EcsdTempData
 * buffer, which the boot write-protection operation reads right after its own verify.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using AlgoFoundation;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using SdPhy;
using ViperExceptions;

namespace eMMC
{
    /// <summary>
    /// An operation on eCSD bytes: a Program job writes them (CMD6) and reads them back, a Verify
    /// job only reads them back; read and ignore jobs leave the device alone.
    /// </summary>
    [Serializable]
    public abstract class EmmcEcsdOperation : IRun, IOperation
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        #region private fields

        /// <summary>
        /// These fields are private, so subclasses that need the API, the parameters or the eCSD
        /// store keep their own copies of the same references.
        /// </summary>
        private ISdApi _api;
        private EmmcParameters _parms;
        private EmmcEcsdAndCo _emmcEcsd;

        #endregion

        #region constructor

        protected EmmcEcsdOperation(ISdApi api, EmmcParameters parms, EmmcEcsdAndCo emmcEcsd)
        {
            _api = api;
            _parms = parms;
            _emmcEcsd = emmcEcsd;
        }

        #endregion

        #region IOperation

        public abstract string Name { get; }

        public virtual bool Optional => true;

        [Configurable("Enable", ConfigurationAccess.ReadWrite, "To enable or disable the operation")]
        public bool Enabled { get; set; }

        public bool ModifiesDevice => true;

        public virtual bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public virtual byte[] PutData(byte[] dat)
        {
            return null;
        }

        /// <summary>
        /// Null is the reply HandDownStringCommand ignores, so an operation that handles no
        /// commands never changes its answer.
        /// </summary>
        public virtual string Put(string cmd)
        {
            return null;
        }

        #endregion

        #region IRun

        public virtual void Run()
        {
            if (_parms.Simulate)
            {
                return;
            }
            // Program always writes. Verify writes only for subclasses that set WriteOnVerify.
            // Other job types write nothing.
            if (_parms.JobType == EcsdJobOperation.Program || (WriteOnVerify && _parms.JobType == EcsdJobOperation.Verify))
            {
                WriteSettings();
            }
            // The readback comes after the writes, so on a Program job it compares the values just
            // written. NotDefined and other job types neither write nor read.
            if (_parms.JobType == EcsdJobOperation.Program || _parms.JobType == EcsdJobOperation.Verify)
            {
                VerifySettings();
            }
        }

        #endregion

        #region eCSD settings

        /// <summary>The eCSD bytes, by index, and the values they get, in the order they are written.</summary>
        protected abstract IList<KeyValuePair<int, byte>> Settings { get; }

        /// <summary>Runtime settings, such as a power-off notification, are written on Verify jobs too.</summary>
        protected virtual bool WriteOnVerify => false;

        protected void WriteSettings()
        {
            // There is one CMD6 per byte, in list order. The boot configuration relies on this
            // order to write eCSD[178] last.
            foreach (KeyValuePair<int, byte> setting in Settings)
            {
                Logger.Info("DUT{0}: CMD6: {1} - eCSD[{2}] = 0x{3:X2}", _parms.DutId, Name, setting.Key, setting.Value);
                // The argument holds access mode 3 (write byte) in bits 25..24, the eCSD index in
                // bits 23..16 and the value in bits 15..8. Index 162 with value 0x01 gives
                // 0x03A20100. The index must fit in one byte.
                _parms.WriteCmd6(_api, 0x03000000u | (uint)setting.Key << 16 | (uint)setting.Value << 8);
            }
        }

        protected void VerifySettings()
        {
            // The whole eCSD is read once into the shared buffer and every setting is compared
            // against it. The first mismatch throws EmmcVerifyFailed, and the remaining settings
            // are not checked.
            _parms.ReadExtCsd(_api, _emmcEcsd.EcsdTempData);
            foreach (KeyValuePair<int, byte> setting in Settings)
            {
                if (_emmcEcsd.EcsdTempData[setting.Key] != setting.Value)
                {
                    throw new ViperException(ErrorCodes.EmmcVerifyFailed, string.Format("DUT{0}: {1} - eCSD[{2}] is 0x{3:X2}, expected 0x{4:X2}.",
                        _parms.DutId, Name, setting.Key, _emmcEcsd.EcsdTempData[setting.Key], setting.Value));
                }
            }
        }

        #endregion
    }

    /// <summary>RST_n_FUNCTION (eCSD[162]).</summary>
    [Serializable]
    public class EmmcEcsd162ResetPinConfig : EmmcEcsdOperation
    {
        public EmmcEcsd162ResetPinConfig(ISdApi api, EmmcParameters parms, EmmcEcsdAndCo emmcEcsd)
            : base(api, parms, emmcEcsd)
        {
            ResetFunction = 0x01;
        }

        public override string Name => "eCSD[162] - RST_n Function";

        [Configurable("eCSD[162] - RST_n_FUNCTION", ConfigurationAccess.ReadWrite, "0: RST_n temporarily disabled, 1: permanently enabled, 2: permanently disabled")]
        public byte ResetFunction { get; set; }

        protected override IList<KeyValuePair<int, byte>> Settings =>
            new List<KeyValuePair<int, byte>> { new KeyValuePair<int, byte>(162, ResetFunction) };
    }

    /// <summary>BKOPS_EN (eCSD[163]), by default the driver's BkOpsDefaultValue.</summary>
    [Serializable]
    public class EmmcEcsd163BkopsEnable : EmmcEcsdOperation
    {
        public EmmcEcsd163BkopsEnable(ISdApi api, EmmcParameters parms, EmmcEcsdAndCo emmcEcsd)
            : base(api, parms, emmcEcsd)
        {
            // The value is copied from the parameters once, here. A later change to
            // BkOpsDefaultValue does not reach this operation; only a change of BkopsEnable does.
            BkopsEnable = parms.BkOpsDefaultValue;
        }

        public override string Name => "eCSD[163] - Background Operations Enable";

        [Configurable("eCSD[163] - BKOPS_EN", ConfigurationAccess.ReadWrite, "Bit 0: manual background operations enabled, bit 1: automatic")]
        public byte BkopsEnable { get; set; }

        protected override IList<KeyValuePair<int, byte>> Settings =>
            new List<KeyValuePair<int, byte>> { new KeyValuePair<int, byte>(163, BkopsEnable) };
    }

    /// <summary>WR_REL_SET (eCSD[167]), by default the driver's WriteReliabilitySettingDefaultValue.</summary>
    [Serializable]
    public class EmmcEcsd167WriteRelSetting : EmmcEcsdOperation
    {
        public EmmcEcsd167WriteRelSetting(ISdApi api, EmmcParameters parms, EmmcEcsdAndCo emmcEcsd)
            : base(api, parms, emmcEcsd)
        {
            // The value is copied once, at construction, as for BKOPS_EN above.
            WriteReliabilitySetting = parms.WriteReliabilitySettingDefaultValue;
        }

        public override string Name => "eCSD[167] - Write Reliability Setting";

        [Configurable("eCSD[167] - WR_REL_SET", ConfigurationAccess.ReadWrite, "Bit 0: user area, bits 1..4: general purpose partitions written reliably")]
        public byte WriteReliabilitySetting { get; set; }

        protected override IList<KeyValuePair<int, byte>> Settings =>
            new List<KeyValuePair<int, byte>> { new KeyValuePair<int, byte>(167, WriteReliabilitySetting) };
    }

    /// <summary>FW_CONFIG (eCSD[169]).</summary>
    [Serializable]
    public class EmmcEcsd169FwConfig : EmmcEcsdOperation
    {
        public EmmcEcsd169FwConfig(ISdApi api, EmmcParameters parms, EmmcEcsdAndCo emmcEcsd)
            : base(api, parms, emmcEcsd)
        {
            FwConfig = 0x01;
        }

        public override string Name => "eCSD[169] - Firmware Configuration";

        [Configurable("eCSD[169] - FW_CONFIG", ConfigurationAccess.ReadWrite, "Bit 0: field firmware update disabled")]
        public byte FwConfig { get; set; }

        protected override IList<KeyValuePair<int, byte>> Settings =>
            new List<KeyValuePair<int, byte>> { new KeyValuePair<int, byte>(169, FwConfig) };
    }

    /// <summary>BOOT_BUS_CONDITIONS (eCSD[177]), BOOT_CONFIG_PROT (eCSD[178]) and PARTITION_CONFIG (eCSD[179]).</summary>
    [Serializable]
    public class EmmcEcsd177_178_179BootConfig : EmmcEcsdOperation
    {
        public EmmcEcsd177_178_179BootConfig(ISdApi api, EmmcParameters parms, EmmcEcsdAndCo emmcEcsd)
            : base(api, parms, emmcEcsd)
        {
        }

        public override string Name => "eCSD[177-179] - Boot Configuration";

        [Configurable("eCSD[177] - BOOT_BUS_CONDITIONS", ConfigurationAccess.ReadWrite, "Boot mode and bus width")]
        public byte BootBusConditions { get; set; }

        [Configurable("eCSD[178] - BOOT_CONFIG_PROT", ConfigurationAccess.ReadWrite, "Bit 0: power-on, bit 4: permanent protection of eCSD[179]")]
        public byte BootConfigProtection { get; set; }

        /// <summary>
        /// Settings clears bits 2..0 both for the write and for the comparison, so 0x4B is written
        /// and verified as 0x48.
        /// </summary>
        [Configurable("eCSD[179] - PARTITION_CONFIG", ConfigurationAccess.ReadWrite, "Bit 6: boot acknowledge, bits 5..3: boot partition enabled; bits 2..0 are not written")]
        public byte PartitionConfig { get; set; }

        // eCSD[178] is written last: its protection bits would lock eCSD[179].
        protected override IList<KeyValuePair<int, byte>> Settings =>
            new List<KeyValuePair<int, byte>>
            {
                new KeyValuePair<int, byte>(177, BootBusConditions),
                new KeyValuePair<int, byte>(179, (byte)(PartitionConfig & 0xF8)),
                new KeyValuePair<int, byte>(178, BootConfigProtection),
            };
    }

    /// <summary>Boot area write protection (BOOT_WP, eCSD[173]), after the data; logs BOOT_WP_STATUS (eCSD[174]).</summary>
    [Serializable]
    public class EmmcEcsd173174WpConfig : EmmcEcsdOperation
    {
        private EmmcParameters _parms;
        private EmmcEcsdAndCo _emmcEcsd;

        public EmmcEcsd173174WpConfig(ISdApi api, EmmcParameters parms, EmmcEcsdAndCo emmcEcsd)
            : base(api, parms, emmcEcsd)
        {
            _parms = parms;
            _emmcEcsd = emmcEcsd;
            BootWriteProtection = 0x01;
        }

        public override string Name => "eCSD[173-174] - Boot Area Write Protection";

        [Configurable("eCSD[173] - BOOT_WP", ConfigurationAccess.ReadWrite, "Bit 0: power-on, bit 2: permanent write protection of the boot areas")]
        public byte BootWriteProtection { get; set; }

        protected override IList<KeyValuePair<int, byte>> Settings =>
            new List<KeyValuePair<int, byte>> { new KeyValuePair<int, byte>(173, BootWriteProtection) };

        public override void Run()
        {
            base.Run();
            // This is the same condition under which base.Run read the eCSD back, so eCSD[174] in
            // the buffer is the value read after BOOT_WP was written or checked. A simulated run,
            // or any other job type, logs nothing.
            if (!_parms.Simulate && (_parms.JobType == EcsdJobOperation.Program || _parms.JobType == EcsdJobOperation.Verify))
            {
                Logger.Info("DUT{0}: eCSD[174] - BOOT_WP_STATUS: 0x{1:X2}", _parms.DutId, _emmcEcsd.EcsdTempData[174]);
            }
        }
    }

    /// <summary>HS_TIMING (eCSD[185]) = 1, then the bus runs at the driver's clock.</summary>
    [Serializable]
    public class EmmcSetHighSpeedModeOperation : EmmcEcsdOperation
    {
        private ISdApi _api;
        private EmmcParameters _parms;

        public EmmcSetHighSpeedModeOperation(ISdApi api, EmmcParameters parms, EmmcEcsdAndCo emmcEcsd)
            : base(api, parms, emmcEcsd)
        {
            _api = api;
            _parms = parms;
        }

        public override string Name => "eCSD[185] - High Speed Mode";

        public override bool Optional => false;

        protected override IList<KeyValuePair<int, byte>> Settings =>
            new List<KeyValuePair<int, byte>> { new KeyValuePair<int, byte>(185, 0x01) };

        /// <summary>
        /// This replaces the base Run. The byte is written on every job type, including Verify and
        /// NotDefined, and is never read back.
        /// </summary>
        public override void Run()
        {
            if (!_parms.Simulate)
            {
                WriteSettings();
                // The host clock is raised only after the CMD6 returns, so the device is switched
                // to high-speed timing before the bus runs faster. A simulated run changes
                // neither.
                _api.ClockSpeed = _parms.ClockSpeed;
            }
        }
    }

    /// <summary>POWER_OFF_NOTIFICATION (eCSD[34]) = POWERED_ON, for the notification at the end.</summary>
    [Serializable]
    public class EmmcPowerDownNotificationSetup : EmmcEcsdOperation
    {
        public EmmcPowerDownNotificationSetup(ISdApi api, EmmcParameters parms, EmmcEcsdAndCo emmcEcsd)
            : base(api, parms, emmcEcsd)
        {
        }

        public override string Name => "eCSD[34] - Power Off Notification Setup";

        /// <summary>
        /// The byte is written on Verify jobs too, then read back like any other setting.
        /// </summary>
        protected override bool WriteOnVerify => true;

        protected override IList<KeyValuePair<int, byte>> Settings =>
            new List<KeyValuePair<int, byte>> { new KeyValuePair<int, byte>(34, 0x01) };
    }

    /// <summary>POWER_OFF_NOTIFICATION (eCSD[34]) before the power goes down.</summary>
    [Serializable]
    public class EmmcPowerDownNotification : EmmcEcsdOperation
    {
        public EmmcPowerDownNotification(ISdApi api, EmmcParameters parms, EmmcEcsdAndCo emmcEcsd)
            : base(api, parms, emmcEcsd)
        {
            PowerOffNotification = 0x02;
        }

        public override string Name => "eCSD[34] - Power Off Notification";

        [Configurable("eCSD[34] - POWER_OFF_NOTIFICATION", ConfigurationAccess.ReadWrite, "2: power off short, 3: power off long")]
        public byte PowerOffNotification { get; set; }

        protected override bool WriteOnVerify => true;

        protected override IList<KeyValuePair<int, byte>> Settings =>
            new List<KeyValuePair<int, byte>> { new KeyValuePair<int, byte>(34, PowerOffNotification) };
    }

    /// <summary>
    /// Checks the image sizes against the partition sizes on the device: the user area's from the
    /// page count the driver puts in (PutData), the others' from Parameters.ImageSizes.
    /// </summary>
    [Serializable]
    public class EmmcCheckImagesSizes : EmmcEcsdOperation
    {
        #region private fields

        private ISdApi _api;
        private EmmcParameters _parms;
        private EmmcEcsdAndCo _emmcEcsd;
        /// <summary>
        /// This stays -1 until PutData receives a valid message. While it is negative, Run takes
        /// partition 0's size from ImageSizes like the other partitions.
        /// </summary>
        private long _userPages;

        #endregion

        #region constructor

        public EmmcCheckImagesSizes(ISdApi api, EmmcParameters parms, EmmcEcsdAndCo emmcEcsd)
            : base(api, parms, emmcEcsd)
        {
            _api = api;
            _parms = parms;
            _emmcEcsd = emmcEcsd;
            _userPages = -1;
        }

        #endregion

        public override string Name => "Check Image Sizes";

        public override bool Optional => false;

        protected override IList<KeyValuePair<int, byte>> Settings => new List<KeyValuePair<int, byte>>();

        public override void Run()
        {
            if (_parms.Simulate)
            {
                return;
            }
            // The eCSD is read before any comparison, even when ImageSizes is empty.
            _parms.ReadExtCsd(_api, _emmcEcsd.EcsdTempData);
            byte[] ecsd = _emmcEcsd.EcsdTempData;
            // Pages per write-protect group, HC_WP_GRP_SIZE × HC_ERASE_GRP_SIZE × 1024. With
            // eCSD[221] = 1 and eCSD[224] = 8 this is 8192, so GP_SIZE_MULT = 2 gives 16384 pages.
            long groups = ecsd[221] * ecsd[224] * 1024L;
            foreach (KeyValuePair<int, long> image in _parms.ImageSizes)
            {
                int partition = image.Key;
                // PutData's count overrides partition 0 only; every other partition uses
                // ImageSizes.
                long pages = partition == 0 && _userPages >= 0 ? _userPages : image.Value;
                long size;
                if (partition == 0)
                {
                    // For partition 0 the limit is the four bytes at eCSD[212..215], read as one
                    // UInt32.
                    size = BitConverter.ToUInt32(ecsd, 212);
                }
                else if (partition == 1 || partition == 2)
                {
                    // Partitions 1 and 2 share one limit, eCSD[226] × 256 pages: a value of 4
                    // gives 1024.
                    size = ecsd[226] * 256L;
                }
                else
                {
                    // Any other partition reads a 3-byte little-endian multiplier at 143 + 3 ×
                    // (partition − 4). Partition 4 reads eCSD[145:143] and partition 7 reads
                    // eCSD[154:152].
                    int index = 143 + 3 * (partition - 4);
                    size = (ecsd[index] | ecsd[index + 1] << 8 | ecsd[index + 2] << 16) * groups;
                }
                Logger.Info("DUT{0}: Partition {1}: image 0x{2:X} pages, device 0x{3:X} pages", _parms.DutId, partition, pages, size);
                // An image exactly the partition's size passes. One page more throws SizeError and
                // ends the check at that partition.
                if (pages > size)
                {
                    throw new ViperException(ErrorCodes.SizeError, string.Format(
                        "DUT{0}: The image of partition {1} (0x{2:X} pages) is larger than the partition on the device (0x{3:X} pages).",
                        _parms.DutId, partition, pages, size));
                }
            }
        }

        /// <summary>Takes the 12-byte message: type 1, length 12, the user area's page count.</summary>
        public override byte[] PutData(byte[] dat)
        {
            byte[] reply = new byte[4];
            // A type other than 1 is ignored and answered with four zero bytes. Type 1 with a
            // length other than 12 is answered with 1 in the first byte and leaves the page count
            // unchanged.
            if (BitConverter.ToUInt32(dat, 0) == 1)
            {
                if (BitConverter.ToUInt32(dat, 4) == 12)
                {
                    // Example: the bytes 01 00 00 00 0C 00 00 00 00 10 00 00 set the user page
                    // count to 0x1000.
                    _userPages = BitConverter.ToUInt32(dat, 8);
                }
                else
                {
                    reply[0] = 1;
                }
            }
            return reply;
        }
    }

    /// <summary>Reads each partition's image pages back and logs their CRC-32.</summary>
    [Serializable]
    public class EmmcStandAloneCrc : EmmcEcsdOperation
    {
        /// <summary>The pages read at a time, so that no image has to fit in memory at once.</summary>
        private const long PagesPerRead = 256;

        #region private fields

        private ISdApi _api;
        private EmmcParameters _parms;

        #endregion

        #region constructor

        public EmmcStandAloneCrc(ISdApi api, EmmcParameters parms, EmmcEcsdAndCo emmcEcsd)
            : base(api, parms, emmcEcsd)
        {
            _api = api;
            _parms = parms;
        }

        #endregion

        public override string Name => "Stand Alone CRC";

        protected override IList<KeyValuePair<int, byte>> Settings => new List<KeyValuePair<int, byte>>();

        public override void Run()
        {
            if (_parms.Simulate)
            {
                return;
            }
            foreach (KeyValuePair<int, long> image in _parms.ImageSizes)
            {
                int partition = image.Key;
                long pages = image.Value;
                // Partitions with no pages are skipped, and no command is sent for them.
                if (pages <= 0)
                {
                    continue;
                }
                // A buffer of 256 pages (131072 bytes with 512-byte pages) is reused for every
                // chunk of this partition.
                byte[] data = new byte[PagesPerRead * _parms.PageSize];
                // This is the reflected CRC-32: it starts at 0xFFFFFFFF, is updated bit by bit
                // with polynomial 0xEDB88320, and is complemented when logged.
                uint crc = 0xFFFFFFFF;
                _parms.SelectPartition(_api, partition);
                // One open-ended multi-block read starts at address 0 of the selected partition.
                // The loop takes its data in chunks, and CMD12 ends it.
                _api.SendCommand(EmmcCommand.ReadMultiBlock, 0, SdResponseType.R1);
                SdApiResponse read = new SdApiResponse();
                // The loop stops after the first failed chunk.
                for (long done = 0; done < pages && !read.Fail; done += PagesPerRead)
                {
                    // The last chunk is shorter: 600 pages are read as 256, 256 and 88.
                    long count = Math.Min(PagesPerRead, pages - done);
                    read = _api.ReadData(count, _parms.PageSize, data, _parms.BusyTimeoutMs);
                    for (long i = 0; i < count * _parms.PageSize; i++)
                    {
                        crc ^= data[i];
                        for (int bit = 0; bit < 8; bit++)
                        {
                            crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
                        }
                    }
                }
                // The stop and the return to the user area come before the failure check, so they
                // are sent even when a read failed.
                _api.SendCommand(EmmcCommand.Cmd12StopTrans, _parms.Rca, SdResponseType.R1b);
                _parms.ReturnToUserArea(_api, partition);
                if (read.Fail)
                {
                    throw new ViperException(ErrorCodes.InvalidResult, string.Format("DUT{0}: CRC read of partition {1} - {2}",
                        _parms.DutId, partition, read.ResponseString));
                }
                Logger.Info("DUT{0}: Partition {1}: 0x{2:X} pages, CRC-32 0x{3:X8}", _parms.DutId, partition, pages, ~crc);
            }
        }
    }

    /// <summary>Reads the eCSD at the end of the job and logs all of it.</summary>
    [Serializable]
    public class EmmcReadFinalEcsd : EmmcEcsdOperation
    {
        #region private fields

        private ISdApi _api;
        private EmmcParameters _parms;
        private EmmcEcsdAndCo _emmcEcsd;

        #endregion

        #region constructor

        public EmmcReadFinalEcsd(ISdApi api, EmmcParameters parms, EmmcEcsdAndCo emmcEcsd)
            : base(api, parms, emmcEcsd)
        {
            _api = api;
            _parms = parms;
            _emmcEcsd = emmcEcsd;
        }

        #endregion

        public override string Name => "Read Final eCSD";

        public override bool Optional => false;

        protected override IList<KeyValuePair<int, byte>> Settings => new List<KeyValuePair<int, byte>>();

        public override void Run()
        {
            if (_parms.Simulate)
            {
                return;
            }
            _parms.ReadExtCsd(_api, _emmcEcsd.EcsdTempData);
            // Logs all 512 bytes as 32 lines of 16, labelled [000-015] to [496-511]. The buffer
            // must hold at least 512 bytes.
            for (int t = 0; t < 512; t += 16)
            {
                Logger.Info("DUT{0} - final eCSD [{1:D3}-{2:D3}]: {3}", _parms.DutId, t, t + 15, BitConverter.ToString(_emmcEcsd.EcsdTempData, t, 16));
            }
        }
    }
}
