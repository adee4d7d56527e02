/*
 * Gives names to the eCSD byte positions that the 5.00 driver reads or writes, and to the codes of
 * its validation entries. The maximum pre-loading size bytes 18 to 21 appear both in the enum and
 * as int constants, with equal values, so either one can index the same eCSD array.
 */
namespace Emmc500
{
    /// <summary>eCSD byte indexes, by field.</summary>
    public enum Emmc5Ecsd
    {
        MaxPreLoadingDataSize0 = 18,
        MaxPreLoadingDataSize1 = 19,
        MaxPreLoadingDataSize2 = 20,
        MaxPreLoadingDataSize3 = 21,
        EnhancedUserAreaSizeMult0 = 140,
        EnhancedUserAreaSizeMult1 = 141,
        EnhancedUserAreaSizeMult2 = 142,
        ExtCsdRevision = 192,
        HighCapacityWriteProtectGroupSize = 221,
        HighCapacityEraseGroupSize = 224,
        BootSizeMult = 226,
    }

    /// <summary>eCSD byte indexes of the 5.00 product state awareness fields.</summary>
    public static class Emmc500Constants
    {
        public const int ProductStateAwarenessEnablement = 17;
        public const int MaxPreLoadingDataSize0 = 18;
        public const int MaxPreLoadingDataSize1 = 19;
        public const int MaxPreLoadingDataSize2 = 20;
        public const int MaxPreLoadingDataSize3 = 21;
        /// <summary>
        /// The current pre-loading size takes the four bytes right after the maximum, 22 to 25.
        /// Both four-byte size fields therefore sit next to each other, from 18 to 25.
        /// </summary>
        public const int PreLoadingDataSize0 = 22;
        public const int PreLoadingDataSize1 = 23;
        public const int PreLoadingDataSize2 = 24;
        public const int PreLoadingDataSize3 = 25;
        public const int ProductStateAwareness = 133;
    }

    /// <summary>The codes of driver validation entries.</summary>
    public static class ValidationErrorCodes
    {
        public const int Success = 0;
        public const int AlgoNotCorrectForDevice = 111;
        public const int GenericAlgoSpecificValidationError = 1000018;
    }
}
