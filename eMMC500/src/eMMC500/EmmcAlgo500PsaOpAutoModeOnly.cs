using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using AlgoFoundation;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using eMMC;
using SdPhy;
using ViperExceptions;

namespace Emmc500
{
    /// <summary>
    /// PSA operation
    /// </summary>
    [Serializable]
    public class EmmcAlgo500PsaOpAutoModeOnly : IRun, IOperation // Auto mode is only supported
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        /// <summary>
        /// This bit of the eCSD[17] value is read from the device to tell whether automatic mode is
        /// supported.
        /// </summary>
        private const byte Ecsd17AutomaticUserModeSupportedMask = 0x02;

        private ISdApi _api;
        private EmmcParameters _parms;
        private readonly EmmcEcsdAndCo _emmcEcsd;
        private uint _psaDatasize;

        /// <summary>
        /// Creates the PSA operation
        /// </summary>
        /// <param name="api"> Phy API</param>
        /// <param name="parms">Emmc parameters</param>
        /// <param name="emmcEcsd">Emmc Ecsd</param>
        public EmmcAlgo500PsaOpAutoModeOnly(ISdApi api, EmmcParameters parms, EmmcEcsdAndCo emmcEcsd)
        {
            _api = api;
            _parms = parms;
            _emmcEcsd = emmcEcsd;
            // The defaults are disabled plus automatic mode. Automatic is the only mode value the
            // enum defines.
            PsaEnablementFlag = PsaEnablement.PsaEnableOff;
            PsaModeFlag = PsaMode.PsaModeAutomatic;
        }

        /// <summary>
        /// The operation for the sequence operation, in Automatic mode of PSA - No configuration data is required by this Algo
        /// </summary>
        public bool Optional => true;

        /// <summary>
        /// Specify whether or not the operation is enabled for use, when used as a child operation, within the sequence.
        /// </summary>
        [Configurable("eCSD[17] - Product State Awareness Enablement - Enable",
            ConfigurationAccess.DriverReadWrite,
            "To enable or disable the operation on eCSD[17]")]
        public bool Enabled { get; set; }
        /// <summary>
        ///  Gets the name of the test displayed in project grid
        /// </summary>
        public string Name => "eCSD[17] - Product State Awareness Enablement";
        /// <summary>
        /// Indicates that the operation may modify the device (as part of a sequence) in
        /// the case where the device of should be "restored" in the case of a failure.
        /// </summary>
        public bool ModifiesDevice => true;
        /// <summary>
        /// Indicates that this operation can be run serially with multiple DUTs
        /// </summary>
        public bool RunSerial => true;

        /// <summary>
        /// Enablement for Producktion State Awareness as described in JDEC Spec. The setting is written to eCSD[17] bit 4
        /// </summary>
        public enum PsaEnablement
        {
            /// <summary>
            /// Legal setting for bit 4 (0x00) in eCSD[17]
            /// </summary>
            [Description("'0': Produktion State Awareness is disabled (default) ")]
            PsaEnableOff = 0,

            /// <summary>
            /// Required setting for bit 4 (0x00) in eCSD[17].  
            /// </summary>
            [Description("'1': Produktion State Awareness is enabled")]
            PsaEnableOn = 16
        }

        /// <summary>
        /// Enablement for Producktion State Awareness as described in JDEC Spec. The setting is written to eCSD[17] bit 4
        /// </summary>
        [Configurable("eCSD[17] - Bit 4: PSE enable (E/R/W)",
            ConfigurationAccess.DutReadWrite,
            "Enablement for PSE - Product State Awareness")]
        public PsaEnablement PsaEnablementFlag { get; set; }

        /// <summary>
        /// Enablement for Producktion State Awareness as described in JDEC Spec. The setting is written to eCSD[17] bit 5
        /// </summary>
        public enum PsaMode
        {
            /// <summary>
            /// Required setting for bit 5 (0x01) in eCSD[17]. 
            /// </summary>
            [Description("0x1: Auto mode is enabled ")]
            PsaModeAutomatic = 32
        }

        /// <summary>
        /// Mode selection for Producktion State Awareness as described in JDEC Spec. The setting is written to eCSD[17] bit 5
        /// </summary>
        [Configurable("eCSD[17] - Bit 5: PSE Mode (E/R/W)",
            ConfigurationAccess.DutReadWrite,
            "Mode selection for PSE - Manual or Automatic mode")]
        public PsaMode PsaModeFlag { get; set; }

        /// <summary>
        /// Amount of data that is assigned to the PSA area - and programmed by the PSA automatic mode in eCSD[25:22]
        /// </summary>
        [Configurable("eCSD[25:22]: PreLoading Data Size (E/R/W_P)",
            ConfigurationAccess.DriverReadWrite,
            "PSA PRE LOADING DATA SIZE", ConfigurationPresentation.Hex32)]
        public uint PsaDataSize
        {
            get => _psaDatasize;
            set => _psaDatasize = value;
        }     

        /// <summary>
        /// Set eCSD bits 17 and 133 - to open up (and later close) the PSA area in eMMC device
        /// </summary>
        public void Run()
        {
            // In simulation no command is sent, and PsaModeFlags keeps whatever value it had
            // before.
            if (_parms.Simulate)
            {
                return;
            }

            // PsaModeFlags is cleared on every run. Only the verify job and a fully confirmed
            // setup set it to 0x03, and in every other path it stays 0.
            _parms.PsaModeFlags = 0; //No PSA programming has been performed - so Initialise the flags variable for page mode programming to '0'

            //Configure the pre loading data size
            var byteBuffer = new byte[4];
            for (byte loopIndex = 0; loopIndex < 4; loopIndex++)
            {
                // Splits the size into four bytes, least significant first, so byteBuffer[0] goes
                // to eCSD[22] and byteBuffer[3] to eCSD[25]. For example, 0x00012345 gives 0x45,
                // 0x23, 0x01, 0x00.
                byteBuffer[loopIndex] = (byte)((_psaDatasize >> (8 * loopIndex)) & 0xFF);
            }

            uint cmdArg;
            switch (_parms.JobType)
            {
                // Verify jobs send no commands to the device. They only mark the PSA settings as
                // valid.
                case EcsdJobOperation.Verify:  // Read mode
                    _parms.PsaModeFlags = 0x03;  // Confirm that PSA settings is valid
                    Logger.Info("DUT{0}: Verify Only - Set PSA Mode Flasg set to 0x{1:X}", _parms.DutId, _parms.PsaModeFlags);
                    return;

                case EcsdJobOperation.Program:  // First programming pass
                    Console.WriteLine("DUT{0}   PSA  - Setup, Size: 0x{1:X} ", _parms.DutId, _psaDatasize);
                    Logger.Info("DUT{0}   PSA - Setup for Programming and Verify - Amount of pages for PSA:{1:X}-{2:X}-{3:X}-{4:X}", _parms.DutId, byteBuffer[3],
                        byteBuffer[2], byteBuffer[1], byteBuffer[0]);

                    // Check device PSA capability - here only auto mode is supported
                    if (PsaModeFlag == PsaMode.PsaModeAutomatic && (_emmcEcsd.EcsdData[Emmc500Constants.ProductStateAwarenessEnablement] &
                                                                    Ecsd17AutomaticUserModeSupportedMask) != 0x02)
                    {
                        throw new ViperException(ErrorCodes.BadParameter, string.Format(
                            "DUT{0} - eCSD[17] - PSA (R/W/E & R) - Device does not support selelected 'Automatic Mode' - from eMMC: eCSD[17]:{1}",
                            _parms.DutId, _emmcEcsd.EcsdData[Emmc500Constants.ProductStateAwarenessEnablement]));
                    }

                    // When PSA data is written to the device, the device shall not be busy or in a program mode - verify that
                    if (_emmcEcsd.EcsdData[Emmc500Constants.ProductStateAwareness] != 0)
                    {
                        throw new ViperException(ErrorCodes.BadParameter, string.Format(
                            "DUT{0} - eCSD[133] - PSA (R/W/E) - Device is not in 'NORMAL(Field)' state to begin PSA setup - state eCSD[133]:{1} ",
                            _parms.DutId, _emmcEcsd.EcsdData[Emmc500Constants.ProductStateAwareness]));
                    }

                    Logger.Info("DUT{0}: CMD6: Enable PSA - eCSD[17] - Bit 4", _parms.DutId);
                    // This uses CMD6 access mode 0x01 (set bits) on index 0x11 (eCSD[17]) with
                    // value 0x10, so only bit 4 is set and the other bits of the register are left
                    // as they are.
                    cmdArg = 0x01111000;
                    _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, cmdArg, SdResponseType.R1b, false);
                    // A true result from the wait is treated as a busy timeout and aborts the
                    // setup. Every CMD6 in this sequence follows the same pattern.
                    if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
                    {
                        throw new ViperException(ErrorCodes.DutTimeout,
                            string.Format("DUT{0}: CMD6 - Enable PSA mode - Time out error.", _parms.DutId));
                    }
                    // CMD6 uses an R1b response, so the outcome of the switch is checked through a
                    // separate CMD13 status read after the busy phase ends.
                    CheckSwitchResponse();

                    // Same set-bits access on eCSD[17], this time with value 0x20, which sets bit
                    // 5. It runs after the enable bit, so both bits end up set on their own.
                    cmdArg = 0x01112000;
                    Logger.Info("DUT{0}: CMD6: Set PSA Mode to Manual - eCSD[17] - Bit 5 = '1'", _parms.DutId);
                    _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, cmdArg, SdResponseType.R1b, false);
                    if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
                    {
                        throw new ViperException(ErrorCodes.DutTimeout,
                            string.Format("DUT{0}: CMD6 - Set PSA mode - Time out error.", _parms.DutId));
                    }
                    CheckSwitchResponse();

                    // Configure the pre loading data size
                    for (byte loopIndex = 0; loopIndex < 4; loopIndex++)
                    {
                        // This uses the CMD6 argument layout: access mode 0x03 (write byte) in
                        // bits 25:24, register index in bits 23:16 and value in bits 15:8. Each
                        // pass writes one byte of the size, at index 22 through 25 in turn.
                        cmdArg = 0x03000000u | ((uint)(Emmc500Constants.PreLoadingDataSize0 + loopIndex) << 16) | ((uint)byteBuffer[loopIndex] << 8);
                        _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, cmdArg, SdResponseType.R1b, false);
                        if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
                        {
                            throw new ViperException(ErrorCodes.DutTimeout,
                                string.Format("DUT{0}: CMD6 - Set PSA mode - Time out error.", _parms.DutId));
                        }

                        CheckSwitchResponse();
                    }

                    // This is a write-byte access to index 0x85 (eCSD[133]) with value 0x03. It
                    // runs last, after enable, mode and size are in place, and the read-back below
                    // expects exactly 0x03.
                    cmdArg = 0x03850300;
                    Logger.Info("DUT{0}: CMD6: Set PSA Mode to Manual - eCSD[133] = 0x03", _parms.DutId);
                    _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, cmdArg, SdResponseType.R1b, false);
                    if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
                    {
                        throw new ViperException(ErrorCodes.DutTimeout,
                            string.Format("DUT{0}: CMD6 - Set PSA state - Time out error.", _parms.DutId));
                    }

                    CheckSwitchResponse();

                    // PSA states are not available and have to be read from the Ecsd
                    ReadExtCsd();
                    // Each check throws IncorrectState on the first mismatch, so PsaModeFlags is
                    // only set to 0x03 when everything read back matches.
                    if ((_emmcEcsd.EcsdTempData[Emmc500Constants.ProductStateAwarenessEnablement] & 0x10)
                        != 0x10)
                    {
                        throw new ViperException(ErrorCodes.IncorrectState,
                            string.Format("eCSD[17] - Bit4: PSA enable bit is not set - from eMMC {0}",
                                _emmcEcsd.EcsdTempData[Emmc500Constants.ProductStateAwarenessEnablement]));
                    }
                    if ((_emmcEcsd.EcsdTempData[Emmc500Constants.ProductStateAwarenessEnablement] & 0x20)
                        != 0x20)
                    {
                        throw new ViperException(ErrorCodes.IncorrectState,
                            string.Format("eCSD[17] - Bit5: PSA mode bit is not set to '1' - from eMMC {0}",
                                _emmcEcsd.EcsdTempData[Emmc500Constants.ProductStateAwarenessEnablement]));
                    }
                    if (_emmcEcsd.EcsdTempData[Emmc500Constants.ProductStateAwareness] != 0x03)
                    {
                        throw new ViperException(ErrorCodes.IncorrectState,
                            string.Format("eCSD[133]: PSA status is not set to '0x03' - from eMMC {0}",
                                _emmcEcsd.EcsdTempData[Emmc500Constants.ProductStateAwareness]));
                    }
                    // Compares the size byte by byte, in the same little-endian order in which it
                    // was written.
                    for (byte index = 0; index < 4; index++)
                    {
                        if (_emmcEcsd.EcsdTempData[Emmc500Constants.PreLoadingDataSize0 + index] !=
                            byteBuffer[index])
                        {
                            throw new ViperException(ErrorCodes.IncorrectState,
                                string.Format(
                                    "eCSD[25-22]: PRE_LOADING_DATA_SIZE error (R/W/E) Expected:{0}-{1}-{2}-{3} - from eMMC {4}-{5}-{6}-{7} - from eMMC {0}",
                                    byteBuffer[3], byteBuffer[2], byteBuffer[1], byteBuffer[0],
                                    _emmcEcsd.EcsdTempData[Emmc500Constants.PreLoadingDataSize3],
                                    _emmcEcsd.EcsdTempData[Emmc500Constants.PreLoadingDataSize2],
                                    _emmcEcsd.EcsdTempData[Emmc500Constants.PreLoadingDataSize1],
                                    _emmcEcsd.EcsdTempData[Emmc500Constants.PreLoadingDataSize0]));
                        }
                    }

                    _parms.PsaModeFlags = 0x03; // Confirm that PSA settings is valid
                    Logger.Info("DUT{0}: Set PSA Mode Flasg set to 0x{1:X}", _parms.DutId, _parms.PsaModeFlags);
                    break;

                case EcsdJobOperation.Read:
                    // When reading a master, the settings are taken from the master's eCSD. They
                    // are first reset to disabled, and enabled only when eCSD[133] reads 0x03.
                    // Other Program load types leave the settings untouched.
                    if (_parms.LoadType == LoadOperationFlag.LoadFromMaster)
                    {
                        Logger.Info(
                            "   DUT{0} - Read PSA setting from Master: eCSD[17]=0x{1:X} - eCSD[133]=0x{2:X} ",
                            _parms.DutId, _emmcEcsd.EcsdData[Emmc500Constants.ProductStateAwarenessEnablement],
                            _emmcEcsd.EcsdData[Emmc500Constants.ProductStateAwareness]);

                        Enabled = false;
                        PsaEnablementFlag = PsaEnablement.PsaEnableOff;
                        PsaModeFlag = PsaMode.PsaModeAutomatic;

                        //If device is already programmed: Check the bits
                        if (_emmcEcsd.EcsdData[Emmc500Constants.ProductStateAwareness] == 0x03)
                        {
                            Logger.Info("   DUT{0} - PSA Automatic Mode enabled ", _parms.DutId);
                            Enabled = true;
                            PsaEnablementFlag = PsaEnablement.PsaEnableOn;
                            PsaModeFlag = PsaMode.PsaModeAutomatic;
                        }
                        else
                        {
                            Logger.Info("   DUT{0} - PSA Mode NOT enabled ", _parms.DutId);
                        }
                    }

                    break;
            }
        }

        /// <summary>Validates algo settings are valid
        /// </summary>
        /// <param name="errors">Errors seen by the validation</param>
        /// <returns><c>true</c> if this instance is valid; otherwise, <c>false</c>.</returns>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            // This method returns true when at least one message was added. Messages with code 0
            // are informational, and those with code 17 are errors.
            bool algoCheck = false; // True if Algo enablement is not aligned for settings

            if (Enabled == false)
            {
                if (PsaEnablementFlag == PsaEnablement.PsaEnableOn)
                {
                    errors.Add(new DriverValidationError(DriverValidationErrorType.Reserved, "FYI: eCSD[17] - Bit4 feature is enabled, but 'eCSD[17] - Product State Awareness Enablement' operation is not enabled."));
                    algoCheck = true;
                }
            }
            else
            {
                if (PsaEnablementFlag == PsaEnablement.PsaEnableOff)
                {
                    errors.Add(new DriverValidationError(DriverValidationError.PropertyName.Ecsd17PsaEnableDisableSelection,
                        "ERROR: eCSD[17] PSA operation is enabled, but eCSD[17] - Bit 4 is not enabled. Enable eCSD[17] - Bit 4: PSE enable (E/R/W)."));
                    algoCheck = true;
                }

                // This check only runs while the operation is enabled. The size and MaxPreLoadSize
                // are compared as plain numbers, with no unit conversion.
                if (_psaDatasize > _parms.MaxPreLoadSize)
                {
                    string compareErrorString = string.Format(
                        "ERROR: eCSD[22-18] PSA error - too much data has been added. Actual Image data (0x{0:X} sectors) is greater than the MAX_PRE_LOADING_DATA_SIZE (0x{1:X} sectors) ",
                        _psaDatasize, _parms.MaxPreLoadSize);
                    errors.Add(new DriverValidationError(DriverValidationError.PropertyName.Ecsd17PsaEnableDisableSelection, compareErrorString));
                    algoCheck = true;
                }
            }
            return algoCheck;
        }

        /// <summary>Tests the driver and determines if it will work
        /// </summary>
        /// <param name="errors">Errors seen by the validation</param>
        /// <returns><c>true</c> if this instance is valid; otherwise, <c>false</c>.</returns>
        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        /// <summary>Serialize algo to load a 'Get' call with the data sent to a 'PutData' call.</summary>
        /// <param name="dat"><c>true</c> if this instance is valid; otherwise, <c>false</c>.</param>
        /// <returns>Serialized algo data</returns>
        public byte[] GetData(byte[] dat)
        {
            return null;
        }

        /// <summary>Serialize algo to load a 'Get' call with the data sent to a 'PutData' call.
        /// </summary>
        /// <param name="dat">Binary algo serialization received</param>
        /// <returns>Returns an array that is the size of the algo serialize.</returns>
        public byte[] PutData(byte[] dat)
        {
            // The input layout is three little-endian 32-bit fields: major version in bytes 0-3,
            // minor version in bytes 4-7, and size in bytes 8-11. For example, 01 00 00 00 | 0C 00
            // 00 00 | 00 10 00 00 sets the size to 0x1000.
            byte[] errorResult = new byte[4];
            long majVal = 0;
            long minVal = 0;
            long payloadSize = 0;

            // 1. Check the version
            for (uint index = 0; index < 4; index++)
            {
                majVal |= (long)dat[index] << ((int)index * 8);
            }
            for (uint index = 0; index < 4; index++)
            {
                minVal |= (long)dat[4 + (int)index] << ((int)index * 8);
            }
            // The size is taken only for version 1.12. Major 1 with any other minor sets
            // errorResult[0] to 1. Any other major returns all zeros and leaves the size
            // unchanged.
            if (majVal == 1)
            {
                if (minVal == 12)
                {
                    for (uint index = 0; index < 4; index++)
                    {
                        payloadSize |= (long)dat[8 + (int)index] << ((int)index * 8);
                    }
                    // Only the low 32 bits are read, so the cast to uint cannot lose data.
                    _psaDatasize = (uint)payloadSize;
                }
                else
                {
                    errorResult[0] = 0x1; 
                }
            }
            return errorResult;
        }

        /// <summary>
        ///     Retrieve the specified small amount of ASCII data from the object.   This is typically used to retrieve status and result information that is easily represented
        ///     in ASCII strings.  Typically, it should be used in conjunction with the Put(string) method.  This method should not block and
        ///     should be somewhat quick to complete to avoid timing out on the network channel.
        /// </summary>
        /// <image url="$(SolutionDir)Basic/TaskGetSequence.gif"/>
        /// <param name="msg">A retrieval command string</param>
        /// <returns>Data associated with the command</returns>
        public string Get(string msg)
        {
            return null;
        }

        /// <summary>
        ///     Execute the specified command.   Used as a “backdoor” with the object to allow querying of object before and
        ///     after execution of the other methods.   This method should not block and should be somewhat quick to complete to avoid timing out
        ///     on the network channel.
        /// </summary>
        /// <image url="$(SolutionDir)Basic/TaskPutSequence.gif"/>
        /// <param name="cmd">Command to execute</param>
        /// <returns>Result of command</returns>
        public string Put(string cmd)
        {
            string result = "unknown command";
            // Both commands only turn the operation on. They do not change PsaEnablementFlag, so
            // Validate can still report it as off.
            if (cmd == "algo_read" || cmd == "algo_lfm")
            {
                Enabled = true;
                result = "ok";
            }
            return result;
        }

        private void CheckSwitchResponse()
        {
            // For the extended CSD SWITCH operation, the response is R1b.
            // This R1b response contains the status of the switching operation for consistency with other commands.
            SdResponse resp = _api.SendCommand(EmmcCommand.Cmd13SendStatus, _parms.Rca, SdResponseType.R1, false);
            // If bit 0x80 of the first response byte is set, the switch is treated as failed and
            // the job aborts. The four response bytes are logged from most significant to least.
            if ((resp.ResponseData[0] & 0x80) == 0x80)
            { 
                //Errors are: (1) Serious error: SWITCH_ERROR, (2) Device controlled ECSD errors: GENERIC_ERROR, (3) Device not ready for new command: READY_FOR_DATA
                throw new ViperException(ErrorCodes.DutCommandFailure, string.Format("DUT{0}: CMD6/CMD13 - Previous Switch command failed. {1:X}-{2:X}-{3:X}-{4:X}", _parms.DutId, resp.ResponseData[3],resp.ResponseData[2],resp.ResponseData[1],resp.ResponseData[0]));
            }
        }

        private void ReadExtCsd()
        {
            // Actually, read the first 512 bytes, there are registers of interest in those upper bytes
            _api.SendCommand(EmmcCommand.Cmd8SendExtCsd, SdResponseType.None, false);
            // Reads one 512-byte block into EcsdTempData. A failed transfer is reported as a
            // timeout.
            SdApiResponse xferResult = _api.ReadDataEcsd(1, 512, _emmcEcsd.EcsdTempData, _parms.BusyTimeoutMs);
            if (xferResult.Fail)
            {
                throw new ViperException(ErrorCodes.DutTimeout, string.Format("DUT{0}: CMD8 - Read eCSD - Time out error.", _parms.DutId));
            }

            Logger.Info("DUT{0} - [17] Product State Awareness En.:      0x{1:X}", _parms.DutId, _emmcEcsd.EcsdTempData[Emmc500Constants.ProductStateAwarenessEnablement]);
            Logger.Info("DUT{0} - [21-18] Max Pre Loading Data Size:     0x{1:X}-{2:X}-{3:X}-{4:X}", _parms.DutId,
                _emmcEcsd.EcsdTempData[Emmc500Constants.MaxPreLoadingDataSize3],
                _emmcEcsd.EcsdTempData[Emmc500Constants.MaxPreLoadingDataSize2],
                _emmcEcsd.EcsdTempData[Emmc500Constants.MaxPreLoadingDataSize1],
                _emmcEcsd.EcsdTempData[Emmc500Constants.MaxPreLoadingDataSize0]);
            Logger.Info("DUT{0} - [25-22] Pre Loading Data Size:         0x{1:X}-{2:X}-{3:X}-{4:X}", _parms.DutId,
                _emmcEcsd.EcsdTempData[Emmc500Constants.PreLoadingDataSize3],
                _emmcEcsd.EcsdTempData[Emmc500Constants.PreLoadingDataSize2],
                _emmcEcsd.EcsdTempData[Emmc500Constants.PreLoadingDataSize1],
                _emmcEcsd.EcsdTempData[Emmc500Constants.PreLoadingDataSize0]);
            Logger.Info("DUT{0} - [133] Production State Awareness       0x{1:X}", _parms.DutId, _emmcEcsd.EcsdTempData[Emmc500Constants.ProductStateAwareness]);
        }
    }
}
