/*
 * Handles the device's product state awareness (PSA) state register, eCSD[133], according to the
 * job type. Run consumes the PSA flags from the shared parameters by clearing them. For
 * programming it switches the state with CMD6, checks status with CMD13 and confirms the result
 * with a fresh eCSD read. For verification it re-reads eCSD and checks the state, and for a
 * load-from-master read it turns the operation on or off from the cached eCSD. Device reads go
 * into EcsdTempData, and this code never writes EcsdData.
 */
namespace Emmc500
{
    using AlgoFoundation;
    using ViperExceptions;
    using System;
    using System.Collections.ObjectModel;
    using DataIO.Logger;
    using DataIO.Viper.DriverInterface.Driver;
    using SdPhy;
    using eMMC;

    [Serializable]
    public class EmmcAlgo500PostProductStateAwarenessOperation : IRun, IOperation
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        private ISdApi _api;
        private EmmcParameters _parms;
        private readonly EmmcEcsdAndCo _emmcEcsd;
        /// <summary>
        /// Busy timeout in milliseconds for the switch wait; 0 means the parameters' BusyTimeoutMs
        /// is used instead.
        /// </summary>
        private int _timeout;

        public EmmcAlgo500PostProductStateAwarenessOperation(ISdApi api, EmmcParameters parms, EmmcEcsdAndCo emmcEcsd, int timeout = 0)
        {
            _api = api;
            _parms = parms;
            _emmcEcsd = emmcEcsd;
            // Enabled starts true. A load-from-master Read may later clear it, and Put may set it
            // again.
            Enabled = true;
            _timeout = timeout;
        }

        public bool Optional => false;

        [Configurable("eCSD[17] - Post Product State Awareness Operation - Enable", ConfigurationAccess.Mandatory | ConfigurationAccess.Edit | ConfigurationAccess.Advanced, "To enable or disable the operation on eCSD[17]")]
        public bool Enabled { get; set; }

        public string Name => "eCSD[17] - Post Product State Awareness Operation";

        public bool ModifiesDevice => true;

        public bool RunSerial => true;

        public void Run()
        {
            if (_parms.Simulate) return;

            // Only the low byte of the flags is used; for example, 0x103 gives 0x03. The parameter
            // is cleared before the zero test, so the flags are consumed by this Run, and a later
            // Run on the same parameters returns at the next line without acting.
            uint psaFlags = (uint)_parms.PsaModeFlags & 0xFF;
            _parms.PsaModeFlags = 0;

            if (psaFlags == 0) return; //Psa is OFF    

            switch (_parms.JobType)
            {
                #region Load_Operations
                // A disabled job does nothing, but the flags have already been cleared above.
                case EcsdJobOperation.Disabled:
                    break;
                #endregion Load_Operations

                #region Programming_Operations
                case EcsdJobOperation.Program:
                    Logger.Info("DUT{0}   PSA - Post Setup for Programming and Verify. PSA-Flash: 0x{1:X}", _parms.DutId, psaFlags);
                    #region Programming_Operations_Setup
                    // Programming accepts only 0x01 (switch the state by command) or 0x03 (no
                    // switch sent); any other non-zero value fails with BadInputs.
                    if (psaFlags != 0x01 && psaFlags != 0x03)
                    {
                        throw new ViperException(ErrorCodes.BadInputs, string.Format("DUT{0} - Invalid PSA Flag - should be 0x01 or 0x03 - Flag = 0x{1:X} ", _parms.DutId, psaFlags));
                    }
                    if (psaFlags == 0x01)//switch state to PRE_SOLDERING_POST_WRITES: eCSD[133] = 02h
                    {
                        // The CMD6 argument holds access byte 0x03 in bits 24..31, eCSD index 133
                        // in bits 16..23 and value 2 in bits 8..15, giving 0x03850200.
                        uint cmd = (0x03 << 24) | (133 << 16) | (2 << 8);
                        Logger.Info("DUT{0}: CMD6: Set PSA state to PRE_SOLDERING_POST_WRITES - eCSD[133] = 0x02", _parms.DutId); //Cmd6 sends eCSD[133] = 02h which is PSA_state (Table 111)
                        _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, cmd, SdResponseType.R1b, true);
                        // A true result from WaitForCardNotBusy is treated as a timeout here. A
                        // non-zero constructor timeout takes precedence over BusyTimeoutMs.
                        if (_api.WaitForCardNotBusy(_timeout == 0 ? _parms.BusyTimeoutMs : _timeout))
                        {
                            throw new ViperException(ErrorCodes.BlankCheckTimeout, string.Format("DUT{0}: CMD6 - Set PSA mode - Time out error.", _parms.DutId));
                        }
                        CheckSwitchResponse();
                    }
                    if (psaFlags == 0x03)
                    {
                        Logger.Info("DUT{0}: Nothing to do - device is in AUTO_PRE_SOLDERING state ", _parms.DutId);
                    }
                    // eCSD is re-read into EcsdTempData so the state written above is confirmed
                    // from the device.
                    ReadExtCsd();
                    // After programming, flag 0x01 expects the state 0x02 that was just written,
                    // while flag 0x03 expects 0x00 because no switch was sent.
                    if (psaFlags == 0x01)
                    {
                        if (_emmcEcsd.EcsdTempData[133] != 0x02)
                        {
                            throw new ViperException(ErrorCodes.EmmcVerifyFailed, string.Format("eCSD[133]: PSA state should be 0x02 - from eMMC {0}", _emmcEcsd.EcsdTempData[133]));
                        }
                    }
                    else //psaFlags = 0x03
                    {
                        if (_emmcEcsd.EcsdTempData[133] != 0x00)
                        {
                            throw new ViperException(ErrorCodes.EmmcVerifyFailed, string.Format("eCSD[133]: PSA state should be 0x00 - from eMMC {0}", _emmcEcsd.EcsdTempData[133]));
                        }
                    }
                    #endregion Programming_Operations_Setup
                    break;
                #endregion Programming_Operations

                #region VerifyOperations
                case EcsdJobOperation.Verify:
                    // The state is checked as the device holds it now.
                    ReadExtCsd();
                    // Verify does not validate the flag. 0x01 expects 0x02, and every other
                    // non-zero flag, including 0x03, expects 0x03 rather than the 0x00 required
                    // after programming.
                    if (psaFlags == 0x01)
                    {
                        if (_emmcEcsd.EcsdTempData[133] != 0x02)
                        {
                            throw new ViperException(ErrorCodes.EmmcVerifyFailed, string.Format("eCSD[133]: PSA state should be 0x02 - from eMMC {0}", _emmcEcsd.EcsdTempData[133]));
                        }
                    }
                    else //psaFlags = 0x03
                    {
                        if (_emmcEcsd.EcsdTempData[133] != 0x03)
                        {
                            throw new ViperException(ErrorCodes.EmmcVerifyFailed, string.Format("eCSD[133]: PSA state should be 0x03 - from eMMC {0}", _emmcEcsd.EcsdTempData[133]));
                        }
                    }
                    break;
                #endregion Verify_Operations

                case EcsdJobOperation.Read:
                    #region LoadFromMaster_Operations
                    // For a load-from-master read this turns the operation on or off according to
                    // the current eCSD[133] in EcsdData, not the temporary buffer.
                    if (_parms.LoadType == LoadOperationFlag.LoadFromMaster)
                    {
                        if (_emmcEcsd.EcsdData[133] != 0x00)
                        {
                            Logger.Info("   DUT{0} - PSA Post Operation - ENABLED ", _parms.DutId);
                            Enabled = true;
                        }
                        else
                        {
                            Logger.Info("   DUT{0} - PSA Post Operation - DISABLED ", _parms.DutId);
                            Enabled = false;
                        }
                    }
                    #endregion LoadFromMaster_Operations
                    break;

                #region Unknown_Operations
                default:
                    break;
                #endregion Unknown_Operations
            }
        }

        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public byte[] GetData(byte[] dat)
        {
            return null;
        }

        public byte[] PutData(byte[] dat)
        {
            return null;
        }

        public string Get(string msg)
        {
            return null;
        }

        /// <summary>
        /// The commands algo_read and algo_lfm re-enable the operation and answer ok. Anything else
        /// leaves Enabled unchanged and answers unknown command.
        /// </summary>
        public string Put(string cmd)
        {
            string ans = "unknown command";

            if (
                (cmd == "algo_read") ||
                (cmd == "algo_lfm")
                )
            {
                Enabled = true;

                ans = "ok";
            }

            return ans;
        }
        #region Private_methods
        /// <summary>
        /// Reads the card status with CMD13 at the parameters' Rca. If bit 0x80 of the first
        /// response byte is set, the preceding CMD6 is treated as failed and EmmcDeviceSwitchError
        /// is raised.
        /// </summary>
        private void CheckSwitchResponse()
        {
            byte status = _api.SendCommand(EmmcCommand.Cmd13SendStatus, _parms.Rca, SdResponseType.R1).ResponseData[0];
            if ((status & 0x80) == 0x80)
            {
                throw new ViperException(ErrorCodes.EmmcDeviceSwitchError, string.Format("DUT{0}: CMD6/CMD13 - Previous Switch command failed.", _parms.DutId));
            }
        }

        /// <summary>
        /// Sends CMD8 and reads one 512-byte block into EcsdTempData, overwriting it; a failed read
        /// raises BlankCheckTimeout. Multi-byte fields are logged highest index first, so
        /// eCSD[21..18] reads as a big-endian value.
        /// </summary>
        private void ReadExtCsd()
        {
            _api.SendCommand(EmmcCommand.Cmd8SendExtCsd, SdResponseType.None);
            if (_api.ReadDataEcsd(1, 512, _emmcEcsd.EcsdTempData, _parms.BusyTimeoutMs).Fail)
            {
                throw new ViperException(ErrorCodes.BlankCheckTimeout, string.Format("DUT{0}: CMD8 - Read eCSD - Time out error.", _parms.DutId));
            }
            Logger.Info("DUT{0} - [17] Product State Awareness En.:      0x{1:X}", _parms.DutId, _emmcEcsd.EcsdTempData[17]);
            Logger.Info("DUT{0} - [21-18] Max Pre Loading Data Size:     0x{1:X}-{2:X}-{3:X}-{4:X}", _parms.DutId, _emmcEcsd.EcsdTempData[21], _emmcEcsd.EcsdTempData[20], _emmcEcsd.EcsdTempData[19], _emmcEcsd.EcsdTempData[18]);
            Logger.Info("DUT{0} - [25-22] Pre Loading Data Size:         0x{1:X}-{2:X}-{3:X}-{4:X}", _parms.DutId, _emmcEcsd.EcsdTempData[25], _emmcEcsd.EcsdTempData[24], _emmcEcsd.EcsdTempData[23], _emmcEcsd.EcsdTempData[22]);
            Logger.Info("DUT{0} - [133] Production State Awareness       0x{1:X}", _parms.DutId, _emmcEcsd.EcsdTempData[133]);
        }
        #endregion Private_methods
    }
}
