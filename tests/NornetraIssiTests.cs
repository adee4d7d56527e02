/*
 * Runs the PSA-capable eMMC drivers through whole program, verify and validate jobs on a simulated
 * card, then checks the sectors and eCSD bytes the jobs leave. A Host keeps its Card across Run
 * calls, so a later job on the same Host sees what the earlier one wrote; the tests that need that
 * history reuse one Host.
 */
using Example;
using static Images;

public class NornetraIssiTests
{
    /// <summary>
    /// Program job with the PSA operation switched on; no PSA size is given here, yet eCSD[22] ends
    /// at 100, the image's sector count.
    /// </summary>
    static readonly string[] PsaSettings =
    {
        "EcsdJobOperation=Program",
        "EmmcAlgo500NornetraPsaOperation.Enabled=true", "EmmcAlgo500NornetraPsaOperation.PsaEnablementFlag=PsaEnableOn",
    };

    [Theory]
    [InlineData("EmmcAlgo500Issi", true)]
    [InlineData("EmmcAlgo500Nornetra", true)]
    [InlineData("EmmcAlgo500NornetraNoPreCheck", false)]
    public void ProgramThenVerifyJob(string driver, bool manualPsa)
    {
        var host = new Host(Host.CardFor(Host.CreateDriver(driver, new string[0])));
        var images = new Dictionary<int, byte[]> { [0] = Image(100, 3) };
        // Sector 300 lies past the 100-sector image, so finding it zeroed afterwards shows the job
        // cleared more than the sectors it wrote.
        host.Card.Poke(0, 300, 0, 0x12);

        Assert.True(host.Run(driver, "program", images, PsaSettings).Passed);

        Assert.Equal(images[0], host.Card.Peek(0, 0, 100));
        Assert.Equal(0, host.Card.Peek(0, 300, 1)[0]);
        // Manual-PSA drivers leave eCSD[17], [22] and [133] at 0x13, 100 and 2; the NoPreCheck
        // driver leaves 0x03, 0 and 0.
        Assert.Equal(manualPsa ? new byte[] { 0x13, 100, 2 } : new byte[] { 0x03, 0, 0 },
            new[] { host.Card.Ecsd[17], host.Card.Ecsd[22], host.Card.Ecsd[133] });
        // The verify run passing depends on this later entry taking effect over the Program entry.
        string[] verify = PsaSettings.Append("EcsdJobOperation=Verify").ToArray();
        JobResult verified = host.Run(driver, "verify", images, verify);
        Assert.True(verified.Passed, verified.Failure);
        if (manualPsa)
        {
            // Clearing the PSA state byte turns the same verify into a failure that names the
            // expected 0x02 and the card's 0.
            host.Card.Ecsd[133] = 0;
            Assert.Equal("eCSD[133]: PSA state should be 0x02 - from eMMC 0", host.Run(driver, "verify", images, verify).Failure);
        }
    }

    [Theory]
    [InlineData("EmmcAlgo500Issi")]
    [InlineData("EmmcAlgo500Nornetra")]
    [InlineData("EmmcAlgo500NornetraNoPreCheck")]
    public void ValidateChecksVersionAndPreLoadSize(string driver)
    {
        var user = new Dictionary<int, byte[]> { [0] = Image(100, 3) };
        Assert.Empty(new Host().Run(driver, "verify", user, new string[0]).Errors);
        JobResult version = new Host().Run(driver, "verify", user, new[] { "EmmcVersion=0" });
        Assert.True(version.ValidationFailed);
        Assert.Equal(111, Assert.Single(version.Errors).Code);
        Assert.StartsWith("Info: The data added in the 'User Data Area' reached exact the limit",
            Assert.Single(new Host().Run(driver, "verify", user, new[] { "MaxPreLoadingDataSize=100" }).Errors).Message);
    }

    [Fact]
    public void PsaSizeOverHalfTheUserAreaFailsValidate()
    {
        var user = new Dictionary<int, byte[]> { [0] = Image(100, 3) };
        // Half of 150 user pages is 75, and the 100-sector image is over that, so validation
        // fails; the PSA error must be the only entry.
        JobResult result = new Host().Run("EmmcAlgo500Nornetra", "program", user, PsaSettings.Concat(new[] { "NumUserPages=150", "MaxPreLoadingDataSize=0" }).ToArray());
        Assert.True(result.ValidationFailed);
        Assert.StartsWith("ERROR: eCSD[22-18] PSA error - too much data has been added.", Assert.Single(result.Errors).Message);
    }

    [Fact]
    public void DeviceLeftInPsaStateIsResetBeforeErase()
    {
        var host = new Host();
        var images = new Dictionary<int, byte[]> { [0] = Image(10, 3) };
        Assert.True(host.Run("EmmcAlgo500Issi", "program", images, PsaSettings).Passed);
        Assert.Equal(2, host.Card.Ecsd[133]);

        // The device is already in PSA state 2, yet a second program job on the same card must
        // pass and end in state 2 again.
        JobResult again = host.Run("EmmcAlgo500Issi", "program", images, PsaSettings);

        Assert.True(again.Passed, again.Failure);
        Assert.Equal(2, host.Card.Ecsd[133]);
    }

    [Fact]
    public void SkippedPreCheckRepartitions()
    {
        var host = new Host();
        var images = new Dictionary<int, byte[]> { [0] = Image(1, 3) };
        string[] Partitioning(int size) => new[] { "EcsdJobOperation=Program", "Emmc450Ecsd52_136_156PartitionConfigSkipPreCheck.Enabled=true",
            $"Emmc450Ecsd52_136_156PartitionConfigSkipPreCheck.GenPurposePartSize1={size}" };
        Assert.True(host.Run("EmmcAlgo500Nornetra", "program", images, Partitioning(2)).Passed);
        // The second run repartitions with size 3 and must pass; eCSD[143] then holds 3, not the
        // first run's 2.
        Assert.True(host.Run("EmmcAlgo500Nornetra", "program", images, Partitioning(3)).Passed);
        Assert.Equal(3, host.Card.Ecsd[143]);
    }
}
