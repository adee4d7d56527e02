/*
 * Builds the eMMC operation classes straight onto a SimulatedCard, without a driver, and runs them
 * in the order a driver would. Every test gets a fresh card and parameters that the constructor
 * has already powered up and initialized, and each test then sets the job type on the shared
 * parameters before Run, because that choice decides whether an operation programs, verifies or
 * reads back.
 */
using System.Collections.ObjectModel;
using DataIO.Viper.DriverInterface.Driver;
using eMMC;
using Emmc500;
using SdPhy;

/// <summary>The operation classes no driver constructs, run as a driver author would.</summary>
public class UnconstructedOperationsTests
{
    /// <summary>
    /// 1024 sectors with a 512-sector pre-load limit, matching the parameters below, so 512 is the
    /// largest PSA size accepted.
    /// </summary>
    readonly SimulatedCard _card = new(new CardDescription { SectorCount = 1024, MaxPreLoadSize = 512 });
    readonly EmmcEcsdAndCo _ecsd = new();
    readonly EmmcParameters _parms;
    readonly IRun _powerUp, _powerDown, _initCard;

    public UnconstructedOperationsTests()
    {
        _parms = new EmmcParameters { SdHc = true, DataWidth = SdDataWidth.Bits8, IoVoltage = SdVoltage.Low, NumUserPages = 1024, MaxPreLoadSize = 512, BaseAlgoRef = new EmmcAlgo500() };
        _powerUp = new EmmcPowerUpOperation(_card, _parms);
        _powerDown = new EmmcPowerDownOperation(_card, _parms);
        _initCard = new EmmcInitCardOperation(_card, _parms, _ecsd);
        // Power-up must come before card init, so both run here and every test starts with a ready
        // card.
        _powerUp.Run();
        _initCard.Run();
    }

    [Fact]
    public void SecureRemovalTypeWritesVerifiesAndReadsBack()
    {
        var op = new EmmcAlgo500SecureRemovalType(_card, _parms, _ecsd, _powerDown, _powerUp, _initCard)
        {
            SecureRemovalType = EmmcAlgo500SecureRemovalType.SfValueSecRevType.RemovedInfoFromPhysicalMemory,
        };
        _parms.JobType = EcsdJobOperation.Verify;
        // A verify on a fresh card fails because eCSD[16] holds 0x30 where 0x00 is expected.
        Assert.Equal("eCSD[16] RST_n_FUNCTION (R/W) Expected: 0x00 - from eMMC 0x30", Assert.Throws<ViperExceptions.ViperException>(op.Run).Message);

        _parms.JobType = EcsdJobOperation.Program;
        op.Run();
        // Programming clears the 0x30 bits of eCSD[16].
        Assert.Equal(0, _card.Ecsd[16] & 0x30);

        _parms.JobType = EcsdJobOperation.Read;
        _parms.LoadType = LoadOperationFlag.LoadFromMaster;
        // A new operation with no type set, run as a LoadFromMaster read, recovers the type from
        // the card and marks itself enabled.
        var copy = new EmmcAlgo500SecureRemovalType(_card, _parms, _ecsd, _powerDown, _powerUp, _initCard);
        copy.Run();
        Assert.True(copy.Enabled);
        Assert.Equal(EmmcAlgo500SecureRemovalType.SfValueSecRevType.RemovedInfoFromPhysicalMemory, copy.SecureRemovalType);
    }

    [Fact]
    public void AutomaticOnlyPsaSetsUpAndVerifies()
    {
        var op = new EmmcAlgo500ProductStateAwarenessOperationAutomaticOnly(_card, _parms, _ecsd)
        {
            Enabled = true, PsaEnablementFlag = EmmcAlgo500ProductStateAwarenessOperationAutomaticOnly.PsaEnablement.PsaEnableOn, PsaDataSize = 100,
        };
        _parms.JobType = EcsdJobOperation.Program;
        op.Run();
        // With PsaDataSize 100 the automatic-only setup writes 0x30, 100 and 3 and leaves 3 in
        // PsaModeFlags.
        Assert.Equal(new byte[] { 0x30, 100, 3 }, new[] { _card.Ecsd[17], _card.Ecsd[22], _card.Ecsd[133] });
        Assert.Equal(3, _parms.PsaModeFlags);
    }

    [Fact]
    public void ManualOnlyPsaSetsUp()
    {
        var op = new EmmcAlgo500ProductStateAwarenessOperationManualOnly(_card, _parms, _ecsd)
        {
            Enabled = true, PsaEnablementFlag = EmmcAlgo500ProductStateAwarenessOperationManualOnly.PsaEnablement.PsaEnableOn, PsaDataSize = 100,
        };
        _parms.JobType = EcsdJobOperation.Program;
        op.Run();
        // The manual-only setup writes 0x13, 100 and 1 and leaves 1 in PsaModeFlags.
        Assert.Equal(new byte[] { 0x13, 100, 1 }, new[] { _card.Ecsd[17], _card.Ecsd[22], _card.Ecsd[133] });
        Assert.Equal(1, _parms.PsaModeFlags);
    }

    [Fact]
    public void PsaSizeOverTheLimitIsRejected()
    {
        // 513 is one over the 512-sector pre-load limit.
        var automatic = new EmmcAlgo500ProductStateAwarenessOperationAutomaticOnly(_card, _parms, _ecsd)
        {
            Enabled = true, PsaEnablementFlag = EmmcAlgo500ProductStateAwarenessOperationAutomaticOnly.PsaEnablement.PsaEnableOn, PsaDataSize = 513,
        };
        var manual = new EmmcAlgo500ProductStateAwarenessOperationManualOnly(_card, _parms, _ecsd)
        {
            Enabled = true, PsaEnablementFlag = EmmcAlgo500ProductStateAwarenessOperationManualOnly.PsaEnablement.PsaEnableOn, PsaDataSize = 513,
        };
        foreach (IOperation op in new IOperation[] { automatic, manual })
        {
            var errors = new Collection<DriverValidationError>();
            // Through the interface, Validate returns true and adds a too-much-data error for both
            // PSA styles.
            Assert.True(op.Validate(errors));
            Assert.Contains(errors, e => e.Message.Contains("too much data"));
        }
    }

    [Fact]
    public void ReadSsrReadsTheGeneralCommandBlock()
    {
        var block = new byte[512];
        block[216] = 3;
        block[217] = 7;
        // Queues a general command and its 512-byte data block on the card first, so the operation
        // reads this block back.
        _card.SendCommand(EmmcCommand.Cmd56GenCmd, 0, SdResponseType.R1);
        _card.WriteDataFifo(block);
        var output = new StringWriter();
        TextWriter console = Console.Out;
        // The operation writes to the console, so output is captured here and the old writer
        // restored in finally even if Run throws.
        Console.SetOut(output);
        try
        {
            new EmmcAlgo500ReadSsr(_card, _parms, _ecsd).Run();
        }
        finally
        {
            Console.SetOut(console);
        }
        // Bytes 0xD8 and 0xD9 are 216 and 217, set to 3 and 7 above, and are printed as 3.7.
        Assert.Contains("SSR Offset 0xD8 & 0xD9: 3.7", output.ToString());
    }
}
