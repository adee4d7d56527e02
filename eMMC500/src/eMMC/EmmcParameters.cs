using System;
using System.Collections.Generic;
using AlgoFoundation;
using DataIO.Logger;
using Sd;
using SdPhy;
using ViperExceptions;

namespace eMMC
{
    /// <summary>
    /// The settings and device state a driver shares with all its operations: the SD parameters
    /// plus what eMMC adds, and the command sequences several operations send.
    /// </summary>
    [Serializable]
    public class EmmcParameters : SdParameters
    {
        private static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        public EmmcParameters()
        {
            BkOpsDefaultValue = 0x01;
            ImageSizes = new Dictionary<int, long>();
        }

        /// <summary>[0]: CID[127:120], [2..7]: CID[103:56], [1]: not used.</summary>
        public new byte[] ChipId { get; set; }
        /// <summary>A second accepted chip id, or null.</summary>
        public byte[] ChipId2Nd { get; set; }
        public byte BlankState { get; set; }
        public long NumBoot1Pages { get; set; }
        public long NumBoot2Pages { get; set; }
        public new EcsdJobOperation JobType { get; set; }
        public LoadOperationFlag LoadType { get; set; }
        public eMMCVersionType EmmcVersion { get; set; }
        public EmmcNandMemoryType EmmcMemoryType { get; set; }
        /// <summary>MAX_ENH_SIZE_MULT, eCSD[159:157].</summary>
        public long EnhUserDataAreaMaxSize { get; set; }
        /// <summary>HC_WP_GRP_SIZE, eCSD[221].</summary>
        public long HighCapWriteProtGroupeSize { get; set; }
        /// <summary>HC_ERASE_GRP_SIZE, eCSD[224].</summary>
        public long HighCapEraseUnitSize { get; set; }
        /// <summary>MAX_PRE_LOADING_DATA_SIZE in pages; 0 turns its checks off.</summary>
        public long MaxPreLoadSize { get; set; }
        public byte WriteReliabilitySettingDefaultValue { get; set; }
        /// <summary>General purpose partition sizes (GP_SIZE_MULT), the partition configuration's defaults.</summary>
        public uint GenPurposePartSize1 { get; set; }
        public uint GenPurposePartSize2 { get; set; }
        public uint GenPurposePartSize3 { get; set; }
        public uint GenPurposePartSize4 { get; set; }
        /// <summary>The default of BKOPS_EN, eCSD[163].</summary>
        public byte BkOpsDefaultValue { get; set; }
        public byte InterfaceDriveStrength { get; set; }
        public bool FullEnhancedFromFactory { get; set; }
        public bool ResetPsaCmd56 { get; set; }
        public bool ResetPsaMode { get; set; }
        /// <summary>PSA state set up before the regions: 0 off, 1 manual, 3 automatic.</summary>
        public int PsaModeFlags { get; set; }
        /// <summary>The image size in pages by partition (eCSD[179] access value), from Validate.</summary>
        public Dictionary<int, long> ImageSizes { get; }
        public EmmcAlgo BaseAlgoRef { get; set; }

        #region command sequences

        /// <summary>CMD35: the first erase group (sector address) of an erase.</summary>
        public void WriteCmd35StartEraseGroup(ISdApi api, uint address)
        {
            EraseCommand(api, EmmcCommand.Cmd35EraseGroupStart, address);
        }

        /// <summary>CMD36: the last erase group (sector address) of an erase.</summary>
        public void WriteCmd36EndEraseGroup(ISdApi api, uint address)
        {
            EraseCommand(api, EmmcCommand.Cmd36EraseGroupEnd, address);
        }

        /// <summary>CMD38 with the erase, trim, discard or secure argument.</summary>
        public void WriteCmd38Erase(ISdApi api, uint argument)
        {
            EraseCommand(api, EmmcCommand.Cmd38Erase, argument);
        }

        /// <summary>SANITIZE_START, eCSD[165] = 1.</summary>
        public void WriteCmd6Sanitize(ISdApi api)
        {
            WriteCmd6(api, 0x03A50100);
        }

        /// <summary>The error bits of an R1 status.</summary>
        public uint GetErrorCodeValue(SdResponse response)
        {
            return BitConverter.ToUInt32(response.ResponseData, 0) & 0xFFFF0080;
        }

        /// <summary>CMD6 switch, then the busy wait and the CMD13 switch-error check.</summary>
        public void WriteCmd6(ISdApi api, uint argument)
        {
            api.SendCommand(EmmcCommand.Cmd6SwitchFunc, argument, SdResponseType.R1b);
            if (api.WaitForCardNotBusy(BusyTimeoutMs))
            {
                throw new ViperException(ErrorCodes.TimeoutError, string.Format("DUT{0}: CMD6 0x{1:X8} - Time out error.", DutId, argument));
            }
            if ((api.SendCommand(EmmcCommand.Cmd13SendStatus, Rca, SdResponseType.R1).ResponseData[0] & 0x80) != 0)
            {
                throw new ViperException(ErrorCodes.SwitchError, string.Format("DUT{0}: CMD6 0x{1:X8} - Switch error.", DutId, argument));
            }
        }

        /// <summary>Logs the buffer under the header, bytesPerLine bytes a line.</summary>
        public void WriteBufferToLogFile(string header, byte[] buffer, int bytesPerLine)
        {
            Logger.Info(header);
            for (int i = 0; i < buffer.Length; i += bytesPerLine)
            {
                Logger.Info("{0:X4}: {1}", i, BitConverter.ToString(buffer, i, Math.Min(bytesPerLine, buffer.Length - i)));
            }
        }

        /// <summary>CMD13: throws when the card status (R1) reports an error.</summary>
        public void CheckCardStatus(ISdApi api, ErrorCodes code, long page)
        {
            uint errors = GetErrorCodeValue(api.SendCommand(EmmcCommand.Cmd13SendStatus, Rca, SdResponseType.R1));
            if (errors != 0)
            {
                throw new ViperException(code, string.Format("Page: {0} - card status error 0x{1:X8}", page, errors));
            }
        }

        /// <summary>Selects a partition by the eCSD[179] access value (0 is the user area).</summary>
        public void SelectPartition(ISdApi api, int partition)
        {
            if (partition != 0)
            {
                WriteCmd6(api, 0x01B30000u | (uint)partition << 8);
            }
        }

        /// <summary>Clears the partition's access bits in eCSD[179] again: back to the user area.</summary>
        public void ReturnToUserArea(ISdApi api, int partition)
        {
            if (partition != 0)
            {
                WriteCmd6(api, 0x02B30000u | (uint)partition << 8);
            }
        }

        /// <summary>CMD8: reads the eCSD register into the buffer.</summary>
        public void ReadExtCsd(ISdApi api, byte[] buffer)
        {
            api.SendCommand(EmmcCommand.Cmd8SendExtCsd, SdResponseType.None);
            if (api.ReadDataEcsd(1, 512, buffer, BusyTimeoutMs).Fail)
            {
                throw new ViperException(ErrorCodes.TimeoutError, string.Format("DUT{0}: CMD8 - Read eCSD - Time out error.", DutId));
            }
        }

        private void EraseCommand(ISdApi api, byte command, uint argument)
        {
            SdResponse response = api.SendCommand(command, argument, command == EmmcCommand.Cmd38Erase ? SdResponseType.R1b : SdResponseType.R1);
            if ((response.ResponseData[3] & 0xF8) != 0)
            {
                throw new ViperException(ErrorCodes.EraseError, string.Format("DUT{0}: CMD{1} 0x{2:X8} - Error status 0x{3:X8}.",
                    DutId, command, argument, GetErrorCodeValue(response)));
            }
        }

        #endregion
    }
}
