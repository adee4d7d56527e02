using System;
using ViperExceptions;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using SdPhy;
using AlgoFoundation;

namespace eMMC
{
    /// <summary>
    /// Operation that defines how data is reset to the device.
    /// </summary>
    [Serializable]
    public class EmmcAlgo500EraseOperation
            : IRun
        {
            #region Fields
            /// <summary>
            /// The erase state is shared with the power and init operations that are passed in.
            /// _usableUserPages is only valid once Run has computed it.
            /// </summary>
            private EmmcParameters parms;
            ISdApi _api;
            EmmcEcsdAndCo _EmmcEcsd;
            IRun _powerDown;
            IRun _powerUp;
            IRun _initCard;

            uint _usableUserPages;
            #endregion Fields

            #region Properties
            /// <summary>
            /// Selected method of Erasing the device..
            /// </summary>
            [Configurable("Erase Methods", ConfigurationAccess.Write,
                 "Select the Type of Erase you would like to use.")]
            public EmmcEraseMethod EraseMethod { get; set; }

            /// <summary>
            /// optional attribute is true
            /// </summary>
            public bool Optional { get { return true; } }
            /// <summary>
            /// Enabled
            /// </summary>
            public bool Enabled { get; set; }
            /// <summary>
            /// Gets the name of the operation.
            /// </summary>
            public string Name { get { return "Device Erase"; } }
            /// <summary>
            /// Indicates that this algo modifies a device... device will need to be reset before test
            /// </summary>
            public bool ModifiesDevice
            {
                get { return true; }
            }
            /// <summary>
            /// Attribute to sequence the DUT runs serially.
            /// </summary>
            public bool RunSerial
            {
                get { return false; }
            }

            #endregion Properties

            #region Initialization
            /// <summary>
            ///Constructor
            /// </summary>
            public EmmcAlgo500EraseOperation(ISdApi api, EmmcParameters parameters, EmmcEcsdAndCo emmcEcsd, EmmcEraseMethod eraseMethod, IRun powerDown, IRun powerUp, IRun initCard )
            {
                this.parms = parameters;
                this._api = api;
                this._EmmcEcsd = emmcEcsd;

                Enabled = true;
                this.EraseMethod = eraseMethod;
                _powerDown = powerDown;
                _powerUp = powerUp;
                _initCard = initCard;
            }
            #endregion Initialization

            #region Methods
            /// <summary>
            /// Implement run step.
            ///   Get eCSD
            ///   Set user page value
            ///   Call specific 
            /// </summary>
            public void Run()
            {
                // possible T-pad test - return
                if (parms.JobType == EcsdJobOperation.Read)
                {
                    return;
                }

                Logger.Info("DUT{0}: E R A S E  the full chip ", parms.DutId );

                // get usable pages
                _usableUserPages = _EmmcEcsd.EcsdData[212] + (_EmmcEcsd.EcsdData[213] * 0x100u) + (_EmmcEcsd.EcsdData[214] * 0x10000u) + (_EmmcEcsd.EcsdData[215] * 0x1000000u);
                // The device must not report more sectors than the configured part. Otherwise the
                // erase ranges below could run past the size the job expects.
                if (_usableUserPages > parms.NumUserPages )
                {
                    throw new ViperException(ErrorCodes.DeviceMismatch, string.Format("User Size from device:'{0}' is larger than device size:'{1}'.", _usableUserPages, parms.NumUserPages));
                }

                // The part must leave its production state before erasing. After the reset, power
                // is cycled and the card is re-initialised, but EcsdData itself is not re-read
                // here.
                if (_EmmcEcsd.EcsdData[133] != 0)   //  EXT_CSD[133] - PSA state
                {
                    ResetPsaToNormal();
                }

                switch (EraseMethod)
                {
                    // DisplayOnly and Trim always fail. Any enum value not listed falls through
                    // without erasing, yet it still logs done.
                    case EmmcEraseMethod.DisplayOnly:
                    case EmmcEraseMethod.Trim:
                        throw new ViperException(ErrorCodes.DeviceMismatch, string.Format("Selected Method: {0} not implemented.", EraseMethod));
                    case EmmcEraseMethod.Trim_old:
                        Trim();
                        break;
                    case EmmcEraseMethod.SecureErase:
                        SecureErase();
                        break;
                    case EmmcEraseMethod.SecureTrim:
                        SecureTrim();
                        break;
                    case EmmcEraseMethod.TrimSanitize:
                        TrimSanitize();
                        break;
                    case EmmcEraseMethod.EraseSanitize:
                        EraseSanitize();
                        break;
                    case EmmcEraseMethod.DiscardSanitize:
                        DiscardSanitize();
                        break;
                }

                Logger.Info("E R A S E   D O N E");
            }

            /// <summary>
            /// This will test whether for valid config
            /// </summary>
            /// <param name="errors"></param>
            /// <returns></returns>
            public bool Validate(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
            {
                return false;
            }

            /// <summary>
            /// the Test implements a quick self-test - can be overridden by a derived Limit
            /// </summary>
            /// <param name="errors"></param>
            /// <returns></returns>
            public virtual bool Test(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
            {
                return false;
            }

            /// <summary>
            /// Implements IDataService.GetData()
            /// </summary>
            /// <param name="dat"></param>
            /// <returns></returns>
            public byte[] GetData(byte[] dat)
            {
                return null;
            }

            /// <summary>
            /// Implements IDataService.PutData()
            /// </summary>
            /// <param name="dat"></param>
            /// <returns></returns>
            public byte[] PutData(byte[] dat)
            {
                return null;
            }

            /// <summary>
            /// Implements IDataService.Get()
            /// </summary>
            /// <param name="msg"></param>
            /// <returns></returns>
            public string Get(string msg)
            {
                return null;
            }

            /// <summary>
            /// Implements IDataService.Put()
            /// </summary>
            /// <param name="cmd"></param>
            public string Put(string cmd)
            {
                string reply = "unknown command";
                if (cmd == "algo_read" || cmd == "algo_lfm")
                {
                    // These two commands only disable the erase. Any other command leaves Enabled
                    // unchanged and gets "unknown command".
                    Enabled = false;
                    reply = "ok";
                }

                return reply;
            }

            private void Trim()
            {
                //  Erase whole chip
                //  Method - Trim (old) CMD 35
                Console.WriteLine("   --- >> Erase Method: Trim  << --- ");

                uint startLba = 0;
                // Trim works in chunks of 0x100000 sectors, which is 512 MiB with 512-byte
                // sectors. The last chunk is clamped to the final sector. For example, with
                // 3000000 sectors the chunks are 0..1048575, 1048576..2097151 and
                // 2097152..2999999.
                uint endLba = 0x000fffff;  // 1048575
                uint arg;

                while (startLba < (_usableUserPages - 1))
                {
                    if (endLba > (_usableUserPages - 1))
                    {
                        endLba = _usableUserPages - 1;
                    }

                    Console.Write(".");

                    _api.SendCommand(EmmcCommand.Cmd35EraseGroupStart, startLba, SdResponseType.R1, false); // Step 1: CMD35 - erase group start - start sector 0x00000000
                    _api.SendCommand(EmmcCommand.Cmd36EraseGroupEnd, endLba, SdResponseType.R1, false); // Step 2: CMD36 - erase group end - end sector
                    // CMD38 argument 1 selects TRIM. Sector addresses are passed as they are, with
                    // no erase-group division.
                    arg = 0x00000001;
                    _api.SendCommand(EmmcCommand.Cmd38Erase, arg, SdResponseType.R1b, true); // Step 3: CMD38 - TRIM erase group with WP check
                    // A true result from WaitForCardNotBusy is treated as a timeout. Every erase
                    // and sanitize wait in this class follows the same rule.
                    if (_api.WaitForCardNotBusy(parms.EraseTimeoutMs))
                    {
                        throw new ViperException(ErrorCodes.EraseTimeout, string.Format("DUT{0}: Trim Erase Time out error.", parms.DutId));
                    }

                    startLba += 0x00100000;
                    endLba += 0x00100000;
                }
            }

            private void SecureErase()
            {
                Console.WriteLine("   --- >> Erase Method: Secure Erase << --- ");

                uint startLba = 0; // 0x00000000;
                // Secure erase works in chunks of 0x400000 sectors, which is 2 GiB. Each chunk is
                // addressed in erase groups of 0x400 sectors.
                uint endLba = 0x003fffff;  // 4194303
                uint arg;

                while (startLba < (_usableUserPages - 1))
                {
                    if (endLba > (_usableUserPages - 1))
                    {
                        endLba = _usableUserPages - 1;
                    }

                    Console.WriteLine("   ERASE 2GByte start at 0x{0:X} - 0x{1:X} ", startLba, endLba);
                    // Step 1: CMD35 - erase group start - start sector 0x00000000
                    _api.SendCommand(EmmcCommand.Cmd35EraseGroupStart, startLba / 0x400, SdResponseType.R1, false);
                    // Step 2: CMD36 - erase group end - end sector
                    _api.SendCommand(EmmcCommand.Cmd36EraseGroupEnd, (endLba +1) / 0x400 -1, SdResponseType.R1, false);
                    // Step 3: CMD38 - secure erase group (sends CMD18) with WP check - arg = 0x80000000
                    arg = 0x80000000;
                    _api.SendCommand(EmmcCommand.Cmd38Erase, arg, SdResponseType.R1b, true);
                    if (_api.WaitForCardNotBusy(parms.EraseTimeoutMs))
                    {
                        throw new ViperException(ErrorCodes.EraseTimeout, string.Format("DUT{0}: Secure Erase Time out error.", parms.DutId));
                    }

                    // Step 4: CMD35 - erase group start - start sector 0x00000000
                    arg = 0x80008000;
                    _api.SendCommand(EmmcCommand.Cmd35EraseGroupStart, startLba / 0x400, SdResponseType.R1, false);
                    // Step 5: CMD36 - erase group end - end sector
                    _api.SendCommand(EmmcCommand.Cmd36EraseGroupEnd, (endLba + 1) / 0x400 - 1, SdResponseType.R1, false);
                    // Step 6: CMD38 - secure erase group with WP check - arg = 0x80008000
                    _api.SendCommand(EmmcCommand.Cmd38Erase, arg, SdResponseType.R1b, true);
                    if (_api.WaitForCardNotBusy(parms.EraseTimeoutMs))
                    {
                        throw new ViperException(ErrorCodes.EraseTimeout, string.Format("DUT{0}: Secure Erase Time out error.", parms.DutId));
                    }

                    startLba += 0x00400000;
                    endLba += 0x00400000;
                }
            }

            private void SecureTrim()
            {
                Console.WriteLine("   --- >> Erase Method: Secure Trim  << --- ");

                uint startLba = 0; // 0x00000000;
                // Secure trim uses sector addresses in 0x100000-sector chunks, like Trim. Each
                // chunk gets 0x80000001 and then the 0x80008000 purge step.
                uint endLba = 0x000fffff;  // 1048575

                uint arg;
                while ( startLba < (_usableUserPages-1))
                {
                    if (endLba > (_usableUserPages - 1))
                    {
                        endLba = _usableUserPages - 1;
                    }

                    Console.Write(".");
                    _api.SendCommand(EmmcCommand.Cmd35EraseGroupStart, startLba, SdResponseType.R1, false); // Step 1: CMD35 - erase group start - start sector 0x00000000
                    _api.SendCommand(EmmcCommand.Cmd36EraseGroupEnd, endLba, SdResponseType.R1, false); // Step 2: CMD36 - erase group end - end sector
                    arg = 0x80000001;
                    _api.SendCommand(EmmcCommand.Cmd38Erase, arg, SdResponseType.R1b, true); // Step 3: CMD38 - secure TRIM erase group with WP check
                    if (_api.WaitForCardNotBusy(parms.EraseTimeoutMs))
                    {
                        throw new ViperException(ErrorCodes.EraseTimeout, string.Format("DUT{0}: Secure Trim Time out error.", parms.DutId));
                    }

                    arg = 0x80008000;
                    _api.SendCommand(EmmcCommand.Cmd35EraseGroupStart, startLba, SdResponseType.R1, false); // Step 4: CMD35 - erase group start - start sector
                    _api.SendCommand(EmmcCommand.Cmd36EraseGroupEnd, endLba, SdResponseType.R1, false); // Step 5: CMD36 - erase group end - end sector
                    _api.SendCommand(EmmcCommand.Cmd38Erase, arg, SdResponseType.R1b, true); // Step 6: CMD38 - Sec-Erase
                    if (_api.WaitForCardNotBusy(parms.EraseTimeoutMs))
                    {
                        throw new ViperException(ErrorCodes.EraseTimeout, string.Format("DUT{0}: Secure Trim Time out error.", parms.DutId));
                    }

                    startLba += 0x00100000;
                    endLba   += 0x00100000;
                }

            }
            
            private void TrimSanitize()
            {
                Console.WriteLine("   --- >> Erase Method: Trim & Sanitize << --- ");

                uint startLba = 0x00000000;
                // TrimSanitize issues one trim over the whole user area with no chunking, followed
                // by a single sanitize.
                uint endLba = _usableUserPages - 1;  
                uint arg;

                // Step 1: CMD35 - erase group start - start sector
                Console.WriteLine(" TRIM start at 0x{0:X} - 0x{1:X} ", startLba, endLba);
                _api.SendCommand(EmmcCommand.Cmd35EraseGroupStart, startLba, SdResponseType.R1, false);

                // Step 2: CMD36 - erase group end - end sector
                _api.SendCommand(EmmcCommand.Cmd36EraseGroupEnd, endLba, SdResponseType.R1, false); 
                
                // Step 3: CMD38 - TRIM erase group with WP check
                arg = 0x00000001;
                _api.SendCommand(EmmcCommand.Cmd38Erase, arg, SdResponseType.R1b, true); 
                if (_api.WaitForCardNotBusy(parms.EraseTimeoutMs))
                {
                    throw new ViperException(ErrorCodes.EraseTimeout, string.Format("DUT{0}: Trim & Sanitize Step1 Time out error.", parms.DutId));
                }
                
                // Step 4: CMD6 - start sanitize - eCSD[165]
                arg = 0x03A5FF00;
                _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, arg, SdResponseType.R1b, true);
                if (_api.WaitForCardNotBusy(parms.EraseTimeoutMs))
                {
                    throw new ViperException(ErrorCodes.EraseTimeout, string.Format("DUT{0}: Trim & Sanitize Step2 Time out error.", parms.DutId));
                }
            }
                
            private void EraseSanitize()
            {
                Console.WriteLine("   --- >> Erase Method: Erase & Sanitize << --- ");

                uint startLba = 0x00000000;
                // EraseSanitize works in chunks of 0x800000 sectors, which is 4 GiB, converted to
                // groups of 1024 sectors. The first chunk covers groups 0..8191.
                uint endLba =  0x007fffff;  // 8388607
                uint arg;
                uint sectorsPerGroup = 1024;  // sectors per erase group


                while (startLba < (_usableUserPages - 1))
                {
                    if (endLba > (_usableUserPages- 1))
                    {
                        endLba = _usableUserPages - 1;
                    }
                    Console.Write(".");

                    // Step 1: CMD35 - erase group start - start sector 0x00000000
                    _api.SendCommand(EmmcCommand.Cmd35EraseGroupStart, startLba / sectorsPerGroup, SdResponseType.R1, false);
                    
                    // Step 2: CMD36 - erase group end - end sector
                    _api.SendCommand(EmmcCommand.Cmd36EraseGroupEnd, (endLba+1) / sectorsPerGroup - 1, SdResponseType.R1, false);
                    
                    // Step 3: CMD38 - erase group - arg = 0x00000000
                    arg = 0x00000000;
                    _api.SendCommand(EmmcCommand.Cmd38Erase, arg, SdResponseType.R1b, true);
                    if (_api.WaitForCardNotBusy(parms.EraseTimeoutMs))
                    {
                        throw new ViperException(ErrorCodes.EraseTimeout, string.Format("DUT{0}: Erase & Sanitize Step2 Time out error.", parms.DutId));
                    }
                    
                    // Step 4: CMD6 - start sanitize - eCSD[165]
                    arg = 0x03A5FF00;
                    _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, arg, SdResponseType.R1b, true);
                    if (_api.WaitForCardNotBusy(parms.EraseTimeoutMs))
                    {
                        throw new ViperException(ErrorCodes.EraseTimeout, string.Format("DUT{0}: Erase & Sanitize Step2 Time out error.", parms.DutId));
                    }

                    startLba += 0x00800000;  // sectors 8388608 -> 4096MB
                    endLba += 0x00800000;
                }
            }

            private void DiscardSanitize()
            {
                Console.WriteLine("   --- >> Erase Method: Discard & Sanitize << --- ");

                // Erase whole chip
                //  Method - Discard & Sanitize
                //  1)  CMD35 - erase group start - start sector, arg = 0
                //  2)  CMD36 - erase group end - end sector, arg = end lba
                //  3)  CMD38 - DISCARD erase group with WP check - arg = 0x00000003

                //  4)  CMD6 - start sanitize - arg = 0x03A5FF00

                uint startLba = 0; // 0x00000000;
                // Discard and sanitize covers the whole user area with a single sector range, the
                // same as TrimSanitize.
                uint endLba = _usableUserPages - 1;
                uint arg;


                // Step 1: CMD35 - erase group start - start sector 0x00000000
                SdResponse resp = _api.SendCommand(EmmcCommand.Cmd35EraseGroupStart, startLba, SdResponseType.R1, false);
                // The R1 status is only logged at each step. Errors from CMD35, CMD36 and CMD38 do
                // not stop the sequence; only the busy timeouts do.
                Console.WriteLine("   CMD35  Stat (31-0): {0:X} {1:X} {2:X} {3:X}", resp.ResponseData[3], resp.ResponseData[2], resp.ResponseData[1], resp.ResponseData[0]);

                // Step 2: CMD36 - erase group end - end sector
                resp = _api.SendCommand(EmmcCommand.Cmd36EraseGroupEnd, endLba, SdResponseType.R1, false);
                Console.WriteLine("   CMD36  Stat (31-0): {0:X} {1:X} {2:X} {3:X}", resp.ResponseData[3], resp.ResponseData[2], resp.ResponseData[1], resp.ResponseData[0]);

                // Step 3: CMD38 - DISCARD erase group with WP check - arg = 0x00000003
                arg = 0x00000003;
                resp = _api.SendCommand(EmmcCommand.Cmd38Erase, arg, SdResponseType.R1b, true); // with WP check
                Console.WriteLine("   CMD38  Stat (31-0): {0:X} {1:X} {2:X} {3:X}", resp.ResponseData[3], resp.ResponseData[2], resp.ResponseData[1], resp.ResponseData[0]);
                if (_api.WaitForCardNotBusy(parms.EraseTimeoutMs))
                {
                    throw new ViperException(ErrorCodes.EraseTimeout, string.Format("DUT{0}: Discard & Sanitize Step1 Time out error.", parms.DutId));
                }

                // Step 4: CMD6 - start sanitize - eCSD[165]
                arg = 0x03A5FF00;
                _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, arg, SdResponseType.R1b, true);
                if (_api.WaitForCardNotBusy(parms.EraseTimeoutMs))
                {
                    throw new ViperException(ErrorCodes.EraseTimeout, string.Format("DUT{0}: Discard & Sanitize Step2 Time out error.", parms.DutId));
                }
            }
            #endregion Methods

            /// <summary>
            /// Reads the card status and checks that the previous switch command succeeded
            /// </summary>
            private void CheckSwitchResponse()
            {
                //  CMD 13 - read status - check switch response
                SdResponse respStat = _api.SendCommand(EmmcCommand.Cmd13SendStatus, parms.Rca, SdResponseType.R1, false);
                // Bit 7 of the low status byte is the switch-error flag. It reflects the last
                // CMD6, so it must be read right after that switch.
                if ((respStat.ResponseData[0] & 0x80) == 0x80)
                {
                    throw new ViperException(ErrorCodes.WriteError, string.Format("DUT{0}: CMD6/CMD13 - Previous Switch command failed.", parms.DutId));
                }
            }

            /// <summary>
            /// Reset the device out of PSA mode to normal, then cycle the power
            /// </summary>
            private void ResetPsaToNormal()
            {
                Logger.Info("DUT{0} - eCSD[133] - PSA (R/W/E) - Device is not in 'NORMAL(Field)' state - will reset device - current state eCSD[133]:{1} ", parms.DutId, _EmmcEcsd.EcsdData[133]);

                //          CMD6 - swith function - to 'Field'
                uint cmdArg = 0x03850000;

                Logger.Info("DUT{0}: CMD6: Set PSA Mode to Normal - eCSD[133] = 0x00", parms.DutId);
                _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, cmdArg, SdResponseType.R1b, false);
                // Busy is awaited before CMD13. Otherwise the status could be read while the
                // switch is still in progress.
                if (_api.WaitForCardNotBusy(parms.BusyTimeoutMs))
                {
                    throw new ViperException(ErrorCodes.EraseError, string.Format("DUT{0}: CMD6 - Set PSA mode - Time out error.", parms.DutId));
                }
                
                CheckSwitchResponse();

                // cycle the power
                Logger.Info("DUT{0} Reset PSA complete - Cycle Power ", parms.DutId);
                // The new state only takes effect after a power cycle. Init brings the card back
                // to a state where it accepts the erase commands.
                _powerDown.Run();
                _powerUp.Run();
                _initCard.Run();
            }
        #region Logging

        /// <summary>
        /// Logger to record detail test output for debugging.
        /// </summary>
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        #endregion Logging
    }

}
