using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using AlgoFoundation;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using Sd;
using SdPhy;
using ViperExceptions;
using eMMC;

namespace Emmc500
{
    /// <summary>
    /// Operation to configure eCSD[17] - Product State Awareness (PSA) for eMMC devices.
    /// This class handles enabling, disabling, and configuring PSA settings, including pre-loading data size.
    /// It implements the IRun and IOperation interfaces from the DataIO Viper driver framework.
    /// </summary>
    [Serializable]
    public class EmmcAlgo500ProductStateAwarenessOperationAutomaticOnly : IRun, IOperation
    {
        // Logger instance for logging operations related to PSA configuration.
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        // eCSD[17] Bit 1: Automatic User Mode (AUTO_USER_MODE) - supported/not-supported
        private const byte Ecsd17AutomaticUserModeSupportedMask = 0x2;

        // Enum representing the PSA enablement states.
        public enum PsaEnablement
        {
            /// <summary>
            /// PSA is disabled (default state).
            /// eCSD[17] Bit 4 = '0'
            /// </summary>
            [Description("'0': Produktion State Awareness is disabled (default) ")]
            PsaEnableOff = 0x00,

            /// <summary>
            /// PSA is enabled.
            /// eCSD[17] Bit 4 = '1'
            /// </summary>
            [Description("'1': Produktion State Awareness is enabled")]
            PsaEnableOn = 0x10
        }

        // Enum representing the PSA modes.
        public enum PsaMode
        {
            /// <summary>
            /// Automatic mode is enabled.
            /// eCSD[17] Bit 5 = '1'
            /// In this mode, no commands are needed (SLEEP, INIT, LOCK - are automatically handled by the card)
            /// </summary>
            [Description("0x1: Auto mode is enabled ")]
            PsaModeAutomatic = 0x20
        }

        // Reference to the SD API for device communication.
        private ISdApi _api;

        // Parameters related to the eMMC device.
        private readonly EmmcParameters _parms;

        // Reference to the eMMC ECSD and CO object containing device-specific settings.
        private readonly EmmcEcsdAndCo _emmcEcsd;

        // Data size for the pre-loading operation.
        private uint _psaDatasize;

        // Flag to enforce PSA settings.
        private bool _enforcePsa;

        /// <summary>
        /// Constructor for the EmmcAlgo500ProductStateAwarenessOperationAutomaticOnly class.
        /// </summary>
        /// <param name="api">SD API for device communication.</param>
        /// <param name="parms">eMMC parameters.</param>
        /// <param name="emmcEcsd">eMMC ECSD and CO object.</param>
        /// <param name="enforcePsa">Flag to enforce PSA settings.</param>
        public EmmcAlgo500ProductStateAwarenessOperationAutomaticOnly(ISdApi api, EmmcParameters parms, EmmcEcsdAndCo emmcEcsd, bool enforcePsa = false)
        {
            _api = api;
            _parms = parms;
            _emmcEcsd = emmcEcsd;
            // Defaults: PSA disabled and automatic mode. Run writes 0x30 to eCSD[17] regardless of
            // these properties.
            PsaEnablementFlag = PsaEnablement.PsaEnableOff;
            PsaModeFlag = PsaMode.PsaModeAutomatic;
            _enforcePsa = enforcePsa;
        }

        /// <summary>
        /// Indicates whether this operation is optional.
        /// </summary>
        public bool Optional
        {
            get { return true; }
        }

        /// <summary>
        /// Indicates whether the operation is enabled.
        /// </summary>
        [Configurable(
            Name = "eCSD[17] - Product State Awareness Enablement - Enable",
            Access = ConfigurationAccess.ReadWrite,
            Description = "To enable or disable the operation on eCSD[17]")
        ]
        public bool Enabled  { get; set; }

        /// <summary>
        /// Gets the name of the operation.
        /// </summary>
        public string Name
        {
            get { return "eCSD[17] - Product State Awareness Enablement"; }
        }

        /// <summary>
        /// Indicates whether the operation modifies the device.
        /// </summary>
        public bool ModifiesDevice
        {
            get { return true; }
        }

        /// <summary>
        /// Indicates whether the operation should be run serially.
        /// </summary>
        public bool RunSerial
        {
            get { return true; }
        }

        /// <summary>
        /// PSA enablement flag..
        /// </summary>
        [Configurable(
            Name = "eCSD[17] - Bit 4: PSA enable (E/R/W)",
            Access = ConfigurationAccess.ReadWrite,
            Description = "Enablement for PSA - Product State Awareness")
        ]
        public PsaEnablement PsaEnablementFlag { get; set; }

        /// <summary>
        /// PSA configuration mode.
        /// </summary>
        [Configurable(
            Name = "eCSD[17] - Bit 5: PSA Mode (E/R/W)",
            Access = ConfigurationAccess.ReadOnly,
            Description = "Mode selection for PSA - Manual or Automatic mode")
        ]
        public PsaMode PsaModeFlag { get; set; }

        /// <summary>
        /// Data size for the pre-loading operation.
        /// </summary>
        [Configurable(
            Name = "eCSD[25:22]: PreLoading Data Size (E/R/W_P)",
            Access = ConfigurationAccess.ReadWritePermanent,
            Description = "PSA PRE LOADING DATA SIZE",
            PresentAs = ConfigurationPresentation.Hex)
        ]
        public uint PsaDataSize
        {
            get
            {
                return _psaDatasize;
            }

            set
            {
                _psaDatasize = value;
            }
        }

        /// <summary>
        /// Executes the configuration of eCSD[17] - Product State Awareness.
        /// </summary>
        public void Run()
        {
            // In simulation nothing is sent and PsaModeFlags keeps whatever value it had before.
            if (!_parms.Simulate)
            {
                // Cleared first so that any exception below leaves PsaModeFlags at 0. It is set to
                // 3 only after every read-back check has passed.
                _parms.PsaModeFlags = 0;

                byte[] data = new byte[4];
                for (uint i = 0; i < 4; i++)
                {
                    // Splits the size into four bytes, lowest first, to match eCSD[22..25].
                    // Example: 0x00012345 gives data[0]=0x45, data[1]=0x23, data[2]=0x01,
                    // data[3]=0x00.
                    data[i] = (byte)((_psaDatasize >> (int)(8 * i)) & 0xFF);
                }

                uint cmdArg;
                switch (_parms.JobType)
                {
                    case EcsdJobOperation.Program:
                        Console.WriteLine("DUT{0}   PSA  - Setup, Size: 0x{1:X} ", _parms.DutId, _psaDatasize);
                        Logger.Info(
                            "DUT{0}   PSA - Setup for Programming and Verify - Amount of pages for PSA:{1:X}-{2:X}-{3:X}-{4:X}",
                            _parms.DutId,
                            data[3],
                            data[2],
                            data[1],
                            data[0]);

                        // eCSD[17] Device Support
                        // Bit 4: PSA_ENABLED (R/W/E) with default value '0x0' - disabled
                        // Bit 5: PSA_MODE (R/W) with default value '0x0' - manual
                        // Bit 1: AUTO_USER_MODE (R) = '0' not supported = ('32': deep sleep needed),'1' supported = (-> no deep sleep needed)
                        if (_psaDatasize == 0)
                        {
                            throw new ViperException(
                                ErrorCodes.Algo_PsaDutSettingsError,
                                string.Format("DUT{0}: Invalid PSA data size - Size = 0x{1:X}", _parms.DutId, _psaDatasize));
                        }

                        // A device without the automatic-mode capability bit is rejected before
                        // any write. Automatic is the only mode this operation programs.
                        if ((_emmcEcsd.EcsdData[17] & Ecsd17AutomaticUserModeSupportedMask) == 0)
                        {
                            throw new ViperException(
                                ErrorCodes.Algo_PsaDutSettingsError,
                                string.Format("DUT{0} - eCSD[17] - PSA (R/W/E & R) - Device does not support selected 'Automatic Mode' - from eMMC: eCSD[17]:{1}",_parms.DutId, _emmcEcsd.EcsdData[17]));
                        }

                        // doc: 5.3 (Samsung) page: 51 - mode: 0x00(Normal)
                        // but: Table 54 eCSD[133] Production state awareness  (samsung)

                        if (_emmcEcsd.EcsdData[133] != 0 && _emmcEcsd.EcsdData[133] != 3)
                        {
                            // Any eCSD[133] state other than 0 or 3 stops the setup. State 3 is
                            // accepted as well, so a device already in the start state can run the
                            // sequence again.
                            throw new ViperException(
                                ErrorCodes.Algo_PsaDutSettingsError,
                                string.Format("DUT{0} - eCSD[133] - PSA (R/W/E) - Device is not in 'NORMAL(Field)' state to begin PSA setup - state eCSD[133]:{1} ",_parms.DutId,_emmcEcsd.EcsdData[133]));
                        }

                        // ----------------------------------- 1. CMD6: Set PSA Mode to Automatic at eMMC (PSA_AUTO_MODE)---------
                        // eCSD[17] - Bit 5: PSA_MODE (R/W/E) = '1' and Bit 4: PSA_ENABLED (R/W/E) <= '1'
                        // Bit 1: AUTO_USER_MODE (R) = '1' supported
                        cmdArg = 0x03000000 | // EcsdPsaModeOffsetInMInByte is offset 0x11 / 17 in eCSD - data size 8 bit - write 0x30
                                 (uint)(17 << 16) | // EcsdPsaModeOffsetInMInByte data size
                                 (uint)(0x30 << 8);
                        Logger.Info("DUT{0}: CMD6: Set PSA Mode to Automatic - eCSD[17] - Bit 4 & 5 = '1'", _parms.DutId);
                        _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, cmdArg, SdResponseType.R1b);

                        // An exception is thrown when WaitForCardNotBusy returns true, so here
                        // true is handled as a busy timeout; keep that sense if the call is
                        // changed.
                        if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
                        {
                            throw new ViperException(
                                ErrorCodes.SdTimeoutError,
                                string.Format("DUT{0}: CMD6 - Set PSA mode - Time out error.", _parms.DutId));
                        }

                        // Each CMD6 is followed by a status check, so a rejected switch stops the
                        // sequence before the next write.
                        CheckSwitchResponse();

                        // ------------------------------------ 2. CMD6: Load internal buffer memory at eMMC (PSA_PRE_LOADING_DATA_SIZE)
                        // eCSD[25-22] PRE_LOADING_DATA_SIZE

                        for (byte bytePos = 0; bytePos < 4; bytePos++)
                        {
                            // CMD6 argument layout: access mode 3 (write byte) in bits 25:24, eCSD
                            // index in bits 23:16, value in bits 15:8. Example: bytePos 1 with
                            // data[1]=0x23 gives 0x03000000 | 0x170000 | 0x2300 = 0x03172300.
                            cmdArg = 0x03000000 | // write..
                                     (uint)((22 + bytePos) << 16) | // EcsdPsaDataSizeOffset is offset 0x16 / 22 in eCSD. data size 8 bit
                                     ((uint)(data[bytePos] << 8));
                            _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, cmdArg, SdResponseType.R1b, writeOp: true);
                            // Size and state writes get five times the base busy timeout; the mode
                            // write above uses the base timeout only.
                            if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs * 5))
                            {
                                throw new ViperException(
                                    ErrorCodes.SdTimeoutError,
                                    string.Format("DUT{0}: CMD6 - Set PSA mode Size - Time out error.", _parms.DutId));
                            }

                            CheckSwitchResponse();
                        }

                        // ----------------------------------- 3. CMD6: Set PSA state to '0x03' (start state) at eMMC (PSA_CMD)(r/w/E_P)
                        // for eCSD[133] = 0x03 (one time programmable)

                        cmdArg = 0x03000000 | // write..
                                 (uint)(133 << 16) | // 133 offset in eCSD
                                 (uint)(0x03 << 8); // data write to PSA state

                        Logger.Info("DUT{0}: CMD6: Set PSA Mode to Manual - eCSD[133] = 0x03", _parms.DutId);
                        // The eCSD[133] write is sent last, after mode and size are accepted. Per
                        // the comment above it is one-time programmable, so moving it earlier
                        // would fix the state before the size bytes are in place.
                        _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, cmdArg, SdResponseType.R1b, writeOp: true);

                        if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs * 5))
                        {
                            throw new ViperException(
                                ErrorCodes.SdTimeoutError,
                                string.Format("DUT{0}: CMD6 - Set PSA state - Time out error.", _parms.DutId));
                        }

                        // The status check runs before the read-back, so a rejected state write is
                        // reported as a response error rather than a verify error.
                        CheckSwitchResponse();

                        // ------------------------------ 4. CMD8: Check PSA settings
                        ReadExtCsd();

                        // First check if PSA Enablement bit is set: eCSD[17] - bit4 = '1'
                        if ((_emmcEcsd.EcsdTempData[17] & (int)PsaEnablement.PsaEnableOn) != (int)PsaEnablement.PsaEnableOn)
                        {
                            throw new ViperException(
                                ErrorCodes.Algo_PsaVerifyError,
                                string.Format("eCSD[17] - Bit4: PSA enable bit is not set - from eMMC 0x{0:X2}", _emmcEcsd.EcsdTempData[0X11]));
                        }

                        // then check if PSA mode = '1' - we currently work only with AUTOMATIC mode!
                        if ((_emmcEcsd.EcsdTempData[17] & (int)PsaMode.PsaModeAutomatic) != (int)PsaMode.PsaModeAutomatic)
                        {
                            throw new ViperException(
                                ErrorCodes.Algo_PsaVerifyError,
                                string.Format("eCSD[17] - Bit5: PSA mode bit is not set to '1' - from eMMC 0x{0:X2}", _emmcEcsd.EcsdTempData[0X11]));
                        }

                        // then check if PSA state = '3'
                        if (_emmcEcsd.EcsdTempData[133] != 3)
                        {
                            throw new ViperException(
                                ErrorCodes.Algo_PsaVerifyError,
                                string.Format("eCSD[133]: PSA status is not set to '0x03' - from eMMC 0x{0:X2}", _emmcEcsd.EcsdTempData[0X85]));
                        }

                        // Each size byte is compared with the byte written at the same index. Any
                        // mismatch aborts before PsaModeFlags is set.
                        for (byte bytePos = 0; bytePos < 4; bytePos++)
                        {
                            // Check value of PRE_LOADING_DATA_SIZE
                            if (_emmcEcsd.EcsdTempData[22 + bytePos] != data[bytePos])
                            {
                                throw new ViperException(
                                    ErrorCodes.Algo_PsaVerifyError,
                                    string.Format("eCSD[25-22]: PRE_LOADING_DATA_SIZE error (R/W/E) Expected:{0}-{1}-{2}-{3} - from eMMC {4}-{5}-{6}-{7} - from eMMC {0}",
                                    data[3],
                                    data[2],
                                    data[1],
                                    data[0],
                                    _emmcEcsd.EcsdTempData[0x19],
                                    _emmcEcsd.EcsdTempData[0x18],
                                    _emmcEcsd.EcsdTempData[0x17],
                                    _emmcEcsd.EcsdTempData[0x16]));
                            }
                        }

                        // software flags can now indicate PSA was set
                        _parms.PsaModeFlags = 3;
                        Logger.Info("DUT{0}: Set PSA Mode Flags set to 0x{1:X}", _parms.DutId, _parms.PsaModeFlags);
                        break;

                    // Verify jobs write nothing and only set the flags to the state a programmed
                    // device is expected to have.
                    case EcsdJobOperation.Verify:
                        // Verify only - flags indicate the expected PSA settings
                        _parms.PsaModeFlags = 3;
                        Logger.Info("DUT{0}: Verify Only - Set PSA Mode Flasg set to 0x{1:X}", _parms.DutId, _parms.PsaModeFlags);
                        break;

                    case EcsdJobOperation.Read:
                        if (_parms.LoadType == LoadOperationFlag.LoadFromMaster)
                        {
                            Logger.Info("   DUT{0} - Read PSA setting from Master: eCSD[17]=0x{1:X} - eCSD[133]=0x{2:X} ", _parms.DutId, _emmcEcsd.EcsdData[17], _emmcEcsd.EcsdData[133]);

                            // In a test-runner load the configured values are not used. The
                            // operation is disabled and the flags go back to the constructor
                            // defaults.
                            Enabled = false; // do not use the configuration - read from DUT

                            PsaEnablementFlag = PsaEnablement.PsaEnableOff;
                            PsaModeFlag = PsaMode.PsaModeAutomatic;

                            Logger.Info("   DUT{0} - PSA Mode can not be deteced ", _parms.DutId);
                        }

                        break;
                }
            }
        }

        /// <summary>
        /// Validates if operation is enabled.
        /// </summary>
        /// <param name="errors">Error collection.</param>
        /// <returns>Boolean indicating if validation was successful.</returns>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            bool result = false;

            if (!Enabled)
            {
                // With the operation disabled, this only adds an informational entry. result stays
                // false, so it does not fail validation by itself.
                if (_enforcePsa && _psaDatasize != 0 && Convert.ToInt32(((BasicSdDriver)_parms.BaseAlgoRef).JobProcessEnum) == 0)
                {
                    errors.Add(new DriverValidationError(DriverValidationErrorType.Reserved, "INFO: eCSD[17] - This device requires Product State Awareness to be enabled."));
                }

                if (PsaEnablementFlag == PsaEnablement.PsaEnableOn)
                {
                    errors.Add(new DriverValidationError(DriverValidationErrorType.Reserved, "FYI: eCSD[17] - Bit4 feature is enabled, but 'eCSD[17] - Product State Awareness Enablement' operation is not enabled."));
                    // An enabled PSA bit with the operation disabled is reported and makes
                    // validation return true.
                    result = true;
                }
            }
            else
            {
                // if we select to ignore eCSD for testing, check if it is still compatible
                if (_enforcePsa && _psaDatasize != 0 && Convert.ToInt32(_parms.BaseAlgoRef.EcsdJobOperation) == 0x10)
                {
                    // Enforced PSA with a nonzero size conflicts with the job process value 0x10,
                    // and is reported as an error.
                    errors.Add(new DriverValidationError(DriverValidationErrorType.Reserved, "Process Error: We can not ignore eCSD programming - PSA is enabled"));
                    result = true;
                }

                if ((int)PsaEnablementFlag == 0x0)
                {
                    errors.Add(
                        new DriverValidationError(
                            DriverValidationError.PropertyName.Ecsd17PsaEnableDisableSelection,
                            "ERROR: eCSD[17] PSA operation is enabled, but eCSD[17] - Bit 4 is not enabled. Enable eCSD[17] - Bit 4: PSE enable (E/R/W)."));
                    result = true;
                }

                // Run also throws on a zero size during programming; catching it here reports it
                // before a job starts.
                if (_psaDatasize == 0)
                {
                    string message = "ERROR: eCSD[22-18] PSA error - no data has been added. ";
                    errors.Add(new DriverValidationError(DriverValidationError.PropertyName.Ecsd17PsaEnableDisableSelection, message));
                    result = true;
                }

                // Both values are compared in the same units the message shows as sectors. A size
                // equal to MaxPreLoadSize is accepted.
                if (_psaDatasize > _parms.MaxPreLoadSize)
                {
                    string message = string.Format(
                        "ERROR: eCSD[22-18] PSA error - too much data has been added. Actual Image data (0x{0:X} sectors) is greater than the MAX_PRE_LOADING_DATA_SIZE (0x{1:X} sectors) ",
                        _psaDatasize,
                        _parms.MaxPreLoadSize);
                    errors.Add(new DriverValidationError(DriverValidationError.PropertyName.Ecsd17PsaEnableDisableSelection, message));
                    result = true;
                }
            }

            return result;
        }

        /// <summary>
        /// Dummy method; performs no test.
        /// </summary>
        /// <param name="errors">Collection containing validation errors.</param>
        /// <returns>Always false.</returns>
        public virtual bool Test(Collection<DriverValidationError> errors) => false;

        /// <summary>
        /// Retrieves data from the device.
        /// </summary>
        /// <param name="dat">Input data.</param>
        /// <returns>Output data.</returns>
        public byte[] GetData(byte[] dat)
        {
            // Always returns null; no data is read through this path.
            return null;
        }

        /// <summary>
        /// Sends data to the device.
        /// </summary>
        /// <param name="dat">Input data.</param>
        /// <returns>Output data.</returns>
        public byte[] PutData(byte[] dat)
        {
            byte[] retVal = new byte[4] { 0, 0, 0, 0 };

            long cmd, gflags, gdlen;

            gflags = gdlen = cmd = 0;
            uint i;

            for (i = 0; i < 4; i++)
            {
                // The packet is read as little-endian 32-bit fields: bytes 0-3 are the command and
                // bytes 4-7 the flags. dat needs at least 8 bytes, and 12 when cmd is 1 and the
                // flags are 12.
                cmd |= (long)((long)dat[i] << (int)(i * 8));
            }

            for (i = 0; i < 4; i++)
            {
                gflags |= (long)((long)dat[4 + i] << (int)(i * 8));
            }

            if (cmd == 1)
            {
                if (gflags == 12)
                {
                    for (i = 0; i < 4; i++)
                    {
                        // Bytes 8-11 carry the pre-load size. Only four bytes are combined, so the
                        // value fits the uint.
                        gdlen |= (long)((long)dat[8 + i] << (int)(i * 8));
                    }

                    _psaDatasize = (uint)gdlen;
                }
                else
                {
                    // For cmd 1 with any flags other than 12, the first reply byte is 1 and the
                    // size is left unchanged. Any other cmd returns four zero bytes.
                    retVal[0] = 1; // shows that gflags SEND packet were sent
                }
            }

            return retVal;
        }

        /// <summary>
        /// Retrieves a string from the device.
        /// </summary>
        /// <param name="msg">Input message.</param>
        /// <returns>Output data.</returns>
        public string Get(string msg)
        {
            // Always returns null.
            return null;
        }

        /// <summary>
        /// Sends a command to the device.
        /// </summary>
        /// <param name="cmd">cmd.</param>
        /// <returns>Output data.</returns>
        public string Put(string cmd)
        {
            string result = "unknown command";

            // Both commands enable the operation. Any other string leaves Enabled unchanged and
            // returns "unknown command".
            if ((cmd == "algo_read") || (cmd == "algo_lfm"))
            {
                Enabled = true;
                result = "ok";
            }

            return result;
        }

        /// <summary>
        /// Checks the response of the switch command.
        /// </summary>
        private void CheckSwitchResponse()
        {
            // Check to see if the Switch Response fails
            if ((_api.SendCommand(EmmcCommand.Cmd13SendStatus, _parms.Rca, SdResponseType.R1).ResponseData[0] & 0x80) == 0x80)
            {
                throw new ViperException(
                    ErrorCodes.SdResponseError,
                    string.Format("DUT{0}: CMD6/CMD13 - Previous Switch command failed.", _parms.DutId));
            }
        }

        /// <summary>
        /// Reads the ECSD register.
        /// </summary>
        private void ReadExtCsd()
        {
            _api.SendCommand(EmmcCommand.Cmd8SendExtCsd, SdResponseType.None);

            // Reads one 512-byte block, the full eCSD, into EcsdTempData. A failed read is
            // reported as a timeout.
            var cmd = _api.ReadDataEcsd(1, 512, _emmcEcsd.EcsdTempData, _parms.BusyTimeoutMs);

            if (cmd.Fail)
            {
                throw new ViperException(
                    ErrorCodes.SdTimeoutError,
                    string.Format("DUT{0}: CMD8 - Read eCSD - Time out error.", _parms.DutId));
            }

            // 17:
            Logger.Info("DUT{0} - [17] Product State Awareness En.:      0x{1:X}", _parms.DutId, _emmcEcsd.EcsdTempData[17]);

            // 18,19,20,21:
            Logger.Info(
                "DUT{0} - [21-18] Max Pre Loading Data Size:     0x{1:X}-{2:X}-{3:X}-{4:X}",
                _parms.DutId,
                _emmcEcsd.EcsdTempData[21],
                _emmcEcsd.EcsdTempData[20],
                _emmcEcsd.EcsdTempData[19],
                _emmcEcsd.EcsdTempData[18]);

            // 22, 23, 24, 25:
            Logger.Info(
                "DUT{0} - [25-22] Pre Loading Data Size:         0x{1:X}-{2:X}-{3:X}-{4:X}",
                _parms.DutId,
                _emmcEcsd.EcsdTempData[25],
                _emmcEcsd.EcsdTempData[24],
                _emmcEcsd.EcsdTempData[23],
                _emmcEcsd.EcsdTempData[22]);

            Logger.Info("DUT{0} - [133] Production State Awareness       0x{1:X}", _parms.DutId, _emmcEcsd.EcsdTempData[133]);
        }
    }
}
