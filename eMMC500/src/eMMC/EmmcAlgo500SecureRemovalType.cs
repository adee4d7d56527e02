using System;
using System.Collections.ObjectModel;

using AlgoFoundation;

using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using SdPhy;

using Viper = ViperExceptions.ViperException;

namespace eMMC
{
    [Serializable]
    public class EmmcAlgo500SecureRemovalType : IRun, IOperation
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        private const byte ECsd16SecureRemovalTypeMask = 0x30;

        /// <summary>
        /// SD API instance.
        /// </summary>
        private readonly ISdApi _api;

        /// <summary>
        /// eMMC parameters.
        /// </summary>
        private readonly EmmcParameters _parms;
        private readonly EmmcEcsdAndCo _emmcEcsd;
        readonly IRun _powerDown;
        readonly IRun _powerUp;
        readonly IRun _initCard;

        public enum SfValueSecRevType : int
        {
            [System.ComponentModel.Description(@"0x3: Information removed using vendor defined(default) ")]
            RemoveVendorDefined = 0x30,
            [System.ComponentModel.Description("0x0: Informatin removed by an erase of the physical memory.")]
            RemovedInfoFromPhysicalMemory = 0x00
        }

        /// <summary>
        /// Initializes a new instance.
        /// </summary>
        public EmmcAlgo500SecureRemovalType(ISdApi api, EmmcParameters parms, EmmcEcsdAndCo emmcEcsd, IRun powerDown, IRun powerUp, IRun initCard)
        {
            _api = api;
            _parms = parms;
            _emmcEcsd = emmcEcsd;
            _powerDown = powerDown;
            _powerUp = powerUp;
            _initCard = initCard;
            // Defaults to the vendor-defined type, so a burn job does nothing unless physical
            // erase is chosen.
            SecureRemovalType = SfValueSecRevType.RemoveVendorDefined;
        }

        /// <summary>
        /// Gets a value indicating whether this operation may be skipped.
        /// </summary>
        public bool Optional => true;

        /// <summary>
        /// Gets or sets a value alowing tests to not be performed.
        /// </summary>
        [Configurable("eCSD[16] -  Secure Removal Type - Enable", ConfigurationAccess.EditShowBrowsable,
        "To enable or disable the operation on eCSD[16]")]
        public bool Enabled { get; set; }

        /// <summary>
        /// Gets the friendly name of this operation.
        /// </summary>
        public string Name => "eCSD[16] - Secure Removal Type";

        /// <summary>
        /// Gets a value indicating whether this operation may change the device configuration.
        /// </summary>
        public bool ModifiesDevice => true;

        /// <summary>
        /// This needs to run in serial mode to prevent SDIO instrument
        /// lockups, since SDIO instruments cannot be accessed in par.
        /// </summary>
        public bool RunSerial => true;

        [Configurable("eCSD[16] - Bit 5-4: SECURE_REMOVAL_TYPE (R/W)", ConfigurationAccess.EditShow,
        "Secure Removal Type")]
        /// <summary>
        /// Gets or Sets the Eumeration of Secure Removal Type values.
        /// </summary>
        public SfValueSecRevType SecureRemovalType { get; set; }

        /// <summary>
        /// Programs the Security Feature Support register.
        /// ECSD 16: Secure Removal Type
        ///
        ///     Bit 5-4 R/W - Secure Removal type        
        ///        0x3: Information removed using vendor defined(default) 
        ///        0x0: Informatin removed by an erase of the physical memory.
        /// </summary>
        /// <exception cref="Viper">Thrown when an error occurs executing the command.</exception>
        public void Run()
        {          
            // Only bits 5..4 of eCSD 16 are compared; 0x30 is the vendor-defined default and 0x00
            // means removal by erase of physical memory.
            byte temp = (byte)(_emmcEcsd.EcsdData[16] & ECsd16SecureRemovalTypeMask);

            switch ((EcsdJobOperation)_parms.JobType)
            {
                case EcsdJobOperation.Disabled:
                    Logger.Info("   DUT{0} - IGNORE Secure Removal Type setup - operation is NOT enabled", _parms.DutId);
                    break;

                case EcsdJobOperation.Program:

                    Logger.Info("DUT{0}   Ecsd16 - Secure Removal Type ", _parms.DutId);
                    
                    //0x30 - default value is checked from device - no ops performed if they match.
                    //
                    if (((EcsdJobOperation)_parms.JobType) == EcsdJobOperation.Program && temp != (byte)SecureRemovalType)
                    {
                        // The setting can only be changed away from the default; any other current
                        // value that differs from the configured one fails, since it cannot be
                        // changed back here.
                        if (temp != (byte)ECsd16SecureRemovalTypeMask)
                        {
                            throw new Viper(ErrorCodes.ConfigError, $"eCSD[16] SECURE_REMOVAL_TYPE (R/W) Expected: {SecureRemovalType} - from eMMC {temp}");
                        }
                        
                        // This CMD6 write clears the masked bits of eCSD 16, so it can only set
                        // the physical-erase type; choosing the vendor type never reaches it
                        // because it already matches.
                        uint cmdArg = 0x02103000;  // Secure Removal Type - 0x00  RemovedInfoFromPhysicalMemory  eCSD[16] = 0x00

                        Logger.Info($"DUT{_parms.DutId}: CMD6: Set Secure Removal Type = 0 - eCSD[16]");
                        _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, cmdArg);
                        if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
                            throw new Viper(ErrorCodes.TimeoutError, $"DUT{_parms.DutId}: CMD6 - Set Secure Removal Type - Time out error.");

                        var response = _api.SendCommand(EmmcCommand.Cmd13SendStatus, _parms.Rca, SdPhy.SdResponseType.R1, false);
                        if ((response.ResponseData[0] & 0x80) == 0x80)
                        {
                            throw new Viper(ErrorCodes.Error, $"DUT{_parms.DutId}: CMD6/CMD13 - Previous Switch command failed.");
                        }

                        /// Perform a power reset on the device to complete the switch to the new configuration.
                        Console.WriteLine("DUT{0}   Secure Removal Type - Cycle Power ", _parms.DutId);
                        // The new type is only read back after a power cycle and re-init, and the
                        // value is checked from a fresh eCSD read into the temporary buffer.
                        _powerDown.Run();
                        _powerUp.Run();
                        _initCard.Run();

                        ReadExtCSD();
                        byte eMMCsetting = (byte)(_emmcEcsd.EcsdTempData[16] & ECsd16SecureRemovalTypeMask);
                        // Verification uses the just-read buffer rather than the copy read before
                        // the switch.
                        if (eMMCsetting != (byte)SecureRemovalType)
                        {
                            throw new Viper(ErrorCodes.AccessError, $"eCSD[16] Security Removal Type (R/W) Expected: 0x00 - from eMMC 0x{eMMCsetting:X2}");
                        }

                        Logger.Info($"DUT{_parms.DutId}: CMD6: Configuration of Secure Removal Type passed");
                    }
                    break;

                case EcsdJobOperation.Verify:
                    
                    Logger.Info($"DUT{_parms.DutId}   Ecsd162 - Verify only - ResetN = {(byte)SecureRemovalType}  ");

                    // Verify-only jobs never write; any difference in bits 5..4 fails the job.
                    if (temp != (byte)SecureRemovalType)
                    {
                        throw new Viper(ErrorCodes.AccessError, $"eCSD[16] RST_n_FUNCTION (R/W) Expected: 0x{(byte)SecureRemovalType:X2} - from eMMC 0x{temp:X2}");
                    }
                    Logger.Info($"DUT{_parms.DutId}: CMD6: Verify of Secure Removal Type with value: 0x{(byte)SecureRemovalType:X2} passed");

                    break;

                case EcsdJobOperation.Read:

                    // When reading from a file the state is copied into the configuration:
                    // physical erase enables the step, the default disables it, and other values
                    // leave both unchanged.
                    if (_parms.LoadType == LoadOperationFlag.LoadFromMaster)
                    {
                        if (temp == (byte)SfValueSecRevType.RemovedInfoFromPhysicalMemory)
                        {
                            SecureRemovalType = SfValueSecRevType.RemovedInfoFromPhysicalMemory;
                            Enabled = true;
                        }
                        else if (temp == (byte)ECsd16SecureRemovalTypeMask)
                        {
                            SecureRemovalType = SfValueSecRevType.RemoveVendorDefined;
                            Enabled = false;
                        }
                        Logger.Info($"   DUT{_parms.DutId} - Secure Removal Type = {temp} ");
                        Logger.Info($"   DUT{_parms.DutId} - Secure Removal Type enable flag = {Enabled}");
                    }
                    break;
            }

        }

        private void ReadExtCSD()
        {
            _api.SendCommand(EmmcCommand.Cmd8SendExtCsd);
            var response = _api.ReadDataEcsd(1, 512, _emmcEcsd.EcsdTempData, _parms.BusyTimeoutMs);
            if (response.Fail)
                throw new Viper(ErrorCodes.TimeoutError, $"DUT{_parms.DutId}: CMD8 - Read eCSD - Time out error.");
        }


        /// <summary>
        /// Validates the configuration option values.
        /// </summary>
        /// <param name="errors"></param>
        /// <returns></returns>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            // Warns that a physical-erase type is selected while the step is disabled, so the
            // device keeps its current value.
            if (!Enabled && (byte)SecureRemovalType == 0x00)
            {
                errors.Add(new DriverValidationError(16, "FYI: eCSD[16] feature is set, but operation is not enabled. This configuration will not be touched."));
            }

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
            string res = "unknown command";
            if (cmd == "algo_lfm" || cmd == "algo_read")
            {
                // Unlike the erase step, read and load-from-file runs enable this step so that its
                // current state gets recorded.
                Enabled = true;
                res = "ok";
            }
            return res;
        }

    }
}
