// Stand-in for the FPGA design's SD bus (SdPhy): the driver base the host loads, the bus
// interface the operations talk to the socket through, and its types.
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;

namespace SdPhy
{
    public enum SdResponseType { None, R1, R1b, R2, R3, R6, R7 }

    public enum SdResponseStatus { Success, Timeout }

    public enum SdClock { Slow, Standard, HighSpeed, HighClock }

    public enum SdDataMode { SdrMode, DdrMode, FourBits }

    public enum SdDataWidth { Bits8 = 8 }

    public enum SdVoltage { Low, High }

    /// <summary>What the FPGA's CRC register is loaded for.</summary>
    public enum DutCrcMode { BisMap }

    /// <summary>A command's response; a 32-bit response is little-endian, an R2 is 16 bytes.</summary>
    public class SdResponse
    {
        public SdResponseStatus Status { get; set; }
        public byte[] ResponseData { get; set; }
        public long ResponseTimeMs { get; set; }
    }

    public class SdApiResponse
    {
        public bool Fail { get; set; }
        public long ResponseValue { get; set; }
        public string ResponseString { get; set; }
    }

    public class SdApiRxFifoOp
    {
        public bool Fail { get; set; }
    }

    /// <summary>The bus to the device in the socket.</summary>
    public interface ISdApi
    {
        SdClock ClockSpeed { get; set; }
        SdDataMode DataMode { get; set; }
        SdDataWidth DataWidth { get; set; }
        bool SimulateData { get; set; }

        SdResponse SendCommand(byte cmd, uint arg = 0, SdResponseType type = SdResponseType.R1, bool writeOp = false);
        SdResponse SendCommand(byte cmd, SdResponseType type, bool writeOp = false);
        /// <summary>True when the card is still busy after the timeout.</summary>
        bool WaitForCardNotBusy(long timeoutMs);

        SdApiResponse ReadData(long numberOfSlices, long sliceSize, byte[] buffer, long timeoutMs);
        /// <summary>Reads the extended CSD block that CMD8 sends.</summary>
        SdApiResponse ReadDataEcsd(long numberOfSlices, long sliceSize, byte[] buffer, long timeoutMs);
        /// <summary>Sends one data block (after a write command such as CMD56).</summary>
        void WriteDataFifo(byte[] data);
        /// <summary>Receives one data block (after a read command such as CMD56).</summary>
        SdApiRxFifoOp ReadPageWithFifo(out byte[] data);
        SdApiResponse BeginWriteData(long numberOfSlices, long pageSize);
        SdApiResponse EndWriteData(long timeoutMs);
        SdApiResponse BeginVerifyData(long numberOfSlices, long pageSize, long sliceSize, long sliceOffset);
        SdApiResponse EndVerifyData(long timeoutMs, long checksum);

        /// <summary>Loads the FPGA's CRC register for a mode; returns the value loaded.</summary>
        long SetCrcLoadValue(long value, DutCrcMode mode);

        void VccPowerUp(float voltage);
        void VioPowerUp(float voltage);
        void VccPowerDown();
        void VioPowerDown();
    }

    /// <summary>
    /// The FPGA design a driver derives from. The host sets SdApi and DutId before Init.
    /// </summary>
    [Serializable]
    public class SdFpgaDesign
    {
        public static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        [System.Xml.Serialization.XmlIgnore]
        public ISdApi SdApi { get; set; }

        public int DutId { get; set; }

        /// <summary>The host's job process; 0 for a production run.</summary>
        public int JobProcessEnum { get; set; }

        /// <summary>The interposer pins the driver uses.</summary>
        public string[] PinResourceFilter { get; set; }

        /// <summary>The pins of the interposer in the socket.</summary>
        public List<IPinResource> InterposerPinResources { get; } =
            new[] { "VCC", "VCCQ", "RST_n", "DATA7", "DATA6", "DATA5", "DATA4", "DATA3", "DATA2", "DATA1", "DATA0", "CMD", "CLK", "VSS" }
                .Select(n => (IPinResource)new PinResource(n)).ToList();

        /// <summary>Licence for the doubled bus clock. The stand-in holds no licence.</summary>
        public bool DoubleSpeedLicense => false;

        record PinResource(string PinName) : IPinResource;
    }
}
