/*
 * Verifies card contents slice by slice without changing the card. BeginRange starts a multi-block
 * read at the first slice's card address, and EndRange stops it; both send nothing when Simulate
 * is set. BeginWrite and EndWrite pass each multi-slice to ISdApi.BeginVerifyData and
 * EndVerifyData and turn any failure into a ViperException naming the slice offset. Addressing
 * depends on SdHc and Rca, which initialization fills in the shared SdParameters.
 */
using System;
using System.Collections.ObjectModel;
using AlgoFoundation;
using DataIO.Viper.DriverInterface.Driver;
using SdPhy;
using ViperExceptions;

namespace Sd
{
    [Serializable]
    public class SdVerifyOperation: IConsumeData, ISliceOperation
    {
        SdParameters _parameters;
        ISdApi _api;

        public SdVerifyOperation(ISdApi api, SdParameters parameters)
        {
            _parameters = parameters;
            _api = api;
        }

        public string Name
        {
            get { return "Verify"; }
        }

        public bool ModifiesDevice
        {
            get { return false; }
        }

        /// <summary>
        /// One slice is one page, 512 bytes by default, so PageSize is passed to BeginVerifyData
        /// both as page size and as slice size.
        /// </summary>
        public long SliceSize
        {
            get { return _parameters.PageSize; }
        }

        public void BeginWrite(IMultiSlice slice)
        {
            SdApiResponse response = _api.BeginVerifyData(slice.NumberOfSlices, _parameters.PageSize, SliceSize, slice.SliceOffset);
            if(response.Fail)
                throw new ViperException(ErrorCodes.OperationVerifyError, "Page: " + slice.SliceOffset + " - " + response.ResponseString);
        }

        public void EndWrite(IMultiSlice slice)
        {
            SdApiResponse response = _api.EndVerifyData(_parameters.BusyTimeoutMs, 0); // Checksum
            if(response.Fail)
                throw new ViperException(ErrorCodes.OperationVerifyError, "Page: " + slice.SliceOffset + " - " + response.ResponseString);
        }

        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
            // Standard-capacity cards take byte addresses and SDHC cards take block numbers. For
            // example, startSliceIndex 3 with 512-byte slices gives 1536, or 3 on an SDHC card;
            // the uint cast keeps byte addresses to 32 bits.
            uint sliceAddress = (uint)(startSliceIndex * region.SliceSizeBytes);
            if (_parameters.SdHc)
                sliceAddress = (uint)startSliceIndex;

            if (_parameters.Simulate == false)
            {
                // CMD18 opens a multi-block read at sliceAddress; the R1 status has its most
                // significant bits in byte 3.
                SdResponse res = _api.SendCommand(SdCommand.ReadMultiBlock, sliceAddress, SdResponseType.R1);
                Console.WriteLine("   DUT{4} - CMD25 Stat (31-0): {0:X} {1:X} {2:X} {3:X} @ startSliceIndex:{5:X}, offset:{6:X}", res.ResponseData[3], res.ResponseData[2], res.ResponseData[1], res.ResponseData[0],_parameters.DutId,startSliceIndex,sliceAddress);
                if ((res.ResponseData[3] & 0x80) == 0x80)    // ADDRESS_OUT_OF_RANGE
                    throw new ViperException(ErrorCodes.OperationVerifyError, "Page: " + sliceAddress + " - ADDRESS_OUT_OF_RANGE");
            }
        }

        public void EndRange()
        {
            // StopTrans ends the read that BeginRange opened; R1b allows the card to signal busy
            // afterwards.
            if (_parameters.Simulate == false)
                _api.SendCommand(SdCommand.StopTrans, _parameters.Rca, SdResponseType.R1b);
        }

        public bool Validate(Collection<DriverValidationError> errors)
        {
            return true;
        }

        /// <summary>
        /// Reports the operation as optional, unlike SdInitOperation.
        /// </summary>
        public bool Optional
        {
            get
            {
                return true;
            }
        }

        private bool _enabled = true;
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
