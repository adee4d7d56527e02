using System;
using DataIO.Viper.DriverInterface.Driver;
using eMMC;
using SdPhy;

namespace Emmc450
{
    /// <summary>The eMMC 4.50 driver base the 5.00 drivers extend.</summary>
    public class EmmcAlgo450 : EmmcAlgo
    {
    }

    /// <summary>The 4.50 driver base of the Toshiba 5.00 driver.</summary>
    public class EmmcAlgo450Tos : EmmcAlgo450
    {
        [Configurable("BKOPS_EN default", ConfigurationAccess.AdminReadWriteEngineer, "eCSD[163]")]
        public byte BkOpsDefaultValue { get; set; }

        /// <summary>The page of the first user-area image, aligned down to 1024 pages (set by Validate).</summary>
        public uint FirstImageMemoryAddress { get; set; }
    }

    /// <summary>
    /// The Toshiba user-area read: the multi-block read starts at the first image's aligned page
    /// (FirstImageMemoryAddress) and the pages before the range are read and dropped.
    /// </summary>
    [Serializable]
    public class EmmcReadOperationTos : EmmcReadOperation, IProduceData
    {
        #region private fields

        private ISdApi _api;
        private EmmcParameters _parms;

        #endregion

        #region constructor

        public EmmcReadOperationTos(ISdApi sdApi, EmmcParameters parameters) : base(sdApi, parameters)
        {
            _api = sdApi;
            _parms = parameters;
        }

        #endregion

        #region IProduceData

        public new void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
            StartAtFirstImage(_api, _parms, region, startSliceIndex, base.BeginRange);
        }

        #endregion

        /// <summary>Starts the range's read at the first image's page and drops the pages before the range.</summary>
        internal static void StartAtFirstImage(ISdApi api, EmmcParameters parameters, IMemoryRegion region, long start, Action<IMemoryRegion, long> beginRange)
        {
            long first = Math.Min(start, ((EmmcAlgo450Tos)parameters.BaseAlgoRef).FirstImageMemoryAddress);
            beginRange(region, first);
            if (start > first)
            {
                api.ReadData(start - first, region.SliceSizeBytes, new byte[(start - first) * region.SliceSizeBytes], parameters.BusyTimeoutMs);
            }
        }
    }

    /// <summary>The Toshiba user-area verify, starting its read as <see cref="EmmcReadOperationTos"/> does.</summary>
    [Serializable]
    public class EmmcVerifyOperationTos : EmmcVerifyOperation, IConsumeData
    {
        #region private fields

        private ISdApi _api;
        private EmmcParameters _parms;

        #endregion

        #region constructor

        public EmmcVerifyOperationTos(ISdApi sdApi, EmmcParameters parameters) : base(sdApi, parameters)
        {
            _api = sdApi;
            _parms = parameters;
        }

        #endregion

        #region IConsumeData

        public new void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
            EmmcReadOperationTos.StartAtFirstImage(_api, _parms, region, startSliceIndex, base.BeginRange);
        }

        #endregion
    }
}
