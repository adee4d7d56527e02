/*
 * Tests the basic SD driver both through full Host jobs and by driving its power-up, init, write
 * and verify operations by hand on a SimulatedCard. The hand-driven tests share one setup: power
 * up, then init, then a range is opened, a slice is written or checked, and the range is closed.
 * They also check how a bad start address, an oversized image and an unsupported call are
 * reported.
 */
using System.Collections.ObjectModel;
using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface.Driver;
using Example;
using Sd;
using SdPhy;
using ViperExceptions;

public class SdDriverTests
{
    /// <summary>
    /// The i / 512 term shifts the pattern in each sector, so a sector written to the wrong place
    /// is caught: byte 0 is 0 but byte 512 is (3584 + 1) &amp; 0xFF = 1, not 0.
    /// </summary>
    static byte[] Image(int length) => Enumerable.Range(0, length).Select(i => (byte)(i * 7 + i / 512)).ToArray();

    static Dictionary<int, byte[]> User(byte[] image) => new() { [0] = image };

    [Theory]
    [InlineData("IsEmmc=true")]
    [InlineData("IsEmmc=false")]
    public void ProgramReadVerifyAndFailedVerify(string mode)
    {
        var host = new Host();
        // 40 full sectors plus 100 bytes, so the last sector is only partly filled.
        byte[] image = Image(512 * 40 + 100);
        var settings = new[] { mode };

        Assert.True(host.Run("BasicSdDriver", "program", User(image), settings).Passed);
        JobResult read = host.Run("BasicSdDriver", "read", User(image), settings);
        Assert.Equal(image, read.Read[0]);
        Assert.True(host.Run("BasicSdDriver", "verify", User(image), settings).Passed);

        // Flips the lowest bit of byte 5 in sector 21, so exactly one byte on the card differs
        // from the image.
        host.Card.Poke(0, 21, 5, (byte)(image[21 * 512 + 5] ^ 1));
        JobResult failed = host.Run("BasicSdDriver", "verify", User(image), settings);
        Assert.False(failed.Passed);
        // 0x15 is sector 21, the one changed above.
        Assert.StartsWith("Page: 16 - verify error at sector 0x15", failed.Failure);
    }

    [Fact]
    public void DriverAnswersAsWritten()
    {
        var driver = new BasicSdDriver();
        var errors = new Collection<DriverValidationError>();
        // Pins down the driver's replies as they stand: an unknown text for Put, false from
        // Validate and Test with no errors added, and NotSupportedException from the data and Get
        // calls.
        Assert.Equal("unknown command", driver.Put("algo_read"));
        Assert.False(driver.Validate(ref errors));
        Assert.False(driver.Test(ref errors));
        Assert.Empty(errors);
        Assert.Throws<NotSupportedException>(() => driver.GetData(new byte[1]));
        Assert.Throws<NotSupportedException>(() => driver.PutData(new byte[1]));
        Assert.Throws<NotSupportedException>(() => driver.Get("x"));
    }

    [Fact]
    public void ImageLargerThanRegionFailsTheWrite()
    {
        // 33 sectors into a 32-page region: pages 0 to 31 fit, so the write fails at page 32.
        JobResult result = new Host().Run("BasicSdDriver", "program", User(Image(512 * 33)), new[] { "NumUserPages=32" });
        Assert.False(result.Passed);
        Assert.StartsWith("Cache begin write error at Page: 32", result.Failure);
    }

    [Fact]
    public void ReadPastTheCardsEndFails()
    {
        CardDescription part = Host.PartOf(new BasicSdDriver());
        Host.Set(part, "SectorCount=32");
        // The card has 32 sectors but the read asks for 41, so it stops at page 32, sector 0x20.
        JobResult result = new Host(new SimulatedCard(part)).Run("BasicSdDriver", "read", User(Image(512 * 41)), new string[0]);
        Assert.Equal("Read error at Page: 32 - read past the end of the partition at sector 0x20", result.Failure);
    }

    /// <summary>
    /// Powers the card up and then runs init, the order a job uses, so the returned card is ready
    /// for data commands.
    /// </summary>
    static (SimulatedCard, SdParameters) InitializedCard(bool sdHc, SdDataMode mode = SdDataMode.DdrMode)
    {
        var card = new SimulatedCard(new CardDescription { SectorCount = 64, HighCapacity = sdHc });
        var parameters = new SdParameters { SdHc = sdHc, DataMode = mode, DataWidth = SdDataWidth.Bits8, IoVoltage = SdVoltage.Low };
        new SdPowerUpOperation(card).Run();
        new EmmcInitOperation(card, parameters).Run();
        return (card, parameters);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void StartSliceIsAddressedByBlockOrByByte(bool sdHc)
    {
        var (card, parameters) = InitializedCard(sdHc);
        var region = new MemoryRegion("User", 64, 512, 0, 0xFF);
        var write = new SdWriteOperation(card, parameters);
        var data = new byte[512];
        data[0] = 0x5A;
        var slice = new Slice(1, 3, data);

        // Opens the range at sector 3 and queues the host data on the card before the write
        // starts.
        write.BeginRange(region, 3);
        card.PutHostData(data);
        write.BeginWrite(slice);
        write.EndWrite(slice);
        write.EndRange();

        // The byte must land in sector 3 with block addressing (SdHc) and with byte addressing
        // alike.
        Assert.Equal(0x5A, card.Peek(0, 3, 1)[0]);
    }

    [Theory]
    [InlineData(SdDataMode.DdrMode, 6)]
    [InlineData(SdDataMode.SdrMode, 2)]
    public void InitSwitchesBusWidthAndTiming(SdDataMode mode, byte busWidth)
    {
        var (card, _) = InitializedCard(true, mode);
        // eCSD[183] and [185] are the bus width and timing bytes of the eMMC standard; DDR mode
        // must end with width 6, SDR with 2, and timing 1 in both.
        Assert.Equal(busWidth, card.Ecsd[183]);
        Assert.Equal(1, card.Ecsd[185]);
    }

    [Fact]
    public void StartPastTheRegionEndIsOutOfRange()
    {
        var (card, parameters) = InitializedCard(true);
        var region = new MemoryRegion("User", 64, 512, 0, 0xFF);
        // The region spans sectors 0 to 63, so 64 is the first start that is rejected; 70 shows
        // the write operation does the same.
        var e = Assert.Throws<ViperException>(() => new SdVerifyOperation(card, parameters).BeginRange(region, 64));
        Assert.Equal("Page: 64 - ADDRESS_OUT_OF_RANGE", e.Message);
        e = Assert.Throws<ViperException>(() => new SdWriteOperation(card, parameters).BeginRange(region, 70));
        Assert.Equal("Page: 70 - ADDRESS_OUT_OF_RANGE", e.Message);
    }

    record Slice(long NumberOfSlices, long SliceOffset, byte[] Data) : IMultiSlice;
}
