// Stand-in for the host platform's driver interface (DataIO.Viper.DriverInterface.Driver):
// the interfaces, attributes and types a driver is loaded and run through, with the members
// the drivers and the host use.
using System.Collections.ObjectModel;

namespace DataIO.Viper.DriverInterface.Driver
{
    public interface IOperation
    {
        /// <summary>An optional operation runs only while Enabled; a required one always runs.</summary>
        bool Optional { get; }
        bool Enabled { get; set; }
        string Name { get; }
        bool ModifiesDevice { get; }
        bool Validate(Collection<DriverValidationError> errors);
        string Put(string cmd);
    }

    /// <summary>A step the host runs once per device.</summary>
    public interface IRun : IOperation
    {
        void Run();
        byte[] PutData(byte[] dat);
    }

    /// <summary>A region operation: the host calls it per range of slices.</summary>
    public interface ISliceOperation : IOperation
    {
        long SliceSize { get; }
        void BeginRange(IMemoryRegion region, long startSliceIndex);
        void EndRange();
    }

    /// <summary>Takes the image data (program, verify).</summary>
    public interface IConsumeData : ISliceOperation
    {
        void BeginWrite(IMultiSlice slice);
        void EndWrite(IMultiSlice slice);
    }

    /// <summary>Gives data read from the device.</summary>
    public interface IProduceData : ISliceOperation
    {
        void Read(IMultiSlice dataSlice);
    }

    /// <summary>A batch of consecutive slices and their data.</summary>
    public interface IMultiSlice
    {
        long NumberOfSlices { get; }
        long SliceOffset { get; }
        byte[] Data { get; }
    }

    public interface IMemoryRegion
    {
        string Name { get; }
        long SizeInPages { get; }
        long SliceSizeBytes { get; }
        IList<ISliceOperation> Operations { get; }
    }

    /// <summary>A part of the image that lies in one memory region.</summary>
    public class MemoryRange
    {
        public int MemoryRegionIndex { get; set; }
        public long StartByteOffset { get; set; }
        public long ByteLength { get; set; }
        /// <summary>The pieces of the range that hold data.</summary>
        public IList<MemoryRange> SubRangeIndexes { get; set; } = new List<MemoryRange>();
    }

    public interface IDriver
    {
        void Init();
        bool Validate(ref Collection<DriverValidationError> errors);
        string Put(string cmd);
    }

    /// <summary>What the host lists of a driver.</summary>
    public interface IDriverV2
    {
        string Name { get; }
        string DeviceMenuName { get; }
        UInt64 DriverId { get; }
        string FootNotes { get; }
    }

    public interface IDriverVersioning { }

    public interface IDriverPerformance { }

    public interface IPinResource
    {
        string PinName { get; }
    }

    public enum DriverReleaseStatus { Development, Released }

    public enum DriverFamilyFlag { Full }

    public enum DriverValidationErrorType
    {
        Reserved = 0,
        InvalidVersionSetting = 111,
        ImageData = 1000017,
        SettingParameter = 1000018,
    }

    public enum ValidationRule
    {
        DependantOperationSequence = 111,
    }

    public class DriverValidationError
    {
        public DriverValidationError(int code, string message)
        {
            Code = code;
            Message = message;
        }

        public DriverValidationError(DriverValidationErrorType type, string message) : this((int)type, message) { }

        public DriverValidationError(PropertyName property, string message) : this((int)property, message) { }

        /// <summary>The setting an entry is about.</summary>
        public enum PropertyName { Ecsd17PsaEnableDisableSelection = 17 }

        public int Code { get; }
        public string Message { get; }

        public override string ToString() => $"{Code}: {Message}";
    }

    [Flags]
    public enum ConfigurationAccess
    {
        AdminReadEngineer = 1,
        AdminReadWriteEngineer = 2,
        AdminReadWriteEngineerOperator = 4,
        AdminReadWriteEngineerDisabledOperator = 8,
        Mandatory = 0x10,
        Edit = 0x20,
        Advanced = 0x40,
        Cookies = 0x80,
        SpecialFlags = 0x100,
        ReadWrite = 0x200,
        ReadWriteAlways = 0x400,
        ReadWriteOnly = 0x800,
        ReadWritePreTest = 0x1000,
        UserRead = 0x2000,
        UserWrite = 0x4000,
        FactorySetting = 0x8000,
        SetupWrite = 0x10000,
        Offline = 0x20000,
        Production = 0x40000,
        Normal = 0x80000,
        ReadOnly = 0x100000,
        ChangeUnloaded = 0x200000,
        DutReadWrite = 0x400000,
        DriverReadWrite = 0x800000,
        Write = 0x1000000,
        Visible = 0x2000000,
        SettableByRunProcedure = 0x4000000,
        SettableByTester = 0x8000000,
        Developer = 0x10000000,
        Hidden = 0x20000000,
        EditShow = 0x40000000,
        EditShowBrowsable = 0x40000001,
        ReadWritePermanent = 0x40000002,
    }

    public enum ConfigurationPresentation { Default, DropdownDriverManufacturer, Hex, Hex32, HexInt, Hexadecimal, Manual, Page, SerializeAndShow8Digit16Base }

    /// <summary>Marks a property that a process step of the host reads, for the operations of a type.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class ProcessAttributesAttribute : Attribute
    {
        public ProcessAttributesAttribute(string caption, string description, Type appliesTo) { }
    }

    /// <summary>Marks a property the host's settings screen shows and sets.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class ConfigurableAttribute : Attribute
    {
        public ConfigurableAttribute() { }

        public ConfigurableAttribute(ConfigurationAccess access) { }

        public ConfigurableAttribute(string caption, ConfigurationAccess access, string description,
            ConfigurationPresentation presentationType = ConfigurationPresentation.Default) { }

        public string Name { get; set; }
        public ConfigurationAccess Access { get; set; }
        public string Description { get; set; }
        public ConfigurationPresentation PresentAs { get; set; }
        public ConfigurationPresentation PresentationHints { get; set; }
        public int Order { get; set; }
    }
}
