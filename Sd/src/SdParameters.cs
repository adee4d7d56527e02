using System;
using SdPhy;


namespace Sd
{
    [Serializable]
    public class SdParameters
    {
        public SdParameters()
        {
            CommandResponseClocks = 64;
            ClockDelay = 250;
            DataWidth = SdDataWidth.Bits8;
            SizeInPages = 0;
            // Default block size is 512 bytes, the unit used for byte addressing on cards that are
            // not high capacity.
            PageSize = 512; // block
            Rca = 0;
            SdHc = false;
            Sd20 = false;
            IoVoltage = SdVoltage.Low;
            // Timeouts are in milliseconds and measured with the wall clock in the init loop.
            BusyTimeoutMs = 500;
            InitTimeoutMs = 3000;
            DataMode = SdDataMode.FourBits;
            ClockSpeed = SdClock.HighSpeed;
            
            Simulate = false;
            IsHsType = false;
            MfgId = 0;
            ChipId = "DEADc";

            ChipErase = false;
            NumUserPages = 0;
            EraseTimeoutMs = 20000;
            DutId = 0;
            JobType = CsdJobOperation.DefaultReadLfmSelection;  //default Read LFM - backward compatbility
        }

        // Pointer do not modify outside of adv use
        public int CommandResponseClocks { get; set; } //- nCR   - SDPhy manages
        public int ClockDelay { get; set; }            //- nCD   - SDPhy manages

        // Size fo the SD pages need these to program and verify multi block(page) commands
        public long SizeInPages { get; set; }  // NumberOfSlices: (multislice.NumberofSlices works same as nBlocks)
        public long PageSize { get; set; }     // Size of slice in bytes

        public long BusyTimeoutMs { get; set; }
        /// <summary>
        /// SdHc is replaced during initialisation by the card's OCR answer; it also chooses block
        /// addressing over byte addressing during verify.
        /// </summary>
        public bool SdHc { get; set; }
        public bool Sd20 { get; set; }
        public long InitTimeoutMs { get; set; }

        // Parameters we retrieve during initialization, at some point we may let the user
        // change these should that happen, call an IAnalogControl.Setup() to set them
        // since they will be driven behind the driver's back.
        public byte[] Cid { get; set; }   
        public byte[] Csd { get; set; }
        /// <summary>
        /// Stored already shifted into bits 31-16, ready to pass as a command argument.
        /// </summary>
        public uint Rca { get; set; }

        public SdDataMode DataMode { get; set; }
        /// <summary>
        /// Setting this to HighSpeed also makes initialisation send the high speed switch command.
        /// </summary>
        public SdClock ClockSpeed { get; set; }          // per Sd-phy must be first thing prog 
        public SdDataWidth DataWidth { get; set; }       // per Sd-phy 
        public SdVoltage IoVoltage { get; set; }

        // Simulate - skip commands to hardware
        public bool Simulate { get; set; }

        // reflect eCSD check and enablement for eMMC 4.4 devices
        public bool IsHsType { get; set; }
        public byte MfgId { get; set; }
        public string ChipId { get; set; }

        public bool ChipErase { get; set; }
        public long NumUserPages { get; set; }    // Size fo the SD User pages need this for general Erase with top page address - ext_csd [SEC_COUNT] 
        public long EraseTimeoutMs { get; set; }

        public int DutId { get; set; }      // reflects where we are in test sequence DUT0, Dut1 and subsequent

        public CsdJobOperation JobType { get; set; } // shared image type parameter. 
    }

    // reflects tri-state for the eCSD job type
    public enum CsdJobOperation
    {
        [System.ComponentModel.Description("Please make a selection from the list above - How to process eCSD.")]
        DefaultReadLfmSelection = 0xFF,

        [System.ComponentModel.Description("Ignore all eCSD settings.")]
        IgnoreAllEcsd = 0x10,

        [System.ComponentModel.Description("Program and Verify all enabled eCSD settings with job settings.")]
        Programming = 0x20,

        [System.ComponentModel.Description("Verify only all enabled eCSD settings with job settings.")]
        VerifyOnly = 0x30,

    }

}
