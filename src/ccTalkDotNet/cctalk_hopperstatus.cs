/*
 * Four-byte native hopper status record, laid out in field order with no padding.
 */
using System.Runtime.InteropServices;

namespace Bradatec.LibCCTalk
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct cctalk_hopperstatus
    {
        public byte eventcounter;
        public byte payoutcoinsremaining;
        public byte lastcoinspaid;
        public byte lastcoinsunpaid;
    }
}
