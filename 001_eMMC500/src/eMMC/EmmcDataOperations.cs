using System;
using AlgoFoundation;
using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface.Driver;
using Sd;
using SdPhy;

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

    [Serializable]
    public class EmmcPowerDownOperation(ISdApi api, EmmcParameters parms) : SdPowerDownOperation(api, parms);

    /// <summary>
    /// Brings the eMMC to transfer state (identification, bus speed and width) and reads its eCSD,
    /// so that the shared copy is current after every power cycle.
    /// </summary>
    [Serializable]
    public class EmmcInitCardOperation(ISdApi api, EmmcParameters parms, EmmcEcsdAndCo emmcEcsd) : EmmcInitOperation(api, parms), IRun
    {
        public new void Run()
        {
            base.Run();
            if (!parms.Simulate)
            {
                parms.ReadExtCsd(api, emmcEcsd.EcsdData);
            }
        }
    }

    /// <summary>A region of one eMMC partition, by its eCSD[179] access value.</summary>
    public class EmmcPartitionMemoryRegion(int partition, string name, long pages, long pageSize, long memoryAddressOffset, byte blank,
        long minPageProgrammingSize, bool workOnFollowingSlice, long extraEraseSizeBytes)
        : MemoryRegionV3(name, pages, pageSize, memoryAddressOffset, blank, minPageProgrammingSize, workOnFollowingSlice, extraEraseSizeBytes)
    {
        public int Partition { get; } = partition;
    }

    public class EmmcBoot1MemoryRegion(string name, long pages, long pageSize, long memoryAddressOffset, byte blank, long minPageProgrammingSize = 0, bool workOnFollowingSlice = false, long extraEraseSizeBytes = 0)
        : EmmcPartitionMemoryRegion(1, name, pages, pageSize, memoryAddressOffset, blank, minPageProgrammingSize, workOnFollowingSlice, extraEraseSizeBytes);

    public class EmmcBoot2MemoryRegion(string name, long pages, long pageSize, long memoryAddressOffset, byte blank, long minPageProgrammingSize = 0, bool workOnFollowingSlice = false, long extraEraseSizeBytes = 0)
        : EmmcPartitionMemoryRegion(2, name, pages, pageSize, memoryAddressOffset, blank, minPageProgrammingSize, workOnFollowingSlice, extraEraseSizeBytes);

    public class EmmcGeneralUser1MemoryRegion(string name, long pages, long pageSize, long memoryAddressOffset, byte blank, long minPageProgrammingSize = 0, bool workOnFollowingSlice = false, long extraEraseSizeBytes = 0)
        : EmmcPartitionMemoryRegion(4, name, pages, pageSize, memoryAddressOffset, blank, minPageProgrammingSize, workOnFollowingSlice, extraEraseSizeBytes);

    public class EmmcGeneralUser2MemoryRegion(string name, long pages, long pageSize, long memoryAddressOffset, byte blank, long minPageProgrammingSize = 0, bool workOnFollowingSlice = false, long extraEraseSizeBytes = 0)
        : EmmcPartitionMemoryRegion(5, name, pages, pageSize, memoryAddressOffset, blank, minPageProgrammingSize, workOnFollowingSlice, extraEraseSizeBytes);

    public class EmmcGeneralUser3MemoryRegion(string name, long pages, long pageSize, long memoryAddressOffset, byte blank, long minPageProgrammingSize = 0, bool workOnFollowingSlice = false, long extraEraseSizeBytes = 0)
        : EmmcPartitionMemoryRegion(6, name, pages, pageSize, memoryAddressOffset, blank, minPageProgrammingSize, workOnFollowingSlice, extraEraseSizeBytes);

    public class EmmcGeneralUser4MemoryRegion(string name, long pages, long pageSize, long memoryAddressOffset, byte blank, long minPageProgrammingSize = 0, bool workOnFollowingSlice = false, long extraEraseSizeBytes = 0)
        : EmmcPartitionMemoryRegion(7, name, pages, pageSize, memoryAddressOffset, blank, minPageProgrammingSize, workOnFollowingSlice, extraEraseSizeBytes);

    /// <summary>
    /// Programs one partition: selects it through eCSD[179] for the range, then writes as on SD.
    /// From <see cref="EmmcAlgo500Versions.V24"/> on (part) it also checks the card status after each batch.
    /// </summary>
    [Serializable]
    public class EmmcWriteOperation(ISdApi sdApi, EmmcParameters parameters, int part = 0, int partition = 0) : SdWriteOperation(sdApi, parameters), IConsumeData
    {
        public new void EndWrite(IMultiSlice slice)
        {
            base.EndWrite(slice);
            if (part >= (int)EmmcAlgo500Versions.V24)
            {
                parameters.CheckCardStatus(sdApi, ErrorCodes.WriteError, slice.SliceOffset);
            }
        }

        public new void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
            parameters.SelectPartition(sdApi, partition);
            base.BeginRange(region, startSliceIndex);
        }

        public new void EndRange()
        {
            base.EndRange();
            parameters.ReturnToUserArea(sdApi, partition);
        }
    }

    /// <summary>Reads one partition: selects it through eCSD[179] for the range.</summary>
    [Serializable]
    public class EmmcReadOperation(ISdApi sdApi, EmmcParameters parameters, int partition = 0) : SdReadOperation(sdApi, parameters), IProduceData
    {
        public new void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
            parameters.SelectPartition(sdApi, partition);
            base.BeginRange(region, startSliceIndex);
        }

        public new void EndRange()
        {
            base.EndRange();
            parameters.ReturnToUserArea(sdApi, partition);
        }
    }

    /// <summary>Verifies one partition: selects it through eCSD[179] for the range.</summary>
    [Serializable]
    public class EmmcVerifyOperation(ISdApi sdApi, EmmcParameters parameters, int partition = 0) : SdVerifyOperation(sdApi, parameters), IConsumeData
    {
        public new void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
            parameters.SelectPartition(sdApi, partition);
            base.BeginRange(region, startSliceIndex);
        }

        public new void EndRange()
        {
            base.EndRange();
            parameters.ReturnToUserArea(sdApi, partition);
        }
    }

    /// <summary>The user-area verify that also checks the card status (R1) after each batch.</summary>
    [Serializable]
    public class EmmcVerifyOperationResponse1(ISdApi sdApi, EmmcParameters parameters) : EmmcVerifyOperation(sdApi, parameters), IConsumeData
    {
        public new void EndWrite(IMultiSlice slice)
        {
            base.EndWrite(slice);
            parameters.CheckCardStatus(sdApi, ErrorCodes.OperationVerifyError, slice.SliceOffset);
        }
    }

    public class EmmcBoot1WriteOperation(ISdApi sdApi, EmmcParameters parameters) : EmmcWriteOperation(sdApi, parameters, 0, 1);
    public class EmmcBoot1ReadOperation(ISdApi sdApi, EmmcParameters parameters) : EmmcReadOperation(sdApi, parameters, 1);
    public class EmmcBoot1VerifyOperation(ISdApi sdApi, EmmcParameters parameters) : EmmcVerifyOperation(sdApi, parameters, 1);
    public class EmmcBoot2WriteOperation(ISdApi sdApi, EmmcParameters parameters) : EmmcWriteOperation(sdApi, parameters, 0, 2);
    public class EmmcBoot2ReadOperation(ISdApi sdApi, EmmcParameters parameters) : EmmcReadOperation(sdApi, parameters, 2);
    public class EmmcBoot2VerifyOperation(ISdApi sdApi, EmmcParameters parameters) : EmmcVerifyOperation(sdApi, parameters, 2);
    public class EmmcGeneralUser1WriteOperation(ISdApi sdApi, EmmcParameters parameters) : EmmcWriteOperation(sdApi, parameters, 0, 4);
    public class EmmcGeneralUser1ReadOperation(ISdApi sdApi, EmmcParameters parameters) : EmmcReadOperation(sdApi, parameters, 4);
    public class EmmcGeneralUser1VerifyOperation(ISdApi sdApi, EmmcParameters parameters) : EmmcVerifyOperation(sdApi, parameters, 4);
    public class EmmcGeneralUser2WriteOperation(ISdApi sdApi, EmmcParameters parameters) : EmmcWriteOperation(sdApi, parameters, 0, 5);
    public class EmmcGeneralUser2ReadOperation(ISdApi sdApi, EmmcParameters parameters) : EmmcReadOperation(sdApi, parameters, 5);
    public class EmmcGeneralUser2VerifyOperation(ISdApi sdApi, EmmcParameters parameters) : EmmcVerifyOperation(sdApi, parameters, 5);
    public class EmmcGeneralUser3WriteOperation(ISdApi sdApi, EmmcParameters parameters) : EmmcWriteOperation(sdApi, parameters, 0, 6);
    public class EmmcGeneralUser3ReadOperation(ISdApi sdApi, EmmcParameters parameters) : EmmcReadOperation(sdApi, parameters, 6);
    public class EmmcGeneralUser3VerifyOperation(ISdApi sdApi, EmmcParameters parameters) : EmmcVerifyOperation(sdApi, parameters, 6);
    public class EmmcGeneralUser4WriteOperation(ISdApi sdApi, EmmcParameters parameters) : EmmcWriteOperation(sdApi, parameters, 0, 7);
    public class EmmcGeneralUser4ReadOperation(ISdApi sdApi, EmmcParameters parameters) : EmmcReadOperation(sdApi, parameters, 7);
    public class EmmcGeneralUser4VerifyOperation(ISdApi sdApi, EmmcParameters parameters) : EmmcVerifyOperation(sdApi, parameters, 7);
}
