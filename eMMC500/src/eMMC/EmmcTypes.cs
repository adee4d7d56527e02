using System;
using Sd;

namespace eMMC
{
    /// <summary>EXT_CSD_REV (eCSD[192]) of the eMMC version a driver supports.</summary>
    public enum eMMCVersionType : byte
    {
        eMMC500 = 7,
    }

    public enum EmmcNandMemoryType
    {
        Slc,
        TLCModeCapability,
    }

    /// <summary>
    /// How a job treats the eCSD settings; the eMMC side of <see cref="CsdJobOperation"/>, with the
    /// same values for the same meanings.
    /// </summary>
    public enum EcsdJobOperation
    {
        /// <summary>No eCSD action: a read or load-from-master job (set by the driver's Put).</summary>
        Read = 0x00,
        /// <summary>Ignore all eCSD settings.</summary>
        Disabled = 0x10,
        /// <summary>Program and verify all enabled eCSD settings.</summary>
        Program = 0x20,
        /// <summary>Verify all enabled eCSD settings only.</summary>
        Verify = 0x30,
        /// <summary>Not selected yet.</summary>
        NotDefined = 0xFF,
    }

    /// <summary>Where a read job's data and settings come from (set by the driver's Put).</summary>
    public enum LoadOperationFlag
    {
        Read,
        LoadFromMaster,
    }

    /// <summary>
    /// Bits 7..0 pick the method: 1 erase, 2 trim, 3 discard, 4 secure erase, 5 secure trim, 6 to 8
    /// erase, trim or discard each followed by a sanitize. Bits 31..8 are the step in sectors;
    /// 0 erases a whole partition with one command.
    /// </summary>
    public enum EmmcEraseMethod : uint
    {
        DisplayOnly = 0,
        HighCapacityEraseGroup = 1,
        Arased = 1,
        /// <summary>Erase in steps of 0x2000 sectors, the 4 MiB high-capacity erase unit.</summary>
        EshHcEu = 0x2001,
        Trim = 2,
        /// <summary>Trim in steps of 0x100000 sectors.</summary>
        Trim_old = 0x00100002,
        Discard = 3,
        SecureErase = 4,
        EraseMethod4 = 4,
        SecureTrim = 5,
        TrimAndSecureErase = 5,
        EraseSanitize = 6,
        EmmcSanitise = 6,
        NormalAndPhysicalErase = 6,
        TrimSanitize = 7,
        Method07 = 7,
        DiscardSanitize = 8,
        /// <summary>A device-specific method: neither erase class has one, so it erases nothing.</summary>
        DevSpecific = 0xFF,
    }

    /// <summary>Versions of the operations' behaviour, for drivers that need a later one.</summary>
    public enum EmmcAlgo500Versions
    {
        /// <summary>Also checks the card status (R1) after each batch of a write.</summary>
        V24 = 24,
    }

    /// <summary>eMMC command indexes; the SD names stand for the commands both share.</summary>
    public class EmmcCommand : SdCommand
    {
        public static byte Cmd6SwitchFunc { get { return 6; } }
        public static byte Cmd8SendExtCsd { get { return 8; } }
        public static byte Cmd12StopTrans { get { return 12; } }
        public static byte Cmd13SendStatus { get { return 13; } }
        public static byte Cmd16SetBlockLen { get { return 16; } }
        public static byte Cmd56GenCmd { get { return 56; } }
    }

    /// <summary>The eCSD register as read from the device, shared by a driver's operations.</summary>
    [Serializable]
    public class EmmcEcsdAndCo
    {
        public EmmcEcsdAndCo()
        {
            Init();
        }

        /// <summary>The register read before the regions (EmmcAlgo500ReadEcsd).</summary>
        public byte[] EcsdData { get; private set; }

        /// <summary>Read-backs after a switch.</summary>
        public byte[] EcsdTempData { get; private set; }

        /// <summary>Marks the bytes a comparison of the register takes in (0xFF) or leaves out (0).</summary>
        public byte[] EcsdMask { get; private set; }

        /// <summary>Clears the three buffers.</summary>
        public void Init()
        {
            EcsdData = new byte[512];
            EcsdTempData = new byte[512];
            EcsdMask = new byte[512];
        }
    }
}

namespace AlgoEmmc
{
    /// <summary>eCSD byte indexes.</summary>
    public enum EcsdFieldOffset
    {
        PRODUCT_STATE_AWARENESS_ENABLEMENT = 17,
        PSA_PRE_LOADING_DATA_SIZE = 22,
        PRODUCT_STATE_AWARENESS = 133,
    }
}
