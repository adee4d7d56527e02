/*
 * Erases every in-use partition of an eMMC device under test with the CMD35/CMD36/CMD38 sequence.
 * The configured EraseMethod selects the erase argument, the step size and whether each range is
 * followed by a sanitize. Run skips read jobs, builds a seven-entry partition size table from the
 * cached eCSD bytes and checks the reported user size against the configured one. It may first
 * take the device out of PSA mode, which ends in a power-down, power-up and re-init through the
 * injected IRun steps. The erase helpers then set the erase group definition, select each
 * non-empty partition with CMD6, erase it and switch back to the user area before the next one,
 * throwing a ViperException on a busy-wait timeout or a switch error bit in the CMD13 status.
 */
using System;
using System.Collections.ObjectModel;
using AlgoFoundation;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using SdPhy;
using Viper = ViperExceptions.ViperException;

namespace eMMC
{
    /// <summary>
    /// Deletes all existing partitions
    /// </summary>
    [Serializable]
    public class EmmcAlgo500EraseOperationFull : IRun, IOperation
    {
        
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        /// <summary>
        /// CMD38 arguments passed to DoErase; SECURE only sets bit 31, and SANITIZE is the value
        /// given for the doSanitize flag rather than a command argument.
        /// </summary>
        private const uint ERASE = 0x00;
        private const uint TRIM = 0x01;
        private const uint DISCARD = 0x03;
        private const uint SECURE = 0x80000000;
        private const bool SANITIZE = true;

        /// <summary>
        /// Common eMMC parameters.
        /// </summary>
        private EmmcParameters parms;

        private readonly ISdApi _api;
        private readonly EmmcEcsdAndCo _EmmcEcsd;

        /// <summary>
        /// Per-partition sizes indexed 0..6 and rebuilt from the eCSD at the start of every Run;
        /// index 0 is the user area, and a zero entry makes the erase loops skip that index.
        /// </summary>
        private uint[] _partitionsSize;
        readonly IRun _powerDown;
        readonly IRun _powerUp;
        readonly IRun _initCard;


        /// <summary>
        /// Value from eCSD bytes 212..215, kept only for the size check in Run.
        /// </summary>
        private uint _usableUserPages = 0;

        /// <summary>
        /// Initializes a new instance.
        /// </summary>
        /// <param name="api">SD API instance.</param>
        /// <param name="parameters">EmmcParameters</param>
        /// <param name="emmcEcsd">EmmcEcsdAndCo</param>
        /// <param name="eraseMethod">Enum Erase Type</param>
        /// <param name="powerDown">Method to power down</param>
        /// <param name="powerUp">Method to power up</param>
        /// <param name="initCard">Method to initialize</param>
        public EmmcAlgo500EraseOperationFull(ISdApi api, 
                                        EmmcParameters parameters,
                                        EmmcEcsdAndCo emmcEcsd,
                                        EmmcEraseMethod eraseMethod,
                                        IRun powerDown, IRun powerUp, IRun initCard)
        {
            parms = parameters;
            _api = api;
            _EmmcEcsd = emmcEcsd;
            Enabled = true;
            EraseMethod = eraseMethod;
            
            _powerDown = powerDown;
            _powerUp = powerUp;
            _initCard = initCard;
            // Seven slots, so DoErase and SecureTrim can walk indices 0..6, matching the cases in
            // SelectPartition.
            _partitionsSize = new uint[7];

        }

        /// <summary>
        /// Erase Method to perform
        /// </summary>
        public EmmcEraseMethod EraseMethod { get; set; }

        public bool Optional => true;

        public bool Enabled { get; set; }

        public string Name => "Device Erase";

        public bool ModifiesDevice => true;

        public bool RunSerial => false;

        /// <summary>
        /// Runs the CMD38 command.
        /// </summary>
        /// <exception cref="Viper">Thrown when an error occurs executing the command.</exception>
        public void Run()
        {
            // Read jobs leave the device untouched, so none of the PSA resets or erases happen.
            if (parms.JobType == EcsdJobOperation.Read)
            {
                return;
            }
            Logger.Info("DUT{0}: E R A S E  all existing partitions - V3 Setup", parms.DutId);

            /// Set up the partition array from the eCSD data
            SetupPartitionSiteArray();

            // Little-endian 32-bit value from four eCSD bytes: bytes 0x00, 0x00, 0x10, 0x00 give
            // 0x00100000 = 1048576. SetupPartitionSiteArray puts the same value in
            // _partitionsSize[0].
            _usableUserPages = (uint)(_EmmcEcsd.EcsdData[212] +
                             (_EmmcEcsd.EcsdData[213] * 256) +
                             (_EmmcEcsd.EcsdData[214] * 65536) +
                             (_EmmcEcsd.EcsdData[215] * 16777216));
            {
                // A device reporting more than the configured NumUserPages stops the job before
                // any command is sent to it.
                if (_usableUserPages > parms.NumUserPages)
                {
                    throw new Viper(ErrorCodes.SizeError, $"User Size from device:'{_usableUserPages}' is larger than device size:'{parms.NumUserPages}'.");
                }
            }

            // In PSA mode, finish psa initialization before Reading from eCsd.
            //
            if (parms.ResetPsaCmd56)
                ResetPsaCmd56();
            
            // Read eCSD and check the power mode and set it back to normal power mode.
            //
            if ((_EmmcEcsd.EcsdData[133] != 0) ||
                (parms.ResetPsaMode))
                ResetPsaToNormal();

            // The low byte of EraseMethod chooses the erase kind, and the remaining bits become
            // the step passed to DoErase. A value of 0x1001 would give method 1 and step 0x1000 =
            // 4096, while a step of 0 erases each partition as one range.
            uint method = (uint)EraseMethod & 0xFF;
            uint step = (uint)EraseMethod & 0xFFFFFF00;

            // Cases 1 to 3 are plain erase, trim and discard, and 4 uses the SECURE argument.
            // Cases 6 to 8 repeat erase, trim and discard, each range followed by a sanitize.
            switch (method)
            {
                case 1:
                    DoErase(ERASE, step);
                    break;
                case 2:
                    DoErase(TRIM, step);
                    break;
                case 3:
                    DoErase(DISCARD, step);
                    break;
                case 4:
                    DoErase(SECURE, step);
                    break;

                // Secure trim always covers each partition as one range, so the step bits are not
                // used here.
                case 5:
                    SecureTrim();
                    break;

                case 7:
                    DoErase(TRIM, step, SANITIZE);
                    break;

                case 6:
                    DoErase(ERASE, step, SANITIZE);
                    break;

                case 8:
                    DoErase(DISCARD, step, SANITIZE);
                    break;

                // Any other value, including 0, erases nothing but still logs completion.
                default:
                    break;
            }

            Logger.Info("E R A S E   D O N E");
        }

        /// <summary>
        /// Validates the configuration option values.
        /// </summary>
        /// <param name="errors"></param>
        /// <returns></returns>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            // Returns false and adds nothing to errors.
            return false;
        }

        /// <summary>
        /// This driver does not have test support.
        /// </summary>
        /// <param name="errors"></param>
        /// <returns></returns>
        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        /// <summary>
        /// This driver does not get/put data.
        /// </summary>
        /// <param name="dat"></param>
        /// <returns></returns>
        public byte[] GetData(byte[] dat)
        {
            return null;
        }

        /// <summary>
        /// This driver does not get/put data.
        /// </summary>
        /// <param name="dat"></param>
        /// <returns></returns>
        public byte[] PutData(byte[] dat)
        {
            return null;
        }

        /// <summary>
        /// This driver does not get/put data.
        /// </summary>
        /// <param name="msg"></param>
        /// <returns></returns>
        public string Get(string msg)
        {
            return null;
        }

        /// <summary>
        /// Allows the MP_BURN driver to set this option for files
        /// that should not be programmed.
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns></returns>
        public string Put(string cmd)
        {
            // Only these two commands are recognised; they turn the operation off and answer "ok".
            // Any other string leaves Enabled unchanged.
            string res = "unknown command";
            if (cmd == "algo_read" || cmd == "algo_lfm")
            {
                Enabled = false;
                res = "ok";
            }
            return res;
        }

        /// <summary>
        /// Erases every partition in use, in steps of the given erase size.
        /// </summary>
        /// <param name="argument">CMD38 argument</param>
        /// <param name="eraseSize">Erase group increment, 0 erases each partition at once</param>
        /// <param name="doSanitize">Sanitize after each erase</param>
        private void DoErase(uint argument, uint eraseSize, bool doSanitize = false)
        {
            
            Console.WriteLine($"   --- >> Erase Method with Erase argument: 0x{argument:X8} - {doSanitize} << --- ");

            // The erase group definition switch is sent once per pass, before any partition is
            // selected and before the first CMD35.
            SetHighErasegroupDef();


            /// Process Partitions 1 thru 6 - partition[0].size = 0, if partition[0] is selected and not in use.
            /// 
            for (uint k = 0; k < 7; k++)
            {
                // Zero-size entries get no select, erase or return commands.
                if (_partitionsSize[k] != 0)
                {
                    // For k = 0, SelectPartition sends nothing, so the area currently selected is
                    // erased; other indices are switched in with CMD6.
                    SelectPartition(k);

                    uint eraseGroupStart = 0;

                    uint eraseGroupEnd = eraseSize;
                    uint eraseGroupIncrement = eraseSize;

                    // A step of zero means one range covering the whole partition: a size of 10000
                    // gives start 0, end 9999 and an increment of 10000, so the loop runs once.
                    if (eraseSize == 0)
                    {
                        eraseGroupEnd = _partitionsSize[k] - 1;
                        eraseGroupIncrement = _partitionsSize[k];
                    }
                    
                    // Max erase can erase more than number of usable pages
                    //
                    while (eraseGroupStart < _partitionsSize[k] - 1)
                    {
                        // The last range is clipped to the final address. With size 10000 and step
                        // 4096, the ranges are 0-4096, 4096-8192 and 8192-9999, and start 12288
                        // then ends the loop; neighbouring ranges share their boundary address.
                        if (eraseGroupEnd > (_partitionsSize[k] - 1))
                            eraseGroupEnd = _partitionsSize[k] - 1;

                        // A dot is printed for each range after the first, as progress output.
                        if (eraseGroupStart != 0)
                            Console.Write(".");
                        
                        //// CMD35 set erase group start end
                        parms.WriteCmd35StartEraseGroup(_api, eraseGroupStart);
                    
                        //// CMD36 set erase group end address.
                        parms.WriteCmd36EndEraseGroup(_api, eraseGroupEnd);
                       
                        //// Erase CMD38 erase command argument.
                        parms.WriteCmd38Erase(_api, argument);
                        // A true result from WaitForCardNotBusy is treated as a timeout; the
                        // method throws with the partition still selected.
                        if (_api.WaitForCardNotBusy(parms.EraseTimeoutMs))
                            throw new Viper(ErrorCodes.EraseTimeoutError, $"DUT{parms.DutId}: Trim Erase Time out error.");
                   
                        // With sanitize, each range is followed by a CMD6 sanitize, its own busy
                        // wait and a CMD13 status read whose return value is discarded.
                        if (doSanitize)
                        {
                            parms.WriteCmd6Sanitize(_api);
                            if (_api.WaitForCardNotBusy(parms.EraseTimeoutMs))
                                throw new Viper(ErrorCodes.EraseTimeoutError, $"DUT{parms.DutId}: Sanitize - Time out error.");
                            GetStatus(0x04);
                        }
                        // Start and end advance by the same increment, so each range keeps the
                        // width set before the loop until it is clipped.
                        eraseGroupStart += eraseGroupIncrement;
                        eraseGroupEnd += eraseGroupIncrement; 
                    }
                    // Switches back to the user area once the partition is done, so the next index
                    // is selected from the user area; k = 0 sends nothing.
                    ReturnToUserAreaFromSelectedPartition(k);
                }
            }
        }

        /// <summary>
        /// Reads the R1 status with CMD13 and takes bits 12..9, which are bits 4..1 of
        /// ResponseData[1], since ResponseData[0] holds bits 7..0. It returns true when that state
        /// differs from expectedStatus; on a match it logs the four status bytes and returns false.
        /// </summary>
        private bool GetStatus(byte expectedStatus)
        {
            var statusResponse = _api.SendCommand(EmmcCommand.Cmd13SendStatus, parms.Rca, SdPhy.SdResponseType.R1, false);
            int state = ((statusResponse.ResponseData[1] >> 1) & 0x0F);

            if (state != expectedStatus)
                return true;
            Console.WriteLine($"   DUT{parms.DutId} - CMD13 Stat (31-0): {statusResponse.ResponseData[3]:X} {statusResponse.ResponseData[2]:X} {statusResponse.ResponseData[1]:X} {statusResponse.ResponseData[0]:X} - STATE: {state}");
            return false;
        }
        /// <summary>
        /// Secure trim followed by discard on every partition in use.
        /// </summary>
        private void SecureTrim()
        {
            Console.WriteLine("   --- >> Erase Method: Secure Trim  << --- ");

            SetHighErasegroupDef();

            /// Process Partitions 1 thru 6 - partition[0].size = 0, if partition[0] is selected and not in use.
            /// 
            for (uint k = 0; k < 7; k++)
            {
                if (_partitionsSize[k] != 0)
                {
                    // Each non-empty partition gets two full-range CMD38 passes from 0 to size-1,
                    // each with its own busy wait, before the return to the user area.
                    SelectPartition(k);

                    //Erase
                    //// CMD35 set erase group start end
                    parms.WriteCmd35StartEraseGroup(_api, 0);

                    //// CMD36 set erase group end address.
                    parms.WriteCmd36EndEraseGroup(_api, _partitionsSize[k] - 1);

                    //// Secure Erase CMD38 erase command argument.
                    parms.WriteCmd38Erase(_api, 0x80000001);
                    if (_api.WaitForCardNotBusy(parms.EraseTimeoutMs))
                        throw new Viper(ErrorCodes.EraseTimeoutError, $"DUT{parms.DutId}: Secure Trim Time out error.");

                    // Discard
                    parms.WriteCmd35StartEraseGroup(_api, 0);

                    parms.WriteCmd36EndEraseGroup(_api, _partitionsSize[k] - 1);

                    // The second pass repeats CMD35 and CMD36 with the same range before its own
                    // CMD38, so its range is set again rather than carried over from the first
                    // pass.
                    parms.WriteCmd38Erase(_api, 0x80008000);
                    if (_api.WaitForCardNotBusy(parms.EraseTimeoutMs))
                        throw new Viper(ErrorCodes.EraseTimeoutError, $"DUT{parms.DutId}: Secure Trim Time out error.");

                    ReturnToUserAreaFromSelectedPartition(k);
                }
            }
        }

        /// <summary>
        /// Sends the CMD6 argument in cmdArg and waits up to BusyTimeoutMs. It then checks bit 7 of
        /// the low CMD13 status byte, treated here as a switch error, and logs all four status
        /// bytes before throwing.
        /// </summary>
        void SetHighErasegroupDef()
        {
            //Set access bits field ("Write bits")
            //              Index to high density ERASE_GROUP_DEF field
            uint cmdArg = 0x01AF0100;

            _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, cmdArg);
            if (_api.WaitForCardNotBusy(parms.BusyTimeoutMs))
                throw new Viper(ErrorCodes.TimeoutError, $"DUT{parms.DutId}: CMD6 - Set High-density earse group definition - Time out error.");

            var statusResponse = _api.SendCommand(EmmcCommand.Cmd13SendStatus, parms.Rca, SdPhy.SdResponseType.R1, false);
            if ((statusResponse.ResponseData[0] & 0x80) == 0x80)
            {
                Logger.Info($"   DUT{parms.DutId} - CMD13 Stat (31-0): {statusResponse.ResponseData[3]:X} {statusResponse.ResponseData[2]:X} {statusResponse.ResponseData[1]:X} {statusResponse.ResponseData[0]:X} ");

                throw new Viper(ErrorCodes.SwitchError, $"DUT{parms.DutId}: CMD6 - Switch error - Setting High-density earse group definition bit ");
            }
        }

        /// <summary>
        /// Performs the same CMD13 bit 7 check as the other switches, without logging the status
        /// bytes; it is used after the PSA-to-normal switch.
        /// </summary>
        void CheckSwitchResponse()
        {
            var statusResponse = _api.SendCommand(EmmcCommand.Cmd13SendStatus, parms.Rca, SdPhy.SdResponseType.R1, false);
            if ((statusResponse.ResponseData[0] & 0x80) == 0x80)
            {
                throw new Viper(ErrorCodes.Error, $"DUT{parms.DutId}: CMD6/CMD13 - Previous Switch command failed.");
            }
        }

        /// <summary>
        /// Runs the CMD56 exchange used when ResetPsaCmd56 is set. It sends CMD56 with argument 0
        /// at slow clock, writes a 512-byte block through the data FIFO and waits up to 60000 ms.
        /// It then sends CMD56 with argument 1 and reads a page back, whose first byte must equal
        /// the value written at block offset 0. On success the device is powered down, powered up
        /// and re-initialised.
        /// </summary>
        void ResetPsaCmd56()
        {
            var passwordBlock = new byte[512];
            // The clock is set to Slow here and is not restored in this method.
            _api.ClockSpeed = SdClock.Slow;
            var response = _api.SendCommand(EmmcCommand.Cmd56GenCmd, 0x0, SdPhy.SdResponseType.R1);
            if (response.Status != SdPhy.SdResponseStatus.Success)
            {
                throw new Viper(ErrorCodes.AccessError, $"DUT{parms.DutId}: CMD56 Failed to enter Mode: {parms.GetErrorCodeValue(response)} ");
            }

            /// Send Password (placeholder)
            passwordBlock[0] = 0x19;
            passwordBlock[4] = 0x00;
            passwordBlock[5] = 0x00;
            passwordBlock[6] = 0x00;
            passwordBlock[7] = 0x00;
            // Bytes not set above stay zero from the array allocation.
            _api.WriteDataFifo(passwordBlock);

            if (response.Status != SdPhy.SdResponseStatus.Success)
            {
                throw new Viper(ErrorCodes.AccessError, $"DUT{parms.DutId}: Send Password to enter Mode: {parms.GetErrorCodeValue(response)} ");
            }

            // 60 second timeout
            if (_api.WaitForCardNotBusy(60000))
                throw new Viper(ErrorCodes.TimeoutError, $"DUT{parms.DutId}: CMD6 - Set PSA mode - Time out error.");

            response = _api.SendCommand(EmmcCommand.Cmd56GenCmd, 0x1, SdPhy.SdResponseType.R1);
            _api.ReadPageWithFifo(out var tempBuffer);
            Logger.Info($"DUT{parms.DutId} GC Status: 0x{tempBuffer[0]:X2} 0x{tempBuffer[3]:X2}  ");
            if (tempBuffer[0] != 0x19)
            {
                throw new Viper(ErrorCodes.AccessError, $"DUT{parms.DutId}: CMD56 Failed to enter Mode: 0x{tempBuffer[0]:X2}-{tempBuffer[3]:X2}");
            }

            // need to cycle power and reinit
            _powerDown.Run();
            // Power-up and card init follow power-down in this order; the eCSD bytes in _EmmcEcsd
            // are not reread here.
            _powerUp.Run();
            _initCard.Run();
        }

        /// <summary>
        /// Writes eCSD[133] back to 0 with CMD6, which Run does when the cached byte is non-zero or
        /// ResetPsaMode is set. It checks the switch through CMD13, then cycles power and re-inits.
        /// Run calls it after SetupPartitionSiteArray, so the partition table comes from the eCSD
        /// held before the power cycle.
        /// </summary>
        void ResetPsaToNormal()
        {
            Logger.Info($"DUT{parms.DutId} - eCSD[133] - PSA (R/W/E) - Device is not in 'NORMAL(Field)' state - will reset device - current state eCSD[133]:{_EmmcEcsd.EcsdData[133]} ");
            uint cmdArg = 0x03850000;  // Return to normal power mode eCSD[133] = 0x00
            Logger.Info($"DUT{parms.DutId}: CMD6: Set PSA Mode to Normal - eCSD[133] = 0x00");
            _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, cmdArg);
            if (_api.WaitForCardNotBusy(parms.BusyTimeoutMs))
                throw new Viper(ErrorCodes.TimeoutError, $"DUT{parms.DutId}: CMD6 - Set PSA mode - Time out error.");

            CheckSwitchResponse();

            Logger.Info($"DUT{parms.DutId} Reset PSA complete - Cycle Power ");
            _powerDown.Run();
            _powerUp.Run();
            _initCard.Run();
        }

        /// <summary>
        /// Fills _partitionsSize from the cached eCSD. Index 0 takes the 32-bit value from bytes
        /// 212..215, and indices 1 and 2 take byte 226 times 256. Indices 3..6 each take a 24-bit
        /// little-endian value from three bytes (143..145, 146..148, 149..151, 152..154) times
        /// eraseGroupSize.
        /// </summary>
        private void SetupPartitionSiteArray()
        {
            // Compute erase group size
            uint eraseGroupSize = ((uint)_EmmcEcsd.EcsdData[221] * (uint)_EmmcEcsd.EcsdData[224] * 1024);
            /// Set up partition array sizes
            _partitionsSize[0] = (uint)(_EmmcEcsd.EcsdData[212] +
                             (_EmmcEcsd.EcsdData[213] * 256) +
                             (_EmmcEcsd.EcsdData[214] * 65536) +
                             (_EmmcEcsd.EcsdData[215] * 16777216));

            // Indices 1 and 2 always get the same size from one byte, so a zero byte skips both.
            _partitionsSize[1] = _EmmcEcsd.EcsdData[226] * 256u;
            _partitionsSize[2] = _EmmcEcsd.EcsdData[226] * 256u;
            _partitionsSize[3] = (uint)((_EmmcEcsd.EcsdData[143] + (_EmmcEcsd.EcsdData[144] * 256) + (_EmmcEcsd.EcsdData[145] * 65536))) * eraseGroupSize;
            _partitionsSize[4] = (uint)((_EmmcEcsd.EcsdData[146] + (_EmmcEcsd.EcsdData[147] * 256) + (_EmmcEcsd.EcsdData[148] * 65536))) * eraseGroupSize;
            _partitionsSize[5] = (uint)((_EmmcEcsd.EcsdData[149] + (_EmmcEcsd.EcsdData[150] * 256) + (_EmmcEcsd.EcsdData[151] * 65536))) * eraseGroupSize;
            _partitionsSize[6] = (uint)((_EmmcEcsd.EcsdData[152] + (_EmmcEcsd.EcsdData[153] * 256) + (_EmmcEcsd.EcsdData[154] * 65536))) * eraseGroupSize;
        }

        /// <summary>
        /// Maps indices 1..6 to fixed CMD6 arguments; 0 and any other value leave selectPartition
        /// at 0 and send nothing.
        /// </summary>
        private void SelectPartition(uint partNumber)
        {
            uint selectPartition = 0;
            switch (partNumber)
            {
                case 1:
                    selectPartition = 0x01B30100;
                    break;

                case 2:
                    selectPartition = 0x01B30200;
                    break;

                case 3:
                    selectPartition = 0x01B30400;
                    break;

                case 4:
                    selectPartition = 0x01B30500;
                    break;

                case 5:
                    selectPartition = 0x01B30600;
                    break;

                case 6:
                    selectPartition = 0x01B30700;
                    break;

                default:
                    break;
            }

            if (selectPartition != 0)
            {
                _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, selectPartition);

                var statusResponse = _api.SendCommand(EmmcCommand.Cmd13SendStatus, parms.Rca, SdPhy.SdResponseType.R1, false);
                // Bit 7 of the low status byte set means the switch failed; the message says the
                // partition might not be set up.
                if ((statusResponse.ResponseData[0] & 0x80) == 0x80)
                {
                    Logger.Info($"   DUT{parms.DutId} - CMD13 Stat (31-0): {statusResponse.ResponseData[3]:X} {statusResponse.ResponseData[2]:X} {statusResponse.ResponseData[1]:X} {statusResponse.ResponseData[0]:X} ");
                    var msg = $"DUT{parms.DutId}: CMD6 - Switch error - Selection Partiton:'{partNumber}' - This partition might not be setup ";
                    throw new Viper(ErrorCodes.SwitchError, msg);
                }


            }
        }

        /// <summary>
        /// Mirrors SelectPartition with a second table of CMD6 arguments for the same indices;
        /// index 0 sends nothing.
        /// </summary>
        private void ReturnToUserAreaFromSelectedPartition(uint partNumber)
        {
            uint returnPartition = 0;
            switch (partNumber)
            {
                case 1:
                    returnPartition = 0x02B30100;
                    break;

                case 2:
                    returnPartition = 0x02B30200;
                    break;

                case 3:
                    returnPartition = 0x02B30400;
                    break;

                case 4:
                    returnPartition = 0x02B30500;
                    break;

                case 5:
                    returnPartition = 0x02B30600;
                    break;

                case 6:
                    returnPartition = 0x02B30700;
                    break;

                default:
                    break;
            }

            if (returnPartition != 0)
            {
                _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, returnPartition);
                var statusResponse = _api.SendCommand(EmmcCommand.Cmd13SendStatus, parms.Rca, SdPhy.SdResponseType.R1, false);
                if ((statusResponse.ResponseData[0] & 0x80) == 0x80)
                {
                    Logger.Info($"   DUT{parms.DutId} - CMD13 Stat (31-0): {statusResponse.ResponseData[3]:X} {statusResponse.ResponseData[2]:X} {statusResponse.ResponseData[1]:X} {statusResponse.ResponseData[0]:X} ");
                    var msg = $"DUT{parms.DutId}: CMD6 - Switch error - Un-Select Partiton:'{partNumber}' - This partition might not be setup ";
                    throw new Viper(ErrorCodes.SwitchError, msg);
                }
            }

        }

    }

}
