/*
 * xUnit tests that run the EmmcAlgo500 driver through Host against simulated cards. They cover how
 * Init lays out regions and lists, what validation reports, what program, read, lfm and erase jobs
 * leave on the card, and how a mismatched device fails. A new Host builds its card from the
 * driver's part after that job's settings. A Host reused across Runs keeps one card, which is how
 * the program-then-read and program-twice sequences are tested.
 */
using System.Collections.ObjectModel;
using DataIO.Viper.DriverInterface.Driver;
using eMMC;
using Emmc450;
using Emmc500;
using Example;
using SdPhy;
using static Images;

public class EmmcAlgo500Tests
{
    const string Driver = "EmmcAlgo500";

    /// <summary>
    /// Turns the eCSD operations on and gives their values. EcsdJobOperation can be overridden by
    /// appending another value, since settings are applied in order.
    /// </summary>
    static readonly string[] ProgramSettings =
    {
        "EcsdJobOperation=Program",
        "Emmc450Ecsd52_136_156PartitionConfig.Enabled=true", "Emmc450Ecsd52_136_156PartitionConfig.GenPurposePartSize1=2",
        "EmmcEcsd162ResetPinConfig.Enabled=true", "EmmcEcsd163BkopsEnable.Enabled=true", "EmmcEcsd169FwConfig.Enabled=true",
        "EmmcEcsd177_178_179BootConfig.Enabled=true", "EmmcEcsd177_178_179BootConfig.PartitionConfig=0x48",
        "EmmcPowerDownNotificationSetup.Enabled=true", "EmmcPowerDownNotification.Enabled=true", "EmmcStandAloneCrc.Enabled=true",
    };

    static readonly string[] PsaSettings =
    {
        "EcsdJobOperation=Program", "PsaSupportEnabled=true",
        "EmmcAlgo500ProductStateAwarenessOperation.Enabled=true", "EmmcAlgo500ProductStateAwarenessOperation.PsaEnablementFlag=PsaEnableOn",
    };

    [Fact]
    public void InitBuildsRegionsAndLists()
    {
        // Init is called directly, without Run, so the card is attached first.
        var driver = (EmmcAlgo500)Host.CreateDriver(Driver, new[] { "PsaSupportEnabled=true" });
        driver.SdApi = Host.CardFor(driver);
        driver.Init();

        Assert.Equal(new[] { "User Data Area", "Boot Area Partition 1", "Boot Area Partition 2", "General User Partition 1 (max. size)",
            "General User Partition 2 (max. size)", "General User Partition 3 (max. size)", "General User Partition 4 (max. size)" },
            driver.MemoryRegions.Select(r => r.Name));
        // Each of the seven regions carries three slice operations. The list checks below fix the
        // order in which Run executes the steps.
        Assert.All(driver.MemoryRegions, r => Assert.Equal(3, r.Operations.Count));
        Assert.Equal(new[] { typeof(EmmcInitCardOperation), typeof(EmmcAlgo500ReadEcsd), typeof(EmmcAlgo500IdCheckOperation) },
            driver.PreRegionOperations.Select(o => o.GetType()));
        Assert.Equal(new[] { typeof(Emmc450Ecsd52_136_156PartitionConfig), typeof(EmmcEcsd162ResetPinConfig), typeof(EmmcEcsd163BkopsEnable),
            typeof(EmmcEcsd169FwConfig), typeof(EmmcEcsd177_178_179BootConfig), typeof(EmmcCheckImagesSizes),
            typeof(EmmcAlgo500ProductStateAwarenessOperation), typeof(EmmcPowerDownNotificationSetup) },
            driver.PreRegionOperationsSet2.Select(o => o.GetType()));
        Assert.IsType<EmmcAlgo500PostProductStateAwarenessOperation>(Assert.Single(driver.PostRegionOperations));
        Assert.Equal(new[] { typeof(EmmcStandAloneCrc), typeof(EmmcPowerDownNotification), typeof(EmmcReadFinalEcsd) },
            driver.PostRegionOperationsSet2.Select(o => o.GetType()));
        Assert.IsType<EmmcAlgo500EraseOperationFull>(driver.EraseOperation);
    }

    [Fact]
    public void ValidateChecksVersionAndPreLoadSize()
    {
        var user = new Dictionary<int, byte[]> { [0] = Image(100, 3) };
        // Reduces each entry to the text before its first ':', so only the kind of entry is
        // compared.
        string[] Codes(params string[] settings) =>
            new Host().Run(Driver, "verify", user, settings).Errors.Select(e => e.Message.Split(':')[0]).ToArray();

        Assert.Empty(new Host().Run(Driver, "verify", user, new string[0]).Errors);
        // EmmcVersion=0 changes the driver and, because a new Host builds its card from that
        // driver, the card as well. Validation then fails with a single entry.
        JobResult version = new Host().Run(Driver, "verify", user, new[] { "EmmcVersion=0" });
        Assert.True(version.ValidationFailed);
        Assert.Equal("This Algo supports only version eMMC 5.00 ", Assert.Single(version.Errors).Message);
        // With this image, a maximum of 100 gives an Info entry and a maximum of 99 a Note.
        Assert.Equal(new[] { "Info" }, Codes("MaxPreLoadingDataSize=100"));
        Assert.Equal(new[] { "Note" }, Codes("MaxPreLoadingDataSize=99"));
        // 0x760001 is parsed as hex. It exceeds the limit and fails validation with one entry.
        JobResult over = new Host().Run(Driver, "verify", user, new[] { "MaxPreLoadingDataSize=0x760001" });
        Assert.True(over.ValidationFailed);
        Assert.StartsWith("Max Pre Loading Data Size('760001') can not exceed", Assert.Single(over.Errors).Message);
        // Index 7 is past the seven regions, 0 to 6, and validation rejects it.
        JobResult outside = new Host().Run(Driver, "verify", new Dictionary<int, byte[]> { [7] = Image(1, 1) }, new string[0]);
        Assert.True(outside.ValidationFailed);
    }

    [Fact]
    public void ProgramJobWritesDataAndSettings()
    {
        // The card comes from a driver without settings, and this Host keeps it for every Run
        // below.
        var host = new Host(Host.CardFor(Host.CreateDriver(Driver, new string[0])));
        var images = new Dictionary<int, byte[]> { [0] = Image(100, 3), [1] = Image(20, 5), [3] = Image(20, 7) };
        host.Card.Poke(0, 500, 0, 0x12);    // stale data the erase removes

        JobResult result = host.Run(Driver, "program", images, ProgramSettings);

        Assert.True(result.Passed, result.Failure);
        Assert.Equal(images[0], host.Card.Peek(0, 0, 100));
        Assert.Equal(images[1], host.Card.Peek(1, 0, 20));
        // Region 3, the first general purpose partition, is read back from card area 4, so region
        // indexes and card areas differ from there on.
        Assert.Equal(images[3], host.Card.Peek(4, 0, 20));
        Assert.Equal(0, host.Card.Peek(0, 500, 1)[0]);
        // The reset pin, background operations and firmware config bytes are each 1 after their
        // operations. Byte 179 holds the given PartitionConfig.
        Assert.Equal(new byte[] { 1, 1, 1 }, new[] { host.Card.Ecsd[162], host.Card.Ecsd[163], host.Card.Ecsd[169] });
        Assert.Equal(0x48, host.Card.Ecsd[179]);
        // GenPurposePartSize1=2 lands in byte 143, the first general purpose size byte. Byte 155
        // marks partitioning as done.
        Assert.Equal(2, host.Card.Ecsd[143]);
        Assert.Equal(1, host.Card.Ecsd[155]);
        // Verify runs on the same card with a fresh Host. The appended setting wins over the
        // earlier Program.
        Assert.True(new Host(host.Card).Run(Driver, "verify", images, ProgramSettings.Append("EcsdJobOperation=Verify").ToArray()).Passed);
    }

    [Fact]
    public void IdCheckFailsOnAnotherDevice()
    {
        var images = new Dictionary<int, byte[]> { [0] = Image(1, 1) };
        // The last ChipId byte is 0x31 where the driver expects 0x30, so the id check fails the
        // program job.
        var otherCid = new SimulatedCard(new CardDescription { ChipId = new byte[] { 0x11, 0, 0x30, 0x30, 0x34, 0x47, 0x45, 0x31 }, SectorCount = 7733248, BootSizeMult = 16, HcEraseGroupSize = 8, MaxEnhancedSizeMult = 472, MaxPreLoadSize = 3866624 });
        Assert.Equal("Expected: '30 30 34 47 45 30 ' From Chip '30 30 34 47 45 31 '.", new Host(otherCid).Run(Driver, "program", images, new string[0]).Failure);
        // Same id, but one sector short of 0x760000 (7733248), so the size check fails.
        var otherSize = new SimulatedCard(new CardDescription { ChipId = new byte[] { 0x11, 0, 0x30, 0x30, 0x34, 0x47, 0x45, 0x30 }, SectorCount = 7733247, BootSizeMult = 16, HcEraseGroupSize = 8, MaxEnhancedSizeMult = 472, MaxPreLoadSize = 3866624 });
        Assert.Equal("Memory size from device - 0x75FFFF - does not match expected size of 0x760000", new Host(otherSize).Run(Driver, "program", images, new string[0]).Failure);
    }

    [Fact]
    public void PsaSetUpAndCompletion()
    {
        var host = new Host();
        var images = new Dictionary<int, byte[]> { [0] = Image(100, 3) };

        // Programming with PSA on sets byte 17 to 0x13, puts 100 into bytes 22 to 25 with the low
        // byte first, and sets byte 133 to 2.
        Assert.True(host.Run(Driver, "program", images, PsaSettings).Passed);
        Assert.Equal(0x13, host.Card.Ecsd[17]);
        Assert.Equal(new byte[] { 100, 0, 0, 0 }, host.Card.Ecsd[22..26]);
        Assert.Equal(2, host.Card.Ecsd[133]);

        // A maximum of 99, below the 100 just used, is an error with PSA enabled. Without PSA the
        // same value only gave a Note.
        JobResult tooLarge = new Host().Run(Driver, "program", images, PsaSettings.Append("MaxPreLoadingDataSize=99").ToArray());
        Assert.True(tooLarge.ValidationFailed);
        Assert.Contains(tooLarge.Errors, e => e.Message.StartsWith("ERROR: eCSD[22-18] PSA error - too much data"));
    }

    [Fact]
    public void ReadAndLoadFromMasterAfterPut()
    {
        var host = new Host();
        var images = new Dictionary<int, byte[]> { [0] = Image(30, 3), [1] = Image(4, 9) };
        Assert.True(host.Run(Driver, "program", images, PsaSettings).Passed);
        // A snapshot of the eCSD, to show that the read job changes nothing on it.
        byte[] ecsd = (byte[])host.Card.Ecsd.Clone();

        // Here the images only give the lengths to read. The data read must equal what was
        // programmed.
        JobResult read = host.Run(Driver, "read", images, PsaSettings);
        Assert.Equal(images[0], read.Read[0]);
        Assert.Equal(images[1], read.Read[1]);
        Assert.Equal(ecsd, host.Card.Ecsd);

        // The lfm put command alone switches the driver to load type LoadFromMaster, turns PSA
        // enablement on and disables the erase, with no PSA operation settings given.
        JobResult lfm = host.Run(Driver, "lfm", images, new[] { "PsaSupportEnabled=true" });
        var driver = (EmmcAlgo500)lfm.Driver;
        Assert.Equal(LoadOperationFlag.LoadFromMaster, driver.Parameters.LoadType);
        var psa = driver.PreRegionOperationsSet2.OfType<EmmcAlgo500ProductStateAwarenessOperation>().Single();
        Assert.Equal(EmmcAlgo500ProductStateAwarenessOperation.PsaEnablement.PsaEnableOn, psa.PsaEnablementFlag);
        Assert.False(driver.EraseOperation.Enabled);
        Assert.Equal("unknown command", driver.Put("algo_write"));
    }

    /// <summary>
    /// Each of these EraseMethod values clears both the user area and the first boot partition to
    /// 0. The erase job passes no images, so no region operations run and the erase step alone does
    /// the work.
    /// </summary>
    [Theory]
    [InlineData(1u)]
    [InlineData(5u)]
    [InlineData(6u)]
    [InlineData(0x102u)]
    public void EveryEraseMethodReachesTheCard(uint method)
    {
        var host = new Host();
        var images = new Dictionary<int, byte[]> { [0] = Image(600, 3), [1] = Image(4, 9) };
        Assert.True(host.Run(Driver, "program", images, new string[0]).Passed);

        Assert.True(host.Run(Driver, "erase", new Dictionary<int, byte[]>(), new[] { $"EraseMethod={method}" }).Passed);

        Assert.All(host.Card.Peek(0, 0, 600).Concat(host.Card.Peek(1, 0, 4)), b => Assert.Equal(0, b));
    }

    [Fact]
    public void EraseMethodZeroErasesNothing()
    {
        var host = new Host();
        var images = new Dictionary<int, byte[]> { [0] = Image(2, 3) };
        Assert.True(host.Run(Driver, "program", images, new string[0]).Passed);
        // EraseMethod=0 still runs the erase step, yet the programmed data stays.
        Assert.True(host.Run(Driver, "erase", new Dictionary<int, byte[]>(), new[] { "EraseMethod=0" }).Passed);
        Assert.Equal(images[0], host.Card.Peek(0, 0, 2));
    }

    [Fact]
    public void ImageLargerThanItsPartitionFailsTheSizeCheck()
    {
        // The default card has no general purpose partition, so a one-unit image for region 3
        // fails the check against 0 pages.
        var images = new Dictionary<int, byte[]> { [0] = Image(1, 3), [3] = Image(1, 5) };
        JobResult result = new Host().Run(Driver, "program", images, new[] { "EcsdJobOperation=Program" });
        Assert.Equal("DUT0: The image of partition 4 (0x1 pages) is larger than the partition on the device (0x0 pages).", result.Failure);

        // The check is called directly here. The two inputs differ only in their first byte, and
        // the first byte of the answer goes from 1 to 0.
        var check = new EmmcCheckImagesSizes(null, new EmmcParameters(), new EmmcEcsdAndCo());
        Assert.Equal(1, check.PutData(new byte[] { 1, 0, 0, 0, 8, 0, 0, 0, 0, 0, 0, 0 })[0]);
        Assert.Equal(0, check.PutData(new byte[] { 2, 0, 0, 0, 8, 0, 0, 0, 0, 0, 0, 0 })[0]);
    }

    [Fact]
    public void PartitioningIsNotWrittenTwiceDifferently()
    {
        var host = new Host();
        var images = new Dictionary<int, byte[]> { [0] = Image(1, 3) };
        Assert.True(host.Run(Driver, "program", images, ProgramSettings).Passed);
        // A second program asks for size 3 on a card already partitioned with size 2, and the
        // driver refuses rather than rewrite it.
        JobResult again = host.Run(Driver, "program", images, ProgramSettings.Append("Emmc450Ecsd52_136_156PartitionConfig.GenPurposePartSize1=3").ToArray());
        Assert.Equal("DUT0: The device is partitioned already, in another way (eCSD[155] = 1).", again.Failure);
    }
}
