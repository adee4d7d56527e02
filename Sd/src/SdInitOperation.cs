/*
 * Brings an SD card from reset to a selected, 4-bit, full-speed state and stores what it learns in
 * the shared SdParameters. Run drives a fixed sequence over ISdApi at the slow clock: reset,
 * interface-condition check, repeated CMD55/ACMD41 until the card is ready, then CID, RCA and CSD
 * reads, card select, bus-width change and an optional high-speed switch. Each step relies on the
 * state left by the one before, above all the Rca that GetRca stores and later steps pass as their
 * argument.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading;
using DataIO.Viper.DriverInterface.Driver;
using SdPhy;

namespace Sd
{
    [Serializable]
    public class SdInitOperation: IRun
    {
        readonly SdParameters _parameters;
        readonly ISdApi _api;
        /// <summary>
        /// Scratch space of 4096 bytes; HighSpeedMode reads the 64-byte switch status into it.
        /// </summary>
        readonly byte[] _buffer;
        /// <summary>
        /// When true, InitializeCard never accepts an ACMD41 response as ready. It polls until
        /// InitTimeoutMs runs out and then carries on without throwing.
        /// </summary>
        public bool FpgaBit31Issue { get; set; }

        public SdInitOperation(ISdApi api, SdParameters parameters)
        {
            _parameters = parameters;
            _api = api;
            FpgaBit31Issue = false;
            _buffer = new byte[4096];
        }

        /// <summary>
        /// The order follows the SD identification sequence: CMD2 only after ACMD41 completes, CMD3
        /// before anything needing the RCA, CSD in standby before select, and CMD6/ACMD6 only once
        /// selected. An exception from any step leaves the clock at Slow, since the configured
        /// speed is set only at the end.
        /// </summary>
        public void Run()
        {
            _api.ClockSpeed = SdClock.Slow;

            // Initialize card into SD Mode
            Thread.Sleep(1);
            _api.SendCommand(SdCommand.GoIdle, SdResponseType.None);

            // Issue voltage check and identify SD2.0 support
            CheckSd20Support();

            // Issue go to operation commands until card is initialized
            InitializeCard();

            // Retrieve Card ID number
            GetCid();

            // Retrieve CSD Registers, Card RCA, and re-retrieve CSD registers with RCA
            GetRca();

            // Select card
            SelectCard();

            // Change Bus to 4-bit
            ChangeTo4BitBus();

            // HighSpeedMode
            if(_parameters.ClockSpeed == SdClock.HighSpeed)
                HighSpeedMode();

            // Once ready, put card up to clock speed
            _api.ClockSpeed = _parameters.ClockSpeed;
        }

        /// <summary>
        /// CMD55 carries the RCA so the card treats the next command as application-specific; ACMD6
        /// argument 2 selects the 4-bit bus.
        /// </summary>
        void ChangeTo4BitBus()
        {
            _api.SendCommand(SdCommand.AppCmd, _parameters.Rca, SdResponseType.R1);
            _api.SendCommand(SdAppCommand.SetBusWidth, 0x2, SdResponseType.R1);
        }

        void HighSpeedMode()
        {
            // Bit 31 set makes the card switch rather than only check; function group 1 gets value
            // 1 (high speed) and the other groups F (no change).
            _api.SendCommand(SdCommand.SwitchFunc, 0x80fffff1, SdResponseType.R1);
            // The switch command returns a 64-byte status block that must be read off the data
            // lines before the next command.
            _api.ReadData(1, 64, _buffer, _parameters.BusyTimeoutMs);
        }

        void SelectCard()
        {
            // With R1b the card may hold the data line busy after answering, so the wait must
            // finish before the next command.
            _api.SendCommand(SdCommand.SelectCard, _parameters.Rca, SdResponseType.R1b);
            _api.WaitForCardNotBusy( _parameters.BusyTimeoutMs);
        }
    
        void GetCid()
        {
            // The argument is the current Rca, still the caller's value (0 by default) because
            // GetRca runs later.
            SdResponse res = _api.SendCommand(SdCommand.SendCid, _parameters.Rca, SdResponseType.R2);
            _parameters.Cid = res.ResponseData;
            // Bytes print from index 15 down to 0, so ResponseData[0] holds the lowest CID bits;
            // {16} is the DUT number.
            Console.WriteLine("   DUT{16} - CMD2  CID (127-0): {0:X} {1:X} {2:X} {3:X} {4:X} {5:X} {6:X} {7:X} {8:X} {9:X} {10:X} {11:X} {12:X} {13:X} {14:X} {15:X}", res.ResponseData[15], res.ResponseData[14], res.ResponseData[13], res.ResponseData[12], res.ResponseData[11], res.ResponseData[10], res.ResponseData[9], res.ResponseData[8], res.ResponseData[7], res.ResponseData[6], res.ResponseData[5], res.ResponseData[4], res.ResponseData[3], res.ResponseData[2], res.ResponseData[1], res.ResponseData[0],_parameters.DutId); 
        }

        void GetCsd()
        {
            SdResponse res = _api.SendCommand(SdCommand.SendCsd, _parameters.Rca, SdResponseType.R2);
            _parameters.Csd = res.ResponseData;
            Console.WriteLine("   DUT{16} - CMD9  CSD (127-0): {0:X} {1:X} {2:X} {3:X} {4:X} {5:X} {6:X} {7:X} {8:X} {9:X} {10:X} {11:X} {12:X} {13:X} {14:X} {15:X}", res.ResponseData[15], res.ResponseData[14], res.ResponseData[13], res.ResponseData[12], res.ResponseData[11], res.ResponseData[10], res.ResponseData[9], res.ResponseData[8], res.ResponseData[7], res.ResponseData[6], res.ResponseData[5], res.ResponseData[4], res.ResponseData[3], res.ResponseData[2], res.ResponseData[1], res.ResponseData[0],_parameters.DutId); 
        }

        void GetRca()
        {
            SdResponse res = _api.SendCommand(SdCommand.SendRca, SdResponseType.R6);
            // The new RCA is read little-endian from bytes 2 and 3 and moved to bits 31-16, where
            // addressed commands expect it; bytes 0x34 and 0x12 give 0x12340000.
            _parameters.Rca = (uint)(res.ResponseData[2] + (res.ResponseData[3] << 8)) << 16;

            // CSD is read here, addressed by the new RCA while the card is still in standby,
            // before SelectCard moves it on.
            SdResponse csdResponse = _api.SendCommand(SdCommand.SendCsd, _parameters.Rca, SdResponseType.R2);
            _parameters.Csd = csdResponse.ResponseData;
            Console.WriteLine("   DUT{16} - CMD9  CSD (127-0): {0:X} {1:X} {2:X} {3:X} {4:X} {5:X} {6:X} {7:X} {8:X} {9:X} {10:X} {11:X} {12:X} {13:X} {14:X} {15:X}", csdResponse.ResponseData[15], csdResponse.ResponseData[14], csdResponse.ResponseData[13], csdResponse.ResponseData[12], csdResponse.ResponseData[11], csdResponse.ResponseData[10], csdResponse.ResponseData[9], csdResponse.ResponseData[8], csdResponse.ResponseData[7], csdResponse.ResponseData[6], csdResponse.ResponseData[5], csdResponse.ResponseData[4], csdResponse.ResponseData[3], csdResponse.ResponseData[2], csdResponse.ResponseData[1], csdResponse.ResponseData[0],_parameters.DutId); 
        }

        void InitializeCard()
        {
            uint opcond = 0x00FC0000; // eliminate CCS and busy set - current implementation can't handle 2GB since CCS=1 is not implemented
            int tries = 0;
            bool ready = false;

            // 0x50FC0000 adds the HCS bit (30), letting the card report high capacity; SdHc here
            // is only the caller's request.
            if (_parameters.SdHc)
                opcond = 0x50FC0000;

            // The deadline is wall-clock time, so the number of tries depends on how long each
            // command pair takes; tries is only logged.
            var loopTimeout = DateTime.Now + TimeSpan.FromMilliseconds(_parameters.InitTimeoutMs);
            SdResponse res;
            do
            {
                
                tries++;
                _api.SendCommand(SdCommand.AppCmd, SdResponseType.R1, true);
                
                res = _api.SendCommand(SdAppCommand.SendOpCond, opcond, SdResponseType.R3, true);

                // If it is a response and got back good information then move on
                if (res.Status != SdResponseStatus.Timeout &&
                    res.ResponseData != null &&
                    FpgaBit31Issue == false &&
                    (res.ResponseData[3] & 0x80) != 0)
                {
                    // Byte 3 bit 7 is OCR bit 31, set once the card has finished powering up.
                    Console.WriteLine("   DUT{5} - ACMD41  OCR ( 31-0): {0:X}-{1:X}-{2:X}-{3:X} Cnt:{4:X}", res.ResponseData[3], res.ResponseData[2], res.ResponseData[1], res.ResponseData[0],tries,_parameters.DutId);
                    ready = true;
                    break;
                }
            } while (DateTime.Now <= loopTimeout);

            // Run does not catch this, so a card that never became ready stops the whole sequence.
            if (FpgaBit31Issue == false && !ready)
                throw new TimeoutException("Sd card timed out during initalize");

            // Bit 30 of the OCR (bit 6 of byte 3) reports a high-capacity card; SdHc is
            // overwritten with the card's answer (false when the last response had no data),
            // whatever value was passed in.
            if (res.ResponseData != null && (res.ResponseData[3] & 0x40) == 0x40)
                _parameters.SdHc = true;
            else
                _parameters.SdHc = false;
        }

        /// <summary>
        /// Sends CMD8 with voltage 1 and check pattern 0xAA; a card that echoes both back is
        /// treated as SD 2.0 or later.
        /// </summary>
        void CheckSd20Support()
        {
            uint supportedV = 0x000001AA;
            // Check SD2.0 support
            SdResponse checkResponse = _api.SendCommand(
                SdCommand.SendIfCond,
                supportedV,
                SdResponseType.R7,
                true);

            // No response means card didn't like voltage request
            if (checkResponse.Status == SdResponseStatus.Timeout)
            {
                _parameters.Sd20 = false;
                return;    
            }
            Console.WriteLine("   DUT{4} - SD20 check ( 31-0): {0:X}-{1:X}-{2:X}-{3:X}", checkResponse.ResponseData[3], checkResponse.ResponseData[2], checkResponse.ResponseData[1],checkResponse.ResponseData[0],_parameters.DutId);
            // Needs to match 0xAA for check pattern and voltage must be 1
            if (checkResponse.ResponseData.Length > 2 && checkResponse.ResponseData[0] == 0xAA && checkResponse.ResponseData[1] == 0x01)
            {
                _parameters.Sd20 = true;
                return;
            }
                
            // Any other answer, including a wrong pattern or too few bytes, counts as not SD 2.0.
            _parameters.Sd20 = false;
        }

        public bool Validate(Collection<DriverValidationError> errors)
        {
            return true;
        }

        public bool Optional { get { return false; } }

        private bool _enabled = true;
        public bool Enabled
        {
            get
            {
                return _enabled;
            }
            set
            {
                _enabled = value;
            }
        }

        public string Name
        {
           get { return "Initialize"; }
        }

        /// <summary>
        /// True because Run changes the card's state: RCA, selection, bus width and speed.
        /// </summary>
        public bool ModifiesDevice
        {
            get { return true; }
        }

        public bool RunSerial
        {
            get { return false; }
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

        public string Put(string cmd)
        {
            return null;
        }
    }
}
