/*
 * Configures and checks the Product State Awareness (PSA) fields of an eMMC device's extended CSD
 * register: the enable and mode bits in byte 17, the pre-loading size in bytes 22 to 25 and the
 * state in byte 133. The settings sit in properties exposed through Configurable attributes, and
 * can also come from PutData, from Put, or from Run itself in a Read job that copies them from the
 * cached register. Validate checks those settings against each other and against the parameters'
 * maximum pre-load size. In a Program job, Run checks the cached register and then sends a series
 * of CMD6 switch commands. Each switch is followed by a busy wait and a CMD13 status check, and
 * afterwards Run reads the register back with CMD8 and compares it with what was written. Program
 * and Verify jobs leave 0x01 or 0x03 in the shared parameters' PsaModeFlags, while Simulate skips
 * all of Run.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using AlgoFoundation;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using eMMC;
using Sd;
using SdPhy;
using ViperExceptions;

namespace Emmc500
{
    /// <summary>
    /// Holds the PSA settings for one device and applies them through the ISdApi given at
    /// construction. The instance fields carry the chosen size and the enforcement option between
    /// PutData, Validate and Run.
    /// </summary>
    [Serializable]
    public class EmmcAlgo500ProductStateAwarenessOperation : IRun, IOperation
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        #region Constructors

        /// <summary>
        /// Bit 0 of the cached eCSD[17] must be set before a Program job accepts manual mode.
        /// </summary>
        private const Byte Ecsd17ManualUserModeSupportedMask  = 0x01;
        /// <summary>
        /// Bit 1 of the cached eCSD[17] must be set before a Program job accepts automatic mode.
        /// </summary>
        private const Byte Ecsd17AutomaticUserModeSupportedMask = 0x02;

        private ISdApi _api;
        /// <summary>
        /// Run reads Simulate, JobType, Rca, BusyTimeoutMs and LoadType from this object and writes
        /// PsaModeFlags back into it.
        /// </summary>
        private EmmcParameters _parms;                             // Algo interface parameters (input params)                   
        /// <summary>
        /// EcsdData is the register image taken before this operation and is only read here.
        /// EcsdTempData is overwritten by ReadExtCsd with the device's state after programming.
        /// </summary>
        private readonly EmmcEcsdAndCo _emmcEcsd;
        /// <summary>
        /// Requested PRE_LOADING_DATA_SIZE, set through PsaDataSize or PutData. Zero is the initial
        /// value; Validate reports it and a Program job rejects it.
        /// </summary>
        private UInt32 _psaDatasize;
        /// <summary>
        /// When set, Validate adds an informational note if the operation is off but a size was
        /// given and the job process value is 0.
        /// </summary>
        private bool _enforcePsa;

        /// <summary>
        /// Enabled is left false, so the operation stays off until the configuration, Put, or a
        /// Read job turns it on.
        /// </summary>
        public EmmcAlgo500ProductStateAwarenessOperation(ISdApi api, EmmcParameters parms, EmmcEcsdAndCo emmcEcsd, bool enforcePsa = false)
        {
            _api = api;
            _parms = parms;
            _emmcEcsd = emmcEcsd;

            PsaEnablementFlag = PsaEnablement.PsaEnableOff;             // defaults
            PsaModeFlag = PsaMode.PsaModeManual;                     // Manual user mode on
            _enforcePsa = enforcePsa;
        }
        #endregion

        /// <summary>
        /// Sends CMD13 to the card at the parameters' RCA and throws if bit 7 of the first response
        /// byte is set. Run calls it after every CMD6, so a failed switch stops the sequence before
        /// the next write is sent.
        /// </summary>
        private void CheckSwitchResponse()
        {
            var response = _api.SendCommand(EmmcCommand.Cmd13SendStatus, _parms.Rca, SdResponseType.R1, false);
            // Check if card is busy
            if ((response.ResponseData[0] & 0x80) == 0x80)
            {
                throw new ViperException(ErrorCodes.InvalidResult, $"DUT{_parms.DutId}: CMD6/CMD13 - Previous Switch command failed.");
            }
        }

        /// <summary>
        /// Reads eCSD register
        /// </summary>
        private void ReadExtCsd()
        {
            //  Issue Command 8 (Send extended Csd)
            _api.SendCommand(EmmcCommand.Cmd8SendExtCsd, SdResponseType.None, false); 


            // Read Transfer
            var transfer = _api.ReadDataEcsd(1, 512, _emmcEcsd.EcsdTempData, _parms.BusyTimeoutMs);
            // Only the transfer's Fail flag is checked, and any failure is reported as a timeout.
            if (transfer.Fail)
            {
                throw new ViperException(ErrorCodes.TimeoutError, $"DUT{_parms.DutId}: CMD8 - Read eCSD - Time out error.");
            }
            // These are the bytes that Run compares after programming. The multi-byte fields are
            // printed most significant byte first, because eCSD[22] holds the lowest byte.
            Logger.Info($"DUT{_parms.DutId} - [17] Product State Awareness En.:      0x{_emmcEcsd.EcsdTempData[17]:X}");
            Logger.Info($"DUT{_parms.DutId} - [21-18] Max Pre Loading Data Size:     0x{_emmcEcsd.EcsdTempData[21]:X}-{_emmcEcsd.EcsdTempData[20]:X}-{_emmcEcsd.EcsdTempData[19]:X}-{_emmcEcsd.EcsdTempData[18]:X}");
            Logger.Info($"DUT{_parms.DutId} - [25-22] Pre Loading Data Size:         0x{_emmcEcsd.EcsdTempData[25]:X}-{_emmcEcsd.EcsdTempData[24]:X}-{_emmcEcsd.EcsdTempData[23]:X}-{_emmcEcsd.EcsdTempData[22]:X}");
            Logger.Info($"DUT{_parms.DutId} - [133] Production State Awareness       0x{_emmcEcsd.EcsdTempData[133]:X}");

        }
        //--------------------------------------------------------
        /// <summary>
        ///  Operation name to appear in the GUI algorithm configuration
        /// </summary>
        public string Name =>
            "eCSD[17] - Product State Awareness Enablement";

//---------------------------
        /// <summary>
        /// Optional Operation. Can be skipped by the user by not checking the box.
        /// </summary>
        public bool Optional => true; // this Algo is an Optional Algo

        public bool ModifiesDevice => true;

        public bool RunSerial => true;

//---------------------------
        /// <summary>
        /// Enables or disables the operation.
        /// </summary>
        [Configurable("eCSD[17] - Product State Awareness Enablement - Enable", ConfigurationAccess.ReadWriteAlways, "To enable or disable the operation on eCSD[17]")]
        public bool Enabled { get; set; }

        /// <summary>
        /// Get & Sets mode of the Psa Enablement bit
        /// </summary>
        [Configurable("eCSD[17] - Bit 4: PSA enable (E/R/W)", ConfigurationAccess.ReadWritePreTest, "Enablement for PSA - Product State Awareness")]
        public PsaEnablement PsaEnablementFlag { set; get; }

        /// <summary>
        /// Get & Sets mode of the Psa mode bit
        /// </summary>
        [Configurable("eCSD[17] - Bit 5: PSA Mode (E/R/W)", ConfigurationAccess.ReadWritePreTest, "Mode selection for PSA - Manual or Automatic mode")]
        public PsaMode PsaModeFlag { set; get; }


        /// <summary>
        /// Get & Sets PRE_LOADING_DATA_SIZE Value
        /// </summary>
        [Configurable("eCSD[25:22]: PreLoading Data Size (E/R/W_P)", ConfigurationAccess.ReadWriteOnly,
            presentationType: ConfigurationPresentation.Hexadecimal,
            description: "PSA PRE LOADING DATA SIZE")]
        public UInt32 PsaDataSize
        { get => _psaDatasize; set => _psaDatasize = value; }


//---------------------------
        /// <summary>
        /// This deploys the operation that has been chosen
        /// </summary>
        public void Run()
        {
            // Simulation skips everything, including the reset of PsaModeFlags, so the flags keep
            // whatever value they already had.
            if (_parms.Simulate == false)
            {
                // Cleared first, so a Program job that throws part way leaves 0 rather than an old
                // mode value. Disabled, Read and unrecognised jobs also end with 0.
                _parms.PsaModeFlags = 0;

                var data = new byte[4];
                byte index;

                // Splits the size into little-endian bytes. For example, 0x00012345 gives data =
                // {0x45, 0x23, 0x01, 0x00}, and data[i] later goes to eCSD[22 + i].
                for (index = 0; index < 4; index++)
                    data[index] = (byte)(this._psaDatasize >> (8 * index) & 0xFF);

                switch (_parms.JobType)
                {
                    // A Program job changes the device. It checks the cached register, writes the
                    // register with CMD6, then compares a fresh readback. Any failing step throws
                    // and leaves the switches that already succeeded in place.
                    case EcsdJobOperation.Program:
                        Console.WriteLine("DUT{0}   PSA  - Setup, Size: 0x{1:X} ", _parms.DutId, _psaDatasize);

                        Logger.Info(
                            "DUT{0}   PSA - Setup for Programming and Verify - Amount of pages for PSA:{1:X}-{2:X}-{3:X}-{4:X}",
                            _parms.DutId, data[3], data[2], data[1], data[0]);

                        //Check to see if the given PSA data size is valid
                        if (_psaDatasize == 0)
                        {
                            //Invalid PSA data size identified
                            throw new ViperException(ErrorCodes.NotAllowed,
                                $"DUT{_parms.DutId}: Invalid PSA data size - Size = 0x{_psaDatasize:X}");
                        }

                        //Check to see if manual or autmatic mode is selected, and if device supports selected mode.  Error if device does not have selected mode.
                        if ((PsaMode)PsaModeFlag == PsaMode.PsaModeManual &&
                            ((_emmcEcsd.EcsdData[17] & Ecsd17ManualUserModeSupportedMask) == 0))
                        {
                            // Reached when manual mode is chosen but bit 0 of the cached eCSD[17]
                            // is clear.
                            throw new ViperException(ErrorCodes.NotAllowed,
                                $"DUT{_parms.DutId} - eCSD[17] - PSA (R/W/E & R) - Device does not support selected 'Manual Mode' - from eMMC: eCSD[17]:{_emmcEcsd.EcsdData[17]}");
                        }

                        if (PsaModeFlag == PsaMode.PsaModeAutomatic &&
                           ((_emmcEcsd.EcsdData[17] & Ecsd17AutomaticUserModeSupportedMask) == 0))
                        {
                            // Reached when automatic mode is chosen but bit 1 of the cached
                            // eCSD[17] is clear.
                            throw new ViperException(ErrorCodes.NotAllowed,
                                $"DUT{_parms.DutId} - eCSD[17] - PSA (R/W/E & R) - Device does not support selected 'Automatic Mode' - from eMMC: eCSD[17]:{_emmcEcsd.EcsdData[17]}");
                        }

                        //Error if eCSD[133] is neither 0 nor 3
                        if ((_emmcEcsd.EcsdData[133] != 0) && (_emmcEcsd.EcsdData[133] != 3))
                        {
                            // State 3 passes, which is the same value written below for automatic
                            // mode, so a device already set to automatic can be set up again.
                            // States 1, 2 and above are rejected.
                            throw new ViperException(ErrorCodes.NotAllowed,
                                $"DUT{_parms.DutId} - eCSD[133] - PSA (R/W/E) - Device is not in 'NORMAL(Field)' state to begin PSA setup - state eCSD[133]:{_emmcEcsd.EcsdData[133]} ");
                        }


                        //Once error checking has passed, begin setup by switching PSA enablement bit
                        //CMD6 to enable PSA mode
                        Logger.Info("DUT{0}: CMD6: Enable PSA - eCSD[17] - Bit 4",
                            _parms.DutId);

                        // CMD6 argument layout: bits 25:24 give the access type, bits 23:16 the
                        // eCSD byte index and bits 15:8 the value, as the size loop builds
                        // explicitly. 0x01111000 is access 1 (set bits) on index 0x11 (17) with
                        // value 0x10, the bit 4 that the readback checks.
                        UInt32 arg = 0x01111000;

                        this._api.SendCommand(EmmcCommand.Cmd6SwitchFunc, arg, SdResponseType.R1b, false);
                        // A true result from WaitForCardNotBusy is treated as a timeout, and the
                        // status check runs only after the wait returns false.
                        if (this._api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
                        {
                            throw new ViperException(ErrorCodes.TimeoutError,
                                $"DUT{_parms.DutId}: CMD6 - Enable PSA mode - Time out error.");
                        }
                        CheckSwitchResponse();



                        //CMD6 to set Manual or Automatic Mode
                        if ((PsaMode)PsaModeFlag == PsaMode.PsaModeManual)
                        {
                            //manual
                            arg = 0x02112000;
                            // The manual argument 0x02112000 uses access 2 (clear bits) on index
                            // 17 with mask 0x20, which clears bit 5. The automatic argument
                            // 0x01112000 sets that bit instead.
                            Logger.Info("DUT{0}: CMD6: Set PSA Mode to Manual - eCSD[17] - Bit 5 = '0'",
                                _parms.DutId);
                        }

                        else
                        {
                            //auto
                            arg = 0x01112000;
                            Logger.Info("DUT{0}: CMD6: Set PSA Mode to Automatic - eCSD[17] - Bit 5 = '1'",
                                _parms.DutId);
                        }

                        this._api.SendCommand(EmmcCommand.Cmd6SwitchFunc, arg, SdResponseType.R1b, false);
                        if (this._api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
                        {
                            throw new ViperException(ErrorCodes.TimeoutError,
                                $"DUT{_parms.DutId}: CMD6 - Set PSA mode - Time out error.");
                        }
                        CheckSwitchResponse();

                        //CMD6 4 times to set pre loading data size
                        for (byte i = 0; i < 4; i++)
                        {
                            // Access 3 writes a whole byte. For i = 0 with data[0] = 0x45 the
                            // argument is 0x03000000 | 0x160000 | 0x4500 = 0x03164500, which
                            // writes 0x45 to eCSD[22].
                            arg = 0x3000000 | ((UInt32)(22 + i) << 16) | ((UInt32)(data[i]) << 8);
                            this._api.SendCommand(EmmcCommand.Cmd6SwitchFunc, arg, SdResponseType.R1b, true);
                            // These size writes and the state write pass true as the last
                            // SendCommand argument. They also wait five times the normal busy
                            // timeout.
                            if (this._api.WaitForCardNotBusy(_parms.BusyTimeoutMs * 5))
                            {
                                throw new ViperException(ErrorCodes.TimeoutError,
                                    $"DUT{_parms.DutId}: CMD6 - Set PSA mode Size - Time out error.");
                            }
                            CheckSwitchResponse();
                        }

                        //CMD6 to set PSA state
                        if ((PsaMode)PsaModeFlag == PsaMode.PsaModeManual)
                        {
                            //manual
                            arg = 0x03850100;
                            // 0x03850100 writes 0x01 to index 0x85 (133), and the automatic
                            // branch's 0x03850300 writes 0x03. These are the same values the
                            // readback expects and that PsaModeFlags receives.
                            Logger.Info("DUT{0}: CMD6: Set PSA Mode to Manual - eCSD[133] = 0x01",
                            _parms.DutId);
                        }

                        else
                        {
                            //auto
                            arg = 0x03850300;
                            Logger.Info("DUT{0}: CMD6: Set PSA Mode to Manual - eCSD[133] = 0x03",
                            _parms.DutId);
                        }

                        this._api.SendCommand(EmmcCommand.Cmd6SwitchFunc, arg, SdResponseType.R1b, true);
                        if (this._api.WaitForCardNotBusy(_parms.BusyTimeoutMs*5))
                        {
                            throw new ViperException(ErrorCodes.TimeoutError,
                                $"DUT{_parms.DutId}: CMD6 - Set PSA state - Time out error.");
                        }
                        CheckSwitchResponse();



                        //Verify PSA configuration (using ext_csd registers)
                        ReadExtCsd();

                        //Verify eCSD[17] - Bit 4
                        //Verify if PSA enablement bit is set
                        //0x10 = 0b0001_0000    eCSD[17] Bit 4 is '1'
                        if ((_emmcEcsd.EcsdTempData[17] & 0x10) != 0x10)
                        {
                            // EcsdTempData now holds the register just read. EcsdData is not
                            // refreshed here, so the cached copy still shows the state before
                            // programming.
                            throw new ViperException(ErrorCodes.CardErase,
                                $"eCSD[17] - Bit4: PSA enable bit is not set - from eMMC {_emmcEcsd.EcsdTempData[17]}");
                        }

                        // The expected bit 5 and state are chosen by the configured PsaModeFlag,
                        // not by what the device reports as supported.
                        if ((PsaMode)PsaModeFlag == PsaMode.PsaModeManual)
                        {
                            //If set to manual mode in Parms, verify...
                            //Verify if PSA operation is in user mode 0 (manual)
                            //0x20 = 0b0010_0000    eCSD[17] Bit 5 is '0'
                            if ((_emmcEcsd.EcsdTempData[17] & 0x20) != 0)
                            {
                                throw new ViperException(ErrorCodes.CardErase,
                                    $"eCSD[17] - Bit5: PSA mode bit is not set to '0' - from eMMC {_emmcEcsd.EcsdTempData[17]}");
                            }

                            //Verify PSA status (eCSD[133] = 01)
                            if (_emmcEcsd.EcsdTempData[133] != 0x01)
                            {
                                throw new ViperException(ErrorCodes.CardErase,
                                    $"eCSD[133]: PSA status is not set to '0x01' - from eMMC {_emmcEcsd.EcsdTempData[133]}");
                            }
                        }
                        else
                        {
                            //If set to auto mode, verify...
                            //Verify if PSA operation is in user mode 1 (automatic)
                            //0x20 = 0b0010_0000    eCSD[17] Bit 5 is '1'
                            if ((_emmcEcsd.EcsdTempData[17] & 0x20) != 0x20)
                            {
                                throw new ViperException(ErrorCodes.CardErase,
                                    $"eCSD[17] - Bit5: PSA mode bit is not set to '1' - from eMMC {_emmcEcsd.EcsdTempData[17]}");
                            }

                            //Verify PSA status (eCSD[133] = 03)
                            if (_emmcEcsd.EcsdTempData[133]!= 0x03)
                            {
                                throw new ViperException(ErrorCodes.CardErase,
                                    $"eCSD[133]: PSA status is not set to '0x03' - from eMMC {_emmcEcsd.EcsdTempData[133]}");
                            }
                        }

                        // Verify PRE_LOADING_DATA_SIZE equals to the requested data size
                        for (byte i = 0; i < 4; i++)
                        {
                            // All four bytes must match. With the 0x00012345 example, eCSD[22] to
                            // eCSD[25] must read 0x45, 0x23, 0x01 and 0x00.
                            if ((_emmcEcsd.EcsdTempData[22 + i]) != data[i])
                            {
                                throw new ViperException(ErrorCodes.CardErase,
                                    $"eCSD[25-22]: PRE_LOADING_DATA_SIZE error (R/W/E) Expected:{data[3]}-{data[2]}-{data[1]}-{data[0]} - from eMMC {_emmcEcsd.EcsdTempData[25]}-{_emmcEcsd.EcsdTempData[24]}-{_emmcEcsd.EcsdTempData[23]}-{_emmcEcsd.EcsdTempData[22]}");
                            }
                        }

                        // Reached only after every readback check has passed. The flag is 0x01 for
                        // manual and 0x03 for automatic, the same as the eCSD[133] value written.
                        _parms.PsaModeFlags = ((PsaMode)PsaModeFlag == PsaMode.PsaModeManual) ? 0x01 : 0x03;
                        Logger.Info("DUT{0}: Set PSA Mode Flasg set to 0x{1:X}",
                            _parms.DutId, _parms.PsaModeFlags);
                        break;

                    // A Verify job sends no commands. It only publishes the mode flag from the
                    // configured PsaModeFlag, with the same 0x01/0x03 mapping as Program.
                    case EcsdJobOperation.Verify:
                        _parms.PsaModeFlags = ((PsaMode)PsaModeFlag == PsaMode.PsaModeManual) ? 0x01 : 0x03;
                        Logger.Info("DUT{0}: Verify Only - Set PSA Mode Flasg set to 0x{1:X}",
                            _parms.DutId, _parms.PsaModeFlags);
                        break;

                    case EcsdJobOperation.Disabled:
                        break;

                    // A Read job copies the settings from the cached register, and only when
                    // LoadType is LoadFromMaster. Other load types leave the properties as they
                    // are.
                    case EcsdJobOperation.Read:

                        if (_parms.LoadType == LoadOperationFlag.LoadFromMaster)
                        {
                            Logger.Info(
                                "   DUT{0} - Read PSA setting from Master: eCSD[17]=0x{1:X} - eCSD[133]=0x{2:X} ",
                                _parms.DutId, _emmcEcsd.EcsdData[17], _emmcEcsd.EcsdData[133]);

                            // Reset to defaults first, so a source without PSA leaves the
                            // operation off in manual mode.
                            Enabled = false;                                   // defaults
                            PsaEnablementFlag = PsaEnablement.PsaEnableOff;  // enable flag
                            PsaModeFlag = PsaMode.PsaModeManual;          //manual (default)

                            // Only states 0x02 and 0x03 count as enabled. Any other state,
                            // including 0 and 0x01, keeps the defaults set just above.
                            if (_emmcEcsd.EcsdData[133] == 0x02)
                            {
                                Logger.Info("   DUT{0} - PSA Manual Mode enabled ", _parms.DutId);
                                Enabled = true;                                // PSA enabled
                                PsaEnablementFlag = PsaEnablement.PsaEnableOn;        // enable flag
                                PsaModeFlag = PsaMode.PsaModeManual;              //manual
                            }
                            else if (_emmcEcsd.EcsdData[133] == 0x03)
                            {
                                Logger.Info("   DUT{0} - PSA Automatic Mode enabled ", _parms.DutId);
                                Enabled = true;                                // PSA enabled
                                PsaEnablementFlag = PsaEnablement.PsaEnableOn;        // enable flag
                                PsaModeFlag = PsaMode.PsaModeAutomatic;          //automatic
                            }
                            else
                            {
                                Logger.Info("   DUT{0} - PSA Mode NOT enabled ", _parms.DutId);
                            }
                        }
                        break;
                    default:
                        break;
                }
            }
        }
        

        /// <summary>
        /// This enum is used to hold PSA Enablement bit values
        /// </summary>
        public enum PsaEnablement
        {
            [Description("'0': Produktion State Awareness is disabled (default) ")]
            PsaEnableOff = 0x00,

            /// <summary>
            /// PsaEnableOn is 0x10, which is bit 4 of eCSD[17], the bit that the set-bits write and
            /// the readback use.
            /// </summary>
            [Description("'1': Produktion State Awareness is enabled")]
            PsaEnableOn = (0x1 << 4)
        };

        /// <summary>
        /// This enum is used to hold PSA mode bit values
        /// </summary>

        public enum PsaMode
        {
            [Description("'0': Manual Mode is selected (default) ")]
            PsaModeManual = 0x00,

            /// <summary>
            /// PsaModeAutomatic is 0x20, which is bit 5 of eCSD[17]. Manual is 0, meaning bit 5 is
            /// clear.
            /// </summary>
            [Description("0x1: Auto mode is enabled ")]
            PsaModeAutomatic = (0x1 << 5)
        };



        /// <summary>
        /// Returns true if any check that sets rv added an entry. The enforcement note is added
        /// without setting rv, so that note alone leaves the result false. The checks do not stop
        /// early, so several entries can be reported at once.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            bool rv = false;

            if (!Enabled)
            {
                // The job process value is read by casting BaseAlgoRef to BasicSdDriver and
                // converting its enum to int, and only the value 0 triggers the note.
                if (_enforcePsa && _psaDatasize != 0 && Convert.ToInt32(((BasicSdDriver)_parms.BaseAlgoRef).JobProcessEnum) == 0)
                {
                    errors.Add(new DriverValidationError(DriverValidationErrorType.Reserved, "INFO: eCSD[17] - This device requires Product State Awareness to be enabled."));
                }
                // With the operation off, flags that differ from their defaults are reported,
                // because Run will not apply them.
                if (PsaEnablementFlag == PsaEnablement.PsaEnableOn)
                {
                    errors.Add(new DriverValidationError(DriverValidationErrorType.Reserved, "FYI: eCSD[17] - Bit4 feature is enabled, but 'eCSD[17] - Product State Awareness Enablement' operation is not enabled."));
                    rv = true;
                }

                if (PsaModeFlag == PsaMode.PsaModeAutomatic)
                {
                    errors.Add(new DriverValidationError(DriverValidationErrorType.Reserved, "FYI: eCSD[17] - Bit5 feature is enabled, but 'eCSD[17] - Product State Awareness Enablement' operation is not enabled."));
                    rv = true;
                }
            }
            else
            {
                if (PsaEnablementFlag == PsaEnablement.PsaEnableOff) //0
                {
                    errors.Add(new DriverValidationError(DriverValidationError.PropertyName.Ecsd17PsaEnableDisableSelection, "ERROR: eCSD[17] PSA operation is enabled, but eCSD[17] - Bit 4 is not enabled. Enable eCSD[17] - Bit 4: PSE enable (E/R/W)."));
                    rv = true;
                }

                // Zero is the initial size, so a size must be entered or sent through PutData
                // before an enabled operation passes.
                if (_psaDatasize == 0)
                {                                       //default 0
                    string errorString = string.Format("ERROR: eCSD[22-18] PSA error - no data has been added. ");
                    errors.Add(new DriverValidationError(DriverValidationError.PropertyName.Ecsd17PsaEnableDisableSelection, errorString));
                    rv = true;
                }

                // Equal values pass. For example, a size of 0x2000 with a MaxPreLoadSize of 0x1000
                // fails.
                if (_psaDatasize > _parms.MaxPreLoadSize)
                {
                    string errorString = string.Format("ERROR: eCSD[22-18] PSA error - too much data has been added. Actual Image data (0x{0:X} sectors) is greater than the MAX_PRE_LOADING_DATA_SIZE (0x{1:X} sectors) ", _psaDatasize, _parms.MaxPreLoadSize);
                    errors.Add(new DriverValidationError(DriverValidationError.PropertyName.Ecsd17PsaEnableDisableSelection, errorString));
                    rv = true;
                }
            }
            return rv;
        }
        /// <summary>
        /// Always reports no error.
        /// </summary>
        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false; // or true if there is an error to report
        }


        /// <summary>
        /// Returns null for any input.
        /// </summary>
        public byte[] GetData(byte[] dat)
        {
            return null;
        }

        /// <summary>
        /// Decodes a little-endian message with the type in bytes 0-3, the length in bytes 4-7 and
        /// the value in bytes 8-11. Only type 1 with length 12 updates the size. Type 1 with any
        /// other length sets pass[0] to 1, and any other type is ignored with an all-zero reply.
        /// </summary>
        public byte[] PutData(byte[] dat)
        {
            var pass = new byte[4] { 0, 0, 0, 0 };
            long type = 0;
            long length = 0;
            long val = 0;

            // dat must hold at least 8 bytes for the header, and 12 when the value is read. For
            // example, 01 00 00 00 0C 00 00 00 00 20 00 00 sets the size to 0x2000.
            for (uint i = 0; i < 4; ++i) type |= (((long)dat[i]) << (int)i * 8);
            for (uint i = 0; i < 4; ++i) length |= (((long)dat[4 + i]) << (int)i * 8);
            if (type == 0x1) // int (32)
            {
                if (length == 12)
                {
                    for (uint i = 0; i < 4; ++i) val |= (((long)dat[8 + i]) << (int)i * 8);
                    // No range check is done here; zero and the MaxPreLoadSize limit are only
                    // caught by Validate.
                    this._psaDatasize = (UInt32)val;

                }
                else
                {
                    pass[0] = 1; // set error
                }
            }
            return pass;
        }
        /// <summary>
        /// Returns null for any message.
        /// </summary>
        public string Get(string msg)
        {
            return null;
        }

        /// <summary>
        /// Both accepted commands only set Enabled, and the settings themselves are filled later by
        /// Run in a Read job. Any other string leaves the state unchanged and returns "unknown
        /// command".
        /// </summary>
        public string Put(string cmd)
        {
            string reply = "unknown command";
            if (cmd == "algo_read" || cmd == "algo_lfm")
            {
                Enabled = true;
                reply = "ok";
            }
            return reply;
        }
    }

}
