using System;
using AlgoFoundation;
using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface.Driver;
using Sd;
using SdPhy;

// The Sd operations' Run, BeginRange, EndRange and EndWrite are not virtual: the eMMC operations
// below re-implement them with "new" and name the interface again, so that the host, which calls
// them through the interface, reaches the eMMC versions.
namespace eMMC
{
    /// <summary>Power up: Vcc at 3.3 V, Vccq at the driver's IO voltage.</summary>
    [Serializable]
    public class EmmcPowerUpOperation : SdPowerUpOperation
    {
        public EmmcPowerUpOperation(ISdApi api, EmmcParameters parms) : base(api)
        {
            VioVoltage = parms.IoVoltage == SdVoltage.Low ? 1.8f : 3.3f;
        }
    }

    /// <summary>Power down, as on SD.</summary>
    [Serializable]
    public class EmmcPowerDownOperation : SdPowerDownOperation
    {
        public EmmcPowerDownOperation(ISdApi api, EmmcParameters parms) : base(api, parms)
        {
        }
    }

    /// <summary>
    /// Brings the eMMC to transfer state (identification, bus speed and width) and reads its eCSD,
    /// so that the shared copy is current after every power cycle.
    /// </summary>
    [Serializable]
    public class EmmcInitCardOperation : EmmcInitOperation, IRun
    {
        #region private fields

        private ISdApi _api;
        private EmmcParameters _parms;
        private EmmcEcsdAndCo _emmcEcsd;

        #endregion

        #region constructor

        public EmmcInitCardOperation(ISdApi api, EmmcParameters parms, EmmcEcsdAndCo emmcEcsd) : base(api, parms)
        {
            _api = api;
            _parms = parms;
            _emmcEcsd = emmcEcsd;
        }

        #endregion

        #region IRun

        public new void Run()
        {
            base.Run();
            if (!_parms.Simulate)
            {
                _parms.ReadExtCsd(_api, _emmcEcsd.EcsdData);
            }
        }

        #endregion
    }

    /// <summary>A region of one eMMC partition, by its eCSD[179] access value.</summary>
    public class EmmcPartitionMemoryRegion : MemoryRegionV3
    {
        public EmmcPartitionMemoryRegion(int partition, string name, long pages, long pageSize, long memoryAddressOffset, byte blank,
            long minPageProgrammingSize, bool workOnFollowingSlice, long extraEraseSizeBytes)
            : base(name, pages, pageSize, memoryAddressOffset, blank, minPageProgrammingSize, workOnFollowingSlice, extraEraseSizeBytes)
        {
            Partition = partition;
        }

        /// <summary>The eCSD[179] access value: 0 user area, 1 and 2 boot, 4 to 7 general purpose.</summary>
        public int Partition { get; }
    }

    /// <summary>The region of boot area partition 1.</summary>
    public class EmmcBoot1MemoryRegion : EmmcPartitionMemoryRegion
    {
        public EmmcBoot1MemoryRegion(string name, long pages, long pageSize, long memoryAddressOffset, byte blank,
            long minPageProgrammingSize = 0, bool workOnFollowingSlice = false, long extraEraseSizeBytes = 0)
            : base(1, name, pages, pageSize, memoryAddressOffset, blank, minPageProgrammingSize, workOnFollowingSlice, extraEraseSizeBytes)
        {
        }
    }

    /// <summary>The region of boot area partition 2.</summary>
    public class EmmcBoot2MemoryRegion : EmmcPartitionMemoryRegion
    {
        public EmmcBoot2MemoryRegion(string name, long pages, long pageSize, long memoryAddressOffset, byte blank,
            long minPageProgrammingSize = 0, bool workOnFollowingSlice = false, long extraEraseSizeBytes = 0)
            : base(2, name, pages, pageSize, memoryAddressOffset, blank, minPageProgrammingSize, workOnFollowingSlice, extraEraseSizeBytes)
        {
        }
    }

    /// <summary>The region of general purpose partition 1.</summary>
    public class EmmcGeneralUser1MemoryRegion : EmmcPartitionMemoryRegion
    {
        public EmmcGeneralUser1MemoryRegion(string name, long pages, long pageSize, long memoryAddressOffset, byte blank,
            long minPageProgrammingSize = 0, bool workOnFollowingSlice = false, long extraEraseSizeBytes = 0)
            : base(4, name, pages, pageSize, memoryAddressOffset, blank, minPageProgrammingSize, workOnFollowingSlice, extraEraseSizeBytes)
        {
        }
    }

    /// <summary>The region of general purpose partition 2.</summary>
    public class EmmcGeneralUser2MemoryRegion : EmmcPartitionMemoryRegion
    {
        public EmmcGeneralUser2MemoryRegion(string name, long pages, long pageSize, long memoryAddressOffset, byte blank,
            long minPageProgrammingSize = 0, bool workOnFollowingSlice = false, long extraEraseSizeBytes = 0)
            : base(5, name, pages, pageSize, memoryAddressOffset, blank, minPageProgrammingSize, workOnFollowingSlice, extraEraseSizeBytes)
        {
        }
    }

    /// <summary>The region of general purpose partition 3.</summary>
    public class EmmcGeneralUser3MemoryRegion : EmmcPartitionMemoryRegion
    {
        public EmmcGeneralUser3MemoryRegion(string name, long pages, long pageSize, long memoryAddressOffset, byte blank,
            long minPageProgrammingSize = 0, bool workOnFollowingSlice = false, long extraEraseSizeBytes = 0)
            : base(6, name, pages, pageSize, memoryAddressOffset, blank, minPageProgrammingSize, workOnFollowingSlice, extraEraseSizeBytes)
        {
        }
    }

    /// <summary>The region of general purpose partition 4.</summary>
    public class EmmcGeneralUser4MemoryRegion : EmmcPartitionMemoryRegion
    {
        public EmmcGeneralUser4MemoryRegion(string name, long pages, long pageSize, long memoryAddressOffset, byte blank,
            long minPageProgrammingSize = 0, bool workOnFollowingSlice = false, long extraEraseSizeBytes = 0)
            : base(7, name, pages, pageSize, memoryAddressOffset, blank, minPageProgrammingSize, workOnFollowingSlice, extraEraseSizeBytes)
        {
        }
    }

    /// <summary>
    /// Programs one partition: selects it through eCSD[179] for the range, then writes as on SD.
    /// From <see cref="EmmcAlgo500Versions.V24"/> on (part) it also checks the card status after each batch.
    /// </summary>
    [Serializable]
    public class EmmcWriteOperation : SdWriteOperation, IConsumeData
    {
        #region private fields

        private ISdApi _api;
        private EmmcParameters _parms;
        private int _part;
        private int _partition;

        #endregion

        #region constructor

        public EmmcWriteOperation(ISdApi sdApi, EmmcParameters parameters, int part = 0, int partition = 0) : base(sdApi, parameters)
        {
            _api = sdApi;
            _parms = parameters;
            _part = part;
            _partition = partition;
        }

        #endregion

        #region IConsumeData

        public new void EndWrite(IMultiSlice slice)
        {
            base.EndWrite(slice);
            if (_part >= (int)EmmcAlgo500Versions.V24)
            {
                _parms.CheckCardStatus(_api, ErrorCodes.WriteError, slice.SliceOffset);
            }
        }

        public new void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
            _parms.SelectPartition(_api, _partition);
            base.BeginRange(region, startSliceIndex);
        }

        public new void EndRange()
        {
            base.EndRange();
            _parms.ReturnToUserArea(_api, _partition);
        }

        #endregion
    }

    /// <summary>Reads one partition: selects it through eCSD[179] for the range.</summary>
    [Serializable]
    public class EmmcReadOperation : SdReadOperation, IProduceData
    {
        #region private fields

        private ISdApi _api;
        private EmmcParameters _parms;
        private int _partition;

        #endregion

        #region constructor

        public EmmcReadOperation(ISdApi sdApi, EmmcParameters parameters, int partition = 0) : base(sdApi, parameters)
        {
            _api = sdApi;
            _parms = parameters;
            _partition = partition;
        }

        #endregion

        #region IProduceData

        public new void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
            _parms.SelectPartition(_api, _partition);
            base.BeginRange(region, startSliceIndex);
        }

        public new void EndRange()
        {
            base.EndRange();
            _parms.ReturnToUserArea(_api, _partition);
        }

        #endregion
    }

    /// <summary>Verifies one partition: selects it through eCSD[179] for the range.</summary>
    [Serializable]
    public class EmmcVerifyOperation : SdVerifyOperation, IConsumeData
    {
        #region private fields

        private ISdApi _api;
        private EmmcParameters _parms;
        private int _partition;

        #endregion

        #region constructor

        public EmmcVerifyOperation(ISdApi sdApi, EmmcParameters parameters, int partition = 0) : base(sdApi, parameters)
        {
            _api = sdApi;
            _parms = parameters;
            _partition = partition;
        }

        #endregion

        #region IConsumeData

        public new void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
            _parms.SelectPartition(_api, _partition);
            base.BeginRange(region, startSliceIndex);
        }

        public new void EndRange()
        {
            base.EndRange();
            _parms.ReturnToUserArea(_api, _partition);
        }

        #endregion
    }

    /// <summary>The user-area verify that also checks the card status (R1) after each batch.</summary>
    [Serializable]
    public class EmmcVerifyOperationResponse1 : EmmcVerifyOperation, IConsumeData
    {
        #region private fields

        private ISdApi _api;
        private EmmcParameters _parms;

        #endregion

        #region constructor

        public EmmcVerifyOperationResponse1(ISdApi sdApi, EmmcParameters parameters) : base(sdApi, parameters)
        {
            _api = sdApi;
            _parms = parameters;
        }

        #endregion

        #region IConsumeData

        public new void EndWrite(IMultiSlice slice)
        {
            base.EndWrite(slice);
            _parms.CheckCardStatus(_api, ErrorCodes.OperationVerifyError, slice.SliceOffset);
        }

        #endregion
    }

    /// <summary>Programs boot area partition 1.</summary>
    public class EmmcBoot1WriteOperation : EmmcWriteOperation
    {
        public EmmcBoot1WriteOperation(ISdApi sdApi, EmmcParameters parameters) : base(sdApi, parameters, 0, 1)
        {
        }
    }

    /// <summary>Reads boot area partition 1.</summary>
    public class EmmcBoot1ReadOperation : EmmcReadOperation
    {
        public EmmcBoot1ReadOperation(ISdApi sdApi, EmmcParameters parameters) : base(sdApi, parameters, 1)
        {
        }
    }

    /// <summary>Verifies boot area partition 1.</summary>
    public class EmmcBoot1VerifyOperation : EmmcVerifyOperation
    {
        public EmmcBoot1VerifyOperation(ISdApi sdApi, EmmcParameters parameters) : base(sdApi, parameters, 1)
        {
        }
    }

    /// <summary>Programs boot area partition 2.</summary>
    public class EmmcBoot2WriteOperation : EmmcWriteOperation
    {
        public EmmcBoot2WriteOperation(ISdApi sdApi, EmmcParameters parameters) : base(sdApi, parameters, 0, 2)
        {
        }
    }

    /// <summary>Reads boot area partition 2.</summary>
    public class EmmcBoot2ReadOperation : EmmcReadOperation
    {
        public EmmcBoot2ReadOperation(ISdApi sdApi, EmmcParameters parameters) : base(sdApi, parameters, 2)
        {
        }
    }

    /// <summary>Verifies boot area partition 2.</summary>
    public class EmmcBoot2VerifyOperation : EmmcVerifyOperation
    {
        public EmmcBoot2VerifyOperation(ISdApi sdApi, EmmcParameters parameters) : base(sdApi, parameters, 2)
        {
        }
    }

    /// <summary>Programs general purpose partition 1.</summary>
    public class EmmcGeneralUser1WriteOperation : EmmcWriteOperation
    {
        public EmmcGeneralUser1WriteOperation(ISdApi sdApi, EmmcParameters parameters) : base(sdApi, parameters, 0, 4)
        {
        }
    }

    /// <summary>Reads general purpose partition 1.</summary>
    public class EmmcGeneralUser1ReadOperation : EmmcReadOperation
    {
        public EmmcGeneralUser1ReadOperation(ISdApi sdApi, EmmcParameters parameters) : base(sdApi, parameters, 4)
        {
        }
    }

    /// <summary>Verifies general purpose partition 1.</summary>
    public class EmmcGeneralUser1VerifyOperation : EmmcVerifyOperation
    {
        public EmmcGeneralUser1VerifyOperation(ISdApi sdApi, EmmcParameters parameters) : base(sdApi, parameters, 4)
        {
        }
    }

    /// <summary>Programs general purpose partition 2.</summary>
    public class EmmcGeneralUser2WriteOperation : EmmcWriteOperation
    {
        public EmmcGeneralUser2WriteOperation(ISdApi sdApi, EmmcParameters parameters) : base(sdApi, parameters, 0, 5)
        {
        }
    }

    /// <summary>Reads general purpose partition 2.</summary>
    public class EmmcGeneralUser2ReadOperation : EmmcReadOperation
    {
        public EmmcGeneralUser2ReadOperation(ISdApi sdApi, EmmcParameters parameters) : base(sdApi, parameters, 5)
        {
        }
    }

    /// <summary>Verifies general purpose partition 2.</summary>
    public class EmmcGeneralUser2VerifyOperation : EmmcVerifyOperation
    {
        public EmmcGeneralUser2VerifyOperation(ISdApi sdApi, EmmcParameters parameters) : base(sdApi, parameters, 5)
        {
        }
    }

    /// <summary>Programs general purpose partition 3.</summary>
    public class EmmcGeneralUser3WriteOperation : EmmcWriteOperation
    {
        public EmmcGeneralUser3WriteOperation(ISdApi sdApi, EmmcParameters parameters) : base(sdApi, parameters, 0, 6)
        {
        }
    }

    /// <summary>Reads general purpose partition 3.</summary>
    public class EmmcGeneralUser3ReadOperation : EmmcReadOperation
    {
        public EmmcGeneralUser3ReadOperation(ISdApi sdApi, EmmcParameters parameters) : base(sdApi, parameters, 6)
        {
        }
    }

    /// <summary>Verifies general purpose partition 3.</summary>
    public class EmmcGeneralUser3VerifyOperation : EmmcVerifyOperation
    {
        public EmmcGeneralUser3VerifyOperation(ISdApi sdApi, EmmcParameters parameters) : base(sdApi, parameters, 6)
        {
        }
    }

    /// <summary>Programs general purpose partition 4.</summary>
    public class EmmcGeneralUser4WriteOperation : EmmcWriteOperation
    {
        public EmmcGeneralUser4WriteOperation(ISdApi sdApi, EmmcParameters parameters) : base(sdApi, parameters, 0, 7)
        {
        }
    }

    /// <summary>Reads general purpose partition 4.</summary>
    public class EmmcGeneralUser4ReadOperation : EmmcReadOperation
    {
        public EmmcGeneralUser4ReadOperation(ISdApi sdApi, EmmcParameters parameters) : base(sdApi, parameters, 7)
        {
        }
    }

    /// <summary>Verifies general purpose partition 4.</summary>
    public class EmmcGeneralUser4VerifyOperation : EmmcVerifyOperation
    {
        public EmmcGeneralUser4VerifyOperation(ISdApi sdApi, EmmcParameters parameters) : base(sdApi, parameters, 7)
        {
        }
    }
}
