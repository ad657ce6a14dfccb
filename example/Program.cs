/*
 * Runs one pass over the ccTalk bus named on the command line. It opens the bus, scans addresses 2
 * to 40 and prints each device's identity, then enables all coins at address 2 and prints the
 * events from four buffered reads. Next it has the hopper at 3 dispense two coins under DES and
 * dumps the bytes of the last exchange. Calls passed to Ok have a non-zero return logged, and only
 * a usage error, a failed setup or a failed shutdown changes the exit code.
 */
using System;
using System.Text;
using Bradatec.LibCCTalk;
using Bradatec.LibCCTalk.DES;

namespace Bradatec.LibCCTalk.Example
{
    /// <summary>
    /// Drives a ccTalk bus: ccTalkExample PORT. The coin acceptor is at 2, the hopper at 3 and the
    /// bill validator at 40, as the device stand-in (stubs/cctalk/ccdevice) has them.
    /// </summary>
    public class Program
    {
        /// <summary>
        /// The three-byte code the library uses for the bill validator at 40; frames in CRC_BNV
        /// mode reach that device only once it is set.
        /// </summary>
        private static readonly byte[] BnvCode = { 0x12, 0x34, 0x56 };
        /// <summary>
        /// Eight ASCII bytes, the DES key size, used for both the dispense and the status request
        /// to the hopper.
        /// </summary>
        private static readonly DES_KEY HopperKey = new DES_KEY { KeyBits = Encoding.ASCII.GetBytes("HopperK1") };

        /// <summary>
        /// Returns true only for a zero return code, so callers can use it as a guard or ignore the
        /// result and keep just the logged message.
        /// </summary>
        private static bool Ok(string call, int rc)
        {
            if (rc != 0)
                Console.WriteLine("{0} failed: {1}", call, rc);
            return rc == 0;
        }

        /// <summary>
        /// Cuts a NUL-padded reply buffer at its first zero byte; with no zero byte the whole
        /// decoded buffer is kept.
        /// </summary>
        private static string Text(byte[] buffer)
        {
            return Encoding.ASCII.GetString(buffer).Split('\0')[0];
        }

        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.WriteLine("usage: ccTalkExample PORT");
                return 2;
            }
            Console.WriteLine("{0}, version {1:X4}, ccTalk {2:X4}", CCTalk.cctalk_prod_id(), CCTalk.cctalk_lib_ver(), CCTalk.cctalk_protocolversion());

            IntPtr bus = IntPtr.Zero;
            // The 50 is the reply timeout, the value setTimeouts reports back; on failure the
            // handle stays zero and nothing else is tried.
            if (!Ok("cctalk_setup", CCTalk.cctalk_setup(ref bus, args[0], 9600, 8, 0, 1, 50, 1)))
                return 1;
            // LIBRARY_ONLY changes only the library's code for address 40, so the scan below can
            // reach the validator without reprogramming it.
            Ok("cctalk_SwitchEncryptionCode", CCTalk.cctalk_SwitchEncryptionCode(ref bus, 40, BnvCode, CCTalk.CCTALK_ENCRIPTION_CODE_LIBRARY_ONLY, CCTalk.CRC_BNV));

            // 39 entries cover every address from 2 to 40 inclusive, the most the scan can report.
            cctalk_device_list[] devices = new cctalk_device_list[39];
            int found = CCTalk.cctalk_scanbus(ref bus, 2, 40, devices);
            for (int i = 0; i < found; i++)
            {
                // The encryption type found by the scan is passed back as each request's mode, so
                // every device is asked in the framing it answered.
                int address = devices[i].ccTalkAddress, mode = devices[i].ccTalkEncryptionType;
                byte[] manufacturer = new byte[256], category = new byte[256], product = new byte[256];
                uint serial = 0;
                Ok("cctalk_RequestManufacturerID", CCTalk.cctalk_RequestManufacturerID(ref bus, address, manufacturer, mode));
                Ok("cctalk_RequestEquipmentCategoryID", CCTalk.cctalk_RequestEquipmentCategoryID(ref bus, address, category, mode));
                Ok("cctalk_RequestProductCode", CCTalk.cctalk_RequestProductCode(ref bus, address, product, mode));
                Ok("cctalk_RequestSerialNumber", CCTalk.cctalk_RequestSerialNumber(ref bus, address, ref serial, mode));
                Console.WriteLine("address {0}, mode {1}: {2}, {3}, {4}, serial {5}", address, mode, Text(manufacturer), Text(category), Text(product), serial);
            }

            // A set bit enables a coin, so 0xFF, 0xFF enables all sixteen.
            Ok("cctalk_ModifyInhibitStatus", CCTalk.cctalk_ModifyInhibitStatus(ref bus, 2, 0xFF, 0xFF, CCTalk.CRC_8BIT));
            cctalk_events events = new cctalk_events();
            int seen = 0;
            for (int i = 0; i < 4; i++)
            {
                if (!Ok("cctalk_ReadBufferedCreditOrErrorCode", CCTalk.cctalk_ReadBufferedCreditOrErrorCode(ref bus, 2, events, CCTalk.CRC_8BIT)))
                    continue;
                // eventcount is cumulative, so only the rise since the last successful read is
                // new, capped at the five buffered events and printed from the highest index down
                // to 0; e.g. seen 3 and eventcount 5 prints entries 1 then 0. A failed read leaves
                // seen alone, so its events appear on the next read.
                for (int e = Math.Min(events.eventcount - seen, 5) - 1; e >= 0; e--)
                {
                    if (events.resulttype[e] != 0)
                        Console.WriteLine("credit: coin {0}, sorter path {1}", events.resulttype[e], events.result[e]);
                    else
                        Console.WriteLine("error code {0}", events.result[e]);
                }
                seen = events.eventcount;
            }

            cctalk_encryption_support support;
            if (Ok("RequestEncryptionSupport", CctalkDES.RequestEncryptionSupport(ref bus, 3, out support)))
                Console.WriteLine("hopper encryption: protocol level {0}, command level {1}, key size {2}, block size {3}", support.protocol_level, support.command_level, support.command_key_size, support.command_block_size);
            uint hopperSerial = 0;
            byte counter;
            cctalk_encrypted_hopperstatus status;
            // The && means coins are dispensed only after the hopper's serial was read; its four
            // bytes go into the dispense request.
            if (Ok("cctalk_RequestSerialNumber", CCTalk.cctalk_RequestSerialNumber(ref bus, 3, ref hopperSerial, CCTalk.CRC_16BIT))
                && Ok("DispenseHopperCoins", CctalkDES.DispenseHopperCoins(ref bus, 3, 2, BitConverter.GetBytes(hopperSerial), out counter, CCTalk.CRC_16BIT, HopperKey)))
                Console.WriteLine("dispensing 2 coins, event {0}", counter);
            if (Ok("RequestEncryptedHopperStatus", CctalkDES.RequestEncryptedHopperStatus(ref bus, 3, out status, CCTalk.CRC_16BIT, HopperKey)))
                Console.WriteLine("hopper: event {0}, coins paid {1}, unpaid {2}, remaining {3}", status.eventcounter, status.lastcoinspaid, status.lastcoinsunpaid, status.payoutcoinsremaining);

            CCTalkDebugStruct last = new CCTalkDebugStruct();
            if (Ok("cctalk_GetLastMessage", CCTalk.cctalk_GetLastMessage(ref bus, last)))
            {
                // a DES frame: [dest][len] and the rest padded to blocks of 8
                int sent = 2 + ((last.BufferSent[1] + 10) & ~7), received = 2 + ((last.BufferReceived[1] + 10) & ~7);
                // E.g. a length byte of 3 gives 2 + ((3 + 10) & ~7) = 10 bytes shown, and 6 gives
                // 18.
                Console.WriteLine("last message to {0}, header {1}, status {2}", last.Slave, last.Command, last.TxRxStatus);
                Console.WriteLine("  sent     {0}", BitConverter.ToString(last.BufferSent, 0, sent));
                Console.WriteLine("  received {0}", BitConverter.ToString(last.BufferReceived, 0, received));
            }
            return Ok("cctalk_shutdown", CCTalk.cctalk_shutdown(ref bus)) ? 0 : 1;
        }
    }
}
