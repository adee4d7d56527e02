/*
 * Configures an SD or eMMC device driver and builds the operations that program it. The
 * constructor sets defaults for an 8-bit DDR eMMC part. The configurable properties can then be
 * changed before Init is called. Init copies those values once into a shared SdParameters object
 * and creates a 512-byte-slice user region. It then queues one identification operation plus
 * power-up and power-down, and attaches write, read and verify operations that all use the base
 * design's SdApi. The IDriver members do no device work: Validate and Test return false, the data
 * and Get calls throw NotSupportedException, and Put only logs.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Xml.Serialization;
using AlgoFoundation;
using DataIO.Logger;
using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Viper.Fpga;
using SdPhy;
using System.Linq;

namespace Sd
{
	[DefaultManufacturer("Samsung", "SAM", 0x9A)]
	[XmlInclude(typeof(DeviceManufacturer))]
	[DefaultDevice("KLMCG8GE2A-A")]
    [Serializable]
	public class BasicSdDriver : SdFpgaDesign, IDriverV2, IDriver, IDutFpga
	{
		#region private fields

		/// <summary>
		/// Static, so every driver instance shares one logger; Put writes its log entry through it.
		/// </summary>
		protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

		private string _name;
		private string _keywords;
		
		/// <summary>
		/// The user-area region, which stays null until Init creates it and attaches the write,
		/// read and verify operations to it.
		/// </summary>
		private MemoryRegion _user;
		
        #endregion

		#region configurable properties

        /// <summary>
        /// The getter below never returns null: an unset name reads as an empty string.
        /// </summary>
        [Configurable("Name ", ConfigurationAccess.AdminReadWriteEngineerOperator, "A name for this support - standard or project specific")]
        public string Name { get { return _name ?? string.Empty; } set { _name = value; } }

		[Configurable("Key words for this support ", ConfigurationAccess.AdminReadWriteEngineerOperator, "Add all keyword tags here for easier searching")]
		public string Keywords
		{
			get { return _keywords ?? string.Empty; }
			set { _keywords = value; }
		}

		#endregion

		#region Additional Configurables Required by our processes.


        [Configurable("Device Foot Notes", ConfigurationAccess.AdminReadWriteEngineerOperator, "Support Information")]
        public string FootNotes { get; set; }

        [Configurable("Example Devices device ID ", ConfigurationAccess.AdminReadWriteEngineerOperator, "Unique Example Devices device ID from SEMI or Agiloft")]
        public UInt32 DeviceId { get; set; }

        [Configurable("Unipue ID for this Algo", ConfigurationAccess.AdminReadEngineer,
            "ID based on DeviceID and Algo Version ")]
        public UInt64 DriverId { get; set; }

        [Configurable("Adapter ID:", ConfigurationAccess.AdminReadWriteEngineer,
            "Initial Adapter ID - Set to zero will enforce the customer to pick an adapter")]
        public UInt32 AdapterId { get; set; }

        [Configurable("Adapter List String:", ConfigurationAccess.AdminReadWriteEngineerOperator,
            "Create a comma separated string with all the available adapters")]
        public string AdapterListString { get; set; }

        /// <summary>
        /// XmlIgnore keeps this list out of XML serialization, so only AdapterListString is
        /// persisted. The constructor does not create this list.
        /// </summary>
        [XmlIgnore]
        public List<UInt32> AdapterIds { get; set; }

        [Configurable("Version - Minor Algo Version", ConfigurationAccess.AdminReadWriteEngineer, 
            "This is the middle version number")]
        public UInt32 Version { get; set; }

        [Configurable("Algorithm Release Status", ConfigurationAccess.AdminReadEngineer, "Algorithm Release status")]
        public DriverReleaseStatus ReleaseStatus { get; set; }
        
        [Configurable("Algorithm Release Status", ConfigurationAccess.AdminReadWriteEngineer, "Algorithm Release Status")]
        public DriverFamilyFlag FamilyFlag { get; set; }

        [Configurable("Device Manufacturer:", ConfigurationAccess.AdminReadWriteEngineerOperator, "Semiconductor Vendor",
            ConfigurationPresentation.DropdownDriverManufacturer)]
        public DeviceManufacturer Manufacturer { get; set; }

        [Configurable(ConfigurationAccess.AdminReadWriteEngineerOperator)]
        public string DeviceMenuName { get; set; }
        
        [Configurable("Part Names String:", ConfigurationAccess.AdminReadWriteEngineerOperator,
            "Create a comma separated string with all the available part names")]
        public string PartNamesString { get; set; }

        /// <summary>
        /// Not serialized. The constructor creates an empty list and Init appends to it, so after
        /// deserialization the contents come only from Init.
        /// </summary>
        [XmlIgnore]
        public List<string> PartNames { get; set; }

        [Configurable(ConfigurationAccess.AdminReadWriteEngineerOperator)]
        public string DevicePackage { get; set; }

        [Configurable(ConfigurationAccess.AdminReadWriteEngineerOperator)]
        public string MemorySize { get; set; }
        
        [Configurable(ConfigurationAccess.AdminReadWriteEngineer)]
        public string DriverFeature { get; set; }

        [Configurable("eMMC Chip ID - Byte Array ", ConfigurationAccess.AdminReadWriteEngineerOperator, "[0]:Mfg ID(CID[127:120]), [2-7]:Product Name(CID[103:56]), [1]:Not used", ConfigurationPresentation.Hex)]
        public byte[] ChipId { get; set; }

        [XmlIgnore]
        public bool IsInitialized { get; set; }

        /// <summary>
        /// Init uses this to choose between the eMMC and the SD identification operation.
        /// </summary>
        [Configurable(ConfigurationAccess.AdminReadWriteEngineer)]
        public bool IsEmmc { get; set; }

        /// <summary>
        /// Init passes this as the user region's size in slices.
        /// </summary>
        [Configurable("Sector Count:", ConfigurationAccess.AdminReadWriteEngineerOperator, "Number of Sector Count on HEX:", ConfigurationPresentation.Page)]
        public long NumUserPages { get; set; }


        /// <summary>
        /// When true, the read and write operations send the slice index as the card address
        /// instead of the byte offset.
        /// </summary>
        [Configurable(ConfigurationAccess.AdminReadWriteEngineer)]
        public bool SdHc { get; set; }

        /// <summary>
        /// Init casts this int straight to SdDataWidth with no range check, so the number has to be
        /// one of that enum's values.
        /// </summary>
        [Configurable(ConfigurationAccess.AdminReadWriteEngineer)]
        public int DataWidth { get; set; }

		/// <summary>
		/// Used by the eMMC identification loop as its polling deadline. That loop also needs more
		/// than 10 tries before it can time out.
		/// </summary>
		[Configurable(ConfigurationAccess.AdminReadWriteEngineerDisabledOperator)]
		public long InitTimeoutMs { get; set; }

		/// <summary>
		/// Used as the wait limit after busy-signalling commands, for each read batch and for
		/// ending each write batch.
		/// </summary>
		[Configurable(ConfigurationAccess.AdminReadWriteEngineerDisabledOperator)]
		public long BusyTimeoutMs { get; set; }

		[Configurable(ConfigurationAccess.AdminReadWriteEngineerDisabledOperator)]
		public SdDataMode DataMode { get; set; }

		[Configurable(ConfigurationAccess.AdminReadWriteEngineerDisabledOperator)]
		public SdClock ClockSpeed { get; set; }

		/// <summary>
		/// Copied into SdParameters.Simulate. With it set, eMMC identification and the write
		/// commands are skipped, but the read command is still sent.
		/// </summary>
		[Configurable(ConfigurationAccess.AdminReadWriteEngineer)]
		public bool SimulateDevice { get; set; }

        /// <summary>
        /// eMMC identification accepts only Low or High and throws for any other value.
        /// </summary>
        [Configurable(ConfigurationAccess.AdminReadWriteEngineerDisabledOperator)]
        public SdVoltage IoVoltage { get; set; }

		#endregion

        #region IDutFpga implementation
        /// <summary>
        /// These members are excluded from XML and are rebuilt by the constructor and by Init
        /// instead of being restored.
        /// </summary>
        [XmlIgnore]
        public IDriverVersioning AlgoVersioning { get; set; }
        [XmlIgnore]
        public IDriverPerformance AlgoPerformance { get; set; }

        /// <summary>
        /// Null until Init assigns the power-up operation.
        /// </summary>
        [XmlIgnore]
        public IRun PowerUp { get; set; }
        [XmlIgnore]
        public IList<IRun> PreRegionOperations { get; set; }
        [XmlIgnore]
        public IList<IMemoryRegion> MemoryRegions { get; set; }
        [XmlIgnore]
        public IList<MemoryRange> MemoryRanges { get; set; }
        [XmlIgnore]
        public IList<IRun> PostRegionOperations { get; set; }
        [XmlIgnore]
        public IRun PowerDown { get; set; }


        #endregion

        /// <summary> 
        /// Pin list returned by the driver must always have the pins in the format specified </summary> 
        public List<IPinResource> ContinuityPins
        {
            // Each read of this property builds a new list, so changing the returned list does not
            // affect the driver.
            get
            {
                // The order is fixed as CLK, CMD, then DATA0 to DATA7. Find returns null for a pin
                // name not present, which leaves a null at that position rather than shortening
                // the list.
                return new List<IPinResource>()
                {
                    InterposerPinResources.Find(p =>  p.PinName == "CLK"), 
                    InterposerPinResources.Find(p =>  p.PinName == "CMD"), 
                    InterposerPinResources.Find(p =>  p.PinName == "DATA0"), 
                    InterposerPinResources.Find(p =>  p.PinName == "DATA1"), 
                    InterposerPinResources.Find(p =>  p.PinName == "DATA2"), 
                    InterposerPinResources.Find(p =>  p.PinName == "DATA3"), 
                    InterposerPinResources.Find(p =>  p.PinName == "DATA4"), 
                    InterposerPinResources.Find(p =>  p.PinName == "DATA5"), 
                    InterposerPinResources.Find(p =>  p.PinName == "DATA6"), 
                    InterposerPinResources.Find(p =>  p.PinName == "DATA7"), 
                }; 
            } }

		/// <summary>
		/// The defaults describe an 8-bit DDR eMMC part with block addressing.
		/// </summary>
		public BasicSdDriver()
		{
            ReleaseStatus = DriverReleaseStatus.Development;
            Keywords = "SD/eMMC";
            Version = 1;

            // basic SD card stuff
            PreRegionOperations = new List<IRun>();
            PostRegionOperations = new List<IRun>();
			// The region list stays empty until Init adds the user region.
			MemoryRegions = new List<IMemoryRegion>();

            Manufacturer = new DeviceManufacturer("Example Devices", "EXD", 0x70);
            DeviceId = 0x0001;
            DeviceMenuName = "Algo for CacheModule";
            PartNames = new List<string>();
            DevicePackage = "modul";
			DriverFeature = "Basic 7/2 V1.0.0.43 " ;
            MemorySize = "64GByte";
			// The configurable description assigns meanings to indices 0 and 2 to 7.
			ChipId = new byte[] { 0x00, 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08 }; 
            IsEmmc = true;
            SdHc = true;
			InitTimeoutMs = 3000;
			// 0x7200000 is 119,537,664 sectors. At 512 bytes each that is 61,203,283,968 bytes.
			NumUserPages = 0x7200000;

			

			BusyTimeoutMs = 500;
            DataWidth = 8;
            DataMode = SdDataMode.DdrMode;
			ClockSpeed = SdClock.HighClock;
            // With Low, the eMMC operating-condition argument becomes 0x40000000 | 0x80 =
            // 0x40000080.
            IoVoltage = SdVoltage.Low;
            FamilyFlag = DriverFamilyFlag.Full;

            // These are the same ten pins, in the same order, as ContinuityPins.
            PinResourceFilter = new string[]
            {
                "CLK",
                "CMD",
                "DATA0",
                "DATA1",
                "DATA2",
                "DATA3",
                "DATA4",
                "DATA5",
                "DATA6",
                "DATA7",
            };
            
            AlgoVersioning = new AlgoVersioning();
            AlgoPerformance = new AlgoPerformance();
		}

	    /// <summary>
		/// Instantiate memory regions and default operations
		/// </summary>
		public virtual void Init()
		{
            // Every call appends, so a second Init adds a second part name, user region and set of
            // operations.
            PartNames.Add("Cache Module 1");
			// The region uses 512-byte slices. Write and read addresses are derived from this
			// slice size.
			_user = new MemoryRegion(
				"User",
				NumUserPages,
				512,
				0,
				0xFF);
			
			// The region is registered before its operations are attached. It is the same object,
			// so operations added later still belong to the registered region.
			MemoryRegions.Add(_user);

			// This is built once from the configurables, so property changes made after Init do
			// not reach the operations.
			SdParameters p = new SdParameters()
			{
				SdHc = SdHc,
				DataWidth = (SdDataWidth)DataWidth,
				DataMode = DataMode,
				ClockSpeed = ClockSpeed,
				InitTimeoutMs = InitTimeoutMs,
				BusyTimeoutMs = BusyTimeoutMs,
				Simulate = SimulateDevice,
                IoVoltage = IoVoltage
			};

			// Exactly one identification sequence is queued: eMMC or SD, never both.
			if (IsEmmc)
			{
				// The eMMC operation writes the card's CID and Rca into p. Because the same p is
				// passed to the write operation, its stop command later carries that Rca.
				PreRegionOperations.Add(new EmmcInitOperation(SdApi, p));
			}
			else
			{
				PreRegionOperations.Add(new SdInitOperation(SdApi, p));
			}

			// Power-up receives only the API and none of the configured parameters.
			PowerUp = new SdPowerUpOperation(SdApi);

			PowerDown = new SdPowerDownOperation(SdApi, p);

			// The region's operations are added in the order write, read, verify.
			_user.Operations.Add(new SdWriteOperation(SdApi, p));
			// Read and verify share the same parameter object as write, including values set
			// during identification.
			_user.Operations.Add(new SdReadOperation(SdApi, p));
            _user.Operations.Add(new SdVerifyOperation(SdApi, p));  
		}

		#region IDriver Implementation

        public virtual bool Validate(ref Collection<DriverValidationError> errors)
		{
			// Always reports failure, whatever the configuration.
			return false;
		}

		/// <summary>
		/// Tests for a minimally viable authentic driver
		/// </summary>
		public virtual bool Test(ref Collection<DriverValidationError> errors)
		{
			// Always returns false and leaves errors unchanged.
			return false;
		}

		/// <summary>
		/// Performs directives without altering the device -- strictly non-destructive data queries
		/// </summary>
		public virtual byte[] GetData(byte[] dat)
		{
            // Every call throws, whatever the input.
            throw new NotSupportedException();
		}
        
        /// <summary>
        /// Performs directives which alter the device -- message with data content may be supplied
        /// </summary>
        public virtual byte[] PutData(byte[] dat)
        {
            throw new NotSupportedException();
        }

		public virtual string Get(string msg)
		{
			// Every call throws, so callers must use Put for string commands.
			throw new NotSupportedException();
		}

		public virtual string Put(string cmd)
		{
			// Every command is only logged. The reply is always "unknown command".
			Logger.Info("Dut {0}: BasicSdDriver --> Put(string cmd) is called with: '{1}'", DutId, cmd);
			return "unknown command";
		}

		#endregion
	}
}
