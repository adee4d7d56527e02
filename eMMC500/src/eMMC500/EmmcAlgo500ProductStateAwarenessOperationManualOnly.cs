/*
 * Configures eMMC Product State Awareness (PSA) on a device under test and checks the result by
 * reading the Extended CSD back. The host first sets PsaEnablementFlag, PsaModeFlag and
 * PsaDataSize, through the configurable properties or through PutData. Validate then checks that
 * they agree with Enabled. Run branches on the job type held in the shared EmmcParameters. A
 * Program job checks the cached eCSD in EcsdAndCo, issues a series of CMD6 SWITCH writes with a
 * CMD13 status check after each one, then rereads the eCSD into EcsdTempData and compares it with
 * what was written. A Read job with LoadFromMaster does the reverse and fills the properties from
 * the master's cached eCSD.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;

// ReSharper disable MergeCastWithTypeCheck

namespace Emmc500
{
    /// <summary>
    /// Class for eCSD number [17] - Product State Awareness - Manual Only
    /// eCSD[17]: - Bit[4] - Product State Awareness Enabled.  
    /// eCSD[17] - Bit[5] - Product State Awareness Manual Mode.  
    /// </summary>
    [Serializable]
    public class EmmcAlgo500ProductStateAwarenessOperationManualOnly : IRun, IOperation
    {
        /// <summary>
        /// Bit 0 of eCSD[17] must be set before Run will program PSA, because Run treats this bit
        /// as the device reporting that manual mode is supported.
        /// </summary>
        private const byte Ecsd17ManualUserModeSupportedMask = 0x01;

        #region Static Fields

        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        #endregion Static Fields

        #region Internal Fields

        /// <summary>
        /// The enum values are the bit masks in eCSD[17]. PsaEnableOn (0x10) is the same bit 4 that
        /// Run sets with CMD6 and then checks after the readback.
        /// </summary>
        public enum PsaEnablement
        {
            [Description("'0': Produktion State Awareness is disabled (default) ")]
            PsaEnableOff = 0x00,

            [Description("'1': Produktion State Awareness is enabled")]
            PsaEnableOn = 0x10,
        }

        /// <summary>
        /// Only manual mode is defined, so in every case Run takes the eCSD[133] = 0x01 branch and
        /// stores 0x01 in PsaModeFlags.
        /// </summary>
        public enum PsaMode
        {
            [Description("'0': Manual Mode is selected (default) ")]
            PsaModeManual = 0x00,
        }
        #endregion Internal Fields

        #region Private Fields

        private readonly eMMC.EmmcEcsdAndCo _emmcEcsd;
        /// <summary>
        /// Read only by Validate. When this is set, Validate adds extra messages about whether this
        /// operation should be enabled.
        /// </summary>
        private readonly bool _enforcePsa = false;
        private readonly SdPhy.ISdApi _api;
        private eMMC.EmmcParameters _parms;
        /// <summary>
        /// Sector count for the pre-loading data. It is split little-endian across eCSD[22..25],
        /// and it can be set through PsaDataSize or through PutData command 0xC.
        /// </summary>
        private uint _psaDatasize = 0;

        #endregion Private Fields

        #region Public Constructors

        public EmmcAlgo500ProductStateAwarenessOperationManualOnly(SdPhy.ISdApi api, eMMC.EmmcParameters parms, eMMC.EmmcEcsdAndCo emmcEcsd, bool enforcePsa = false)
        {
            _api = api;
            _parms = parms;
            _emmcEcsd = emmcEcsd;

            PsaEnablementFlag = PsaEnablement.PsaEnableOff;
            PsaModeFlag = PsaMode.PsaModeManual;

            _enforcePsa = enforcePsa;
        }

        #endregion Public Constructors

        #region Public Properties

        public bool Optional => true;

        [Configurable(Name = "eCSD[17] - Product State Awareness Enablement - Enable", PresentationHints = ConfigurationPresentation.Default, Order = 800,
            Description = "To enable or disable the operation on eCSD[17]")]
        public bool Enabled { get; set; } = false;

        #endregion Public Properties

        #region Public Methods

        public string Name => "eCSD[17] - Product State Awareness Enablement";

        public bool ModifiesDevice => true;

        public bool RunSerial => true;

        [Configurable(Name = "eCSD[17] - Bit 4: PSA enable (E/R/W)", PresentationHints = ConfigurationPresentation.Default, Order = 300,
            Description = "Enablement for PSA - Product State Awareness")]
        public PsaEnablement PsaEnablementFlag { get; set; }

        [Configurable(Name = "eCSD[17] - Bit 5: PSA Mode (E/R/W)", PresentationHints = ConfigurationPresentation.Default, Order = 300,
            Description = "Mode selection for PSA - Manual or Automatic mode")]
        public PsaMode PsaModeFlag { get; set; }

        [Configurable(Name = "eCSD[25:22]: PreLoading Data Size (E/R/W_P)", PresentationHints = ConfigurationPresentation.SerializeAndShow8Digit16Base, Order = 110,
            Description = "PSA PRE LOADING DATA SIZE")]
        public uint PsaDataSize
        {
            get => _psaDatasize;
            set => _psaDatasize = value;
        }

        /// <summary>
        /// Does nothing when Simulate is set. In every other case PsaModeFlags is cleared first, so
        /// Disabled, Read and unknown job types leave it at 0, and only Program and Verify leave it
        /// at 0x01.
        /// </summary>
        public void Run()
        {
            if (!_parms.Simulate)
            {
                // initialize the flags to '0'
                _parms.PsaModeFlags = 0;

                // Little-endian split of the size, so index 0 is the least significant byte and
                // goes to eCSD[22]. Example: 0x00012345 gives {0x45, 0x23, 0x01, 0x00}.
                byte[] preSize = new byte[4];
                for (byte byteCount = 0; byteCount < 4; byteCount++)
                    preSize[byteCount] = (byte)((_psaDatasize >> (8 * byteCount)) & 0xFF);

                uint arg;

                switch (_parms.JobType)
                {
                    case eMMC.EcsdJobOperation.Disabled:
                        return;

                    // Program runs the three precondition checks against the cached EcsdData, then
                    // four groups of CMD6 writes in a fixed order, then a full eCSD readback. A
                    // failure at any step throws, and the later writes are not sent.
                    case eMMC.EcsdJobOperation.Program:
                        Console.WriteLine("DUT{0}   PSA  - Setup, Size: 0x{1:X} ", _parms.DutId, _psaDatasize);

                        Logger.Info("DUT{0}   PSA - Setup for Programming and Verify - Amount of pages for PSA:{1:X}-{2:X}-{3:X}-{4:X}", _parms.DutId, preSize[3], preSize[2], preSize[1], preSize[0]);

                        // Check 1. Is the Image size set greater than 0?
                        if (_psaDatasize == 0)
                        {
                            throw new ViperExceptions.ViperException(AlgoFoundation.ErrorCodes.CallingParameterInvalid,
                                $"DUT{_parms.DutId}: Invalid PSA data size - Size = 0x{_psaDatasize:X}"
                            );
                        }

                        // Check 2. Is Manual Mode supported ?
                        if ((_emmcEcsd.EcsdData[17] & Ecsd17ManualUserModeSupportedMask) == 0)
                        {
                            throw new ViperExceptions.ViperException(AlgoFoundation.ErrorCodes.CallingParameterInvalid,
                                $"DUT{_parms.DutId} - eCSD[17] - PSA (R/W/E & R) - Device does not support selected 'Manual Mode' - from eMMC: eCSD[17]:{_emmcEcsd.EcsdData[17]}"
                            );
                        }

                        // Check 3. Is the device in NORAML mode?
                        if ((_emmcEcsd.EcsdData[133] != 0x00) && (_emmcEcsd.EcsdData[133] != 0x03))
                        {
                            throw new ViperExceptions.ViperException(AlgoFoundation.ErrorCodes.CallingParameterInvalid,
                                $"DUT{_parms.DutId} - eCSD[133] - PSA (R/W/E) - Device is not in 'NORMAL(Field)' state to begin PSA setup - state eCSD[133]:{_emmcEcsd.EcsdData[133]} "
                            );
                        }

                        // Step 1 - CMD6 set PSA enable Bit 4 in eCSD[17] to 1 
                        Logger.Info("DUT{0}: CMD6: Enable PSA - eCSD[17] - Bit 4", _parms.DutId);
                        // The CMD6 argument packs the access mode in bits 31:24, the eCSD index in
                        // 23:16 and the value in 15:8, and the mask clears the command-set byte.
                        // Here access 0x01 (set bits), index 17 and value 0x10 give 0x01111000,
                        // which sets only bit 4.
                        arg = (((uint)17 << 16) + (0x01 << 24) + (0x10 << 8)) & 0xFFFFFF00;
                        // API to send SWITCH command without CRC CHECK
                        _api.SendCommand(eMMC.EmmcCommand.Cmd6SwitchFunc, arg, SdPhy.SdResponseType.R1b, false);
                        // A true result from WaitForCardNotBusy is reported as a timeout here, and
                        // the same convention is used after every CMD6 in this method.
                        if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
                        {
                            throw new ViperExceptions.ViperException(AlgoFoundation.ErrorCodes.TimedOutOnCardStatus,
                                $"DUT{_parms.DutId}: CMD6 - Enable PSA mode - Time out error.");
                        }
                        // CMD13 follows the busy wait so that a SWITCH the device rejected is
                        // caught before the next eCSD write is sent.
                        CheckSwitchResponse();

                        // Step 2 - CMD6 set PSA Mode Bit 5 in eCSD[17] to 0 Manual Mode 
                        arg = (((uint)17 << 16) + (0x02 << 24) + (0x20 << 8)) & 0xFFFFFF00;
                        Logger.Info("DUT{0}: CMD6: Set PSA Mode to Manual - eCSD[17] - Bit 5 = '0'", _parms.DutId);

                        _api.SendCommand(eMMC.EmmcCommand.Cmd6SwitchFunc, arg, SdPhy.SdResponseType.R1b, false);
                        if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
                        {
                            throw new ViperExceptions.ViperException(AlgoFoundation.ErrorCodes.TimedOutOnCardStatus,
                                $"DUT{_parms.DutId}: CMD6 - Set PSA mode - Time out error.");
                        }
                        CheckSwitchResponse();

                        // Step 3 - CMD6 set PSA Data Size in eCSD[22] Byts 0 - 3 (ADDRESS 22, 23, 24, and 25) 
                        for (byte dataByteCount = 0; dataByteCount < 4; dataByteCount++)
                        {
                            // Because + binds tighter than << in C#, the index is (22 +
                            // dataByteCount) << 16. Access 0x03 writes the whole byte. For
                            // dataByteCount 1 with preSize[1] = 0x23, the argument is 0x03172300.
                            arg = (((uint)22 + dataByteCount << 16) + (3 << 24) + ((uint)preSize[dataByteCount] << 8)) & 0xFFFFFF00;
                            _api.SendCommand(eMMC.EmmcCommand.Cmd6SwitchFunc, arg, SdPhy.SdResponseType.R1b, true);
                            // The size writes and the state write wait five times the normal busy
                            // timeout, and they pass true as the last argument where the two
                            // eCSD[17] writes pass false.
                            if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs * 5))
                            {
                                throw new ViperExceptions.ViperException(AlgoFoundation.ErrorCodes.TimedOutOnCardStatus,
                                    $"DUT{_parms.DutId}: CMD6 - Set PSA mode Size - Time out error.");
                            }
                            CheckSwitchResponse();
                        }
                        // Step 4 - CMD6 Set PSA enable state in eCSD[133] (address 0x85) to 0x01 
                        if (PsaModeFlag == PsaMode.PsaModeManual)
                        {
                            // Writes the byte 0x01 to eCSD[133] (index 0x85), giving 0x03850100.
                            // The readback check below requires exactly this value.
                            arg = ((0x85 << 16) + (3 << 24) + (1 << 8)) & 0xFFFFFF00;
                            Logger.Info("DUT{0}: CMD6: Set PSA Mode to Manual - eCSD[133] = 0x01", _parms.DutId);
                        }
                        else
                        {
                            arg = ((0x85 << 16) + (3 << 24) + (3 << 8)) & 0xFFFFFF00;
                            Logger.Info("DUT{0}: CMD6: Set PSA Mode to Manual - eCSD[133] = 0x03", _parms.DutId);
                        }

                        _api.SendCommand(eMMC.EmmcCommand.Cmd6SwitchFunc, arg, SdPhy.SdResponseType.R1b, true);
                        if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs * 5))
                        {
                            throw new ViperExceptions.ViperException(AlgoFoundation.ErrorCodes.TimedOutOnCardStatus,
                                $"DUT{_parms.DutId}: CMD6 - Set PSA state - Time out error.");
                        }
                        CheckSwitchResponse();

                        // Overwrites EcsdTempData with a fresh copy from the device. All of the
                        // checks below read from it, not from the EcsdData that the preconditions
                        // used.
                        ReadExtCsd();

                        // Check if eCSD[17] - Product State Awareness Bit 4 = '1' PSA ENABLE
                        if ((_emmcEcsd.EcsdTempData[17] & 0x10) != 0x10)
                        {
                            throw new ViperExceptions.ViperException(AlgoFoundation.ErrorCodes.ResultNotMatched,
                                $"eCSD[17] - Bit4: PSA enable bit is not set - from eMMC {_emmcEcsd.EcsdTempData[17]}"
                            );
                        }

                        // Check if eCSD[17] - Product State Awareness Bit 5 = '0' MANUEL MODE
                        if ((_emmcEcsd.EcsdTempData[17] & 0x20) != 0)
                        {
                            throw new ViperExceptions.ViperException(AlgoFoundation.ErrorCodes.ResultNotMatched,
                                $"eCSD[17] - Bit5: PSA mode bit is not set to '0' - from eMMC {_emmcEcsd.EcsdTempData[17]}"
                            );
                        }

                        // Check if eCSD[133] - Production State Awareness = '0x01' PSA Manual Mode and PSA Enabled
                        if (_emmcEcsd.EcsdTempData[133] != 0x01)
                        {
                            throw new ViperExceptions.ViperException(AlgoFoundation.ErrorCodes.ResultNotMatched,
                                $"eCSD[133]: PSA status is not set to '0x01' - from eMMC {_emmcEcsd.EcsdTempData[133]}"
                            );
                        }

                        // Check if eCSD[25:22] - Pre Loading Data Size has been set
                        for (byte byteCount = 0; byteCount < 4; byteCount++)
                        {
                            if (_emmcEcsd.EcsdTempData[22 + byteCount] != preSize[byteCount])
                            {
                                throw new ViperExceptions.ViperException(AlgoFoundation.ErrorCodes.ResultNotMatched,
                                    $"eCSD[25-22]: PRE_LOADING_DATA_SIZE error (R/W/E) Expected:{preSize[3]}-{preSize[2]}-{preSize[1]}-{preSize[0]} - from eMMC {_emmcEcsd.EcsdTempData[25]}-{_emmcEcsd.EcsdTempData[24]}-{_emmcEcsd.EcsdTempData[23]}-{_emmcEcsd.EcsdTempData[22]} - from eMMC " +
                                    $"{preSize[3]}"
                                );
                            }
                        }

                        // PsaModeFlags is published only after every readback check has passed, so
                        // a failed Program leaves it at the 0 set at the start of Run.
                        _parms.PsaModeFlags = PsaModeFlag == PsaMode.PsaModeManual ? 0x01 : 0x03;
                        Logger.Info($"DUT{_parms.DutId}: Set PSA Mode Flasg set to 0x{_parms.PsaModeFlags:X}");
                        return;

                    case eMMC.EcsdJobOperation.Verify:
                        // Verify sends no commands. It only publishes the expected PSA state flag
                        // that other operations sharing _parms can use.
                        _parms.PsaModeFlags = PsaModeFlag == PsaMode.PsaModeManual ? 0x01 : 0x03;
                        Logger.Info($"DUT{_parms.DutId}: Verify Only - Set PSA Mode Flasg set to 0x{_parms.PsaModeFlags:X}");
                        return;

                    case eMMC.EcsdJobOperation.Read:
                        break;

                    default:
                        return;
                }

                // Reached only for Read jobs. The properties are rebuilt from the master's cached
                // eCSD, so the operation reports as enabled with PSA on only when eCSD[133] is
                // 0x02. Any other value resets them to disabled, off and manual.
                if (_parms.LoadType == eMMC.LoadOperationFlag.LoadFromMaster)
                {
                    Logger.Info("   DUT{0} - Read PSA setting from Master: eCSD[17]=0x{1:X} - eCSD[133]=0x{2:X} ",
                    _parms.DutId, _emmcEcsd.EcsdData[17], _emmcEcsd.EcsdData[133]);

                    Enabled = false;
                    PsaEnablementFlag = PsaEnablement.PsaEnableOff;
                    PsaModeFlag = PsaMode.PsaModeManual;

                    if (_emmcEcsd.EcsdData[133] == 0x02)
                    {
                        Logger.Info("   DUT{0} - PSA Manual Mode enabled ", _parms.DutId);
                        Enabled = true;
                        PsaEnablementFlag = PsaEnablement.PsaEnableOn;
                        PsaModeFlag = PsaMode.PsaModeManual;
                    }
                    else
                    {
                        Logger.Info("   DUT{0} - PSA Mode NOT enabled ", _parms.DutId);
                    }
                }
            }
        }

        /// <summary>
        /// Returns true when it added a message that counts as an error, and collects every message
        /// in errors. Some messages are informational and do not set the result.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            bool error = false;

            // This if() section - determines if the OPERATION ([TEST TYPE]) is eanbled not the other CSD settings
            if (!Enabled)
            {
                // When PSA is enforced, the operation is disabled, a size is set and the
                // job-process value of the base SD driver is 0, this only adds a note and does not
                // mark an error. The cast throws if BaseAlgoRef is not a BasicSdDriver.
                if (_enforcePsa)
                {
                    if ((_psaDatasize != 0) && (Convert.ToInt32(((Sd.BasicSdDriver)_parms.BaseAlgoRef).JobProcessEnum) == 0))
                    {
                        errors.Add(new DriverValidationError(DriverValidationErrorType.Reserved, "INFO: eCSD[17] - This device requires Product State Awareness to be enabled."));
                    }
                }

                // Bit 4 is selected while the operation itself is off. This is reported as an
                // error so the selection is not silently ignored.
                if (PsaEnablementFlag == PsaEnablement.PsaEnableOn)
                {
                    errors.Add(new DriverValidationError(DriverValidationErrorType.Reserved, "FYI: eCSD[17] - Bit4 feature is enabled, but 'eCSD[17] - Product State Awareness Enablement' operation is not enabled."));
                    error = true;
                }
            }
            else
            {
                if (_enforcePsa)
                {
                    // Exitst if we are ignoring the 'eCSD[17] Generate only' operation
                    if ((_psaDatasize != 0) && (Convert.ToInt32(_parms.BaseAlgoRef.EcsdJobOperation) == 16))
                    {
                        errors.Add(new DriverValidationError(DriverValidationErrorType.Reserved, "Process Error: We can not ignore eCSD programming - PSA is enabled"));
                        error = true;
                    }
                }

                // Check if the 'Enable' Bit4: is not enabled
                if (PsaEnablementFlag == PsaEnablement.PsaEnableOff)
                {
                    errors.Add(new DriverValidationError(DriverValidationError.PropertyName.Ecsd17PsaEnableDisableSelection, "ERROR: eCSD[17] PSA operation is enabled, but eCSD[17] - Bit 4 is not enabled. Enable eCSD[17] - Bit 4: PSE enable (E/R/W)."));
                    error = true;
                }

                // Check if an image is not loaded...
                if (_psaDatasize == 0)
                {
                    string errMsg = $"ERROR: eCSD[22-18] PSA error - no data has been added. ";

                    errors.Add(new DriverValidationError(DriverValidationError.PropertyName.Ecsd17PsaEnableDisableSelection, errMsg));
                    error = true;
                }

                // Both values are sector counts. Example: a size of 0x2000 against a
                // MaxPreLoadSize of 0x1000 fails. Because a size of 0 is already caught above, the
                // accepted range is 1 to MaxPreLoadSize inclusive.
                if (_psaDatasize > _parms.MaxPreLoadSize)
                {
                    string errMsg = $"ERROR: eCSD[22-18] PSA error - too much data has been added. Actual Image data (0x{_psaDatasize:X} sectors) is " +
                        $"greater than the MAX_PRE_LOADING_DATA_SIZE (0x{_parms.MaxPreLoadSize:X} sectors) ";
                    errors.Add(new DriverValidationError(DriverValidationError.PropertyName.Ecsd17PsaEnableDisableSelection, errMsg));
                    error = true;
                }
            }

            return error;
        }

        /// <summary>
        /// Runs no checks and always returns false.
        /// </summary>
        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }
        #endregion Public Methods

        #region Internal Methods

        /// <summary>
        /// Always returns null, so this operation sends no data back through this channel.
        /// </summary>
        public byte[] GetData(byte[] dat)
        {
            return null;
        }

        /// <summary>
        /// Decodes a little-endian header: bytes 0..3 hold the argument count and bytes 4..7 the
        /// command. Only argument count 1 with command 0xC is acted on, and it reads the size from
        /// bytes 8..11. Example: 01 00 00 00 0C 00 00 00 00 10 00 00 sets the size to 0x1000. With
        /// argument count 1 and any other command, status[0] is set to 1. Any other argument count
        /// returns four zero bytes. The buffer must be long enough for the bytes that are read.
        /// </summary>
        public byte[] PutData(byte[] dat)
        {
            byte[] status = new byte[4];


            // decode header
            // the length
            long arg = 0;
            uint i;
            for (i = 0; i < 4; i++)
            {
                arg |= ((long)dat[i] << (int)(i * 8));
            }

            long cmd = 0;
            for (i = 0; i < 4; i++)
            {
                cmd |= ((long)dat[4 + i] << (int)(i * 8));
            }

            if (arg == 1)
            {
                // Put integer...
                if (cmd == 0xc)
                {
                    long val = 0;
                    for (i = 0; i < 4; i++)
                    {
                        val |= ((long)dat[8 + i] << (int)(i * 8));
                    }
                    // The size is taken as-is. Range checks against MaxPreLoadSize happen only
                    // later, in Validate.
                    _psaDatasize = (uint)val;
                }
                else status[0] = 1;
            }
            return status;
        }
        #endregion Internal Methods

        #region Private Methods

        /// <summary>
        /// Always returns null for any message.
        /// </summary>
        public string Get(string msg) => null;

        /// <summary>
        /// Only "algo_read" and "algo_lfm" are recognised, and both just turn the operation on so
        /// that Run's Read path can take part. Any other string returns "unknown command" and
        /// changes nothing.
        /// </summary>
        public string Put(string cmd)
        {
            string status = "unknown command";
            if ((cmd == "algo_read") || (cmd == "algo_lfm"))
            {
                Enabled = true;
                status = "ok";
            }

            return status;
        }

        // Check for errors after writing to eCSD[x]
        private void CheckSwitchResponse()
        {
            // CMD13 carries the RCA as its argument. The top bit of the first response byte is
            // treated as the failure flag for the preceding SWITCH.
            var status = _api.SendCommand(eMMC.EmmcCommand.Cmd13SendStatus, _parms.Rca, SdPhy.SdResponseType.R1, false);

            if ((status.ResponseData[0] & 0x80) == 0x80)
            {
                throw new ViperExceptions.ViperException(AlgoFoundation.ErrorCodes.CommandFailed,
                    $"DUT{_parms.DutId}: CMD6/CMD13 - Previous Switch command failed.");
            }
        }

        // Function to read the eCSD[]
        private void ReadExtCsd()
        {
            // CMD8 returns a single 512-byte block, which is read straight into EcsdTempData. A
            // failed read throws before any of the logging below runs.
            _api.SendCommand(eMMC.EmmcCommand.Cmd8SendExtCsd, SdPhy.SdResponseType.None, false);
            if ((_api.ReadDataEcsd(1, 512, _emmcEcsd.EcsdTempData, _parms.BusyTimeoutMs)).Fail)
            {
                throw new ViperExceptions.ViperException(AlgoFoundation.ErrorCodes.TimedOutOnCardStatus,
                    $"DUT{_parms.DutId}: CMD8 - Read eCSD - Time out error.");
            }

            // Logs the PSA-related bytes, with the multi-byte sizes printed most significant byte
            // first to match the order used in Run's error messages.
            Logger.Info("DUT{0} - [17] Product State Awareness En.:      0x{1:X}", _parms.DutId, _emmcEcsd.EcsdTempData[17]);
            Logger.Info("DUT{0} - [21-18] Max Pre Loading Data Size:     0x{1:X}-{2:X}-{3:X}-{4:X}", _parms.DutId, _emmcEcsd.EcsdTempData[21], _emmcEcsd.EcsdTempData[20], _emmcEcsd.EcsdTempData[19], _emmcEcsd.EcsdTempData[18]);
            Logger.Info("DUT{0} - [25-22] Pre Loading Data Size:         0x{1:X}-{2:X}-{3:X}-{4:X}", _parms.DutId, _emmcEcsd.EcsdTempData[25], _emmcEcsd.EcsdTempData[24], _emmcEcsd.EcsdTempData[23], _emmcEcsd.EcsdTempData[22]);
            Logger.Info("DUT{0} - [133] Production State Awareness       0x{1:X}", _parms.DutId, _emmcEcsd.EcsdTempData[133]);
        }
        #endregion Private Methods

    }  // End of the class
}  // End of name space
