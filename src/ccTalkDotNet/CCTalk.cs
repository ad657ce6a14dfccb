/*
 * Exposes the native cctalk.dll functions to .NET. Most entries are direct P/Invoke declarations
 * that take the bus handle by reference. A few private imports are wrapped by static helpers that
 * convert between marshalling structs and managed classes. Each helper builds a native struct or
 * array, calls the import, then copies the result into the caller's object through its LoadNative
 * method. Return codes come back unchanged as int, or uint for a few calls.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

using BYTE = System.Byte;
using Word = System.Int32;
using LpCStr = System.String;

namespace Bradatec.LibCCTalk
{
    /// <summary>
    /// Managed copy of one message exchange as returned by cctalk_GetLastMessage. It is never
    /// marshalled itself; LoadNative fills it from native_CCTalkDebugStruct, so its arrays can have
    /// any length. Until LoadNative runs, both buffers are null.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public class CCTalkDebugStruct
    {
        public Byte Slave;
        public Byte Command;
        public byte[] BufferSent;
        public byte[] BufferReceived;
        public Byte TxRxStatus;

        public CCTalkDebugStruct()
        {
            this.Slave = 0;
            this.Command = 0;
            this.BufferSent = null;
            this.BufferReceived = null;
            this.TxRxStatus = 0;
        }

        /// <summary>
        /// Copies each buffer into a fresh array rather than keeping the marshalled ones, so this
        /// object owns its data. After cctalk_GetLastMessage both arrays hold 255 bytes, the fixed
        /// size of the native fields, whatever the frame length was. Throws NullReferenceException
        /// if either source array is null.
        /// </summary>
        internal void LoadNative(native_CCTalkDebugStruct message)
        {
            this.Slave = message.Slave;
            this.Command = message.Command;
            this.BufferSent = new byte[message.BufferSent.Length];
            Array.Copy(message.BufferSent, this.BufferSent, message.BufferSent.Length);
            this.BufferReceived = new byte[message.BufferReceived.Length];
            Array.Copy(message.BufferReceived, this.BufferReceived, message.BufferReceived.Length);
            this.TxRxStatus = message.TxRxStatus;
        }
    }

    /// <summary>
    /// Native layout is two single bytes, two inline 255-byte buffers (BUFFER_LENGTH minus one) and
    /// a status byte. Every field is byte-sized, so there is no padding and the struct is 513 bytes
    /// in total.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct native_CCTalkDebugStruct
    {
        public Byte Slave;
        public Byte Command;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = CCTalk.BUFFER_LENGTH - 1/*255*/)]
        public Byte[] BufferSent;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = CCTalk.BUFFER_LENGTH - 1/*255*/)]
        public Byte[] BufferReceived;
        public Byte TxRxStatus;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct cctalk_data
    {
        public BYTE memorytype;
        public BYTE readblocks;
        public BYTE readbytesperblock;
        public BYTE writeblocks;
        public BYTE writebytesperblock;
    }

    /// <summary>
    /// One native device-list entry holds an address byte, an encryption byte and a 5-byte inline
    /// category field. That makes 7 bytes per element, so the arrays passed to scanbus and
    /// AddressPoll are contiguous 7-byte records.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    internal struct native_cctalk_device_list
    {
        public Byte ccTalkAddress;
        public Byte ccTalkEncryptionType;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 5)]
        public Byte[] EquipmentCategoryID;
    }

    public class cctalk_device_list
    {
        public Byte ccTalkAddress;
        public Byte ccTalkEncryptionType;
        public String EquipmentCategoryID;

        public cctalk_device_list()
        {
            this.ccTalkAddress = 0;
            this.ccTalkEncryptionType = 0;
            this.EquipmentCategoryID = String.Empty;
        }

        internal void LoadNative(native_cctalk_device_list devList)
        {
            this.ccTalkAddress = devList.ccTalkAddress;
            this.ccTalkEncryptionType = devList.ccTalkEncryptionType;
            // Encoding.Default uses the platform's default code page and decodes all five bytes.
            // Any zero padding in the native field therefore stays in the string as '\0'
            // characters instead of ending it. A null source array throws ArgumentNullException.
            this.EquipmentCategoryID = System.Text.Encoding.Default.GetString(devList.EquipmentCategoryID);
        }
    }

    /// <summary>
    /// Wrapper for the cctalk protocol library. For each function documentation, please see
    /// the protocol documentation of the corresponding call.
    /// </summary>
    public class CCTalk
    {
        /// <summary>
        /// Every import in this class resolves against this one library name; CctalkDES declares
        /// the same name separately.
        /// </summary>
        private const string LIB_NAME = "cctalk.dll";

        /// <summary>
        /// Size of the native message data field; the debug buffers use one byte less, 255.
        /// </summary>
        internal const int BUFFER_LENGTH = 256;

        [DllImport(LIB_NAME, CharSet = CharSet.Ansi)]
        public static extern uint cctalk_lib_ver();

        [DllImport(LIB_NAME, CharSet = CharSet.Ansi)]
        public static extern uint cctalk_protocolversion();

        [DllImport(LIB_NAME, CharSet = CharSet.Ansi)]
        public static extern uint cctalk_GetTime();

        [DllImport(LIB_NAME, CharSet = CharSet.Ansi)]
        public static extern uint cctalk_WaitTime(uint usec_dt);


        /// <summary>
        /// Word parameters are Int32 through the alias above, and CharSet.Ansi marshals cctalk_dev
        /// as an ANSI C string. bus is passed by reference so the native call can store a handle in
        /// the caller's variable. That same variable is then handed by reference to the other bus
        /// calls, including cctalk_shutdown.
        /// </summary>
        [DllImport(LIB_NAME, CharSet = CharSet.Ansi)]
        public static extern int cctalk_setup(ref IntPtr bus, LpCStr cctalk_dev, Word baud, Word databits, Word parity, Word stopbits, uint timeout, uint NumRetriesFirstCharRec);

        [DllImport(LIB_NAME, CharSet = CharSet.Ansi)]
        public static extern uint cctalk_setTimeouts(ref IntPtr bus, uint newTimeout, out uint oldTimeout);

        [DllImport(LIB_NAME, CharSet = CharSet.Ansi)]
        public static extern int cctalk_shutdown(ref IntPtr bus);

        [DllImport(LIB_NAME, EntryPoint = "cctalk_prod_id", CharSet = CharSet.Ansi)]
        private static extern IntPtr native_cctalk_prod_id();

        public const BYTE HOST_ADDR = 1;

        /// <summary>
        /// [In,Out] makes the marshaller copy the 7-byte records into native memory before the call
        /// and back into the same managed array afterwards.
        /// </summary>
        [DllImport(LIB_NAME, EntryPoint = "cctalk_scanbus", CharSet = CharSet.Ansi)]
        private static extern int native_cctalk_scanbus(ref IntPtr bus, Word startaddress, Word endaddress, [In,Out]native_cctalk_device_list[] devlist);

        [DllImport(LIB_NAME, EntryPoint = "cctalk_AddressPoll", CharSet = CharSet.Ansi)]
        private static extern int native_cctalk_AddressPoll(ref IntPtr bus, [In, Out]native_cctalk_device_list[] devlist, uint list_size, ref uint out_size);

        [DllImport(LIB_NAME, EntryPoint = "CCTalk_GetLastMessage", CharSet = CharSet.Ansi)]
        private static extern int native_cctalk_GetLastMessage(ref IntPtr bus, ref native_CCTalkDebugStruct messages);

        /// <summary>
        /// Private because the public wrapper of the same name converts native_cctalk_events into
        /// the caller's cctalk_events.
        /// </summary>
        [DllImport(LIB_NAME, EntryPoint = "cctalk_ReadBufferedCreditOrErrorCode", CharSet = CharSet.Ansi)]
        private static extern int native_cctalk_ReadBufferedCreditOrErrorCode(ref IntPtr bus, Word slave, ref native_cctalk_events events, Word encryption);

        [DllImport(LIB_NAME, CharSet = CharSet.Ansi)]
        public static extern int cctalk_Poll(ref IntPtr bus, Word slave, Word encryption);

        /// <summary>
        /// With CharSet.Ansi each char element crosses as a single byte, and [In, Out] copies the
        /// native contents back into slaves. slave_array_size is forwarded as given, and outSize is
        /// passed by reference so the native side can write it.
        /// </summary>
        [DllImport(LIB_NAME, CharSet = CharSet.Ansi)]
        public static extern int cctalk_AddressClash(ref IntPtr bus, Word slave, [In, Out]char[] slaves, uint slave_array_size, ref uint outSize);

        [DllImport(LIB_NAME, CharSet = CharSet.Ansi)]
        public static extern int cctalk_AddressChange(ref IntPtr bus, Word slave, Word address, Word encryption);

        [DllImport(LIB_NAME, CharSet = CharSet.Ansi)]
        public static extern int cctalk_AddressRandom(ref IntPtr bus, Word slave, Word encryption);

        /// <summary>
        /// Get the polling priority
        /// </summary>
        [DllImport(LIB_NAME, CharSet = CharSet.Ansi)]
        public static extern int cctalk_RequestPollingPriority(ref IntPtr bus, Word slave, ref BYTE units, ref BYTE value, Word encryption);

        /// <summary>
        /// get the status of the device
        /// </summary>
        [DllImport(LIB_NAME, CharSet = CharSet.Ansi)]
        public static extern int cctalk_RequestStatus(ref IntPtr bus, Word slave, ref BYTE status, Word encryption);

        /// <summary>
        /// get the variable set from the device
        /// </summary>
        [DllImport(LIB_NAME, CharSet = CharSet.Ansi)]
        public static extern int cctalk_RequestVariableSet(ref IntPtr bus, Word slave, BYTE[] dataFromDevice, ref BYTE numDataReceived, Word encryption);

        /// <summary>
        /// Command to read out the manufacturer ID
        /// </summary>
        [DllImport(LIB_NAME, CharSet = CharSet.Ansi)]
        public static extern int cctalk_RequestManufacturerID(ref IntPtr bus, Word slave, BYTE[] manufacturerId, Word encryption);

        /// <summary>
        /// Command to read out the equipment category ID.
        /// </summary>
        [DllImport(LIB_NAME, CharSet = CharSet.Ansi)]
        public static extern int cctalk_RequestEquipmentCategoryID(ref IntPtr bus, Word slave, BYTE[] equipmentId, Word encryption);

        /// <summary>
        /// Command to read out the product code.
        /// </summary>
        [DllImport(LIB_NAME, CharSet = CharSet.Ansi)]
        public static extern int cctalk_RequestProductCode(ref IntPtr bus, Word slave, BYTE[] productCode, Word encryption);

        /// <summary>
        /// Command to read out the calibration database of the device.
        /// </summary>
        [DllImport(LIB_NAME, CharSet = CharSet.Ansi)]
        public static extern int cctalk_RequestDatabaseVersion(ref IntPtr bus, Word slave, ref BYTE calibrationDatabaseNum, Word encryption);

        /// <summary>
        /// Command to read out the serial number of the device.
        /// </summary>
        [DllImport(LIB_NAME, CharSet = CharSet.Ansi)]
        public static extern int cctalk_RequestSerialNumber(ref IntPtr bus, Word slave, ref uint serialnumber, Word encryption);

        /// <summary>
        /// Command to read out the serial number of the device.
        /// </summary>
        [DllImport(LIB_NAME, CharSet = CharSet.Ansi)]
        public static extern int cctalk_RequestSerialNumber_len(ref IntPtr bus, Word slave, ref uint serialnumber, ref BYTE serialnumberlen, Word encryption);

        /// <summary>
        /// Command to read out the serial number of the device as a string.
        /// </summary>
        [DllImport(LIB_NAME, CharSet = CharSet.Ansi)]
        public static extern int cctalk_RequestSerialNumberAsString(ref IntPtr bus, Word slave, BYTE[] serialnumber, Word encryption);

        /// <summary>
        /// Command to read out the serial number of the device as a string.
        /// </summary>
        [DllImport(LIB_NAME, CharSet = CharSet.Ansi)]
        public static extern int cctalk_RequestSerialNumberAsString_len(ref IntPtr bus, Word slave, BYTE[] serialnumber, ref BYTE serialnumberlen, Word encryption);

        /// <summary>
        /// Command to read out the software revision level for the device.
        /// </summary>
        [DllImport(LIB_NAME, CharSet = CharSet.Ansi)]
        public static extern int cctalk_RequestSoftwareRevision(ref IntPtr bus, Word slave, BYTE[] revisioncode, Word encryption);

        public const BYTE CRC_8BIT	= 0;
        public const BYTE CRC_16BIT	= 1;
        public const BYTE CRC_BNV	= 2;
        public const BYTE CRC_NONE	= 128;
        /// <summary>
        /// Test the solenoids in the device.
        /// </summary>
        [DllImport(LIB_NAME, CharSet = CharSet.Ansi)]
        public static extern int cctalk_TestSolenoids(ref IntPtr bus, Word slave, BYTE bitmask, Word encryption);

        /// <summary>
        /// Operate the motors in the device.
        /// </summary>
        [DllImport(LIB_NAME, CharSet = CharSet.Ansi)]
        public static extern int cctalk_OperateMotors(ref IntPtr bus, Word slave, BYTE bitmask, Word encryption);

        /// <summary>
        /// Test the output lines in the device.
        /// </summary>
        [DllImport(LIB_NAME, CharSet = CharSet.Ansi)]
        public static extern int cctalk_TestOutputLines(ref IntPtr bus, Word slave, BYTE bitmask, Word encryption);

        /// <summary>
        /// Read the input lines in the device.
        /// </summary>
        [DllImport(LIB_NAME, CharSet = CharSet.Ansi)]
        public static extern int cctalk_ReadInputLines(ref IntPtr bus, Word slave, BYTE[] inputLines, ref BYTE numInputLines, Word encryption);

        /// <summary>
        /// Read the opto states of the device.
        /// </summary>
        [DllImport(LIB_NAME, CharSet = CharSet.Ansi)]
        public static extern int cctalk_ReadOptoStates(ref IntPtr bus, Word slave, ref BYTE optoStates, Word encryption);

        /// <summary>
        /// Latch the output lines.
        /// </summary>
        [DllImport(LIB_NAME, CharSet = CharSet.Ansi)]
        public static extern int cctalk_LatchOutputLines(ref IntPtr bus, Word slave, Word bitmask, Word encryption);

        /// <summary>
        /// Get the self test results from the device.
        /// </summary>
        [DllImport(LIB_NAME, CharSet = CharSet.Ansi)]
        public static extern int cctalk_PerformSelfCheck(ref IntPtr bus, Word slave, ref BYTE faultcode, ref BYTE extrainfo, Word encryption);

        public const BYTE ABSMAXIMUMCURRENTEXCEEDED = 1;
        public const BYTE PAYOUTTIMEOUTOCCURED      = 2;
        public const BYTE MOTORREVERSED             = 3;
        public const BYTE OPTOFRAUD_PATHBLOCK       = 4;
        public const BYTE OPTOFRAUD_SHORTCIRCUIT    = 5;
        public const BYTE OPTO_BLOCKED              = 6;
        public const BYTE POWERUP_DETECTED          = 7;
        public const BYTE PAYOUT_DISABLED           = 8;
        public const BYTE SINGLE_COIN_MODE          = 9;
        public const BYTE PIN_NO_MECH               = 10;

        public const BYTE STATUS_OK                 = 0;
        public const BYTE STATUS_COIN_ACTIVE        = 1;
        public const BYTE STATUS_COS_ACTIVE         = 2;

        /// <summary>
        /// Modify the coin inhibits of the device.
        /// </summary>
        [DllImport(LIB_NAME, CharSet = CharSet.Ansi)]
        public static extern int cctalk_ModifyInhibitStatus(ref IntPtr bus, Word slave, BYTE BitMaskinhibit1, BYTE BitMaskinhibit2, Word encryption);

        /// <summary>
        /// get the status of the coin inhibits from the device.
        /// </summary>
        [DllImport(LIB_NAME, CharSet = CharSet.Ansi)]
        public static extern int cctalk_RequestInhibitStatus(ref IntPtr bus, Word slave, ref BYTE inhibit1, ref BYTE inhibit2, Word encryption);

        /// <summary>
        /// get the option flags from the device.
        /// </summary>
        [DllImport(LIB_NAME, CharSet = CharSet.Ansi)]
        public static extern int cctalk_RequestOptionFlags(ref IntPtr bus, Word slave, ref BYTE Option_Flag, Word encryption);

        /// <summary>
        /// Request the coin identifyer for the requested coin.
        /// </summary>
        [DllImport(LIB_NAME, CharSet = CharSet.Ansi)]
        public static extern int cctalk_RequestCoinID(ref IntPtr bus, Word slave, Word coinposition, BYTE[] identifier, Word encryption);

        public const BYTE CCTALK_ENCRIPTION_CODE_LIBRARY_ONLY = 0;
        public const BYTE CCTALK_ENCRIPTION_CODE_ALL            = 1;
        /// <summary>
        /// Switch the encryption code used for communication with the device.
        /// </summary>
        [DllImport(LIB_NAME, CharSet = CharSet.Ansi)]
        public static extern int cctalk_SwitchEncryptionCode(ref IntPtr bus, Word slave, BYTE[] secCode, BYTE action, Word encryption);

        // Helper
        public static string cctalk_prod_id()
        {
            // Copies a fixed count of 21 ANSI characters from the returned pointer rather than
            // stopping at a terminator, so bytes after an earlier zero also end up in the string.
            // A null pointer yields a null string.
            return Marshal.PtrToStringAnsi(native_cctalk_prod_id(), 21);
        }

        /// <summary>
        /// Fills the caller's devices array in place. The native array has devices.Length slots,
        /// and every slot is converted back regardless of rc. Null entries are replaced by new
        /// objects and existing ones are overwritten. A null devices throws; an empty array leaves
        /// nothing to copy back.
        /// </summary>
        public static int cctalk_scanbus(ref IntPtr bus, Word startaddress, Word endaddress, cctalk_device_list[] devices)
        {
            int rc;
            native_cctalk_device_list[] natDevs = new native_cctalk_device_list[devices.Length];
            rc = native_cctalk_scanbus(ref bus, startaddress, endaddress, natDevs);
            for (int i = 0; i < natDevs.Length; i++)
            {
                // Lets callers pass a fresh array of nulls: new cctalk_device_list[8] holds eight
                // populated objects after the call.
                if (devices[i] == null)
                    devices[i] = new cctalk_device_list();
                devices[i].LoadNative(natDevs[i]);
            }

            return rc;
        }

        /// <summary>
        /// Same conversion as cctalk_scanbus. list_size is forwarded unchanged rather than taken
        /// from devices.Length, and out_size keeps whatever value the native call leaves in it.
        /// </summary>
        public static int cctalk_AddressPoll(ref IntPtr bus, cctalk_device_list[] devices, uint list_size, ref uint out_size)
        {
            int rc;
            native_cctalk_device_list[] natDevs = new native_cctalk_device_list[devices.Length];
            rc = native_cctalk_AddressPoll(ref bus, natDevs, list_size, ref out_size);
            for (int i = 0; i < natDevs.Length; i++)
            {
                if (devices[i] == null)
                    devices[i] = new cctalk_device_list();
                devices[i].LoadNative(natDevs[i]);
            }

            return rc;
        }
        /// <summary>
        /// messages must be non-null because LoadNative runs on it even when rc is nonzero. The
        /// freshly built natMsg starts with null arrays; the marshaller creates the 255-byte
        /// buffers when it copies the struct back.
        /// </summary>
        public static int cctalk_GetLastMessage(ref IntPtr bus, CCTalkDebugStruct messages)
        {
            native_CCTalkDebugStruct natMsg = new native_CCTalkDebugStruct();
            int rc = native_cctalk_GetLastMessage(ref bus, ref natMsg);
            messages.LoadNative(natMsg);
            return rc;
        }

        /// <summary>
        /// Unlike cctalk_GetLastMessage, ccevent is updated only when rc is 0, so on failure it
        /// keeps its previous contents. It is dereferenced only in that case, so a null ccevent
        /// throws only on success.
        /// </summary>
        public static int cctalk_ReadBufferedCreditOrErrorCode(ref IntPtr bus, Word slave, cctalk_events ccevent, Word encryption)
        {
            native_cctalk_events natEvts = new native_cctalk_events();
            int rc = native_cctalk_ReadBufferedCreditOrErrorCode(ref bus, slave, ref natEvts, encryption);
            if (rc == 0)
                ccevent.LoadNative(natEvts);
            return rc;
        }

        /// <summary>
        /// Both messages go by reference so the native side can write into either, and the
        /// marshaller copies both back.
        /// </summary>
        [DllImport(LIB_NAME, EntryPoint = "cctalk_RawSend", CharSet = CharSet.Ansi)]
        private static extern int native_cctalk_RawSend(ref IntPtr bus, ref native_cctalk_Message send_data, ref native_cctalk_Message receive_data, int encryption);
        /// <summary>
        /// Both messages travel as fixed 256-byte native buffers built by ToNative and are
        /// refreshed from the native results afterwards, so send_data can change too. Each data
        /// array ends up with exactly as many bytes as its length field holds after the call. For
        /// example, a reply whose length comes back as 3 gets a 3-byte data array, whatever it held
        /// before.
        /// </summary>
        public static int cctalk_RawSend(ref IntPtr bus, cctalk_Message send_data, cctalk_Message receive_data, int encryption)
        {
            native_cctalk_Message natSend = send_data.ToNative();
            native_cctalk_Message natReceive = receive_data.ToNative();
            int rc = native_cctalk_RawSend(ref bus, ref natSend, ref natReceive, encryption);
            send_data.LoadNative(natSend);
            receive_data.LoadNative(natReceive);
            return rc;
        }
    }
}
