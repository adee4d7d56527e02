/*
 * Builds the partitioning bytes from its configured fields and passes them through the base
 * class's write and verify steps, adding the steps partitioning needs around them. Run does
 * nothing when every configured byte is zero. On a Program job it first asks AlreadyPartitioned,
 * then writes ERASE_GROUP_DEF, the settings and the completion byte. It then runs the power-down,
 * power-up and card-init operations it was given, and only after that reads the eCSD back. Each
 * subclass changes one hook: one turns PreCheck off, the other filters Settings, and that filtered
 * list drives the zero check, the pre-check and the verify alike.
 */
using System;
using System.Collections.Generic;
using AlgoFoundation;
using DataIO.Viper.DriverInterface.Driver;
using eMMC;
using SdPhy;
using ViperExceptions;

namespace Emmc450
{
    /// <summary>
    /// Partitions the device: the general-purpose partition sizes (eCSD[154:143]), the enhanced
    /// user area (eCSD[139:136] start, eCSD[142:140] size), the partition attributes (eCSD[156])
    /// and the extended partition attributes (eCSD[53:52]). A Program job writes them, completes
    /// them with PARTITION_SETTING_COMPLETED (eCSD[155]) and cycles the power so that they take
    /// effect; a Verify job reads them back. A device partitioned already is not written again:
    /// the pre-check accepts the same partitioning and rejects another.
    /// </summary>
    [Serializable]
    public class Emmc450Ecsd52_136_156PartitionConfig : EmmcEcsdOperation
    {
        #region private fields

        private ISdApi _api;
        private EmmcParameters _parms;
        private EmmcEcsdAndCo _emmcEcsd;
        private IRun _powerDown;
        private IRun _powerUp;
        private IRun _initCard;

        #endregion

        #region constructor

        public Emmc450Ecsd52_136_156PartitionConfig(ISdApi api, EmmcParameters parms, EmmcEcsdAndCo emmcEcsd, IRun powerDown, IRun powerUp, IRun initCard)
            : base(api, parms, emmcEcsd)
        {
            _api = api;
            _parms = parms;
            _emmcEcsd = emmcEcsd;
            _powerDown = powerDown;
            _powerUp = powerUp;
            _initCard = initCard;
            // The sizes are copied from the parameters once, at construction. The enhanced user
            // area and both attribute fields start at 0.
            GenPurposePartSize1 = parms.GenPurposePartSize1;
            GenPurposePartSize2 = parms.GenPurposePartSize2;
            GenPurposePartSize3 = parms.GenPurposePartSize3;
            GenPurposePartSize4 = parms.GenPurposePartSize4;
        }

        #endregion

        public override string Name => "eCSD[52,136-156] - Partition Configuration";

        [Configurable("eCSD[145:143] - GP_SIZE_MULT_1", ConfigurationAccess.ReadWrite, "General purpose partition 1 size in write-protect groups")]
        public uint GenPurposePartSize1 { get; set; }

        [Configurable("eCSD[148:146] - GP_SIZE_MULT_2", ConfigurationAccess.ReadWrite, "General purpose partition 2 size in write-protect groups")]
        public uint GenPurposePartSize2 { get; set; }

        [Configurable("eCSD[151:149] - GP_SIZE_MULT_3", ConfigurationAccess.ReadWrite, "General purpose partition 3 size in write-protect groups")]
        public uint GenPurposePartSize3 { get; set; }

        [Configurable("eCSD[154:152] - GP_SIZE_MULT_4", ConfigurationAccess.ReadWrite, "General purpose partition 4 size in write-protect groups")]
        public uint GenPurposePartSize4 { get; set; }

        [Configurable("eCSD[139:136] - ENH_START_ADDR", ConfigurationAccess.ReadWrite, "Start of the enhanced user area")]
        public uint EnhancedUserStart { get; set; }

        [Configurable("eCSD[142:140] - ENH_SIZE_MULT", ConfigurationAccess.ReadWrite, "Enhanced user area size in write-protect groups")]
        public uint EnhancedUserSize { get; set; }

        [Configurable("eCSD[156] - PARTITIONS_ATTRIBUTE", ConfigurationAccess.ReadWrite, "Bit 0: enhanced user area, bits 1..4: enhanced general purpose partitions")]
        public byte PartitionsAttribute { get; set; }

        [Configurable("eCSD[53:52] - EXT_PARTITIONS_ATTRIBUTE", ConfigurationAccess.ReadWrite, "4 bits a general purpose partition: 0 default, 1 system code, 2 non-persistent")]
        public ushort ExtPartitionsAttribute { get; set; }

        /// <summary>Whether the device's current partitioning is checked before writing.</summary>
        protected virtual bool PreCheck => true;

        protected override IList<KeyValuePair<int, byte>> Settings
        {
            get
            {
                // The list is rebuilt on each get from the current fields, in index order 52-53,
                // 136-154, 156. eCSD[155] is not in it; Run writes that byte separately.
                List<KeyValuePair<int, byte>> settings = new List<KeyValuePair<int, byte>>();
                AddBytes(settings, 52, 2, ExtPartitionsAttribute);
                AddBytes(settings, 136, 4, EnhancedUserStart);
                AddBytes(settings, 140, 3, EnhancedUserSize);
                AddBytes(settings, 143, 3, GenPurposePartSize1);
                AddBytes(settings, 146, 3, GenPurposePartSize2);
                AddBytes(settings, 149, 3, GenPurposePartSize3);
                AddBytes(settings, 152, 3, GenPurposePartSize4);
                settings.Add(new KeyValuePair<int, byte>(156, PartitionsAttribute));
                return settings;
            }
        }

        /// <summary>Adds a little-endian field of count bytes from index on.</summary>
        private static void AddBytes(List<KeyValuePair<int, byte>> settings, int index, int count, uint value)
        {
            for (int i = 0; i < count; i++)
            {
                // The field is little-endian and bits above count bytes are dropped. Index 140,
                // count 3 and value 0x012345 add (140, 0x45), (141, 0x23) and (142, 0x01).
                settings.Add(new KeyValuePair<int, byte>(index + i, (byte)(value >> (8 * i))));
            }
        }

        public override void Run()
        {
            bool configured = false;
            foreach (KeyValuePair<int, byte> setting in Settings)
            {
                // configured is true when any byte of Settings is nonzero. With everything 0, Run
                // returns without writing or verifying.
                configured |= setting.Value != 0;
            }
            if (_parms.Simulate || !configured)
            {
                return;
            }
            // PreCheck is tested first, so with it off AlreadyPartitioned is never called and no
            // eCSD read is made. A device that already holds the same partitioning skips the
            // writes but is still verified below.
            if (_parms.JobType == EcsdJobOperation.Program && !(PreCheck && AlreadyPartitioned()))
            {
                // Partition sizes count in high-capacity groups: ERASE_GROUP_DEF (eCSD[175]) first.
                _parms.WriteCmd6(_api, 0x03AF0100);
                WriteSettings();
                Logger.Info("DUT{0}: CMD6: PARTITION_SETTING_COMPLETED - eCSD[155] = 0x01 - cycle power", _parms.DutId);
                // 0x039B0100 carries index 0x9B = 155 and value 0x01 in the CMD6 layout
                // WriteSettings uses. It is sent only after all the settings are written.
                _parms.WriteCmd6(_api, 0x039B0100);
                // The power cycle and card init come before the verify, so the readback sees what
                // the device reports after the partitioning took effect.
                _powerDown.Run();
                _powerUp.Run();
                _initCard.Run();
            }
            // A Verify job reaches only this step and compares without writing.
            if (_parms.JobType == EcsdJobOperation.Program || _parms.JobType == EcsdJobOperation.Verify)
            {
                VerifySettings();
            }
        }

        #region Private_methods

        /// <summary>True when the device holds this partitioning already; throws on another one.</summary>
        private bool AlreadyPartitioned()
        {
            _parms.ReadExtCsd(_api, _emmcEcsd.EcsdTempData);
            // eCSD[155] = 0 means the device is not partitioned yet, so Run goes on to write.
            if (_emmcEcsd.EcsdTempData[155] == 0)
            {
                return false;
            }
            foreach (KeyValuePair<int, byte> setting in Settings)
            {
                // Any differing byte throws NotAllowed, so a Program job never rewrites a
                // partitioned device with other values.
                if (_emmcEcsd.EcsdTempData[setting.Key] != setting.Value)
                {
                    throw new ViperException(ErrorCodes.NotAllowed,
                        string.Format("DUT{0}: The device is partitioned already, in another way (eCSD[155] = 1).", _parms.DutId));
                }
            }
            Logger.Info("DUT{0}: The device is partitioned already as configured", _parms.DutId);
            return true;
        }

        #endregion
    }

    /// <summary>The partition configuration without the check of the device's current partitioning.</summary>
    [Serializable]
    public class Emmc450Ecsd52_136_156PartitionConfigSkipPreCheck : Emmc450Ecsd52_136_156PartitionConfig
    {
        public Emmc450Ecsd52_136_156PartitionConfigSkipPreCheck(ISdApi api, EmmcParameters parms, EmmcEcsdAndCo emmcEcsd, IRun powerDown, IRun powerUp, IRun initCard)
            : base(api, parms, emmcEcsd, powerDown, powerUp, initCard)
        {
        }

        /// <summary>
        /// With this off, a Program job goes straight to the writes, even when eCSD[155] is already
        /// set.
        /// </summary>
        protected override bool PreCheck => false;
    }

    /// <summary>The partition configuration without the enhanced user area (eCSD[142:136], eCSD[156] bit 0).</summary>
    [Serializable]
    public class Emmc450Ecsd52_136_156PartitionConfigNoUserEnhancement : Emmc450Ecsd52_136_156PartitionConfig
    {
        public Emmc450Ecsd52_136_156PartitionConfigNoUserEnhancement(ISdApi api, EmmcParameters parms, EmmcEcsdAndCo emmcEcsd, IRun powerDown, IRun powerUp, IRun initCard)
            : base(api, parms, emmcEcsd, powerDown, powerUp, initCard)
        {
        }

        protected override IList<KeyValuePair<int, byte>> Settings
        {
            get
            {
                List<KeyValuePair<int, byte>> settings = new List<KeyValuePair<int, byte>>();
                foreach (KeyValuePair<int, byte> setting in base.Settings)
                {
                    // Bit 0 of eCSD[156] is cleared, so 0x1F becomes 0x1E. eCSD[136..142] are
                    // dropped, and because Run and AlreadyPartitioned use this list, those bytes
                    // are neither written, compared nor counted in the all-zero check.
                    if (setting.Key == 156)
                    {
                        settings.Add(new KeyValuePair<int, byte>(156, (byte)(setting.Value & 0xFE)));
                    }
                    else if (setting.Key < 136 || setting.Key > 142)
                    {
                        settings.Add(setting);
                    }
                }
                return settings;
            }
        }
    }
}
