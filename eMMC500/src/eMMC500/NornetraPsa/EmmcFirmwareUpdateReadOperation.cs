/*
 * Describes a read step to the driver through IProduceDataV3 using fixed answers: 512-byte slices,
 * the name "Read", optional, and not changing the device. The only state is an Enabled flag backed
 * by a field. The validate, test and message members return constant results and ignore their
 * arguments.
 */
using System;
using System.Collections.ObjectModel;
using Algo.Driver.Emmc;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;

namespace eMMC500.NornetraPsa
{
    [Serializable]
    public partial class EmmcFirmwareUpdateReadOperation : IProduceDataV3
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        /// <summary>
        /// Starts true, so each new instance counts as enabled until a caller sets Enabled to
        /// false.
        /// </summary>
        private bool _enabled = true;
        public EmmcFirmwareUpdateReadOperation()
        {

        }

        #region IProduceDataV3, ISliceOperationV3, ISliceOperation, IOperation, IProduceData Members

        public long SliceSize
        {
            get { return 512; }
        }
        
        public bool Optional => true;

        public bool Enabled
        {
            get { return _enabled; }
            set { _enabled = value; }
        }

        public String Name
        {
            get { return "Read"; }
        }

        public bool ModifiesDevice
        {
            get { return false; }
        }

        /// <summary>
        /// Adds nothing to errors and returns false whatever the collection holds.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        /// <summary>
        /// Returns null for any message, including null.
        /// </summary>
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
