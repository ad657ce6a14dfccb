/*
 * Carries a raw cctalk frame between managed code and the native RawSend call. cctalk_Message
 * holds a variable-length data array; ToNative and LoadNative convert it to and from a struct
 * whose inline data field is always BUFFER_LENGTH, 256 bytes.
 */
using System;
using System.Runtime.InteropServices;

using BYTE = System.Byte;

namespace Bradatec.LibCCTalk
{
    internal struct native_cctalk_Message
    {
        public int slaveaddress;
        public int length;
        public int hostaddress;
        public int  header;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = CCTalk.BUFFER_LENGTH)]
        public byte[] data;
        public int checksum;
    }

    public class cctalk_Message
    {
        public int slaveaddress;
        public int length;
        public int hostaddress;
        public int header;
        public byte[] data;
        public int checksum;

        public cctalk_Message()
        {
            data = null;
        }
        internal void LoadNative(native_cctalk_Message msg)
        {
            slaveaddress = msg.slaveaddress;
            length = msg.length;
            hostaddress = msg.hostaddress;
            header = msg.header;
            // The array is sized by the length field, not by the 256-byte native buffer.
            data = new byte[msg.length];
            for (int i = 0; i < msg.length; i++)
                data[i] = msg.data[i];
            checksum = msg.checksum;
        }

        /// <summary>
        /// Copies data into the fixed buffer and zero-fills the rest; 3 bytes fill slots 0 to 2,
        /// then 253 zeros follow. A null data sends 256 zeros, and more than 256 bytes throws
        /// IndexOutOfRangeException. length is copied as is, not taken from data.Length.
        /// </summary>
        internal native_cctalk_Message ToNative()
        {
            native_cctalk_Message val = new native_cctalk_Message();
            val.data = new byte[CCTalk.BUFFER_LENGTH];
            val.checksum = checksum;
            int count = data == null ? 0 : data.Length;
            for (int i = 0; i < count; i++)
                val.data[i] = data[i];
            for (int i = count; i < CCTalk.BUFFER_LENGTH; i++)
                val.data[i] = 0;
            val.header = header;
            val.hostaddress = hostaddress;
            val.length = length;
            val.slaveaddress = slaveaddress;
            return val;
        }
    }
}
