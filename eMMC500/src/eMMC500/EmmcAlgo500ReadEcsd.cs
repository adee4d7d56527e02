/*
 * Reads the device's extended CSD register with CMD8 and, for program jobs, writes a labelled
 * summary and a full hex dump of it to the log. Run does nothing when the parameters ask for
 * simulation. Otherwise it repeats CMD8 and the following data read into the EcsdData array of the
 * EmmcEcsdAndCo object given to the constructor, until byte 192 of that array is at least 6. It
 * throws on a failed read or once InitTimeoutMs has passed. PrintExtCsd only formats what Run left
 * in that array, so it has to run after a read; the remaining IRun members return fixed values.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;

using AlgoFoundation;

using DataIO.Logger;
using DataIO.LumenX.Utilities;
using DataIO.Viper.DriverInterface.Driver;

using eMMC;

using SdPhy;

using ViperExceptions;

namespace Emmc500;

/// <summary>
///     eMMC Read eCSD Algorithm
/// </summary>
[Serializable]
public class EmmcAlgo500ReadEcsd : IRun
{
    /// <summary>
    /// One logger serves every instance of this class, and each line it writes carries the DUT id
    /// from the parameters, which separates output from several devices.
    /// </summary>
    protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger ();

    /// <summary>
    /// Supplies Simulate, DutId, BusyTimeoutMs, InitTimeoutMs and JobType to Run, and the DUT id to
    /// every log line.
    /// </summary>
    private EmmcParameters _parms;
    /// <summary>
    /// Channel used to send CMD8 and to read the eCSD data that follows it.
    /// </summary>
    private ISdApi _api;
    /// <summary>
    /// Run passes this holder's EcsdData array to ReadDataEcsd and then tests and prints that same
    /// array. PrintExtCsd reads indexes up to 511, so the array needs at least 512 bytes.
    /// </summary>
    private EmmcEcsdAndCo _EmmcEcsd;

    /// <summary>
    ///     Constructor for the Read eCSD Algorithm
    /// </summary>
    public EmmcAlgo500ReadEcsd (ISdApi api, EmmcParameters parms, EmmcEcsdAndCo emmcEcsd)
    {
        // Stores the three references without checks, so a null argument only shows up as an
        // exception when Run first uses it.
        _api = api;
        _parms = parms;
        _EmmcEcsd = emmcEcsd;
    }

    /// <summary>
    ///     Specification whether the driver must be executed
    /// </summary>
    public bool Optional => false;

    /// <summary>
    ///     To enable or disable the write all eCSD settings into the Log file
    /// </summary>

    [Configurable(
        "Print all eCSD setting in ReadMode for version eMMC 5.00 - Enable",
        ConfigurationAccess.ReadWrite,
        "To enable or disable the write all eCSD settings into the Log file")]
    public bool Enabled { get; set; }

    /// <summary>
    ///     Algorithm name
    /// </summary>
    public string Name => "Print all eCSD setting in ReadMode for version eMMC 5.00";

    /// <summary>
    ///     Specify if the algorithm does an Erase operation
    /// </summary>
    public bool ModifiesDevice => false;

    /// <summary>
    ///     Specify if the algorithm can be run in parallel
    /// </summary>
    public bool RunSerial => true;

    /// <summary>
    ///     eMMC runAlgorithm interface
    /// </summary>
    public void Run ()
    {
        // In simulation no command is sent and nothing is logged, so EcsdData keeps whatever it
        // held before.
        if (!_parms.Simulate)
        {
            // The stopwatch spans all retries, so InitTimeoutMs bounds the whole loop rather than
            // a single read.
            Stopwatch timer = new ();
            timer.Start ();

            // Repeats the read until EcsdData[192], which the summary logs as EXT_CSD_REV, holds 6
            // or more. For example, a read that leaves 5 there causes another CMD8, while 6 or 7
            // ends the loop.
            do
            {
                // The CMD8 response is discarded and requested as SdResponseType.None, so success
                // is judged only from the data read that follows.
                _ = _api.SendCommand (EmmcCommand.Cmd8SendExtCsd, SdResponseType.None);

                // Passes 1 and 512 together with the EcsdData array and BusyTimeoutMs to the data
                // read.
                SdApiResponse r = _api.ReadDataEcsd (1, 512, _EmmcEcsd.EcsdData, _parms.BusyTimeoutMs);

                // A failed read aborts at once with the response value in the message and is not
                // retried.
                if (r.Fail)
                {
                    throw new ViperException (ErrorCodes.ValueMisMatch,
                        $"DUT{_parms.DutId}: CMD8 - Read eCSD - Response value: {r.ResponseValue}.");
                }

                // This check runs after a successful read but before the loop condition. Once more
                // than InitTimeoutMs has passed, the method throws even if this last read gave an
                // acceptable byte 192. For example, with InitTimeoutMs at 1000, a read finishing
                // at 1001 ms throws.
                if (timer.ElapsedMilliseconds > _parms.InitTimeoutMs)
                {
                    throw new ViperException (ErrorCodes.ValueMisMatch,
                        $"DUT{_parms.DutId}: CMD8 - Read eCSD - Timed out waiting for valid result.");
                }
            } while (_EmmcEcsd.EcsdData[192] < 6);

            // The summary and dump are logged only for Program jobs; other job types just leave
            // the data in EcsdData.
            if (_parms.JobType == EcsdJobOperation.Program)
            {
                PrintExtCsd ();
            }
        }
    }


    /// <summary>
    ///     This function is called before Run to verify that the necessary resources exist.
    /// </summary>
    /// <param name="errors"></param>
    /// <returns>
    ///     If true, operation passed without errors
    ///     If false, operation failed.  List of errors should comprise the reason for the failure.
    /// </returns>
    public bool Validate (Collection<DriverValidationError> errors)
    {
        // Returns false without adding anything to errors.
        return false;
    }

    /// <summary>
    ///     Validates an operation without performing any communication with the DUT
    /// </summary>
    /// <returns> true: Pass</returns>
    public virtual bool Test (Collection<DriverValidationError> errors)
    {
        // Returns false without adding anything to errors and without touching the device.
        return false;
    }

    /// <summary>
    /// Ignores its argument and returns null.
    /// </summary>
    public byte[] GetData (byte[] dat)
    {
        return null;
    }

    /// <summary>
    /// Ignores its argument and returns null.
    /// </summary>
    public byte[] PutData (byte[] dat)
    {
        return null;
    }

    /// <summary>
    /// Ignores its argument and returns null.
    /// </summary>
    public string Get (string msg)
    {
        return null;
    }

    /// <summary>
    /// Ignores its argument and returns null.
    /// </summary>
    public string Put (string cmd)
    {
        return null;
    }

    /// <summary>
    /// Logs selected fields, then the whole 512-byte array, from EcsdData as it stands; it sends no
    /// command itself. Multi-byte fields are printed highest index first, so SEC_COUNT appears as
    /// bytes 215-214-213-212. A little-endian field therefore reads left to right from its most
    /// significant byte.
    /// </summary>
    private void PrintExtCsd ()
    {
        Logger.Info ("DUT{0} -      *****  CONFIGURATION AREA  *****", _parms.DutId);
        Logger.Info ("DUT{0} - [16] Serurity Removal Type:            0x{1:X2}", _parms.DutId, _EmmcEcsd.EcsdData[16]);
        Logger.Info ("DUT{0} - [17] Product State Awareness En.:      0x{1:X2}", _parms.DutId, _EmmcEcsd.EcsdData[17]);
        Logger.Info ("DUT{0} - [21-18] Max Preload Data Size:         0x{1:X2}-{2:X2}-{3:X2}-{4:X2}", _parms.DutId,
            _EmmcEcsd.EcsdData[21], _EmmcEcsd.EcsdData[20], _EmmcEcsd.EcsdData[19], _EmmcEcsd.EcsdData[18]);
        Logger.Info ("DUT{0} - [26] Field Firmware update status:     0x{1:X2}", _parms.DutId, _EmmcEcsd.EcsdData[26]);
        Logger.Info ("DUT{0} - [53-52] Ext. Partition Attribut:       0x{1:X2}-{2:X2}", _parms.DutId,
            _EmmcEcsd.EcsdData[53], _EmmcEcsd.EcsdData[52]);
        Logger.Info ("DUT{0} - [55-54] Excp. Events Status:           0x{1:X2}-{2:X2}", _parms.DutId,
            _EmmcEcsd.EcsdData[55], _EmmcEcsd.EcsdData[54]);
        Logger.Info ("DUT{0} - [62] Sector size emulation:            0x{1:X2}", _parms.DutId, _EmmcEcsd.EcsdData[62]);
        Logger.Info ("DUT{0} - [85] Vendor Register                   0x{1:X2}", _parms.DutId, _EmmcEcsd.EcsdData[85]);
        Logger.Info ("DUT{0} - [131] Periodic Wake-up                 0x{1:X2}", _parms.DutId, _EmmcEcsd.EcsdData[131]);
        Logger.Info ("DUT{0} - [133] Production State Awareness       0x{1:X2}", _parms.DutId, _EmmcEcsd.EcsdData[133]);
        Logger.Info ("DUT{0} - [134] SEC_BAD_BLK_MGMNT:               0x{1:X2}", _parms.DutId, _EmmcEcsd.EcsdData[134]);
        Logger.Info ("DUT{0} - [139-136] Enh USER START:              0x{1:X2}-{2:X2}-{3:X2}-{4:X2} ", _parms.DutId,
            _EmmcEcsd.EcsdData[139], _EmmcEcsd.EcsdData[138], _EmmcEcsd.EcsdData[137], _EmmcEcsd.EcsdData[136]);
        Logger.Info ("DUT{0} - [142-140] Enh USER SIZE:               0x{1:X2}-{2:X2}-{3:X2}", _parms.DutId,
            _EmmcEcsd.EcsdData[142], _EmmcEcsd.EcsdData[141], _EmmcEcsd.EcsdData[140]);
        Logger.Info ("DUT{0} - [145-143] GenPurpose 1:                0x{1:X2}-{2:X2}-{3:X2}", _parms.DutId,
            _EmmcEcsd.EcsdData[145], _EmmcEcsd.EcsdData[144], _EmmcEcsd.EcsdData[143]);
        Logger.Info ("DUT{0} - [148-146] GenPurpose 2:                0x{1:X2}-{2:X2}-{3:X2}", _parms.DutId,
            _EmmcEcsd.EcsdData[148], _EmmcEcsd.EcsdData[147], _EmmcEcsd.EcsdData[146]);
        Logger.Info ("DUT{0} - [151-149] GenPurpose 3:                0x{1:X2}-{2:X2}-{3:X2}", _parms.DutId,
            _EmmcEcsd.EcsdData[151], _EmmcEcsd.EcsdData[150], _EmmcEcsd.EcsdData[149]);
        Logger.Info ("DUT{0} - [154-152] GenPurpose 4:                0x{1:X2}-{2:X2}-{3:X2}", _parms.DutId,
            _EmmcEcsd.EcsdData[154], _EmmcEcsd.EcsdData[153], _EmmcEcsd.EcsdData[152]);
        Logger.Info ("DUT{0} - [155] Partition Complete:              0x{1:X2}", _parms.DutId, _EmmcEcsd.EcsdData[155]);
        Logger.Info ("DUT{0} - [156] Partition Attribut:              0x{1:X2}", _parms.DutId, _EmmcEcsd.EcsdData[156]);
        Logger.Info ("DUT{0} - [159-157] MAX_ENH_SIZE_MULT:           0x{1:X2}-{2:X2}-{3:X2}", _parms.DutId,
            _EmmcEcsd.EcsdData[159], _EmmcEcsd.EcsdData[158], _EmmcEcsd.EcsdData[157]);
        Logger.Info ("DUT{0} - [160] Partition Support:               0x{1:X2}", _parms.DutId, _EmmcEcsd.EcsdData[160]);
        Logger.Info ("DUT{0} - [161] HPI_MGMT:                        0x{1:X2}", _parms.DutId, _EmmcEcsd.EcsdData[161]);
        Logger.Info ("DUT{0} - [162] HW Reset Function:               0x{1:X2}", _parms.DutId, _EmmcEcsd.EcsdData[162]);
        Logger.Info ("DUT{0} - [163] Enable Background Operation:     0x{1:X2}", _parms.DutId, _EmmcEcsd.EcsdData[163]);
        Logger.Info ("DUT{0} - [166] WR_REL_PARAM:                    0x{1:X2}", _parms.DutId, _EmmcEcsd.EcsdData[166]);
        Logger.Info ("DUT{0} - [167] WR_REL_SET:                      0x{1:X2}", _parms.DutId, _EmmcEcsd.EcsdData[167]);
        Logger.Info ("DUT{0} - [168] RPMB Size Mult:                  0x{1:X2}", _parms.DutId, _EmmcEcsd.EcsdData[168]);
        Logger.Info ("DUT{0} - [169] FW_CONFIG:                       0x{1:X2}", _parms.DutId, _EmmcEcsd.EcsdData[169]);
        Logger.Info ("DUT{0} - [171] USER_WP:                         0x{1:X2}", _parms.DutId, _EmmcEcsd.EcsdData[171]);
        Logger.Info ("DUT{0} - [173] BOOT_WP:                         0x{1:X2}", _parms.DutId, _EmmcEcsd.EcsdData[173]);
        Logger.Info ("DUT{0} - [174] BOOT_WP_STATUS:                  0x{1:X2}", _parms.DutId, _EmmcEcsd.EcsdData[174]);
        Logger.Info ("DUT{0} - [175] ERASE_GROUP_DEF:                 0x{1:X2}", _parms.DutId, _EmmcEcsd.EcsdData[175]);
        Logger.Info ("DUT{0} - [177] Boot Bus Width:                  0x{1:X2}", _parms.DutId, _EmmcEcsd.EcsdData[177]);
        Logger.Info ("DUT{0} - [178] Boot Config Protection:          0x{1:X2}", _parms.DutId, _EmmcEcsd.EcsdData[178]);
        Logger.Info ("DUT{0} - [179] Partition Config:                0x{1:X2}", _parms.DutId, _EmmcEcsd.EcsdData[179]);
        Logger.Info ("DUT{0} - [181] ERASE_MEM_CONT:                  0x{1:X2}", _parms.DutId, _EmmcEcsd.EcsdData[181]);
        Logger.Info ("DUT{0} - [183] BUS_WIDTH - Current mode:        0x{1:X2}", _parms.DutId, _EmmcEcsd.EcsdData[183]);
        // Second header: indexes from 192 on are logged under the parameter area.
        Logger.Info ("DUT{0} -      *****  PARAMETER AREA  *****", _parms.DutId);
        Logger.Info ("DUT{0} - [192] EXT_CSD_REV:                     0x{1:X2}", _parms.DutId, _EmmcEcsd.EcsdData[192]);
        Logger.Info ("DUT{0} - [196] DEVICE TYPE:                     0x{1:X2}", _parms.DutId, _EmmcEcsd.EcsdData[196]);
        Logger.Info ("DUT{0} - [215-212]SEC_COUNT:                    0x{1:X2}-{2:X2}-{3:X2}-{4:X2} ", _parms.DutId,
            _EmmcEcsd.EcsdData[215], _EmmcEcsd.EcsdData[214], _EmmcEcsd.EcsdData[213], _EmmcEcsd.EcsdData[212]);
        Logger.Info ("DUT{0} - [221] High Cap Write Prot Groupe Size: 0x{1:X2}", _parms.DutId, _EmmcEcsd.EcsdData[221]);
        Logger.Info ("DUT{0} - [224] High Cap Erase Unit Size:        0x{1:X2}", _parms.DutId, _EmmcEcsd.EcsdData[224]);
        Logger.Info ("DUT{0} - [225] ACC SIZE:                        0x{1:X2}", _parms.DutId, _EmmcEcsd.EcsdData[225]);
        Logger.Info ("DUT{0} - [226] BOOT_SIZE_MULT:                  0x{1:X2}", _parms.DutId, _EmmcEcsd.EcsdData[226]);
        Logger.Info ("DUT{0} - [246] BKOPS Status:                    0x{1:X2}", _parms.DutId, _EmmcEcsd.EcsdData[246]);
        // The eight firmware version bytes, 254 to 261, are printed in descending index order like
        // the other multi-byte fields.
        Logger.Info ("DUT{0} - [261-254] Firmware Version:            0x{1:X2}-{2:X2}-{3:X2}-{4:X2}-{5:X2}-{6:X2}-{7:X2}-{8:X2} ",
            _parms.DutId, _EmmcEcsd.EcsdData[261], _EmmcEcsd.EcsdData[260], _EmmcEcsd.EcsdData[259],
            _EmmcEcsd.EcsdData[258], _EmmcEcsd.EcsdData[257], _EmmcEcsd.EcsdData[256], _EmmcEcsd.EcsdData[255],
            _EmmcEcsd.EcsdData[254]);
        Logger.Info ("DUT{0} - [265] OPTIMAL_WRITE_SIZE:              0x{1:X2}", _parms.DutId, _EmmcEcsd.EcsdData[265]);
        Logger.Info ("DUT{0} - [267] PRE_EOL_INFO:                    0x{1:X2}", _parms.DutId, _EmmcEcsd.EcsdData[267]);
        Logger.Info ("DUT{0} - [268] DEVICE_LIFE_TIME_EST_TYP_A:      0x{1:X2}", _parms.DutId, _EmmcEcsd.EcsdData[268]);
        Logger.Info ("DUT{0} - [269] DEVICE_LIFE_TIME_EST_TYP_B:      0x{1:X2}", _parms.DutId, _EmmcEcsd.EcsdData[269]);
        // Header for the raw dump that follows the labelled fields.
        Logger.Info ("DUT{0} -      *****  FULL eCSD DATA *****", _parms.DutId);

        // Dumps 32 rows of 16 bytes covering indexes 0 to 511. For example, t = 16 gives the
        // prefix "[016-031]" and the last row is "[496-511]".
        for (int t = 0; t < 512; t += 16)
        {
            string row = string.Format ("DUT{0} - [{1:D3}-{2:D3}]: ", _parms.DutId, t, t + 15);

            // The first 15 bytes of a row each get a trailing dash, and byte t + 15 is appended
            // without one, so a row never ends with a separator.
            for (int k = 0; k < 15; k++)
            {
                row += string.Format ("{0:X2}-", _EmmcEcsd.EcsdData[t + k]);
            }

            row += string.Format ("{0:X2}", _EmmcEcsd.EcsdData[t + 15]);

            Logger.Info (row);
        }
    }
}
