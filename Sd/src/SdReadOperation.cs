/*
 * Reads pages from the card as one multi-block transfer per range. BeginRange remembers the region
 * and starts the read at the range's first slice. Each Read call then fills one batch of slices
 * through ISdApi.ReadData and throws ViperException on failure. EndRange stops the transfer and
 * waits for the card to finish, so the three calls must come in that order for every range.
 */
using System;
using System.Collections.ObjectModel;
using AlgoFoundation;
using DataIO.Viper.DriverInterface.Driver;
using SdPhy;
using ViperExceptions;

namespace Sd
{
	[Serializable()]
	public class SdReadOperation : IProduceData
	{
		#region IOperation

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

		public string Name
		{
			get { return "Read"; }
		}

		public bool ModifiesDevice
		{
			get { return false; }
		}

        public bool RunSerial { get { return false; } }

		#endregion 

		#region private fields

		private ISdApi _api;
		private SdParameters _parameters;
		private IMemoryRegion _currentRegion;

		#endregion

		#region constructor

		public SdReadOperation(ISdApi api, SdParameters parameters)
		{
			_api = api;
			_parameters = parameters;
		}

		#endregion

		#region IProduceData Implementation
		/// <summary>
		/// Slice size comes from the configured page size, while Read sizes its transfer from the
		/// current region's SliceSizeBytes.
		/// </summary>
		public long SliceSize
		{
			get { return _parameters.PageSize; }
		}

		public void Read(IMultiSlice dataSlice)
		{
		    // This uses the region remembered by BeginRange, so calling Read before BeginRange
		    // dereferences a null region. A batch the card cannot serve fails the read.
		    SdApiResponse response = _api.ReadData(dataSlice.NumberOfSlices, _currentRegion.SliceSizeBytes,
		                      dataSlice.Data, _parameters.BusyTimeoutMs);
		    if (response.Fail)
		    {
		        throw new ViperException(ErrorCodes.ReadFromFlashFailure,
		            string.Format("Read error at Page: {0} - {1}", dataSlice.SliceOffset, response.ResponseString));
		    }
		}

		/// <summary>
		/// The start address is a byte offset unless SdHc is set, in which case it is the slice
		/// index itself: slice 3 with 512-byte slices gives 1536, or 3 with SdHc. The product is
		/// cast to 32 bits.
		/// </summary>
		public void BeginRange(IMemoryRegion region, long startSliceIndex)
		{
            _currentRegion = region;
			uint address = (uint)(startSliceIndex * region.SliceSizeBytes);

			if (_parameters.SdHc)
			{
				address = (uint)startSliceIndex;
			}
			
            _api.SendCommand(SdCommand.ReadMultiBlock, address, SdResponseType.R1, false);
		}

	    public void EndRange()
		{
            // Sends the stop command and blocks up to BusyTimeoutMs until the card is no longer
            // busy, so the next range starts on an idle card.
            _api.SendCommand(SdCommand.StopTrans, SdResponseType.R1b, false);
            _api.WaitForCardNotBusy(_parameters.BusyTimeoutMs);
		}
        
		public bool Validate(Collection<DriverValidationError> errors)
		{
			return true;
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

		#endregion
	}
}
