/*
 * Brings an eMMC device from reset to a selected, configured state, then sets the host's clock,
 * data mode, width and simulation flag from SdParameters. Run drives the sequence, and each
 * private helper issues one step through ISdApi. Some helpers write results back into the shared
 * SdParameters (the CID and the address), and later steps and the write operation read those
 * values. With Simulate set, every card command is skipped but the host settings are still
 * applied.
 */
using System;
using System.Collections.ObjectModel;
using AlgoFoundation;
using DataIO.Viper.DriverInterface.Driver;
using SdPhy;

namespace Sd
{
	[Serializable()]
	public class EmmcInitOperation : IRun
	{
		#region private fields

		private ISdApi _api;
		private SdParameters _parms;
		private bool _enabled = true;

		#endregion
		
		#region Constructor

		public EmmcInitOperation(ISdApi api, SdParameters parms)
		{
			_api = api; 
			_parms = parms;
		}

		#endregion

		#region IRun Implementation

		public void Run()
		{
			if (!_parms.Simulate)
			{
				// Card setup runs at the slow clock in single-data-rate mode, and the configured
				// speed and mode are applied only at the end of Run, after the card has been
				// switched.
				_api.ClockSpeed = SdClock.Slow;
				_api.DataMode = SdDataMode.SdrMode;

				for (int i = 0; i < 5; i++)
				{
					_api.SendCommand(SdCommand.GoIdle, SdResponseType.None, false);
				}

				// The order matters: GetRca sets the address that GetCsd and SelectCard pass, and
				// the two CMD6 switches are sent only once the card is selected.
				InitCard();
				GetCid();
				GetRca();
				GetCsd();
				SelectCard();
				SetHighSpeedMode();
				SetBusMode();
			}

			// These lines run in both modes, so with Simulate set the host is still configured and
			// SimulateData is turned on.
			_api.ClockSpeed = _parms.ClockSpeed;
			_api.DataMode = _parms.DataMode;
			_api.DataWidth = _parms.DataWidth;
			_api.SimulateData = _parms.Simulate;
		}

		private void SetHighSpeedMode()
		{
			_api.SendCommand(SdCommand.SwitchFunc, 0x03B90100, SdResponseType.R1b, false);
			_api.WaitForCardNotBusy(_parms.BusyTimeoutMs);
		}

		/// <summary>
		/// Builds the CMD6 argument from the configured mode and width: DDR adds 0x0400, eight bits
		/// add 0x0200 and any other width adds 0x0100. So DDR with eight bits gives 0x03B70600, and
		/// SDR with a narrower width gives 0x03B70100.
		/// </summary>
		private void SetBusMode()
		{
			uint cmd_param = 0x03B70000; // CMD6

			if (_parms.DataMode == SdDataMode.DdrMode)
			{
				cmd_param += 0x0400;
			}

			if(_parms.DataWidth == SdDataWidth.Bits8)
			{
				cmd_param += 0x0200;
			}
			else
			{
				cmd_param += 0x0100;
			}

			_api.SendCommand(SdCommand.SwitchFunc, cmd_param, SdResponseType.R1b, false);
			_api.WaitForCardNotBusy(_parms.BusyTimeoutMs);
		}

		private void GetCsd()
		{
			_api.SendCommand(SdCommand.SendCsd, _parms.Rca, SdResponseType.R2, false);
		}

		/// <summary>
		/// Stores the raw R2 response data as the CID in the shared parameters.
		/// </summary>
		private void GetCid()
		{
			SdResponse res = _api.SendCommand(SdCommand.SendCid, _parms.Rca, SdResponseType.R2, false);
			_parms.Cid = res.ResponseData;
		}

		/// <summary>
		/// Polls SendOpCond until the card reports ready, which the loop reads as bit 0x80 of
		/// response byte 3 on a non-timeout response that has data. The argument starts at
		/// 0x40000000 and gains 0x80 for Low voltage, while High replaces it with 0x40FC0000; any
		/// other voltage throws before a command is sent.
		/// </summary>
		private void InitCard()
		{
			uint cmd_param = 0x40000000;
			switch (_parms.IoVoltage)
			{
				case SdVoltage.Low:
					cmd_param |= 0x00000080;								// support low voltage
					break;
				case SdVoltage.High:
					cmd_param = 0x40FC0000;
					break;
				default:
					throw new Exception("Unsupported IoVoltage");
			}

			DateTime deadline = DateTime.Now + TimeSpan.FromMilliseconds(_parms.InitTimeoutMs);
		    int tries = 0;
		    bool timedOut = false;
			while (true)
			{
				SdResponse res = _api.SendCommand(SdCommand.SendOpCond, cmd_param, SdResponseType.R3, true);
				
				// If card completes init then return
				if ((res.Status != SdResponseStatus.Timeout) && 
					(res.ResponseData != null) && 
					((res.ResponseData[3] & 0x80) != 0))
				{
					return; // card has successfully initialized.
				}

				// Giving up needs both the deadline passed and more than ten tries, then one
				// further attempt. The flag is set on the pass where tries is 11, so at least 13
				// commands are sent before the exception, even with a zero timeout.
				if (timedOut)
				{
					throw new Exception("Sd card timed out during initalize");
				}

				if (DateTime.Now > deadline && tries > 10) // timeout
				{
					timedOut = true;
				}

				tries++;
			}
		}

		private void GetRca()
		{
			// On an eMMC the host assigns the address: RCA 1, placed in the upper 16 bits as the
			// addressed commands take it (0x00010000).
			_parms.Rca = 1u << 16;
			_api.SendCommand(SdCommand.SendRca, _parms.Rca, SdResponseType.R1, false);

			_api.SendCommand(SdCommand.SendCsd, _parms.Rca, SdResponseType.R2, false);
		}

		private void GetStatus()
		{
			SdResponse res = _api.SendCommand(SdCommand.SendStatus, _parms.Rca, SdResponseType.R1, false);
			int state = ((res.ResponseData[1] >> 1) & 0xF);
			Console.WriteLine("CMD13 Stat (31-0): {0:X} {1:X} {2:X} {3:X} - STATE: {4}",
				res.ResponseData[3],
				res.ResponseData[2],
				res.ResponseData[1],
				res.ResponseData[0],
				state);
		}

		/// <summary>
		/// Selects the card at the assigned address and blocks until it stops signalling busy, for
		/// up to BusyTimeoutMs.
		/// </summary>
		private void SelectCard()
		{
			_api.SendCommand(SdCommand.SelectCard, _parms.Rca, SdResponseType.R1b, false);
            _api.WaitForCardNotBusy(_parms.BusyTimeoutMs);
		}

		public bool Validate(Collection<DriverValidationError> errors)
		{
			return false;
		}

		public bool Optional
		{
			get
			{
				return false;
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
			get { return "Emmc Initialize"; }
		}

		/// <summary>
		/// Reports true because Run sends commands that change the card's state.
		/// </summary>
		public bool ModifiesDevice
		{
			get { return true; }
		}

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
