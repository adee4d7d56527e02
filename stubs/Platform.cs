// Stand-ins for the host platform's logger, exceptions, error codes and FPGA interface
// (DataIO.Logger, ViperExceptions, AlgoFoundation, DataIO.Viper.Fpga).
using DataIO.Viper.DriverInterface.Driver;

namespace DataIO.Logger
{
    /// <summary>Writes the log to standard output.</summary>
    public class DAIOLogger
    {
        internal DAIOLogger(string name) { }

        public void Info(string format, params object[] args) =>
            Console.WriteLine("INFO: {0}", args.Length == 0 ? format : string.Format(format, args));
    }

    public static class DAIOLogManager
    {
        public static DAIOLogger GetCurrentClassLogger() =>
            new DAIOLogger(new System.Diagnostics.StackFrame(1).GetMethod()?.DeclaringType?.Name);
    }
}

namespace AlgoFoundation
{
    public enum ErrorCodes
    {
        AccessError,
        WriteTimeout,
        CommandFailed,
        ResultNotMatched,
        TimedOutOnCardStatus,
        CallingParameterInvalid,
        SdResponseError,
        Algo_PsaVerifyError,
        SdTimeoutError,
        Algo_PsaDutSettingsError,
        ConfigError,
        EraseTimeout,
        DeviceMismatch,
        ErrorInReceivedData,
        AlgoDriverSpecificError,
        DutCommandFailure,
        IncorrectState,
        DutTimeout,
        BadParameter,
        IdCompareError,
        AlgoOperationFail,
        BadInputs,
        BlankCheckTimeout,
        CardErase,
        DeviceTestFailed,
        EmmcDeviceSwitchError,
        EmmcVerifyFailed,
        EraseError,
        EraseTimeoutError,
        Error,
        ExternalToolError,
        FtiConnectionError,
        InvalidResult,
        NotAllowed,
        OperationVerifyError,
        PropertyValueError,
        ReadFromFlashFailure,
        SizeError,
        SwitchError,
        TimeoutError,
        ValueMisMatch,
        WriteError,
    }

    /// <summary>The manufacturers the host's device list knows.</summary>
    public static class ManufacturerList
    {
        public static DataIO.Viper.DriverBase.Driver.DeviceManufacturer Toshiba { get; } = new("Toshiba", "TOS", 0x98);
        public static DataIO.Viper.DriverBase.Driver.DeviceManufacturer Samsung { get; } = new("Samsung", "SAM", 0x15);
        public static DataIO.Viper.DriverBase.Driver.DeviceManufacturer SanDisk { get; } = new("SanDisk", "SDK", 0x45);
        public static DataIO.Viper.DriverBase.Driver.DeviceManufacturer SwissBit { get; } = new("Swissbit", "SWB", 0xDA);
        public static DataIO.Viper.DriverBase.Driver.DeviceManufacturer Issi { get; } = new("ISSI", "ISS", 0x9D);
        public static DataIO.Viper.DriverBase.Driver.DeviceManufacturer Nornetra { get; } = new("Nornetra", "NOR", 0x13);
    }
}

namespace ViperExceptions
{
    /// <summary>Thrown by an operation to fail the device in the socket.</summary>
    public class ViperException : Exception
    {
        public ViperException(AlgoFoundation.ErrorCodes code, string message) : base(message)
        {
            Code = code;
        }

        public AlgoFoundation.ErrorCodes Code { get; }
    }
}

namespace DataIO.Viper.Fpga
{
    /// <summary>The lists the host runs against the device in the socket.</summary>
    public interface IDutFpga
    {
        IRun PowerUp { get; }
        IList<IRun> PreRegionOperations { get; }
        IList<IMemoryRegion> MemoryRegions { get; }
        IList<MemoryRange> MemoryRanges { get; set; }
        IList<IRun> PostRegionOperations { get; }
        IRun PowerDown { get; }
    }
}

namespace DataIO.LumenX.Utilities
{
    /// <summary>Binary size units.</summary>
    public static class MemoryUnit
    {
        public static long Kibi(long count) => count * 1024;

        public static long Mebi(long count) => count * 1024 * 1024;
    }
}
