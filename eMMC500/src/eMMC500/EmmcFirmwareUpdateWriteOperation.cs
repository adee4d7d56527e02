using System;
using System.Linq;
using ViperExceptions;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using AlgoFoundation;
using SdPhy;
using eMMC450Updater;
using eMMC;

namespace eMMC500
{
    namespace NornetraPsa { 
        /// <summary>
        /// Operation that defines how data is written to the device.
        /// </summary>
        [Serializable]
        public class EmmcFirmwareUpdateWriteOperation : IConsumeDataV3
        {
            #region Fields
            EmmcParameters _parms;
            ISdApi _api;
            EmmcEcsdAndCo _emmcData;
            IRun _powerDown;
            IRun _powerUp;
            IRun _initCard;
            bool _enabled = true;
            #endregion
            #region Initialization

            /// <summary>
            /// Constructor
            /// </summary>
            public EmmcFirmwareUpdateWriteOperation(ISdApi api, EmmcParameters parameters, EmmcEcsdAndCo emmcData, IRun powerDown, IRun powerUp, IRun initCard)
            {
                // The operation holds these shared objects; it does not create them. EndRange
                // re-reads the eCSD into the same EcsdData buffer that the other steps use.
                _parms = parameters;
                _api = api;
                _emmcData = emmcData;
                _powerDown = powerDown;
                _powerUp = powerUp;
                _initCard = initCard;
            }
            #endregion


            #region Pending features
            /// <summary>
            /// Size to slice the optimal data transfer size from lazy list 
            /// For cards that do not support multi-block-write set this to 512
            /// </summary>
            public long SliceSize
            {
                get
                {
                    // Each slice is one device page. BeginWrite tells the device the block count
                    // and the transfer size in these units.
                    return _parms.PageSize;
                }
            }
            /// <summary>
            /// cannot be Fail Method
            /// </summary>
            public bool Optional { get { return true; } }
            /// <summary>
            /// The enabled property for this operation
            /// </summary>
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
            /// <summary>
            /// Gets the name of the operation
            /// </summary>
            public string Name 
            {
                get { return "FFU"; }
            }
            /// <summary>
            /// Indicates that this algo modifies a device... device will need to be reset before test
            /// </summary>
            public bool ModifiesDevice
            {
                get { return true; }
            }
            #endregion
            #region methods
            /// <summary>
            /// Enables FFU mode and starts the multi-block write of the slice.
            /// </summary>
            /// <param name="slice"></param>
            public void BeginWrite(IMultiSlice slice)
            {
                // FFU argument - eCSD[487..490]
                uint sectorAddress = _emmcData.GetEcsdValue(487, 4);

                //Step 1: Enable FFU mode
                //    set switch function
                //    get switch result
                SetFfuMode(true);

                //Step 2: Send CMD23
                //Let performance code slice data, path and get dcrc as quickly as possible
                _api.SendCommand((byte)EmmcCommand.Cmd23SetBlockCount, (uint)(slice.NumberOfSlices), SdResponseType.R1, false);

                // Step 3:
                //    Send CMD25 - Multi-block Write
                //    WriteMultiBlock(Slice Count);
                if ((_api.SendCommand(EmmcCommand.WriteMultiBlock, sectorAddress, SdResponseType.R1, false).ResponseData[3] & 0x80) == 0x80)
                {
                    SetFfuMode(false);
                    throw new ViperException(ErrorCodes.WriteError, string.Format("Page: {0} - ADDRESS_OUT_OF_RANGE", sectorAddress));
                }

                SdApiResponse dataResp = _api.BeginWriteData(slice.NumberOfSlices, _parms.PageSize);
                if (dataResp.Fail == true)
                {
                    // Puts the CRC unit back to preload. A failed transfer then leaves no partial
                    // CRC for the next range to pick up; the transfer and FFU mode are stopped as
                    // EndWrite does.
                    _api.SetCrcLoadValue(0, DutCrcMode.LoadPreload);
                    _api.SendCommand(EmmcCommand.Cmd12StopTrans, _parms.Rca, SdResponseType.R1b, false);
                    SetFfuMode(false);
                    throw new ViperException(ErrorCodes.WriteError, string.Format("Page: {0} - {1}", slice.SliceOffset, dataResp.ResponseString));
                }
            }

            /// <summary>
            /// EndWrite: 
            /// Step 5:
            /// Wait for End bit
            /// Meet CMD24 timing
            /// 
            /// </summary>
            /// <param name="slice"></param>
            public void EndWrite(IMultiSlice slice)
            {
                Logger.Info("DUT{0}: FFU - EndWrite, # of Slices: {1}", _parms.DutId, slice.NumberOfSlices);
                SdApiResponse respWriteEnd = _api.EndWriteData(_parms.BusyTimeoutMs);

                if (respWriteEnd.Fail == true)
                {
                    _api.SetCrcLoadValue(0, DutCrcMode.LoadPreload);    // reset CRC flag
                    Logger.Error(" FFU Loading FW failed download - {0}", respWriteEnd.ResponseString);
                    // On failure the order matters. First stop the open multi-block transfer, then
                    // leave FFU mode, and only then read the eCSD. The device would not accept
                    // CMD8 while the data transfer or FFU mode is still active.
                    _api.SendCommand(EmmcCommand.Cmd12StopTrans, _parms.Rca, SdResponseType.R1b, false);
                    SetFfuMode(false);

                    // A non-zero eCSD[26] is reported before the generic transfer error, because
                    // it carries the device's own FFU failure status.
                    GetEcsd("Failed Download: ", true);
                    if (_emmcData.EcsdData[26] != 0)
                    {
                        throw new ViperException(ErrorCodes.WriteError, string.Format(" FFU download failed -  eCSD[26] = 0x{0:X2}", _emmcData.EcsdData[26]));
                    }
                    throw new ViperException(ErrorCodes.WriteError, string.Format("Page: {0} - {1}", slice.SliceOffset, respWriteEnd.ResponseString));
                }


                // FFU mode must be left before CMD8 can return the eCSD. eCSD[26] then shows
                // whether the device accepted the download.
                SetFfuMode(false);

                GetEcsd("EndWrite: ");
                if (_emmcData.EcsdData[26] != 0)
                {
                    throw new ViperException(ErrorCodes.WriteError, string.Format(" FFU update Failed - status register -  eCSD[26] = {0:X2}", _emmcData.EcsdData[26]));
                }
            }

            /// <summary>
            /// Region Write:  
            /// Read eCSD, check that the device supports FFU and set up the CRC
            /// 
            /// </summary>
            /// <param name="region"></param>
            /// <param name="startSliceIndex"></param>
            public void BeginRange(IMemoryRegion region, long startSliceIndex)
            {
                // The eCSD is read fresh for each range, so the checks below never use values
                // cached from an earlier power cycle.
                GetEcsd(string.Format("DUT{0} - FW-Version:", _parms.DutId), true);

                // bit 0 - Field Firmware Update
                if ((_emmcData.EcsdData[493] & 0x01) != 0x01)
                {
                    throw new ViperException(ErrorCodes.DeviceMismatch, string.Format("Device does not support FFU - eCSD[493] = {0:X2}", _emmcData.EcsdData[493]));
                }

                // A set bit 0 in eCSD[169] also stops the update before any data is sent.
                if ((_emmcData.EcsdData[169] & 0x01) != 0)
                {
                    throw new ViperException(ErrorCodes.DeviceMismatch, string.Format("Device does not support FFU - eCSD[169] = {0:X2}", _emmcData.EcsdData[169]));
                }

                // Init the CRC cb
                _api.SetCrcLoadValue(0, DutCrcMode.OneFive);   //  setup for write CRC mode 15 is transfer and reset on Range
            }

            /// <summary>
            /// EndRange - Normal End - clean up
            /// 
            /// </summary>
            /// <param name="rangeCrc"></param>
            public void EndRange(int[] rangeCrc)
            {
                // The CRC result is read before the reset on the next line, because the reset
                // clears it.
                long chipCrc32 = _api.GetCrcResultRegisterValue();
                _api.SetCrcLoadValue(0, DutCrcMode.LoadPreload);    // reset CRC flag

                // Step 7:  check CRC on XAA
                if (rangeCrc.Length > 0)
                {
                    // The int is widened to long and masked, so a negative CRC such as -1 compares
                    // as 0xFFFFFFFF with the unsigned value from the chip.
                    long expectedCrc32 = rangeCrc[0] & 0xffffffff;
                    if (expectedCrc32 != chipCrc32)
                    {
                        throw new ViperException(ErrorCodes.WriteError, string.Format("DUT{0} - Write EndRange -CRC32 ERROR: Expected CRC32 value = 0x{1:X8}, CRC32 value from chip: 0x{2:X8}", _parms.DutId, expectedCrc32, chipCrc32));
                    }
                }
                else
                {
                    Logger.Info("DUT{0} - EndRange: Write to Chip No Expected CRC32 value, CRC32 value from chip: 0x{1:X8}", _parms.DutId, chipCrc32);
                }

                // Post FFU Steps: Power off -> Power on -> Card in-idle state
                _powerDown.Run();
                _powerUp.Run();
                _initCard.Run();

                GetEcsd(string.Format("DUT{0} - FW-Version:", _parms.DutId), true);

                //   Get eCSD value and check FFU status
                if (_emmcData.EcsdData[26] != 0)
                {
                    throw new ViperException(ErrorCodes.WriteError, string.Format(" FFU update status register -  eCSD[26] = 0x{0:X2}", _emmcData.EcsdData[26]));
                }

                // Step 8:  Check for FFU version         
                byte[] chipFFUVer = new byte[8];
                // eCSD bytes 254..261 hold the firmware version. All 8 bytes must equal the
                // version from the file, byte for byte and in order.
                Array.Copy(_emmcData.EcsdData, 254, chipFFUVer, 0, 8);
                if (_parms.BaseAlgoRef.FfuFileVersion.SequenceEqual(chipFFUVer) == false)
                {
                    throw new ViperException(ErrorCodes.WriteError, string.Format(" FFU Version is not a match - eCSD[254-261]: File:{0}, Chip:{1}", _parms.ByteArrayToString(_parms.BaseAlgoRef.FfuFileVersion), _parms.ByteArrayToString(chipFFUVer)));
                }

            }

            private void SetFfuMode(bool enableFfu)
            {
                uint swch_value;

                if (enableFfu)
                {
                    // CMD6 write-byte argument: bits 23..16 are the eCSD index (0x1E) and bits
                    // 15..8 are the value. Value 1 enters FFU mode and 2 leaves it.
                    swch_value = 0x011E0100;
                }
                else
                {
                    swch_value = 0x021E0100;
                }

                _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, swch_value, SdResponseType.R1b, false);
                SdResponse respCmd13 = _api.SendCommand(EmmcCommand.Cmd13SendStatus, _parms.Rca, SdResponseType.R1, false);

                // This tests bit 7 of the low status byte from CMD13, the switch-error flag. The
                // error is thrown for both enter and leave, even though the message says Enable.
                if ((respCmd13.ResponseData[0] & 0x80) == 0x80)
                {
                    Logger.Info("   DUT{0} - CMD13 Stat (31-0): {1:X} {2:X} {3:X} {4:X} ", _parms.DutId, respCmd13.ResponseData[3], respCmd13.ResponseData[2], respCmd13.ResponseData[1], respCmd13.ResponseData[0]);
                    string msg = string.Format("DUT{0}: CMD6 - Switch error - Enable FFU ", _parms.DutId);
                    throw new ViperException(ErrorCodes.InvalidDevice, msg);
                }
            }

            private void GetEcsd(string text = "", bool showFirmware = false)
            {
                // prepare - Get eCSD value and check FFU status
                _api.SendCommand(EmmcCommand.Cmd8SendExtCsd, SdResponseType.None, false);
                // CMD8 returns one 512-byte block. All of it is copied over EcsdData, so every
                // index used in this class must be below 512.
                if (_api.ReadPageWithFifo(out byte[] readData, false, false).Fail)
                {
                    throw new ViperException(ErrorCodes.WriteError, string.Format(" CMD9 - Unable to read eCSD"));
                }
                Array.Copy(readData, _emmcData.EcsdData, 512);
                if (showFirmware)
                {
                    // The version is logged from byte 261 down to 254, so the most significant
                    // byte comes first.
                    Logger.Info("{8} - eCSD[261-254]: 0x{0:X2}-{1:X2}-{2:X2}-{3:X2}-{4:X2}-{5:X2}-{6:X2}-{7:X2} ", _emmcData.EcsdData[261], _emmcData.EcsdData[260], _emmcData.EcsdData[259], _emmcData.EcsdData[258], _emmcData.EcsdData[257], _emmcData.EcsdData[256], _emmcData.EcsdData[255], _emmcData.EcsdData[254], text);
                }
            }


            /// <summary>
            /// This will test whether for valid config
            /// </summary>
            /// <param name="errors"></param>
            /// <returns></returns>
            public bool Validate(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
            {
                // Validate and Test always report false. Get and Put always return null.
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
                return null;
            }

            /// <summary>
            /// Logger to record detail test output for debugging
            /// </summary>
            protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

            #endregion methods
        }
    } // end namespace NornetraPsa
}
