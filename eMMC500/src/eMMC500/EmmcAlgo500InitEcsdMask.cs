/*
 * Clears part of the eCSD mask kept in an EmmcEcsdAndCo object that the constructor receives and
 * that other steps may share. Run only writes zeros into that mask and never calls the device. The
 * remaining members return fixed values: false, null or constant strings.
 */
using System;
using System.Collections.ObjectModel;
using DataIO.Viper.DriverInterface.Driver;
using SdPhy;
using eMMC;

namespace Emmc500
{
    [Serializable]
    public class EmmcAlgo500InitEcsdMask : IRun, IOperation
    {
        ISdApi _api;
        EmmcParameters _parms;
        /// <summary>
        /// Run writes into this object in place, so callers holding the same instance see the
        /// cleared mask.
        /// </summary>
        EmmcEcsdAndCo _emmcEcsd;

        public EmmcAlgo500InitEcsdMask(
            ISdApi api,
            EmmcParameters parms,
            EmmcEcsdAndCo EmmcEcsd)
        {
            _api = api;
            _parms = parms;
            _emmcEcsd = EmmcEcsd;
        }

        #region IRun Members
        /// <summary>
        /// Only entries 0 through 3 are zeroed and later entries keep their values; a mask shorter
        /// than four entries makes this fail. Run does not read Enabled.
        /// </summary>
        public void Run()
        {
            _emmcEcsd.EcsdMask[0] = 0;
            _emmcEcsd.EcsdMask[1] = 0;
            _emmcEcsd.EcsdMask[2] = 0;
            _emmcEcsd.EcsdMask[3] = 0;
        }
        #endregion

        #region IBaseType
        public bool Validate(Collection<DriverValidationError> errors)
        {
            // Returns false whatever is passed and adds nothing to errors.
            return false;
        }
        #endregion

        public bool Optional { get { return false; } }

        [Configurable("Init eCSD Mask eMMC 5.00 - Enable",
            ConfigurationAccess.SettableByRunProcedure | ConfigurationAccess.SettableByTester | ConfigurationAccess.Visible,
            "To enable or disable the setup of the eCSD masks")]
        public bool Enabled
        {
            get;
            set;
        }
      
        #region IDriver Members

        public string Name { get { return "Init eCSD Mask eMMC 5.00"; } }

        public bool ModifiesDevice { get { return false; } }

        public bool RunSerial { get { return false; } }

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

        #endregion
    }
}
