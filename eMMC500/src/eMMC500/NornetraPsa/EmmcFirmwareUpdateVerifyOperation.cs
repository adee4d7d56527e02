/*
 * Describes a verify step to the driver through IConsumeDataV3 using fixed answers: 512-byte
 * slices, the name "Verify", optional, and not changing the device. The only state is an Enabled
 * flag backed by a field. The validate, test and message members return constant results and
 * ignore their arguments.
 */
using System;
using System.Collections.ObjectModel;

using Algo.Driver.Emmc;
using DataIO.Logger;
using DataIO.SdBus3;
using DataIO.Viper.DriverInterface.Driver;

namespace eMMC500.NornetraPsa
{
    [Serializable]
    public partial class EmmcFirmwareUpdateVerifyOperation : IConsumeDataV3
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        /// <summary>
        /// Starts true, so each new instance counts as enabled until a caller sets Enabled to
        /// false.
        /// </summary>
        private bool _enabled = true;
        public EmmcFirmwareUpdateVerifyOperation()
        {

        }

        #region IConsumeDataV3, ISliceOperationV3, ISliceOperation, IOperation, IConsumeData Members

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
            get { return "Verify"; }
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

        public string Get(string msg)
        {
            return null;
        }

        /// <summary>
        /// Returns null for any command, including null.
        /// </summary>
        public string Put(string cmd)
        {
            return null;
        }

        #endregion
    }
}
