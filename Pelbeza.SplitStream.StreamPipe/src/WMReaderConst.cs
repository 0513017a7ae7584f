/*
 * Named integer values for sample flags and error results from the Windows Media reader; each flag
 * is a single bit, so several flags can be set in one flag word.
 */
namespace Pelbeza.SplitStream.StreamPipe
{
    public class WMReaderConst
    {
        public WMReaderConst()
        {
        }

        public static int WM_SF_CLEANPOINT = 0x00000001;
        public static int WM_SF_DISCONTINUITY = 0x00000002;
        public static int WM_SF_DATALOSS = 0x00000004;
        public static int NS_E_NO_MORE_SAMPLES = -1072886833;
        public static int NS_E_INVALID_REQUEST = -1072889813;
        public static int NS_CORRUPTED = -1072887795;
    }
}
