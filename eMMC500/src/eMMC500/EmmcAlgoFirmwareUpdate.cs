using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface.Driver;
using eMMC;
using eMMC450Updater;
using SdPhy;
using System.Collections.Generic;

namespace eMMC500
{
    namespace NornetraPsa { 
        /// <summary>
        /// SdAlgoFirmwareUpdate
        /// Firmware Update algorithm
        /// </summary>
        public class EmmcAlgoFirmwareUpdate : MemoryRegionV4
        {
            /// <summary>
            /// Construct the algorithm and list data types that can be read and written.
            /// </summary>
            /// <param name="name">name of algo</param>
            /// <param name="numUserPages"></param>
            /// <param name="regionFeature"></param>
            /// <param name="api"></param>
            /// <param name="parameters"></param>
            /// <param name="emmcData"></param>
            /// <param name="powerDown"></param>
            /// <param name="PowerUp"></param>
            /// <param name="initCard"></param>
            public EmmcAlgoFirmwareUpdate(string name, long numUserPages, IDictionary<string, string> regionFeature, ISdApi api, EmmcParameters parameters, EmmcEcsdAndCo emmcData, IRun powerDown, IRun PowerUp, IRun initCard)
                : base(name, numUserPages, 8 * parameters.PageSize, 0, 0xff, 8 * parameters.PageSize, true, 0, regionFeature)
            {
                // List Algorithm Operations.  base.Operations
                // Slice size
                //   SD-Spec Page-size  = 512 bytes
                //   Standard SD stores: 
                //       Page size = 512, Block size = 512
                //   MMC 4.2/MMC 4.3 stores: 
                //       Page size = 512, Block size = 1024
                //   Memory SD stores: (including SDHC/SDXC)
                //       Page size = 2048, Block size = 512Byte;

                base.Operations.Add(new EmmcFirmwareUpdateWriteOperation(api, parameters, emmcData, powerDown, PowerUp, initCard));
            }

        }
    }

}
