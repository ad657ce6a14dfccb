/*
 * Exercises the plain ccTalk calls against the class's device through BusTests, which opens the
 * bus with a timeout of 100 before each test and shuts it afterwards. Most calls go to the coin
 * acceptor in CRC_8BIT mode and are checked for a zero return plus the exact values the device
 * replies with. The last tests pin the non-zero codes: -1 for a closed handle, -2 for an address
 * that doesn't answer, -4 for an unknown coin and -5 for a port that can't open.
 */
using System;
using System.Linq;
using System.Text;
using Bradatec.LibCCTalk.DES;
using Xunit;

namespace Bradatec.LibCCTalk.Tests
{
    public class JobTests : BusTests
    {
        /// <summary>
        /// Address of the coin acceptor; every call to it uses CRC_8BIT.
        /// </summary>
        private const int Acceptor = 2;

        public JobTests(Device device) : base(device)
        {
        }

        /// <summary>
        /// Gives each string request a fresh 256-byte buffer, asserts a zero return and keeps the
        /// text up to the first NUL.
        /// </summary>
        private string Ask(Func<byte[], int> call)
        {
            byte[] buffer = new byte[256];
            Assert.Equal(0, call(buffer));
            return Text(buffer);
        }

        [Fact]
        public void IdentityAndTime()
        {
            Assert.Equal("ccTalk stand-in 1.0.0", CCTalk.cctalk_prod_id());
            Assert.Equal(0x0100u, CCTalk.cctalk_lib_ver());
            Assert.Equal(0x0406u, CCTalk.cctalk_protocolversion());
            // WaitTime returns the clock after its wait, so end - start must be at least the 20000
            // asked for; uint subtraction keeps that right even if the counter wraps.
            uint start = CCTalk.cctalk_GetTime();
            uint end = CCTalk.cctalk_WaitTime(20000);
            Assert.InRange(end - start, 20000u, 1000000u);
            Assert.InRange(CCTalk.cctalk_GetTime() - end, 0u, 1000000u);
        }

        [Fact]
        public void OpeningABus()
        {
            uint old;
            // The out value is the timeout in force before the call: 100 from setup, then 40 after
            // the first change; the second call restores 100.
            Assert.Equal(0u, CCTalk.cctalk_setTimeouts(ref bus, 40, out old));
            Assert.Equal(100u, old);
            Assert.Equal(0u, CCTalk.cctalk_setTimeouts(ref bus, 100, out old));
            Assert.Equal(40u, old);
            Assert.Equal(0, CCTalk.cctalk_Poll(ref bus, Acceptor, CCTalk.CRC_8BIT));
            // Shutdown also zeroes the handle, and a call on the zeroed handle returns -1.
            Assert.Equal(0, CCTalk.cctalk_shutdown(ref bus));
            Assert.Equal(IntPtr.Zero, bus);
            Assert.Equal(-1, CCTalk.cctalk_Poll(ref bus, Acceptor, CCTalk.CRC_8BIT));
        }

        [Fact]
        public void FindingDevices()
        {
            // found has room for addresses 1 to 3, but the scan returns 2 because address 1 has no
            // device.
            cctalk_device_list[] found = new cctalk_device_list[3], validator = new cctalk_device_list[1];
            cctalk_device_list[] polled = new cctalk_device_list[8];
            uint count = 0;
            // Without the validator's code, the CRC_BNV scan of address 40 would get no answer, as
            // WrongSecretsAreRefused shows with -2.
            Assert.Equal(0, CCTalk.cctalk_SwitchEncryptionCode(ref bus, 40, BnvCode, CCTalk.CCTALK_ENCRIPTION_CODE_LIBRARY_ONLY, CCTalk.CRC_BNV));
            Assert.Equal(2, CCTalk.cctalk_scanbus(ref bus, 1, 3, found));
            Assert.Equal(1, CCTalk.cctalk_scanbus(ref bus, 40, 40, validator));
            // Each row is address, encryption type (0, 1, 2) and the category field as it converts
            // to text, five characters here.
            Assert.Equal(new[] { "2 0 Coin ", "3 1 Payou", "40 2 Bill " }, found.Take(2).Concat(validator).Select(d => d.ccTalkAddress + " " + d.ccTalkEncryptionType + " " + d.EquipmentCategoryID));
            // The poll writes up to 8 entries and sets count, and they come back in address order.
            Assert.Equal(0, CCTalk.cctalk_AddressPoll(ref bus, polled, 8, ref count));
            Assert.Equal(new byte[] { 2, 3, 40 }, polled.Take((int)count).Select(d => d.ccTalkAddress));
            Assert.Equal(0, CCTalk.cctalk_Poll(ref bus, 3, CCTalk.CRC_16BIT));
        }

        [Fact]
        public void IdentifyingADevice()
        {
            // status is preset to 9, so the later zero proves the call wrote it.
            byte units = 0, value = 0, status = 9, database = 0, count = 0, flags = 0, length = 0, textLength = 0;
            uint serial = 0, serial2 = 0;
            byte[] variables = new byte[256], serialText = new byte[16], serialText2 = new byte[16];
            Assert.Equal("Stand-in Coins", Ask(b => CCTalk.cctalk_RequestManufacturerID(ref bus, Acceptor, b, CCTalk.CRC_8BIT)));
            Assert.Equal("Coin Acceptor", Ask(b => CCTalk.cctalk_RequestEquipmentCategoryID(ref bus, Acceptor, b, CCTalk.CRC_8BIT)));
            Assert.Equal("CA-1", Ask(b => CCTalk.cctalk_RequestProductCode(ref bus, Acceptor, b, CCTalk.CRC_8BIT)));
            Assert.Equal("1.0.2", Ask(b => CCTalk.cctalk_RequestSoftwareRevision(ref bus, Acceptor, b, CCTalk.CRC_8BIT)));
            Assert.Equal("EU020A", Ask(b => CCTalk.cctalk_RequestCoinID(ref bus, Acceptor, 2, b, CCTalk.CRC_8BIT)));
            Assert.Equal(0, CCTalk.cctalk_RequestPollingPriority(ref bus, Acceptor, ref units, ref value, CCTalk.CRC_8BIT));
            Assert.Equal(0, CCTalk.cctalk_RequestStatus(ref bus, Acceptor, ref status, CCTalk.CRC_8BIT));
            Assert.Equal(0, CCTalk.cctalk_RequestVariableSet(ref bus, Acceptor, variables, ref count, CCTalk.CRC_8BIT));
            Assert.Equal(0, CCTalk.cctalk_RequestDatabaseVersion(ref bus, Acceptor, ref database, CCTalk.CRC_8BIT));
            Assert.Equal(0, CCTalk.cctalk_RequestOptionFlags(ref bus, Acceptor, ref flags, CCTalk.CRC_8BIT));
            // Polling priority comes back as units 2 and value 5, then status 0, database 3 and
            // option flags 1.
            Assert.Equal(new byte[] { 2, 5, 0, 3, 1 }, new[] { units, value, status, database, flags });
            Assert.Equal(new byte[] { 16, 0, 1, 0 }, variables.Take(count));
            Assert.Equal(0, CCTalk.cctalk_RequestSerialNumber(ref bus, Acceptor, ref serial, CCTalk.CRC_8BIT));
            // The _len forms also report a length: 3 for the numeric serial and 5 for its text,
            // both reading 12345.
            Assert.Equal(0, CCTalk.cctalk_RequestSerialNumber_len(ref bus, Acceptor, ref serial2, ref length, CCTalk.CRC_8BIT));
            Assert.Equal(0, CCTalk.cctalk_RequestSerialNumberAsString(ref bus, Acceptor, serialText, CCTalk.CRC_8BIT));
            Assert.Equal(0, CCTalk.cctalk_RequestSerialNumberAsString_len(ref bus, Acceptor, serialText2, ref textLength, CCTalk.CRC_8BIT));
            Assert.Equal("12345 12345 3 12345 12345 5", string.Join(" ", serial, serial2, length, Text(serialText), Text(serialText2), textLength));
        }

        [Fact]
        public void AcceptingCoins()
        {
            byte inhibit1 = 0, inhibit2 = 0;
            cctalk_events events = new cctalk_events();
            // 0x05 has bit 0 of the first byte set, so coin 1 is let through; the bytes read back
            // exactly as written.
            Assert.Equal(0, CCTalk.cctalk_ModifyInhibitStatus(ref bus, Acceptor, 0x05, 0x80, CCTalk.CRC_8BIT));
            Assert.Equal(0, CCTalk.cctalk_RequestInhibitStatus(ref bus, Acceptor, ref inhibit1, ref inhibit2, CCTalk.CRC_8BIT));
            Assert.Equal(new byte[] { 0x05, 0x80 }, new[] { inhibit1, inhibit2 });
            Assert.Equal(0, CCTalk.cctalk_ReadBufferedCreditOrErrorCode(ref bus, Acceptor, events, CCTalk.CRC_8BIT));
            Assert.NotEqual(0, events.eventcount);
            // Event 0 has result type 1 for coin 1 and result 1 for its sorter path.
            Assert.Equal(new byte[] { 1, 1 }, new[] { events.resulttype[0], events.result[0] });
        }

        [Fact]
        public void CoinInsertedWhileInhibitedIsRejected()
        {
            cctalk_events events = new cctalk_events();
            // 0xFE clears bit 0, so the queued coin 1 comes back as an error: result type 0,
            // result 2.
            Assert.Equal(0, CCTalk.cctalk_ModifyInhibitStatus(ref bus, Acceptor, 0xFE, 0xFF, CCTalk.CRC_8BIT));
            Assert.Equal(0, CCTalk.cctalk_ReadBufferedCreditOrErrorCode(ref bus, Acceptor, events, CCTalk.CRC_8BIT));
            Assert.Equal(new byte[] { 0, 2 }, new[] { events.resulttype[0], events.result[0] });
        }

        [Fact]
        public void HardwareLines()
        {
            byte opto = 0, count = 0, fault = 9, extra = 9;
            byte[] lines = new byte[256];
            Assert.Equal(0, CCTalk.cctalk_TestSolenoids(ref bus, Acceptor, 0x01, CCTalk.CRC_8BIT));
            Assert.Equal(0, CCTalk.cctalk_OperateMotors(ref bus, Acceptor, 0x06, CCTalk.CRC_8BIT));
            // The opto reading echoes the motor bits: 0x06 was sent and 6 is read.
            Assert.Equal(0, CCTalk.cctalk_ReadOptoStates(ref bus, Acceptor, ref opto, CCTalk.CRC_8BIT));
            Assert.Equal(6, opto);
            Assert.Equal(0, CCTalk.cctalk_TestOutputLines(ref bus, Acceptor, 0x0A, CCTalk.CRC_8BIT));
            // The input lines come back as two bytes, low byte first: 0x0A gives {0x0A, 0} and the
            // latch of 0x1234 gives {0x34, 0x12}.
            Assert.Equal(0, CCTalk.cctalk_ReadInputLines(ref bus, Acceptor, lines, ref count, CCTalk.CRC_8BIT));
            Assert.Equal(new byte[] { 0x0A, 0 }, lines.Take(count));
            Assert.Equal(0, CCTalk.cctalk_LatchOutputLines(ref bus, Acceptor, 0x1234, CCTalk.CRC_8BIT));
            Assert.Equal(0, CCTalk.cctalk_ReadInputLines(ref bus, Acceptor, lines, ref count, CCTalk.CRC_8BIT));
            Assert.Equal(new byte[] { 0x34, 0x12 }, lines.Take(count));
            // fault is preset to 9, so reading 0 shows the self-check wrote its result.
            Assert.Equal(0, CCTalk.cctalk_PerformSelfCheck(ref bus, Acceptor, ref fault, ref extra, CCTalk.CRC_8BIT));
            Assert.Equal(0, fault);
        }

        [Fact]
        public void RawFramesAndTheTrace()
        {
            // Header 246 with no data is sent raw, and the reply carries the same manufacturer
            // text that RequestManufacturerID returns.
            cctalk_Message sent = new cctalk_Message { slaveaddress = Acceptor, hostaddress = 1, header = 246 };
            cctalk_Message received = new cctalk_Message();
            CCTalkDebugStruct trace = new CCTalkDebugStruct();
            Assert.Equal(0, CCTalk.cctalk_RawSend(ref bus, sent, received, CCTalk.CRC_8BIT));
            // The library fills in the 8-bit checksum so that all bytes sum to 0 mod 256: 2 + 0 +
            // 1 + 246 + 7 = 256.
            Assert.Equal(7, sent.checksum);
            Assert.Equal(0, received.header);
            Assert.Equal("Stand-in Coins", Encoding.ASCII.GetString(received.data));
            Assert.Equal(0, CCTalk.cctalk_GetLastMessage(ref bus, trace));
            Assert.Equal(new byte[] { Acceptor, 246, 0 }, new[] { trace.Slave, trace.Command, trace.TxRxStatus });
            // The trace keeps whole frames as destination, length, source, header, data, checksum;
            // the reply's length 14 counts the fourteen text characters.
            Assert.Equal(new byte[] { 2, 0, 1, 246, 7 }, trace.BufferSent.Take(5));
            Assert.Equal(new byte[] { 1, 14, 2, 0, (byte)'S' }, trace.BufferReceived.Take(5));
        }

        [Fact]
        public void FailuresReturnTheirCodes()
        {
            IntPtr none = IntPtr.Zero;
            CCTalkDebugStruct trace = new CCTalkDebugStruct();
            cctalk_Message sent = new cctalk_Message { slaveaddress = Acceptor, hostaddress = 1, header = 111 };
            cctalk_Message received = new cctalk_Message();
            // A port path that can't open gives -5 and leaves the handle zero.
            Assert.Equal(-5, CCTalk.cctalk_setup(ref none, "/nonexistent/ccbus", 9600, 8, 0, 1, 100, 1));
            Assert.Equal(IntPtr.Zero, none);
            // Address 9 has no device, so Poll gives -2 and the trace records header 254 with
            // TxRxStatus 2.
            Assert.Equal(-2, CCTalk.cctalk_Poll(ref bus, 9, CCTalk.CRC_8BIT));
            Assert.Equal(0, CCTalk.cctalk_GetLastMessage(ref bus, trace));
            Assert.Equal(new byte[] { 9, 254, 2 }, new[] { trace.Slave, trace.Command, trace.TxRxStatus });
            // Asking for coin 9 gives -4, a different code from the -2 for a missing device.
            Assert.Equal(-4, CCTalk.cctalk_RequestCoinID(ref bus, Acceptor, 9, new byte[8], CCTalk.CRC_8BIT));
            // RawSend returns 0 even when the device answers header 111 with a NAK (header 5), so
            // the caller must check received.header.
            Assert.Equal(0, CCTalk.cctalk_RawSend(ref bus, sent, received, CCTalk.CRC_8BIT));
            Assert.Equal(5, received.header);
        }

        [Fact]
        public void FailedReadLeavesTheEventsUntouched()
        {
            // eventcount and resulttype[0] are preset so the test can show that a read with no
            // answer writes nothing; the example program's read loop depends on this.
            cctalk_events events = new cctalk_events { eventcount = 7 };
            events.resulttype[0] = 3;
            Assert.Equal(-2, CCTalk.cctalk_ReadBufferedCreditOrErrorCode(ref bus, 9, events, CCTalk.CRC_8BIT));
            Assert.Equal(new[] { 7, 3 }, new int[] { events.eventcount, events.resulttype[0] });
        }
    }
}
