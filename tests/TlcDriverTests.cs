/*
 * Runs the TLC, pSLC and dual-firmware eMMC drivers through program, read, verify and validate
 * jobs on simulated cards. The tests check the pre-load size checks, the TLC-mode guard that stops
 * pre-programming, the firmware check that reads the maximum pre-load size from the device, and
 * the eCSD bytes the automatic-only PSA setup writes.
 */
using Emmc500;
using Example;
using SdPhy;
using static Images;

public class TlcDriverTests
{
    static readonly string[] Program = { "EcsdJobOperation=Program" };

    [Theory]
    [InlineData("EmmcAlgo500PSlc")]
    [InlineData("Emmc500.EmmcAlgo500SamTlc")]
    [InlineData("EmmcAlgo500SanDiskDualFw")]
    public void ProgramJob(string driver)
    {
        var host = new Host(Host.CardFor(Host.CreateDriver(driver, new string[0])));
        // Marks sector 300, past the image, so the zero check below shows the program job also
        // cleared the rest of the area.
        host.Card.Poke(0, 300, 0, 0x12);

        Assert.True(host.Run(driver, "program", User(100), Program).Passed);

        Assert.Equal(User(100)[0], host.Card.Peek(0, 0, 100));
        Assert.Equal(0, host.Card.Peek(0, 300, 1)[0]);
    }

    [Theory]
    [InlineData("EmmcAlgo500PSlc", 1000018)]
    [InlineData("Emmc500.EmmcAlgo500SamTlc", 0)]
    [InlineData("EmmcAlgo500SanDiskDualFw", 1000018)]
    [InlineData("EmmcAlgo500SdcTlc", 1000018)]
    public void ValidateChecksVersionAndPreLoadSize(string driver, int noteCode)
    {
        Assert.Empty(new Host().Run(driver, "verify", User(100), new string[0]).Errors);
        JobResult version = new Host().Run(driver, "verify", User(100), new[] { "EmmcVersion=0" });
        Assert.True(version.ValidationFailed);
        Assert.Equal(111, Assert.Single(version.Errors).Code);
        // 99 is one sector short of the 100-sector image.
        JobResult over = new Host().Run(driver, "verify", User(100), new[] { "MaxPreLoadingDataSize=99" });
        // SamTlc reports nothing for the oversized image; the other drivers give exactly one entry
        // with code 1000018.
        Assert.Equal(noteCode == 0 ? 0 : 1, over.Errors.Count);
        Assert.All(over.Errors, e => Assert.Equal(noteCode, e.Code));
    }

    [Fact]
    public void SdcTlcOverThePreLoadSizeFailsOnlyWithTheTlcCheck()
    {
        // The same oversized image fails validation only while TlcStatusCheck is on.
        Assert.True(new Host().Run("EmmcAlgo500SdcTlc", "verify", User(100), new[] { "MaxPreLoadingDataSize=99" }).ValidationFailed);
        Assert.False(new Host().Run("EmmcAlgo500SdcTlc", "verify", User(100), new[] { "MaxPreLoadingDataSize=99", "TlcStatusCheck=false" }).ValidationFailed);
    }

    [Fact]
    public void TlcStatusIsCheckedInEveryJobButARead()
    {
        var host = new Host();
        var none = new string[0];
        // A default card reports TLC mode, so the program job is refused with this message and the
        // image is never written.
        Assert.Equal("DUT0 - Device is in TLC mode - unsafe condition for pre-programming. ",
            host.Run("EmmcAlgo500SdcTlc", "program", User(4), none).Failure);
        // Proof that the refused job left the sectors untouched.
        Assert.NotEqual(User(4)[0], host.Card.Peek(0, 0, 4));
        // A read job is not blocked by the TLC guard.
        Assert.True(host.Run("EmmcAlgo500SdcTlc", "read", User(4), none).Passed);
        // Turning the check off lets the program job run on the same TLC card.
        Assert.True(host.Run("EmmcAlgo500SdcTlc", "program", User(4), new[] { "TlcStatusCheck=false" }).Passed);

        host.Card.Ecsd[85] = 1;              // SanDisk vendor field: auto SLC mode
        // From here the guard is on again; the card now reports a mode the driver accepts.
        host.Card.Poke(0, 300, 0, 0x12);
        Assert.True(host.Run("EmmcAlgo500SdcTlc", "program", User(100), none).Passed);
        Assert.Equal(User(100)[0], host.Card.Peek(0, 0, 100));
        Assert.Equal(0, host.Card.Peek(0, 300, 1)[0]);
        Assert.True(host.Run("EmmcAlgo500SdcTlc", "verify", User(100), none).Passed);
        Assert.Equal(User(100)[0], host.Run("EmmcAlgo500SdcTlc", "read", User(100), none).Read[0]);
    }

    [Fact]
    public void DualFirmwareIdCheckAcceptsEitherPreLoadSize()
    {
        var driver = (EmmcAlgo500SanDiskDualFw)Host.CreateDriver("EmmcAlgo500SanDiskDualFw", new string[0]);
        // Builds a card that matches the driver's chip ID and user size, so only the reported
        // maximum pre-load size changes between runs.
        CardDescription Part(long maxPreLoad) => new()
        {
            ChipId = driver.ChipId, SectorCount = driver.NumUserPages, BootSizeMult = 32, HcWpGroupSize = 16,
            MaxPreLoadSize = (uint)maxPreLoad,
        };

        JobResult firmwareA = new Host(new SimulatedCard(Part(driver.MaxPreLoadingDataSizeFwA))).Run("EmmcAlgo500SanDiskDualFw", "program", User(4), Program);
        Assert.True(firmwareA.Passed, firmwareA.Failure);
        // The driver the job ran with takes the device's value into its parameters once it matches
        // firmware A.
        Assert.Equal(driver.MaxPreLoadingDataSizeFwA, ((EmmcAlgo500SanDiskDualFw)firmwareA.Driver).Parameters.MaxPreLoadSize);

        JobResult other = new Host(new SimulatedCard(Part(1234))).Run("EmmcAlgo500SanDiskDualFw", "program", User(4), Program);
        // 1234 is 0x4D2 and matches neither firmware, so the job fails naming the device value.
        Assert.StartsWith("MAX_PRE_LOADING_DATA_SIZE from device: 0x4D2 does not match", other.Failure);
    }

    [Fact]
    public void AutomaticOnlyPsaSetUp()
    {
        var host = new Host();
        JobResult result = host.Run("EmmcAlgo500SanDiskDualFw", "program", User(100), Program.Concat(new[]
        {
            "EmmcAlgo500PsaOpAutoModeOnly.Enabled=true", "EmmcAlgo500PsaOpAutoModeOnly.PsaEnablementFlag=PsaEnableOn",
        }).ToArray());

        Assert.True(result.Passed, result.Failure);
        // After the automatic-only PSA setup, eCSD[17] holds 0x33, eCSD[22] holds the 100-sector
        // size and eCSD[133] stays 0.
        Assert.Equal(0x33, host.Card.Ecsd[17]);
        Assert.Equal(100, host.Card.Ecsd[22]);
        Assert.Equal(0, host.Card.Ecsd[133]);
    }
}
