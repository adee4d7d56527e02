// Stand-in for the host platform's driver base library (DataIO.Viper.DriverBase.Driver):
// memory regions and driver metadata.
using DataIO.Viper.DriverInterface.Driver;

namespace DataIO.Viper.DriverBase.Driver
{
    public class MemoryRegion : IMemoryRegion
    {
        public MemoryRegion(string name, long sizeInPages, long pageSize, long startPage, byte blankState)
        {
            Name = name;
            SizeInPages = sizeInPages;
            SliceSizeBytes = pageSize;
        }

        public string Name { get; }
        public long SizeInPages { get; }
        public long SliceSizeBytes { get; }
        public IList<ISliceOperation> Operations { get; } = new List<ISliceOperation>();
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
