using eMMC;

namespace Emmc450
{
    /// <summary>The eMMC 4.50 driver base the 5.00 drivers extend.</summary>
    public class EmmcAlgo450 : EmmcAlgo
    {
    }
}
