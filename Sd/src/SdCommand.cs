/*
 * Holds the SD bus command numbers as static byte properties. SdCommand has the ordinary commands
 * and SdAppCommand the application-specific ones. The init and verify operations pass these
 * numbers to ISdApi.SendCommand.
 */
namespace Sd
{
    /// <summary>
    /// Command indexes used in the command field. SendExtCsd and SendIfCond both map to index 8;
    /// which meaning applies depends on the card type.
    /// </summary>
    public class SdCommand
    {
        public static byte GoIdle { get { return 0; } }
        public static byte SendOpCond { get { return 1; } }
        public static byte SendCid { get { return 2; } }
        public static byte SendRca { get { return 3; } }
        public static byte SwitchFunc { get { return 6; } }
        public static byte SelectCard { get { return 7; } }
        public static byte SendExtCsd { get { return 8; } }
        public static byte SendIfCond { get { return 8; } }
        public static byte SendCsd { get { return 9; } }
        public static byte StopTrans { get { return 12; } }
        public static byte SendStatus { get { return 13; } }
        public static byte GoInactive { get { return 15; } }
        public static byte ReadBlock { get { return 17; } }
        public static byte ReadMultiBlock { get { return 18; } }
        public static byte SendTuningBlock { get { return 21; } }
        public static byte WriteBlock { get { return 24; } }
        public static byte WriteMultiBlock { get { return 25; } }
        public static byte Cmd35EraseGroupStart { get { return 35; } }
        public static byte Cmd36EraseGroupEnd { get { return 36; } }
        public static byte Cmd38Erase { get { return 38; } }
        public static byte AppCmd { get { return 55; } }
        public static byte SetDsr { get { return 4; } }
    }

    /// <summary>
    /// Application commands reuse indexes of ordinary commands (SetBusWidth is 6, like SwitchFunc).
    /// Each must therefore follow SdCommand.AppCmd (55), or the card reads it as the ordinary
    /// command with that number.
    /// </summary>
    public class SdAppCommand
    {
        public static byte SetBusWidth { get { return 6; } }
        public static byte SendOpCond  { get { return 41; } }
    }
}
