// Stand-in for the device in the socket: a plain, memory-backed eMMC 5.0 device (or an SD card)
// behind ISdApi, built from a part description. It stores and returns data for real; no vendor
// state machines, no timing. The host puts each batch's data into it before a write or verify,
// as the real FPGA gets it from the platform.
namespace SdPhy
{
    /// <summary>The part a simulated card is built from.</summary>
    public class CardDescription
    {
        public bool IsEmmc { get; init; } = true;
        /// <summary>[0] manufacturer id (CID[127:120]), [2..7] product name (CID[103:56]).</summary>
        public byte[] ChipId { get; init; } = new byte[8];
        public long SectorCount { get; init; }
        /// <summary>Block (sector) addressing rather than byte addressing.</summary>
        public bool HighCapacity { get; init; } = true;
        /// <summary>ECSD[226], boot partition size in 128 KiB.</summary>
        public byte BootSizeMult { get; init; }
        /// <summary>ECSD[224], erase group size in 512 KiB.</summary>
        public byte HcEraseGroupSize { get; init; } = 1;
        /// <summary>ECSD[221], write-protect group size in erase groups.</summary>
        public byte HcWpGroupSize { get; init; } = 1;
        /// <summary>ECSD[159:157], in write-protect groups.</summary>
        public uint MaxEnhancedSizeMult { get; init; }
        /// <summary>ECSD[21:18], in sectors.</summary>
        public uint MaxPreLoadSize { get; init; }
        /// <summary>ECSD[192]; 7 is eMMC 5.0.</summary>
        public byte ExtCsdRev { get; init; } = 7;
        /// <summary>What erased memory reads as.</summary>
        public byte ErasedByte { get; init; } = 0xFF;
    }

    public class SimulatedCard : ISdApi
    {
        const int Idle = 0, Ready = 1, Ident = 2, Stby = 3, Tran = 4, Data = 5, Rcv = 6;
        const int SectorSize = 512;

        readonly CardDescription _part;
        readonly byte[] _cid = new byte[16];
        readonly byte[] _csd = new byte[16];
        readonly Dictionary<long, byte[]>[] _partitions = Enumerable.Range(0, 8).Select(_ => new Dictionary<long, byte[]>()).ToArray();

        bool _powered;
        bool _appCmd;
        int _state;
        ushort _rca;
        uint _errors;          // error bits reported by the next response, cleared once sent
        long _readSector, _writeSector, _eraseStart, _eraseEnd;
        byte[] _dataOut;       // a register or status block waiting to be read
        byte[] _hostData;      // the batch the host put into the bus
        byte[] _generalBlock = new byte[512];   // the CMD56 data block
        SdApiResponse _lastTransfer = new SdApiResponse();
        long _preLoaded;       // sectors written to the user area in automatic PSA mode

        public SimulatedCard(CardDescription part)
        {
            _part = part;
            _cid[15] = part.ChipId[0];
            for (int i = 2; i < 8 && i < part.ChipId.Length; i++)
            {
                _cid[14 - i] = part.ChipId[i];
            }
            _csd[15] = part.IsEmmc ? (byte)0xD0 : (byte)0x40;
            Ecsd[192] = part.ExtCsdRev;
            Ecsd[160] = 0x07;                 // partitioning and enhanced attribute supported
            Ecsd[16] = 0x30;                  // secure removal type: vendor defined
            Ecsd[17] = 0x03;                  // PSA: manual and automatic mode supported
            Ecsd[181] = part.ErasedByte == 0xFF ? (byte)1 : (byte)0;
            Ecsd[221] = part.HcWpGroupSize;
            Ecsd[224] = part.HcEraseGroupSize;
            Ecsd[226] = part.BootSizeMult;
            Ecsd[231] = 0x55;                 // sanitize, trim, secure erase supported
            PutLittleEndian(212, 4, (uint)part.SectorCount);
            PutLittleEndian(157, 3, part.MaxEnhancedSizeMult);
            PutLittleEndian(18, 4, part.MaxPreLoadSize);
        }

        /// <summary>The card's extended CSD register.</summary>
        public byte[] Ecsd { get; } = new byte[512];

        /// <summary>
        /// Clock speed, data mode and width are only stored here. Transfers take no time and act
        /// the same at any setting, while a real bus changes its speed and line use with them.
        /// </summary>
        public SdClock ClockSpeed { get; set; }
        public SdDataMode DataMode { get; set; }
        public SdDataWidth DataWidth { get; set; }
        public bool SimulateData { get; set; }

        /// <summary>The host puts the data of the next write or verify batch into the bus.</summary>
        public void PutHostData(byte[] data) => _hostData = data;

        /// <summary>Reads sectors of a partition (0 user, 1 and 2 boot, 4 to 7 general purpose), as the card holds them.</summary>
        public byte[] Peek(int partition, long sector, int count)
        {
            byte[] buffer = new byte[count * SectorSize];
            Transfer(partition, sector, buffer, count * SectorSize, false);
            return buffer;
        }

        /// <summary>Changes stored data behind the host's back, as a defective cell would.</summary>
        public void Poke(int partition, long sector, int offset, byte value) =>
            Sector(partition, sector, true)[offset] = value;

        #region commands

        public SdResponse SendCommand(byte cmd, SdResponseType type, bool writeOp = false) =>
            SendCommand(cmd, 0, type, writeOp);

        public SdResponse SendCommand(byte cmd, uint arg = 0, SdResponseType type = SdResponseType.R1, bool writeOp = false)
        {
            if (!_powered)
            {
                return new SdResponse { Status = SdResponseStatus.Timeout, ResponseData = new byte[type == SdResponseType.R2 ? 16 : 4] };
            }
            int stateBefore = _state;
            bool app = _appCmd;
            _appCmd = false;
            if (_state == Stby && !app && cmd is 6 or 8 or 17 or 18 or 24 or 25 or 35 or 36 or 38)
            {
                _errors |= 1u << 22;                        // ILLEGAL_COMMAND: the card is not selected
                return Status(stateBefore, app);
            }
            switch (cmd)
            {
                case 0:
                    _state = Idle;
                    _rca = 0;
                    Reset();
                    return Response(Array.Empty<byte>());
                case 1 when _part.IsEmmc:
                    _state = Ready;
                    return Ocr();
                case 41 when app && !_part.IsEmmc:
                    _state = Ready;
                    return Ocr();
                case 2:
                    _state = Ident;
                    return Response((byte[])_cid.Clone());
                case 3 when _part.IsEmmc:
                    _rca = (ushort)(arg >> 16);
                    _state = Stby;
                    break;
                case 3:
                    _rca = 1;
                    _state = Stby;
                    return Response(new byte[] { 0, (byte)(stateBefore << 1), (byte)_rca, (byte)(_rca >> 8) });
                case 6 when app:
                    break;                                  // SD: bus width
                case 6 when _part.IsEmmc:
                    Switch(arg);
                    break;
                // A real SD card's switch function status lists its supported functions and its
                // current limit. This stub gives 64 zero bytes.
                case 6:
                    _dataOut = new byte[64];                // SD: switch function status
                    break;
                case 7:
                    _state = arg >> 16 != 0 && arg >> 16 == _rca ? Tran : Stby;   // RCA 0 deselects
                    break;
                case 8 when _part.IsEmmc:
                    _dataOut = (byte[])Ecsd.Clone();
                    _state = Data;
                    break;
                case 8:
                    return Response(new byte[] { (byte)arg, (byte)((arg >> 8) & 0x0F), 0, 0 });
                case 9:
                    return Response((byte[])_csd.Clone());
                case 12:
                    _state = Tran;
                    break;
                case 17:
                case 18:
                    _readSector = Address(arg);
                    _state = Data;
                    break;
                case 24:
                case 25:
                    _writeSector = Address(arg);
                    _state = Rcv;
                    break;
                case 35:
                    _eraseStart = Address(arg);
                    break;
                case 36:
                    _eraseEnd = Address(arg);
                    break;
                case 38:
                    Erase(_eraseStart, _eraseEnd);
                    break;
                case 55:
                    _appCmd = true;
                    break;
                case 56 when (arg & 1) == 1:
                    _dataOut = (byte[])_generalBlock.Clone();
                    break;
                case 13:
                case 16:
                case 56:
                case 23:
                    break;
                default:
                    _errors |= 1u << 22;                    // ILLEGAL_COMMAND
                    break;
            }
            return Status(stateBefore, app);
        }

        /// <summary>
        /// A real card may answer CMD1 or ACMD41 with bit 31 clear several times until its power-up
        /// ends. This stub always reports power-up done (bit 31) on the first try, and sets bit 30
        /// for a high-capacity part.
        /// </summary>
        SdResponse Ocr()
        {
            byte busy = (byte)(0x80 | (_part.HighCapacity ? 0x40 : 0));
            return Response(new byte[] { 0x80, 0x80, 0xFF, busy });
        }

        SdResponse Status(int state, bool app)
        {
            uint status = _errors | (uint)state << 9 | 1u << 8 | (app ? 1u << 5 : 0);
            _errors = 0;
            return Response(BitConverter.GetBytes(status));
        }

        static SdResponse Response(byte[] data) => new SdResponse { Status = SdResponseStatus.Success, ResponseData = data };

        void Switch(uint arg)
        {
            int access = (int)(arg >> 24) & 3, index = (int)(arg >> 16) & 0xFF;
            byte value = (byte)(arg >> 8);
            if (index >= 192)
            {
                _errors |= 0x80;                            // SWITCH_ERROR: read-only field
                return;
            }
            if (index == 133)
            {
                _preLoaded = 0;
            }
            if (index == 165)
            {
                return;                                     // SANITIZE_START: what erases covered is blank already
            }
            Ecsd[index] = access switch
            {
                1 => (byte)(Ecsd[index] | value),
                2 => (byte)(Ecsd[index] & ~value),
                3 => value,
                _ => Ecsd[index],
            };
        }

        /// <summary>A power cycle or reset selects the user area and the default bus again.</summary>
        void Reset()
        {
            Ecsd[179] &= 0xF8;
            Ecsd[34] = 0;
            Ecsd[183] = 0;
            Ecsd[185] = 0;
        }

        long Address(uint arg)
        {
            long sector = _part.HighCapacity ? arg : arg / SectorSize;
            if (sector >= PartitionSectors(Ecsd[179] & 7))
            {
                _errors |= 1u << 31;                        // ADDRESS_OUT_OF_RANGE
            }
            return sector;
        }

        void Erase(long start, long end)
        {
            int partition = Ecsd[179] & 7;
            if (end < start || end >= PartitionSectors(partition))
            {
                _errors |= 1u << 27;                        // ERASE_PARAM
                return;
            }
            foreach (long sector in _partitions[partition].Keys.Where(s => s >= start && s <= end).ToList())
            {
                _partitions[partition].Remove(sector);
            }
        }

        #endregion

        #region data

        /// <summary>
        /// A real card stays busy for a while after a write, erase or switch. This stub is never
        /// busy while powered, so those waits never happen, and it always reports busy while
        /// powered off.
        /// </summary>
        public bool WaitForCardNotBusy(long timeoutMs) => !_powered;

        public SdApiResponse ReadData(long numberOfSlices, long sliceSize, byte[] buffer, long timeoutMs)
        {
            long length = numberOfSlices * sliceSize;
            if (_dataOut != null)
            {
                byte[] block = _dataOut;
                _dataOut = null;
                _state = Tran;
                Array.Copy(block, buffer, Math.Min(block.Length, length));
                return Result(block.Length != length, $"data block is {block.Length} bytes, {length} read");
            }
            bool ok = Transfer(Ecsd[179] & 7, _readSector, buffer, length, false);
            SdApiResponse result = Result(!ok, $"read past the end of the partition at sector 0x{_readSector:X}");
            _readSector += length / SectorSize;
            return result;
        }

        public SdApiResponse ReadDataEcsd(long numberOfSlices, long sliceSize, byte[] buffer, long timeoutMs) =>
            ReadData(numberOfSlices, sliceSize, buffer, timeoutMs);

        public void WriteDataFifo(byte[] data) => _generalBlock = (byte[])data.Clone();

        public SdApiRxFifoOp ReadPageWithFifo(out byte[] data)
        {
            data = new byte[512];
            return new SdApiRxFifoOp { Fail = ReadData(1, 512, data, 0).Fail };
        }

        public SdApiResponse BeginWriteData(long numberOfSlices, long pageSize)
        {
            long length = numberOfSlices * pageSize;
            bool ok = _hostData != null && _hostData.Length >= length && Transfer(Ecsd[179] & 7, _writeSector, _hostData, length, true);
            _lastTransfer = Result(!ok, $"ADDRESS_OUT_OF_RANGE or no data at sector 0x{_writeSector:X}");
            _writeSector += length / SectorSize;
            // Automatic PSA mode (eCSD[17] bits 5 and 4, eCSD[133] = 3) ends once the pre-loading
            // data size (eCSD[25:22]) has been written to the user area.
            if (ok && (Ecsd[179] & 7) == 0 && Ecsd[133] == 3 && (Ecsd[17] & 0x30) == 0x30
                && (_preLoaded += length / SectorSize) >= LittleEndian(22, 4))
            {
                Ecsd[133] = 0;
            }
            return _lastTransfer;
        }

        public SdApiResponse EndWriteData(long timeoutMs) => _lastTransfer;

        public SdApiResponse BeginVerifyData(long numberOfSlices, long pageSize, long sliceSize, long sliceOffset)
        {
            long length = numberOfSlices * pageSize;
            byte[] card = new byte[length];
            bool ok = Transfer(Ecsd[179] & 7, _readSector, card, length, false);
            long first = ok ? Enumerable.Range(0, (int)length).FirstOrDefault(i => card[i] != _hostData[i], -1) : 0;
            _lastTransfer = Result(first >= 0, $"verify error at sector 0x{_readSector + first / SectorSize:X}, byte 0x{first % SectorSize:X}");
            _readSector += length / SectorSize;
            return new SdApiResponse();
        }

        public SdApiResponse EndVerifyData(long timeoutMs, long checksum) => _lastTransfer;

        static SdApiResponse Result(bool fail, string message) =>
            new SdApiResponse { Fail = fail, ResponseString = fail ? message : "ok" };

        /// <summary>Copies whole sectors between the buffer and a partition; false past its end.</summary>
        bool Transfer(int partition, long sector, byte[] buffer, long length, bool write)
        {
            if (sector + (length + SectorSize - 1) / SectorSize > PartitionSectors(partition))
            {
                return false;
            }
            for (long done = 0; done < length; done += SectorSize, sector++)
            {
                int n = (int)Math.Min(SectorSize, length - done);
                if (write)
                {
                    Array.Copy(buffer, done, Sector(partition, sector, true), 0, n);
                }
                else
                {
                    Array.Copy(Sector(partition, sector, false), 0, buffer, done, n);
                }
            }
            return true;
        }

        byte[] Sector(int partition, long sector, bool forWrite)
        {
            if (!_partitions[partition].TryGetValue(sector, out byte[] data))
            {
                data = Enumerable.Repeat(_part.ErasedByte, SectorSize).ToArray();
                if (forWrite)
                {
                    _partitions[partition][sector] = data;
                }
            }
            return data;
        }

        long PartitionSectors(int partition) => partition switch
        {
            0 => _part.SectorCount,
            1 or 2 => Ecsd[226] * 256L,
            3 => Ecsd[168] * 256L,
            _ => LittleEndian(143 + 3 * (partition - 4), 3) * Ecsd[221] * Ecsd[224] * 1024L,
        };

        uint LittleEndian(int index, int count)
        {
            uint value = 0;
            for (int i = count - 1; i >= 0; i--)
            {
                value = value << 8 | Ecsd[index + i];
            }
            return value;
        }

        void PutLittleEndian(int index, int count, uint value)
        {
            for (int i = 0; i < count; i++)
            {
                Ecsd[index + i] = (byte)(value >> (8 * i));
            }
        }

        #endregion

        public long SetCrcLoadValue(long value, DutCrcMode mode) => value;

        #region power

        /// <summary>
        /// The voltage is ignored, and VioPowerUp does nothing, so commands are answered as soon as
        /// this is called. A real eMMC device also needs its I/O supply (VCCQ) up before it can
        /// drive the bus.
        /// </summary>
        public void VccPowerUp(float voltage) => _powered = true;

        public void VioPowerUp(float voltage) { }

        public void VccPowerDown()
        {
            _powered = false;
            _state = Idle;
            _rca = 0;
            Reset();
        }

        public void VioPowerDown() { }

        #endregion
    }
}
