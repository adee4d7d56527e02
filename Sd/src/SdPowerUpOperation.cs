/*
 * Powers the card up as a pipeline step. Run hands the two voltage properties to the interface,
 * the supply rail first and then the I/O rail. The other IRun members return fixed values:
 * Validate returns true, Test returns false, the data and string methods return null, and
 * ModifiesDevice returns true.
 */
using System;
using System.Collections.ObjectModel;
using DataIO.Viper.DriverInterface.Driver;
using SdPhy;

namespace Sd
{
    [Serializable]
    public class SdPowerUpOperation : IRun
    {
        readonly ISdApi _api;

        /// <summary>
        /// Value in volts, passed unchanged to VccPowerUp; this class does no range check.
        /// </summary>
        public float VccVoltage { get; set; }

        public float VioVoltage { get; set; }

        public SdPowerUpOperation(ISdApi api)
        {
            // Both rails default to 3.3 V; callers may change them before Run.
            VccVoltage = 3.3f;
            VioVoltage = 3.3f;
            _api = api;
        }

        public void Run()
        {
            // Vcc is raised before Vio.
            _api.VccPowerUp(VccVoltage);
            _api.VioPowerUp(VioVoltage);
        }

        public bool Validate(Collection<DriverValidationError> errors)
        {
            return true;
        }

        public bool Optional { get { return false; } }

        private bool _enabled = true;
        /// <summary>
        /// Starts true and is only stored; this class never reads it.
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

        public string Name
        {
           get { return "Power Up"; }
        }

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
