/*
 * Tests two Samsung-oriented eMMC drivers: the Tos driver and an older SamsungTLC driver. The Tos
 * driver is run as a full job and also step by step, with power-up, the first pre-region operation
 * and the user region's read operation, to show that reads begin at the address Validate works out
 * from the memory ranges. The older driver's tests cover its required job setting, its list of
 * partitions and how each erase method acts on programmed sectors.
 */
using System.Collections.ObjectModel;
using DataIO.Viper.DriverInterface.Driver;
using Emmc500;
using Example;
using static Images;

public class TosSamsungTlcTests
{
    const string Tos = "EmmcAlgo500Tos";
    const string Older = "Emmc500.SamsungTLC.EmmcAlgo500SamTlc";

    [Fact]
    public void TosProgramJobSetsWriteReliabilityAndBootProtection()
    {
        var host = new Host(Host.CardFor(Host.CreateDriver(Tos, new string[0])));
        // Sets eCSD[163] beforehand so its ending at 0 shows the BKOPS operation wrote it.
        host.Card.Ecsd[163] = 1;
        // Sector 0x3000 lies outside the image; the program job must leave it cleared.
        host.Card.Poke(0, 0x3000, 0, 0x12);
        string[] settings = { "EcsdJobOperation=Program", "EmmcEcsd163BkopsEnable.Enabled=true",
            "EmmcEcsd167WriteRelSetting.Enabled=true", "EmmcEcsd173174WpConfig.Enabled=true" };

        Assert.True(host.Run(Tos, "program", User(100), settings).Passed);

        // eCSD[163], [167] and [173] after the three enabled operations: 0, 0x1F and 1.
        Assert.Equal(new byte[] { 0, 0x1F, 1 }, new[] { host.Card.Ecsd[163], host.Card.Ecsd[167], host.Card.Ecsd[173] });
        Assert.Equal(0, host.Card.Peek(0, 0x3000, 1)[0]);
        Assert.Equal(User(100)[0], host.Run(Tos, "read", User(100), new string[0]).Read[0]);
    }

    static EmmcAlgo500Tos InitializedTos(out SdPhy.SimulatedCard card)
    {
        var driver = (EmmcAlgo500Tos)Host.CreateDriver(Tos, new string[0]);
        card = Host.CardFor(driver);
        // The same card is attached before Init, and the read test below finds data poked into it
        // through the driver's own operations.
        driver.SdApi = card;
        driver.Init();
        return driver;
    }

    [Fact]
    public void TosValidateChecksVersionAndTakesTheFirstImageAddress()
    {
        EmmcAlgo500Tos driver = InitializedTos(out _);
        driver.MemoryRanges = new List<MemoryRange>
        {
            new() { MemoryRegionIndex = 1, StartByteOffset = 0, ByteLength = 512 },
            new() { MemoryRegionIndex = 0, StartByteOffset = 0x1234 * 512, ByteLength = 512 },
        };
        var errors = new Collection<DriverValidationError>();
        // Validate returns false when it adds no errors; the range in region 0 starting at sector
        // 0x1234 yields a first image address of 0x1000.
        Assert.False(driver.Validate(ref errors));
        Assert.Equal(0x1000u, driver.FirstImageMemoryAddress);

        driver.EmmcVersion = 0;
        Assert.True(driver.Validate(ref errors));
        // The errors collection is reused, so a single entry shows the first call added none; 0x6F
        // is 111, the version error code seen in the other driver tests.
        Assert.Equal(0x6F, Assert.Single(errors).Code);
    }

    [Fact]
    public void TosReadStartsAtTheFirstImageAddress()
    {
        EmmcAlgo500Tos driver = InitializedTos(out var card);
        card.Poke(0, 1030, 0, 0x5A);
        driver.MemoryRanges = new List<MemoryRange> { new() { MemoryRegionIndex = 0, StartByteOffset = 1030 * 512, ByteLength = 512 } };
        var errors = new Collection<DriverValidationError>();
        // Validate is run for its side effect of setting the first image address; its result is
        // ignored.
        driver.Validate(ref errors);
        driver.PowerUp.Run();
        // Power-up and the first pre-region operation run before the read, as in a job.
        driver.PreRegionOperations[0].Run();
        // The user region holds exactly one operation that produces data, and that is the read.
        var read = driver.User.Operations.OfType<IProduceData>().Single();
        var slice = new Slice(1, 1030, new byte[512]);

        // Range and slice both start at sector 1030, where the marker byte was poked.
        read.BeginRange(driver.User, 1030);
        read.Read(slice);
        read.EndRange();

        Assert.Equal(0x5A, slice.Data[0]);
    }

    [Fact]
    public void OlderDriverJobs()
    {
        JobResult notSelected = new Host().Run(Older, "program", User(4), new string[0]);
        // Without an EcsdJobOperation setting the job fails validation with code 112.
        Assert.True(notSelected.ValidationFailed);
        Assert.Equal(112, Assert.Single(notSelected.Errors).Code);

        var host = new Host();
        Assert.True(host.Run(Older, "program", User(40), new[] { "EcsdJobOperation=Program" }).Passed);
        Assert.Equal(User(40)[0], host.Run(Older, "read", User(40), new[] { "EcsdJobOperation=Program" }).Read[0]);

        var driver = (Emmc500.SamsungTLC.EmmcAlgo500SamTlc)Host.CreateDriver(Older, new[] { "GeneralUserPartition2Enabled=true" });
        driver.Init();
        // Enabling General User Partition 2 adds it after the user and two boot areas, in this
        // order.
        Assert.Equal(new[] { "User Data Area", "Boot Area Partition 1", "Boot Area Partition 2", "General User Partition 2 (max. size)" },
            driver.MemoryRegions.Select(r => r.Name));
    }

    [Theory]
    [InlineData("Trim_old", true)]
    [InlineData("TrimSanitize", true)]
    [InlineData("DiscardSanitize", true)]
    [InlineData("DevSpecific", false)]
    public void OlderEraseMethodSwitch(string method, bool erases)
    {
        var host = new Host();
        Assert.True(host.Run(Older, "program", User(3), new[] { "EcsdJobOperation=Program" }).Passed);
        // The erase job gets no images; only the settings pick the method.
        Assert.True(host.Run(Older, "erase", new Dictionary<int, byte[]>(), new[] { "EcsdJobOperation=Program", $"EraseMethod={method}" }).Passed);
        // Trim_old, TrimSanitize and DiscardSanitize leave the three sectors all zero; DevSpecific
        // leaves the programmed image in place.
        Assert.Equal(erases ? new byte[3 * 512] : User(3)[0], host.Card.Peek(0, 0, 3));
    }

    [Fact]
    public void OlderEraseRefusesTrim()
    {
        // Plain Trim is refused with this message rather than being run.
        Assert.Equal("Selected Method: Trim not implemented.",
            new Host().Run(Older, "erase", new Dictionary<int, byte[]>(), new[] { "EcsdJobOperation=Program", "EraseMethod=Trim" }).Failure);
    }

    record Slice(long NumberOfSlices, long SliceOffset, byte[] Data) : IMultiSlice;
}
