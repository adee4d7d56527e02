using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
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

        protected readonly ISdApi Api;
        protected readonly EmmcParameters Parms;
        protected readonly EmmcEcsdAndCo EmmcEcsd;

        protected EmmcEcsdOperation(ISdApi api, EmmcParameters parms, EmmcEcsdAndCo emmcEcsd)
        {
            Api = api;
            Parms = parms;
            EmmcEcsd = emmcEcsd;
        }

        public abstract string Name { get; }

        public virtual bool Optional => true;

        [Configurable("Enable", ConfigurationAccess.ReadWrite, "To enable or disable the operation")]
        public bool Enabled { get; set; }

        public bool ModifiesDevice => true;

        /// <summary>The eCSD bytes and the values they get.</summary>
        protected abstract IEnumerable<(int Index, byte Value)> Settings { get; }

        /// <summary>Runtime settings, such as a power-off notification, are written on Verify jobs too.</summary>
        protected virtual bool WriteOnVerify => false;

        public virtual void Run()
        {
            if (Parms.Simulate)
            {
                return;
            }
            if (Parms.JobType == EcsdJobOperation.Program || (WriteOnVerify && Parms.JobType == EcsdJobOperation.Verify))
            {
                WriteSettings();
            }
            if (Parms.JobType == EcsdJobOperation.Program || Parms.JobType == EcsdJobOperation.Verify)
            {
                VerifySettings();
            }
        }

        protected void WriteSettings()
        {
            foreach (var (index, value) in Settings)
            {
                Logger.Info("DUT{0}: CMD6: {1} - eCSD[{2}] = 0x{3:X2}", Parms.DutId, Name, index, value);
                Parms.WriteCmd6(Api, 0x03000000u | (uint)index << 16 | (uint)value << 8);
            }
        }

        protected void VerifySettings()
        {
            Parms.ReadExtCsd(Api, EmmcEcsd.EcsdTempData);
            foreach (var (index, value) in Settings.Where(s => EmmcEcsd.EcsdTempData[s.Index] != s.Value))
            {
                throw new ViperException(ErrorCodes.EmmcVerifyFailed,
                    $"DUT{Parms.DutId}: {Name} - eCSD[{index}] is 0x{EmmcEcsd.EcsdTempData[index]:X2}, expected 0x{value:X2}.");
            }
        }

        public virtual bool Validate(Collection<DriverValidationError> errors) => false;

        public virtual byte[] PutData(byte[] dat) => null;

        public virtual string Put(string cmd) => null;
    }

    [Serializable]
    public class EmmcEcsd162ResetPinConfig(ISdApi api, EmmcParameters parms, EmmcEcsdAndCo emmcEcsd) : EmmcEcsdOperation(api, parms, emmcEcsd)
    {
        public override string Name => "eCSD[162] - RST_n Function";

        [Configurable("eCSD[162] - RST_n_FUNCTION", ConfigurationAccess.ReadWrite, "0: RST_n temporarily disabled, 1: permanently enabled, 2: permanently disabled")]
        public byte ResetFunction { get; set; } = 0x01;

        protected override IEnumerable<(int, byte)> Settings => [(162, ResetFunction)];
    }

    [Serializable]
    public class EmmcEcsd163BkopsEnable(ISdApi api, EmmcParameters parms, EmmcEcsdAndCo emmcEcsd) : EmmcEcsdOperation(api, parms, emmcEcsd)
    {
        public override string Name => "eCSD[163] - Background Operations Enable";

        [Configurable("eCSD[163] - BKOPS_EN", ConfigurationAccess.ReadWrite, "Bit 0: manual background operations enabled, bit 1: automatic")]
        public byte BkopsEnable { get; set; } = parms.BkOpsDefaultValue;

        protected override IEnumerable<(int, byte)> Settings => [(163, BkopsEnable)];
    }

    [Serializable]
    public class EmmcEcsd167WriteRelSetting(ISdApi api, EmmcParameters parms, EmmcEcsdAndCo emmcEcsd) : EmmcEcsdOperation(api, parms, emmcEcsd)
    {
        public override string Name => "eCSD[167] - Write Reliability Setting";

        [Configurable("eCSD[167] - WR_REL_SET", ConfigurationAccess.ReadWrite, "Bit 0: user area, bits 1..4: general purpose partitions written reliably")]
        public byte WriteReliabilitySetting { get; set; } = parms.WriteReliabilitySettingDefaultValue;

        protected override IEnumerable<(int, byte)> Settings => [(167, WriteReliabilitySetting)];
    }

    [Serializable]
    public class EmmcEcsd169FwConfig(ISdApi api, EmmcParameters parms, EmmcEcsdAndCo emmcEcsd) : EmmcEcsdOperation(api, parms, emmcEcsd)
    {
        public override string Name => "eCSD[169] - Firmware Configuration";

        [Configurable("eCSD[169] - FW_CONFIG", ConfigurationAccess.ReadWrite, "Bit 0: field firmware update disabled")]
        public byte FwConfig { get; set; } = 0x01;

        protected override IEnumerable<(int, byte)> Settings => [(169, FwConfig)];
    }

    [Serializable]
    public class EmmcEcsd177_178_179BootConfig(ISdApi api, EmmcParameters parms, EmmcEcsdAndCo emmcEcsd) : EmmcEcsdOperation(api, parms, emmcEcsd)
    {
        public override string Name => "eCSD[177-179] - Boot Configuration";

        [Configurable("eCSD[177] - BOOT_BUS_CONDITIONS", ConfigurationAccess.ReadWrite, "Boot mode and bus width")]
        public byte BootBusConditions { get; set; }

        [Configurable("eCSD[178] - BOOT_CONFIG_PROT", ConfigurationAccess.ReadWrite, "Bit 0: power-on, bit 4: permanent protection of eCSD[179]")]
        public byte BootConfigProtection { get; set; }

        [Configurable("eCSD[179] - PARTITION_CONFIG", ConfigurationAccess.ReadWrite, "Bit 6: boot acknowledge, bits 5..3: boot partition enabled; bits 2..0 are not written")]
        public byte PartitionConfig { get; set; }

        // eCSD[178] is written last: its protection bits would lock eCSD[179].
        protected override IEnumerable<(int, byte)> Settings =>
            [(177, BootBusConditions), (179, (byte)(PartitionConfig & 0xF8)), (178, BootConfigProtection)];
    }

    /// <summary>Boot area write protection (BOOT_WP, eCSD[173]), after the data; logs BOOT_WP_STATUS (eCSD[174]).</summary>
    [Serializable]
    public class EmmcEcsd173174WpConfig(ISdApi api, EmmcParameters parms, EmmcEcsdAndCo emmcEcsd) : EmmcEcsdOperation(api, parms, emmcEcsd)
    {
        public override string Name => "eCSD[173-174] - Boot Area Write Protection";

        [Configurable("eCSD[173] - BOOT_WP", ConfigurationAccess.ReadWrite, "Bit 0: power-on, bit 2: permanent write protection of the boot areas")]
        public byte BootWriteProtection { get; set; } = 0x01;

        protected override IEnumerable<(int, byte)> Settings => [(173, BootWriteProtection)];

        public override void Run()
        {
            base.Run();
            if (!Parms.Simulate && Parms.JobType is EcsdJobOperation.Program or EcsdJobOperation.Verify)
            {
                Logger.Info("DUT{0}: eCSD[174] - BOOT_WP_STATUS: 0x{1:X2}", Parms.DutId, EmmcEcsd.EcsdTempData[174]);
            }
        }
    }

    /// <summary>HS_TIMING (eCSD[185]) = 1, then the bus runs at the driver's clock.</summary>
    [Serializable]
    public class EmmcSetHighSpeedModeOperation(ISdApi api, EmmcParameters parms, EmmcEcsdAndCo emmcEcsd) : EmmcEcsdOperation(api, parms, emmcEcsd)
    {
        public override string Name => "eCSD[185] - High Speed Mode";

        public override bool Optional => false;

        protected override IEnumerable<(int, byte)> Settings => [(185, 0x01)];

        public override void Run()
        {
            if (!Parms.Simulate)
            {
                WriteSettings();
                Api.ClockSpeed = Parms.ClockSpeed;
            }
        }
    }

    /// <summary>POWER_OFF_NOTIFICATION (eCSD[34]) = POWERED_ON, for the notification at the end.</summary>
    [Serializable]
    public class EmmcPowerDownNotificationSetup(ISdApi api, EmmcParameters parms, EmmcEcsdAndCo emmcEcsd) : EmmcEcsdOperation(api, parms, emmcEcsd)
    {
        public override string Name => "eCSD[34] - Power Off Notification Setup";

        protected override bool WriteOnVerify => true;

        protected override IEnumerable<(int, byte)> Settings => [(34, 0x01)];
    }

    /// <summary>POWER_OFF_NOTIFICATION (eCSD[34]) before the power goes down.</summary>
    [Serializable]
    public class EmmcPowerDownNotification(ISdApi api, EmmcParameters parms, EmmcEcsdAndCo emmcEcsd) : EmmcEcsdOperation(api, parms, emmcEcsd)
    {
        public override string Name => "eCSD[34] - Power Off Notification";

        [Configurable("eCSD[34] - POWER_OFF_NOTIFICATION", ConfigurationAccess.ReadWrite, "2: power off short, 3: power off long")]
        public byte PowerOffNotification { get; set; } = 0x02;

        protected override bool WriteOnVerify => true;

        protected override IEnumerable<(int, byte)> Settings => [(34, PowerOffNotification)];
    }

    /// <summary>
    /// Checks the image sizes against the partition sizes on the device: the user area's from the
    /// page count the driver puts in (PutData), the others' from Parameters.ImageSizes.
    /// </summary>
    [Serializable]
    public class EmmcCheckImagesSizes(ISdApi api, EmmcParameters parms, EmmcEcsdAndCo emmcEcsd) : EmmcEcsdOperation(api, parms, emmcEcsd)
    {
        long _userPages = -1;

        public override string Name => "Check Image Sizes";

        public override bool Optional => false;

        protected override IEnumerable<(int, byte)> Settings => [];

        public override void Run()
        {
            if (Parms.Simulate)
            {
                return;
            }
            Parms.ReadExtCsd(Api, EmmcEcsd.EcsdTempData);
            byte[] ecsd = EmmcEcsd.EcsdTempData;
            long groups = ecsd[221] * ecsd[224] * 1024L;
            foreach (var (partition, imagePages) in Parms.ImageSizes)
            {
                long pages = partition == 0 && _userPages >= 0 ? _userPages : imagePages;
                long size = partition switch
                {
                    0 => BitConverter.ToUInt32(ecsd, 212),
                    1 or 2 => ecsd[226] * 256L,
                    _ => (ecsd[143 + 3 * (partition - 4)] | ecsd[144 + 3 * (partition - 4)] << 8 | ecsd[145 + 3 * (partition - 4)] << 16) * groups,
                };
                Logger.Info("DUT{0}: Partition {1}: image 0x{2:X} pages, device 0x{3:X} pages", Parms.DutId, partition, pages, size);
                if (pages > size)
                {
                    throw new ViperException(ErrorCodes.SizeError,
                        $"DUT{Parms.DutId}: The image of partition {partition} (0x{pages:X} pages) is larger than the partition on the device (0x{size:X} pages).");
                }
            }
        }

        /// <summary>Takes the 12-byte message: type 1, length 12, the user area's page count.</summary>
        public override byte[] PutData(byte[] dat)
        {
            var reply = new byte[4];
            if (BitConverter.ToUInt32(dat, 0) == 1)
            {
                if (BitConverter.ToUInt32(dat, 4) == 12)
                {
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
    public class EmmcStandAloneCrc(ISdApi api, EmmcParameters parms, EmmcEcsdAndCo emmcEcsd) : EmmcEcsdOperation(api, parms, emmcEcsd)
    {
        /// <summary>The pages read at a time, so that no image has to fit in memory at once.</summary>
        const long PagesPerRead = 256;

        public override string Name => "Stand Alone CRC";

        protected override IEnumerable<(int, byte)> Settings => [];

        public override void Run()
        {
            if (Parms.Simulate)
            {
                return;
            }
            foreach (var (partition, pages) in Parms.ImageSizes.Where(i => i.Value > 0))
            {
                var data = new byte[PagesPerRead * Parms.PageSize];
                uint crc = 0xFFFFFFFF;
                Parms.SelectPartition(Api, partition);
                Api.SendCommand(EmmcCommand.ReadMultiBlock, 0, SdResponseType.R1);
                SdApiResponse read = new SdApiResponse();
                for (long done = 0; done < pages && !read.Fail; done += PagesPerRead)
                {
                    long count = Math.Min(PagesPerRead, pages - done);
                    read = Api.ReadData(count, Parms.PageSize, data, Parms.BusyTimeoutMs);
                    for (long i = 0; i < count * Parms.PageSize; i++)
                    {
                        crc ^= data[i];
                        for (int bit = 0; bit < 8; bit++)
                        {
                            crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
                        }
                    }
                }
                Api.SendCommand(EmmcCommand.Cmd12StopTrans, Parms.Rca, SdResponseType.R1b);
                Parms.ReturnToUserArea(Api, partition);
                if (read.Fail)
                {
                    throw new ViperException(ErrorCodes.InvalidResult, $"DUT{Parms.DutId}: CRC read of partition {partition} - {read.ResponseString}");
                }
                Logger.Info("DUT{0}: Partition {1}: 0x{2:X} pages, CRC-32 0x{3:X8}", Parms.DutId, partition, pages, ~crc);
            }
        }
    }

    /// <summary>Reads the eCSD at the end of the job and logs all of it.</summary>
    [Serializable]
    public class EmmcReadFinalEcsd(ISdApi api, EmmcParameters parms, EmmcEcsdAndCo emmcEcsd) : EmmcEcsdOperation(api, parms, emmcEcsd)
    {
        public override string Name => "Read Final eCSD";

        public override bool Optional => false;

        protected override IEnumerable<(int, byte)> Settings => [];

        public override void Run()
        {
            if (Parms.Simulate)
            {
                return;
            }
            Parms.ReadExtCsd(Api, EmmcEcsd.EcsdTempData);
            for (int t = 0; t < 512; t += 16)
            {
                Logger.Info("DUT{0} - final eCSD [{1:D3}-{2:D3}]: {3}", Parms.DutId, t, t + 15, BitConverter.ToString(EmmcEcsd.EcsdTempData, t, 16));
            }
        }
    }
}
