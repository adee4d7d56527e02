/*
 * Removes power from the card as a pipeline step. Run asks the interface to drop the I/O rail and
 * then the supply rail. The other IRun members return fixed answers: Validate returns true, Test
 * returns false, and the data and string exchange methods return null. The step cannot be marked
 * optional, but the Enabled flag can be cleared.
 */
using System;
using System.Collections.ObjectModel;
using DataIO.Viper.DriverInterface.Driver;
using SdPhy;


namespace Sd
{
    [Serializable]
    public class SdPowerDownOperation : IRun
    {
        readonly ISdApi _api;

        /// <summary>
        /// Stored for callers only; Run neither reads nor sets it.
        /// </summary>
        public bool DeviceProgrammingSuccessful { get; set; }


        /// <summary>
        /// The parameters argument is accepted but not kept.
        /// </summary>
        public SdPowerDownOperation(ISdApi api, SdParameters parameters)
        {
            _api = api;
        }

        public void Run()
        {
            // Vio is turned off before Vcc, the reverse of the power-up order.
            _api.VioPowerDown();
            _api.VccPowerDown();
        }

        public bool Validate(Collection<DriverValidationError> errors)
        {
            return true;
        }

        public bool Optional { get { return false; } }

        private bool _enabled = true;
        /// <summary>
        /// Starts true and is a plain stored flag; nothing in this class reads it.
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
           get { return "Power Down"; }
        }

        /// <summary>
        /// Reports false: removing power does not change the card contents.
        /// </summary>
        public bool ModifiesDevice
        {
            get { return false; }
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
