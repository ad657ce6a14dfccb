/*
 * Adds the encrypted-command imports of cctalk.dll. Its structs mirror the native layouts of keys,
 * encryption capability records, hopper status and monetary identifiers. CctalkDES passes the bus
 * handle by reference and each DES_KEY by value. Two wrappers translate results:
 * ReadEncryptedEvents converts native events into a new cctalk_events, and
 * RequestEncryptedMonetaryId decodes the fixed byte fields into strings through
 * cctalk_enc_monetary_id.Assign. The other calls return data directly through out parameters.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

using BYTE = System.Byte;
using Word = System.Int32;

namespace Bradatec.LibCCTalk.DES
{
    /// <summary>
    /// Marshalled inline as exactly 8 bytes. Because the key is passed by value, each call copies
    /// it into native memory rather than sharing it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct DES_KEY
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public Byte[] KeyBits;
    }

    /// <summary>
    /// Native layout of 14 bytes matching the offsets noted on the managed class. position is at 0,
    /// the currency code at 1 to 4, scaling and decimal bytes at 5 and 6, the value at 7 to 11, and
    /// the issue level and number at 12 and 13.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    internal struct native_cctalk_enc_monetary_id
    {
        public byte position;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public byte[] currency_code;
        public byte scaling_factor;
        public byte decimal_places;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 5)]
        public byte[] value;
        public byte issue_level;
        public byte issue_number;
    }

    /// <summary>
    /// Read-only view whose fields change only through Assign. Every string member starts empty, so
    /// an object that was never assigned shows empty strings and zero bytes.
    /// </summary>
    public class cctalk_enc_monetary_id
    {
        private byte _position;                         /* 00     */
        private string _currency_code;                  /* 01-04  */
        private byte _scaling_factor;                   /* 05     */
        private byte _decimal_places;                   /* 06     */
        private string _value;                          /* 07-11  */
        private string _issue_level;                    /* 12     */
        private string _issue_number;                   /* 13     */

        public Byte position
        {
            get
            {
                return _position;
            }
        }
        public String currency_code
        {
            get
            {
                return _currency_code;
            }
        }
        public Byte scaling_factor
        {
            get
            {
                return _scaling_factor;
            }
        }
        public Byte decimal_places
        {
            get
            {
                return _decimal_places;
            }
        }
        public String value
        {
            get
            {
                return _value;
            }
        }
        public String issue_level
        {
            get
            {
                return _issue_level;
            }
        }
        public String issue_number
        {
            get
            {
                return _issue_number;
            }
        }

        public cctalk_enc_monetary_id()
        {
            _position = 0;
            _currency_code = String.Empty;
            _scaling_factor = 0;
            _decimal_places = 0;
            _value = String.Empty;
            _issue_level = String.Empty;
            _issue_number = String.Empty;
        }

        /// <summary>
        /// Currency code and value are decoded as ASCII over their full 4 and 5 bytes, so bytes
        /// above 127 become '?' and zero bytes stay as '\0' characters. The two issue bytes are
        /// cast straight to char; for example, a byte of 65 gives "A". Null source arrays make the
        /// decode throw.
        /// </summary>
        internal void Assign(native_cctalk_enc_monetary_id data)
        {
            _position = data.position;
            _currency_code = System.Text.Encoding.ASCII.GetString(data.currency_code);
            _scaling_factor = data.scaling_factor;
            _decimal_places = data.decimal_places;
            _value = System.Text.Encoding.ASCII.GetString(data.value);
            _issue_level = ((Char)data.issue_level).ToString();
            _issue_number = ((Char)data.issue_number).ToString();
        }
    }

    /// <summary>
    /// Filled through an out parameter. It holds six single-byte fields, a 3-byte array and a
    /// nested 8-byte DES_KEY back to back, 17 bytes in all.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct cctalk_encryption_support
    {
        public byte protocol_level;
        public byte command_level;
        public byte protocol_key_size;
        public byte command_key_size;
        public byte command_block_size;
        public byte trusted_mode;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst=3)]
        public byte[] bnv_key; 
        public DES_KEY des_key;
    }

    /// <summary>
    /// Starts with the same four bytes as cctalk_hopperstatus, followed by three status register
    /// bytes and a level byte.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct cctalk_encrypted_hopperstatus
    {
        public byte eventcounter;
        public byte payoutcoinsremaining;
        public byte lastcoinspaid;
        public byte lastcoinsunpaid;
        public byte hopperstatus_register1;
        public byte hopperstatus_register2;
        public byte hopperstatus_register3;
        public byte level_status;
    }

	/// <summary>
    /// Wrapper for the cctalk protocol library. For each function documentation, please see
    /// the protocol documentation of the corresponding call.
    /// </summary>
    public class CctalkDES
    {
        /// <summary>
        /// Same library name as CCTalk uses, so both classes bind to the same native module.
        /// </summary>
        private const string LIB_NAME = "cctalk.dll";
       
        /// <summary>
        /// Dispense coins with verification check
        /// </summary>
        [DllImport(LIB_NAME, EntryPoint = "cctalk_DispenseHopperCoinsDES", CharSet = CharSet.Ansi)]
        public static extern int DispenseHopperCoins(ref IntPtr bus, Word slave, byte number_of_coins, BYTE[] raw_sec_code, out byte event_counter, int encryption, DES_KEY key);

        /// <summary>
        /// Private; ReadEncryptedEvents wraps it to turn the native struct into a cctalk_events.
        /// </summary>
        [DllImport(LIB_NAME, EntryPoint = "cctalk_ReadEncryptedEvents", CharSet = CharSet.Ansi)]
        private static extern int InternalReadEncryptedEvents(ref IntPtr bus, Word slave, ref native_cctalk_events ccevent, int encryption, DES_KEY key);

        /// <summary>
        /// ccevent is always a new object, so callers never receive null. When rc is nonzero it
        /// keeps its constructed state: eventcount 0 and two 5-byte arrays of zeros.
        /// </summary>
        public static int ReadEncryptedEvents(ref IntPtr bus, Word slave, out cctalk_events ccevent, int encryption, DES_KEY key)
        {
            native_cctalk_events natEvts = new native_cctalk_events();
            int rc = InternalReadEncryptedEvents(ref bus, slave, ref natEvts, encryption, key);
            ccevent = new cctalk_events();
            if (rc == 0)
                ccevent.LoadNative(natEvts);
            return rc;
        }

        /// <summary>
        /// Requests the encryption capabilities of the device.
        /// </summary>
        [DllImport(LIB_NAME, EntryPoint = "cctalk_RequestEncryptionSupport", CharSet = CharSet.Ansi)]
        public static extern int RequestEncryptionSupport(ref IntPtr bus, Word slave, out cctalk_encryption_support enc_support);

        /// <summary>
        /// Switch the encryption key in the device.
        /// </summary>
        [DllImport(LIB_NAME, EntryPoint = "cctalk_SwitchEncryptionKey", CharSet = CharSet.Ansi)]
        public static extern int SwitchEncryptionKey(ref IntPtr bus, Word slave, DES_KEY oldKey, DES_KEY newKey, int encryption);

        /// <summary>
        /// Request the encrypted hopper status.
        /// </summary>
        [DllImport(LIB_NAME, EntryPoint = "cctalk_RequestEncryptedHopperStatus", CharSet = CharSet.Ansi)]
        public static extern int RequestEncryptedHopperStatus(ref IntPtr bus, Word slave, out cctalk_encrypted_hopperstatus status, int encryption, DES_KEY key);

        /// <summary>
        /// The out struct is built by the marshaller from native memory after the call, including
        /// its inline arrays.
        /// </summary>
        [DllImport(LIB_NAME, EntryPoint = "cctalk_RequestEncryptedMonetaryId", CharSet = CharSet.Ansi)]
        private static extern int InternalRequestEncryptedMonetaryId(ref IntPtr bus, Word slave, byte position, out native_cctalk_enc_monetary_id identifier, int encryption, DES_KEY key);

        /// <summary>
        /// Request the encrypted monetary identifier.
        /// </summary>
        public static int RequestEncryptedMonetaryId(ref IntPtr bus, Word slave, byte position, cctalk_enc_monetary_id identifier, int encryption, DES_KEY key)
        {
            int rc;
            native_cctalk_enc_monetary_id dat;
            rc = InternalRequestEncryptedMonetaryId(ref bus, slave, position, out dat, encryption, key);
            // Assign runs whatever rc is, unlike ReadEncryptedEvents. A null identifier only skips
            // the copy, and rc is still returned.
            if (null != identifier)
            {
                identifier.Assign(dat);
            }

            return rc;
        }
    }
}
