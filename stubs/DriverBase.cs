// Stand-in for the host platform's driver base library (DataIO.Viper.DriverBase.Driver):
// memory regions and driver metadata.
using DataIO.Viper.DriverInterface.Driver;

namespace DataIO.Viper.DriverBase.Driver
{
    /// <summary>
    /// Imitates the platform's memory regions and driver metadata: a region keeps only its name,
    /// page count and page size and ignores its other constructor arguments, and both attribute
    /// constructors keep nothing.
    /// </summary>
    public class MemoryRegion : IMemoryRegion
    {
        public MemoryRegion(string name, long pages, long pageSize, long memoryAddressOffset, byte blank,
            long minPageProgrammingSize = 0, bool workOnFollowingSlice = false, long extraEraseSizeBytes = 0)
        {
            Name = name;
            SizeInPages = pages;
            SliceSizeBytes = pageSize;
        }

        public string Name { get; }
        public long SizeInPages { get; }
        public long SliceSizeBytes { get; }
        public IList<ISliceOperation> Operations { get; } = new List<ISliceOperation>();
    }

    /// <summary>A memory region of the newer platform interface; the same surface here.</summary>
    public class MemoryRegionV3 : MemoryRegion
    {
        public MemoryRegionV3(string name, long pages, long pageSize, long memoryAddressOffset, byte blank,
            long minPageProgrammingSize, bool workOnFollowingSlice = false, long extraEraseSizeBytes = 0)
            : base(name, pages, pageSize, memoryAddressOffset, blank, minPageProgrammingSize, workOnFollowingSlice, extraEraseSizeBytes) { }
    }

    public class AlgoVersioning : IDriverVersioning { }

    public class AlgoPerformance : IDriverPerformance { }

    public class DeviceManufacturer
    {
        public DeviceManufacturer() { }

        public DeviceManufacturer(string name, string shortName, int id)
        {
            Name = name;
            ShortName = shortName;
            Id = id;
        }

        public string Name { get; set; }
        public string ShortName { get; set; }
        public int Id { get; set; }

        public override string ToString() => $"{Name} ({ShortName}, 0x{Id:X2})";
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class DefaultManufacturerAttribute : Attribute
    {
        public DefaultManufacturerAttribute(string name, string shortName, int id) { }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class DefaultDeviceAttribute : Attribute
    {
        public DefaultDeviceAttribute(string device) { }
    }
}
