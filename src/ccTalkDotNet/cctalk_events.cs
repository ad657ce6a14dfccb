/*
 * Holds up to five event entries as two parallel byte arrays plus a count. It converts between
 * this managed class and a native struct that embeds both arrays as 5-byte inline fields.
 */
using System;
using System.Runtime.InteropServices;

namespace Bradatec.LibCCTalk
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct native_cctalk_events
    {
        public int eventcount;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = cctalk_events.EVT_MAX_COUNT)]
        public byte[] resulttype;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = cctalk_events.EVT_MAX_COUNT)]
        public byte[] result;
    }

    public class cctalk_events
    {
        internal const int EVT_MAX_COUNT = 5;

        public int eventcount;
        public byte[] resulttype;
        public byte[] result;

        public cctalk_events()
        {
            resulttype = new byte[EVT_MAX_COUNT];
            result = new byte[EVT_MAX_COUNT];
        }
        /// <summary>
        /// Copies all five slots into the existing arrays whatever eventcount says. evts needs
        /// arrays of at least five bytes, as the marshaller provides, or Array.Copy throws.
        /// </summary>
        public void LoadNative(native_cctalk_events evts)
        {
            eventcount = evts.eventcount;
            Array.Copy(evts.resulttype, resulttype, EVT_MAX_COUNT);
            Array.Copy(evts.result, result, EVT_MAX_COUNT);
        }
        public native_cctalk_events ToNative()
        {
            native_cctalk_events data = new native_cctalk_events();
            data.result = new byte[EVT_MAX_COUNT];
            data.resulttype = new byte[EVT_MAX_COUNT];
            data.eventcount = eventcount;
            // copy buffer over
            Array.Copy(result, data.result, EVT_MAX_COUNT);
            Array.Copy(resulttype, data.resulttype, EVT_MAX_COUNT);
            return data;
        }
    }
}
