/*
 * Writes pages to the card as multi-block transfers. For each range, BeginRange sends the
 * multi-block write at the start address and EndRange sends the stop command. Between them,
 * BeginWrite and EndWrite bracket each batch through ISdApi and turn a failed response into a
 * ViperException. With Simulate set, the range commands are skipped while the batch calls still go
 * to ISdApi.
 */
using System;
using System.Collections.ObjectModel;
using AlgoFoundation;
using DataIO.Viper.DriverInterface.Driver;
using SdPhy;
using ViperExceptions;
using DataIO.Logger;

namespace Sd
{
	[Serializable()]
	public class SdWriteOperation : IConsumeData
	{
		protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

		#region private fields

		/// <summary>
		/// Not initialised, so the operation starts disabled until a caller sets Enabled.
		/// </summary>
		private bool _enabled;
		private SdParameters _parameters;

		private ISdApi _api;

		#endregion

		#region constructor

		public SdWriteOperation(ISdApi api, SdParameters parameters)
		{
			_parameters = parameters;
			_api = api;
		}

		#endregion

		#region IConsumeData implementation
		public long SliceSize
		{
			get { return _parameters.PageSize; }
		}
		#endregion

		#region IOperation

		public bool Optional
		{
			get
			{
				return true;
			}
		}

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
			get { return "Program"; }
		}

		public bool ModifiesDevice
		{
			get { return true; }
		}
        
        public bool RunSerial { get { return false; } }

		public void BeginWrite(IMultiSlice slice)
		{
			// Announces the batch as its slice count and the configured page size; the slice
			// offset only labels the error.
			SdApiResponse response = _api.BeginWriteData(slice.NumberOfSlices, _parameters.PageSize);
			if (response.Fail)
			{
				throw new ViperException(ErrorCodes.AlgoOperationFail,
					string.Format("Cache begin write error at Page: {0} - {1}", slice.SliceOffset, response.ResponseString));
			}
		}

		public void EndWrite(IMultiSlice slice)
		{
			// Waits up to BusyTimeoutMs inside EndWriteData; the slice is used only to name the
			// page in the error.
			SdApiResponse response = _api.EndWriteData(_parameters.BusyTimeoutMs);

			if (response.Fail)
			{
				throw new ViperException(ErrorCodes.AlgoOperationFail,
					string.Format("Cache end write error at Page: {0} - {1}", slice.SliceOffset, response.ResponseString));
			}
		}

		/// <summary>
		/// The address is computed as in the read path: the slice index times the slice size as a
		/// byte offset, or the bare slice index when SdHc is set.
		/// </summary>
		public void BeginRange(IMemoryRegion region, long startSliceIndex)
		{
			uint address = (uint)(startSliceIndex * region.SliceSizeBytes);

			if (_parameters.SdHc)
			{
				address = (uint)startSliceIndex;
			}

			if (!_parameters.Simulate)
			{
				SdResponse res = _api.SendCommand(SdCommand.WriteMultiBlock, address, SdResponseType.R1, false);

				// Bit 0x80 of response byte 3 is taken as the out-of-range flag, and the message
				// reports the computed address.
				if((res.ResponseData[3] & 0x80) == 0x80)
				{
					throw new ViperException(ErrorCodes.AlgoOperationFail,
						string.Format("Page: {0} - ADDRESS_OUT_OF_RANGE", address));
				}
			}
		}

		public void EndRange()
		{
			if (!_parameters.Simulate)
			{
				// Passes the address stored in the shared parameters as the command argument.
				_api.SendCommand(SdCommand.StopTrans, _parameters.Rca, SdResponseType.R1b, false);
			}
		}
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

		public string Put(string cmd)
		{
			return null;
		}


		#endregion
	}
}
