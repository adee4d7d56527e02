/*
 * Sets up eMMC Product State Awareness (PSA) on a device through the ISdApi, as one configurable
 * operation whose Run behaviour depends on the job type in EmmcParameters. In Program jobs it
 * first checks the already-loaded eCSD copy in EmmcEcsdAndCo. It then issues a series of CMD6
 * switch commands, each followed by a busy wait and a CMD13 status check. It then rereads the eCSD
 * into the temporary buffer to confirm the new state. Verify and Read jobs only derive flags or
 * settings, while Validate, PutData and Put let the host check and feed the configuration before
 * Run.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Viper.DriverInterface;

using AlgoFoundation;
using AlgoEmmc;
using eMMC;
using SdPhy;
using DataIO.LumenX.Utilities;

namespace Emmc500
{
    [Serializable]
    public class EmmcAlgo500NornetraPsaOperation : IRun, IOperation
    {
        /// <summary>
        /// Bit 0 of eCSD[17] is tested for Manual-mode support, and the same value is written to
        /// eCSD[133] to select Manual mode.
        /// </summary>
        private const byte Ecsd17ManualUserModeSupportedMask = 0x01;
        /// <summary>
        /// Written to eCSD[133] when the mode is not Manual; added to the Manual mask it gives the
        /// 0x03 state that mode expects on readback.
        /// </summary>
        private const byte Ecsd17AutomaticUserModeSupportedMask = 0x02;
        protected static readonly DataIO.Logger.DAIOLogger Logger = DataIO.Logger.DAIOLogManager.GetCurrentClassLogger();

        /// <summary>
        /// Starts with PSA enable off and Manual mode; Enabled keeps its default false until set by
        /// configuration, Put or a Read job.
        /// </summary>
        public EmmcAlgo500NornetraPsaOperation(SdPhy.ISdApi api, EmmcParameters parms, EmmcEcsdAndCo emmcEcsd)
        {
            _api = api;
            _parms = parms;
            _emmcEcsd = emmcEcsd;
            PsaEnablementFlag = PsaEnablement.PsaEnableOff;
            PsaModeFlag = PsaMode.PsaModeManual;
        }

        /// <summary>
        /// Returning true marks the operation as one that need not run in every job.
        /// </summary>
        public bool Optional
        {
            get { return true; }
        }

        [Configurable("eCSD[17] - Product State Awareness Enablement - Enable",
            ConfigurationAccess.UserRead | ConfigurationAccess.UserWrite | ConfigurationAccess.FactorySetting,
        "To enable or disable the operation on eCSD[17]")]
        public bool Enabled { get; set; }

        public string Name
        {
            get { return "eCSD[17] - Product State Awareness Enablement"; }
        }

        /// <summary>
        /// True because a Program job writes eCSD fields on the device.
        /// </summary>
        public bool ModifiesDevice
        {
            get { return true; }
        }

        public bool RunSerial
        {
            get { return true; }
        }

        /// <summary>
        /// The non-zero value 0x10 is bit 4 of eCSD[17], so it can be used directly as a mask
        /// against the read-back register.
        /// </summary>
        public enum PsaEnablement
        {
            [Description("'0': Produktion State Awareness is disabled (default) ")]
            PsaEnableOff = 0,

            [Description("'1': Produktion State Awareness is enabled")]
            PsaEnableOn = 0x10,
        }

        [Configurable("eCSD[17] - Bit 4: PSE enable (E/R/W)",
            ConfigurationAccess.UserWrite | ConfigurationAccess.FactorySetting,
            "Enablement for PSE - Product State Awareness")]
        public PsaEnablement PsaEnablementFlag { get; set; }


        /// <summary>
        /// Only Manual is defined here, so every branch that tests for a mode other than Manual
        /// runs only for values cast into this enum.
        /// </summary>
        public enum PsaMode
        {
            [Description("'0': Manual Mode is selected (default) ")]
            PsaModeManual = 0,
        }

        [Configurable("eCSD[17] - Bit 5: PSE Mode (E/R/W)",
            ConfigurationAccess.UserWrite | ConfigurationAccess.FactorySetting,
            "Mode selection for PSE - Manual or Automatic mode")]
        public PsaMode PsaModeFlag { get; set; }

        /// <summary>
        /// Holds the pre-loading size as a 32-bit value; it is set by the PsaDataSize property or
        /// by PutData, and Run splits it into the four eCSD bytes 22 to 25.
        /// </summary>
        private uint _psaDatasize ;

        [Configurable("eCSD[25:22]: PreLoading Data Size (E/R/W_P)",
            ConfigurationAccess.SetupWrite | ConfigurationAccess.FactorySetting,
            "PSA PRE LOADING DATA SIZE",
            ConfigurationPresentation.Hexadecimal)]
        public uint PsaDataSize
        {
            get { return _psaDatasize; }
            set
            {
                _psaDatasize = value;
            }
        }

        /// <summary>
        /// Does nothing when the parameters ask for simulation, so no command reaches the device in
        /// that mode.
        /// </summary>
        public void Run()
        {
            if (false == _parms.Simulate)
            {
                // Cleared first so Disabled and Read jobs, and any Program job that throws
                // partway, leave the flags at 0.
                _parms.PsaModeFlags = 0;
                byte[] psaDatasize = new byte[4];
                // Splits the size little-endian, lowest byte first: 0x00012345 becomes {0x45,
                // 0x23, 0x01, 0x00}, matching the byte order of eCSD[25:22].
                for (byte i = 0; i < 4; i++)
                {
                    psaDatasize[i] = (byte)((_psaDatasize >> (8 * i)) & 0xFF);
                }

                uint arg;
                switch (_parms.JobType)
                {
                    case EcsdJobOperation.Disabled:
                        break;
                    case EcsdJobOperation.Program:
                        Console.WriteLine("DUT{0}   PSA  - Setup, Size: 0x{1:X} ",
                            _parms.DutId, _psaDatasize);
                        Logger.Info("DUT{0}   PSA - Setup for Programming and Verify - Amount of pages for PSA:{1:X}-{2:X}-{3:X}-{4:X}",
                            _parms.DutId, psaDatasize[3], psaDatasize[2], psaDatasize[1], psaDatasize[0]);

                        // Setup only starts from state 0 in eCSD[133], read from the eCSD copy
                        // already held in EcsdData rather than from a fresh read.
                        if (_emmcEcsd.EcsdData[(int)EcsdFieldOffset.PRODUCT_STATE_AWARENESS] != 0x00)
                        {
                            throw new ViperExceptions.ViperException(ErrorCodes.PropertyValueError,
                                string.Format(
                                "DUT{0} - eCSD[133] - PSA (R/W/E) - Device is not in 'NORMAL(Field)' state - " +
                                "current state eCSD[133]:{1} - Please enable ERASE operation. ",
                                _parms.DutId, _emmcEcsd.EcsdData[(int)EcsdFieldOffset.PRODUCT_STATE_AWARENESS]));
                        }

                        // Manual mode needs the device to report Manual support in bit 0 of
                        // eCSD[17]; if that bit is clear the job stops before anything is written.
                        if ((PsaModeFlag == PsaMode.PsaModeManual) &&
                            ((_emmcEcsd.EcsdData[(int)EcsdFieldOffset.PRODUCT_STATE_AWARENESS_ENABLEMENT] & 
                              Ecsd17ManualUserModeSupportedMask) == 
                              0x00))
                        {
                            throw new ViperExceptions.ViperException(ErrorCodes.PropertyValueError,
                                string.Format(
                                "DUT{0} - eCSD[17] - PSA (R/W/E & R) - Device does not support selelected 'Manual Mode' - from eMMC: eCSD[17]:{1}",
                                _parms.DutId, _emmcEcsd.EcsdData[(int)EcsdFieldOffset.PRODUCT_STATE_AWARENESS_ENABLEMENT]));
                        }

                        if ((_emmcEcsd.EcsdData[(int)EcsdFieldOffset.PRODUCT_STATE_AWARENESS] != 
                                0x00))
                        {
                            throw new ViperExceptions.ViperException(ErrorCodes.PropertyValueError,
                                string.Format(
                                        "DUT{0} - eCSD[133] - PSA (R/W/E) - Device is not in 'NORMAL(Field)' state to begin PSA setup - state eCSD[133]:{1} ",
                                        _parms.DutId, _emmcEcsd.EcsdData[(int)EcsdFieldOffset.PRODUCT_STATE_AWARENESS]));
                        }

                        //
                        // Set PSA Mode according to
                        // CMD6:

                        //  Enable PSA eCSD[17] - Bit4 = 1
                        //
                        Logger.Info("DUT{0}: CMD6: Enable PSA - eCSD[17] - Bit 4", _parms.DutId);
                        // A CMD6 argument per the eMMC standard: access mode 01 (set bits) in bits
                        // 25:24, index 0x11 (eCSD 17) in bits 23:16, value 0x10 in bits 15:8, so
                        // only bit 4 of eCSD[17] is set.
                        arg = 0x01111000u;
                        _api.SendCommand(
                            EmmcCommand.Cmd6SwitchFunc,
                            arg,
                            SdResponseType.R1b);
                        // A true result from WaitForCardNotBusy is treated here as a timeout and
                        // ends the job.
                        if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
                        {
                            throw new ViperExceptions.ViperException(ErrorCodes.FtiConnectionError,
                                string.Format(
                                        "DUT{0}: CMD6 - Enable PSA mode - Time out error.", _parms.DutId));
                        }
                        // Each switch is confirmed with CMD13 before the next one, so a failed
                        // write stops the sequence at that step.
                        CheckSwitchResponse();

                        //  Write Pre Loading Data Size eCSD[25:22]
                        //
                        Logger.Info("DUT{0}: CMD6: Set PRE_LOADING_DATA_SIZE eCSD[17] - Size:{1:X}-{2:X}-{3:X}-{4:X}",
                            _parms.DutId, psaDatasize[3], psaDatasize[2], psaDatasize[1], psaDatasize[0]);
                        for (byte i = 0; i < 4; i++)
                        {
                            // Access mode 03 (write byte) to eCSD index PSA_PRE_LOADING_DATA_SIZE
                            // + i; for i = 2 and size 0x00012345 the value 0x01 goes into bits
                            // 15:8.
                            arg = 0x03000000u + (((uint)EcsdFieldOffset.PSA_PRE_LOADING_DATA_SIZE + i) << 16);
                            arg += (uint)psaDatasize[i] << 8;
                            _api.SendCommand(
                                EmmcCommand.Cmd6SwitchFunc,
                                arg,
                                SdResponseType.R1b);

                            if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
                            {
                                throw new ViperExceptions.ViperException(ErrorCodes.FtiConnectionError,
                                    string.Format(
                                        "DUT{0}: CMD6 - Set PSA mode - Time out error.", _parms.DutId));
                            }
                            CheckSwitchResponse();
                        }

                        //  Set PSA Mode
                        //
                        if (PsaModeFlag == PsaMode.PsaModeManual)
                        {
                            // Manual Mode:
                            arg = 0x03000000u + ((uint)EcsdFieldOffset.PRODUCT_STATE_AWARENESS << 16);
                            // Manual mode writes 0x01 into eCSD[133], using the same mask that
                            // tested for Manual support.
                            arg += (uint)Ecsd17ManualUserModeSupportedMask << 8;
                            Logger.Info("DUT{0}: CMD6: Set PSA Mode to Manual - eCSD[133] = 0x01", _parms.DutId);
                        }
                        else
                        {
                            // Auto Mode:
                            arg = 0x03000000u + ((uint)EcsdFieldOffset.PRODUCT_STATE_AWARENESS << 16);
                            // The other mode writes 0x02 into eCSD[133].
                            arg += (uint)Ecsd17AutomaticUserModeSupportedMask << 8;
                            Logger.Info("DUT{0}: CMD6: Set PSA Mode to Auto - eCSD[133] = 0x03", _parms.DutId);
                        }
                        // This write must come after the enable bit and size bytes, since it moves
                        // the device out of the normal state that the earlier checks required.
                        _api.SendCommand(
                            EmmcCommand.Cmd6SwitchFunc,
                            arg,
                            SdResponseType.R1b);
                        if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
                        {
                            throw new ViperExceptions.ViperException(ErrorCodes.FtiConnectionError,
                                string.Format(
        "DUT{0}: CMD6 - Set PSA state - Time out error.",
                                    _parms.DutId));
                        }
                        CheckSwitchResponse();

                        // Rereads the whole eCSD into EcsdTempData so the checks below test the
                        // device's actual registers and not the values that were sent.
                        ReadExtCsd();
                        // Bit 4 of eCSD[17] must read back as set, whatever mode was chosen.
                        if ((_emmcEcsd.EcsdTempData[(int) EcsdFieldOffset.PRODUCT_STATE_AWARENESS_ENABLEMENT] &
                             (byte) PsaEnablement.PsaEnableOn) != (byte) PsaEnablement.PsaEnableOn)
                        {
                            throw new ViperExceptions.ViperException(ErrorCodes.ReadFromFlashFailure,
                                string.Format(
                                "eCSD[17] - Bit4: PSA enable bit is not set - from eMMC {0}",
                                    _emmcEcsd.EcsdTempData[(int) EcsdFieldOffset.PRODUCT_STATE_AWARENESS_ENABLEMENT]));
                        }

                        if (PsaModeFlag == PsaMode.PsaModeManual)
                        {
                            // In Manual mode bit 5 of eCSD[17] must be clear, and eCSD[133] must
                            // read exactly 0x01.
                            if ((_emmcEcsd.EcsdTempData[ (int) EcsdFieldOffset.PRODUCT_STATE_AWARENESS_ENABLEMENT] &
                                0x20) !=
                                0x00)
                            {
                                throw new ViperExceptions.ViperException(ErrorCodes.ReadFromFlashFailure,
                                    string.Format(
                                        "eCSD[17] - Bit5: PSA mode bit is not set to '0' - from eMMC {0}",
                                        _emmcEcsd.EcsdTempData[
                                            (int) EcsdFieldOffset.PRODUCT_STATE_AWARENESS_ENABLEMENT]));
                            }

                            if (_emmcEcsd.EcsdTempData[(int) EcsdFieldOffset.PRODUCT_STATE_AWARENESS] !=
                                (byte) Ecsd17ManualUserModeSupportedMask)
                            {
                                throw new ViperExceptions.ViperException(ErrorCodes.ReadFromFlashFailure,
                                    string.Format(
                                        "eCSD[133]: PSA status is not set to '0x01' - from eMMC {0}",
                                        _emmcEcsd.EcsdTempData[(int) EcsdFieldOffset.PRODUCT_STATE_AWARENESS]));
                            }
                        }
                        else
                        {
                            // For the other mode eCSD[133] must read 0x03, the sum of both masks.
                            if ((_emmcEcsd.EcsdTempData[ (int) EcsdFieldOffset.PRODUCT_STATE_AWARENESS] !=
                                (byte) (Ecsd17ManualUserModeSupportedMask + Ecsd17AutomaticUserModeSupportedMask)))
                            {
                                throw new ViperExceptions.ViperException(ErrorCodes.ReadFromFlashFailure,
                                    string.Format(
                                        "eCSD[133]: PSA status is not set to '0x03' - from eMMC {0}",
                                        _emmcEcsd.EcsdTempData[
                                            (int) EcsdFieldOffset.PRODUCT_STATE_AWARENESS]));
                            }
                        }


                        // Set only after every readback check has passed: 0x01 for Manual, 0x03
                        // otherwise.
                        _parms.PsaModeFlags = (PsaModeFlag == PsaMode.PsaModeManual) ? 
                            Ecsd17ManualUserModeSupportedMask : (Ecsd17ManualUserModeSupportedMask + Ecsd17AutomaticUserModeSupportedMask);

                        Logger.Info("DUT{0}: Set PSA Mode Flasg set to 0x{1:X}",
                            _parms.DutId, _parms.PsaModeFlags);
                        break;

                    case EcsdJobOperation.Verify:
                        // Verify jobs send no commands; they only set the same flags a successful
                        // Program job would leave.
                        _parms.PsaModeFlags = (PsaModeFlag == PsaMode.PsaModeManual) ? 
                            Ecsd17ManualUserModeSupportedMask : (Ecsd17ManualUserModeSupportedMask + Ecsd17AutomaticUserModeSupportedMask);

                        Logger.Info("DUT{0}: Verify Only - Set PSA Mode Flags set to 0x{1:X}",
                            _parms.DutId, _parms.PsaModeFlags);
                        break;
                    case EcsdJobOperation.Read:
                        // Only loading from a master device fills in the settings; other load
                        // types leave the configuration as it is.
                        if (_parms.LoadType == LoadOperationFlag.LoadFromMaster)
                        {
                            Logger.Info("   DUT{0} - Read PSA setting from Master: eCSD[17]=0x{1:X} - eCSD[133]=0x{2:X} ",
                                    _parms.DutId, _emmcEcsd.EcsdData[(int)EcsdFieldOffset.PRODUCT_STATE_AWARENESS_ENABLEMENT],
                                    _emmcEcsd.EcsdData[(int)EcsdFieldOffset.PRODUCT_STATE_AWARENESS]);

                            // Resets to disabled and Manual first, so any eCSD[133] value other
                            // than the one tested below leaves PSA off.
                            Enabled = false;
                            PsaEnablementFlag = PsaEnablement.PsaEnableOff;
                            PsaModeFlag = PsaMode.PsaModeManual;
                            // Only an eCSD[133] value equal to 0x02 turns the settings on; any
                            // other value, including 0x01, leaves them off.
                            if (_emmcEcsd.EcsdData[(int)EcsdFieldOffset.PRODUCT_STATE_AWARENESS] == 
                                Ecsd17AutomaticUserModeSupportedMask)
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
                        break;
                }
            }

        }

        /// <summary>
        /// Returns true when at least one entry was added to errors; entries are appended and never
        /// removed.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            bool foundError = false;

            //  This is just a general check to see if the user is trying to turn on PSA but has things set wrong.
            if (!Enabled)
            {
                // When the operation is off but bit 4 is requested, an informational entry of type
                // Reserved is added, yet the result still reports an error.
                if (PsaEnablementFlag == PsaEnablement.PsaEnableOn)
                {
                    errors.Add(new DriverValidationError(DriverValidationErrorType.Reserved,
                        "FYI: eCSD[17] - Bit4 feature is enabled, but "
                                + "'eCSD[17] - Product State Awareness Enablement' operation is not enabled."));
                    foundError = true;
                }
            }
            else
            {
                // When the operation is on, the bit 4 enable must be chosen as well.
                if (PsaEnablementFlag == PsaEnablement.PsaEnableOff)
                {
                    errors.Add(new DriverValidationError((int)EcsdFieldOffset.PRODUCT_STATE_AWARENESS_ENABLEMENT,
                        "ERROR: eCSD[17] PSA operation is enabled, but eCSD[17] - Bit 4 is not enabled. "
                                + "Enable eCSD[17] - Bit 4: PSE enable (E/R/W)."));
                    foundError = true;
                }

                // The limit is half the user pages, rounded down: with NumUserPages 0x1001 the
                // limit is 0x800, so a size of 0x801 is rejected and 0x800 passes.
                if (_psaDatasize > _parms.NumUserPages / 2)
                {
                    string msg = string.Format(
                        "ERROR: eCSD[22-18] PSA error - too much data has been added. Actual Image data (0x{0:X} sectors) is greater than the MAX_PRE_LOADING_DATA_SIZE (0x{1:X} sectors) ",
                        _psaDatasize, _parms.NumUserPages / 2);
                    errors.Add(new DriverValidationError((int)EcsdFieldOffset.PRODUCT_STATE_AWARENESS_ENABLEMENT, msg));
                    foundError = true;
                }
            }



            return foundError;
        }

        /// <summary>
        /// Adds nothing to errors and always reports no error.
        /// </summary>
        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        /// <summary>
        /// Always returns null; this operation supplies no data through this path.
        /// </summary>
        public byte[] GetData(byte[] dat)
        {
            return null;
        }

        /// <summary>
        /// Reads a request laid out as three little-endian 32-bit words: address in bytes 0-3,
        /// length in bytes 4-7 and data in bytes 8-11, so dat must hold at least 8 bytes, or 12
        /// bytes when the data word is read.
        /// </summary>
        public byte[] PutData(byte[] dat)
        {
            // The 4-byte reply stays all zero on success or for an address this operation ignores;
            // only byte 0 is ever changed.
            byte[] outbuf = new byte[4];


            long paddress = 0;
            for (uint i = 0; i < 4; i++)
            {
                paddress += (long)dat[i] << ((int)i * 8);
            }
            long lensel = 0;
            for (uint i = 0; i < 4; i++)
            {
                lensel += (long)dat[4 + i] << ((int)i * 8);
            }
            // Address 1 with length 0x0C stores the data word as the pre-loading size; address 1
            // with any other length sets reply byte 0 to 1 and leaves the size unchanged.
            if (paddress == 0x01)
            {
                if (lensel == 0x0C)
                {
                    long data = 0;
                    for (uint i = 0; i < 4; i++)
                    {
                        data += (long)dat[8 + i] << ((int)i * 8);
                    }
                    // Bytes {0x45, 0x23, 0x01, 0x00} at offset 8 give 0x00012345; the value goes
                    // straight into the field and skips Validate's limit check.
                    _psaDatasize = (uint)data;
                }
                else
                {
                    // Report that we couldn't handle this.
                    outbuf[0] = 0x01;
                }
            }

            return outbuf;
        }

        public string Get(string msg)
        {
            return null;
        }

        /// <summary>
        /// Either accepted command only sets Enabled to true and returns "ok"; any other text,
        /// including null, leaves the state unchanged.
        /// </summary>
        public string Put(string cmd)
        {
            string result = "unknown command";
            if ((cmd == "algo_read") || (cmd == "algo_lfm")) // lfm is what tests use
            {
                Enabled = true;
                result = "ok";
            }

            return result;
        }

        private readonly EmmcEcsdAndCo _emmcEcsd;

        EmmcParameters _parms;
        ISdApi _api;

        /// <summary>
        /// Sends CMD13 to the card at the stored RCA and reads bit 7 of the lowest response byte,
        /// which is the SWITCH_ERROR bit of the eMMC card status.
        /// </summary>
        private void CheckSwitchResponse()
        {
            SdResponse resp = _api.SendCommand(
                EmmcCommand.Cmd13SendStatus,
                _parms.Rca,
                SdResponseType.R1);

            // ResponseData[0] holds bits 7-0 of the status, as the log line below orders bytes 3
            // to 0 as bits 31 to 0.
            if ((resp.ResponseData[0] & 0x80) == 0x80)
            {
                Logger.Info("DUT{0} - Responce (31-0): {1:X}-{2:X}-{3:X}-{4:X}",
                    _parms.DutId,
                    resp.ResponseData[3], resp.ResponseData[2],
                    resp.ResponseData[1], resp.ResponseData[0]);
                throw new ViperExceptions.ViperException(ErrorCodes.ExternalToolError,
                    string.Format(
        "DUT{0}: CMD6/CMD13 - Previous Switch command failed.", _parms.DutId));
            }
        }

        /// <summary>
        /// Overwrites EcsdTempData and leaves EcsdData untouched, so the pre-setup checks in Run
        /// keep reading the earlier copy.
        /// </summary>
        private void ReadExtCsd()
        {
            _api.SendCommand(EmmcCommand.Cmd8SendExtCsd, SdResponseType.None);
            // Any failed transfer is reported as a timeout error, whatever caused it.
            if (_api.ReadDataEcsd(1, 512, _emmcEcsd.EcsdTempData, _parms.BusyTimeoutMs).Fail)
            {
                throw new ViperExceptions.ViperException(ErrorCodes.FtiConnectionError,
                    string.Format(
                        "DUT{0}: CMD8 - Read eCSD - Time out error.", _parms.DutId));
            }
            Logger.Info("DUT{0} - [17] Product State Awareness En.:      0x{1:X}",
                            _parms.DutId, _emmcEcsd.EcsdTempData[(int)EcsdFieldOffset.PRODUCT_STATE_AWARENESS_ENABLEMENT]);
            // The four bytes after eCSD[17] are logged from the highest offset down, so the value
            // prints most significant byte first.
            Logger.Info("DUT{0} - [21-18] Max Pre Loading Data Size:     0x{1:X}-{2:X}-{3:X}-{4:X}",
                            _parms.DutId,
                            _emmcEcsd.EcsdTempData[(int)EcsdFieldOffset.PRODUCT_STATE_AWARENESS_ENABLEMENT + 4],
                            _emmcEcsd.EcsdTempData[(int)EcsdFieldOffset.PRODUCT_STATE_AWARENESS_ENABLEMENT + 3],
                            _emmcEcsd.EcsdTempData[(int)EcsdFieldOffset.PRODUCT_STATE_AWARENESS_ENABLEMENT + 2],
                            _emmcEcsd.EcsdTempData[(int)EcsdFieldOffset.PRODUCT_STATE_AWARENESS_ENABLEMENT + 1]);
            // Logs the pre-loading size bytes at the offsets Run wrote, highest offset first, so
            // the printed value can be compared with the configured size.
            Logger.Info("DUT{0} - [25-22] Pre Loading Data Size:         0x{1:X}-{2:X}-{3:X}-{4:X}",
                            _parms.DutId,
                            _emmcEcsd.EcsdTempData[(int)EcsdFieldOffset.PSA_PRE_LOADING_DATA_SIZE + 3],
                            _emmcEcsd.EcsdTempData[(int)EcsdFieldOffset.PSA_PRE_LOADING_DATA_SIZE + 2],
                            _emmcEcsd.EcsdTempData[(int)EcsdFieldOffset.PSA_PRE_LOADING_DATA_SIZE + 1],
                            _emmcEcsd.EcsdTempData[(int)EcsdFieldOffset.PSA_PRE_LOADING_DATA_SIZE]);
            Logger.Info("DUT{0} - [133] Production State Awareness       0x{1:X}",
                            _parms.DutId, _emmcEcsd.EcsdTempData[(int)EcsdFieldOffset.PRODUCT_STATE_AWARENESS]);
        }
    }
}
