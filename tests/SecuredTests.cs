/*
 * Checks the secured modes: the three-byte code for the bill validator at 40 in CRC_BNV mode, and
 * DES-keyed commands to the hopper at 3 in CRC_16BIT mode. This includes changing each secret and
 * having wrong ones refused.
 */
using System.Text;
using Bradatec.LibCCTalk.DES;
using Xunit;

namespace Bradatec.LibCCTalk.Tests
{
    public class SecuredTests : BusTests
    {
        private const int Hopper = 3, Validator = 40;
        /// <summary>
        /// The hopper's serial bytes, which the dispense request must carry; other bytes are
        /// refused with -4.
        /// </summary>
        private static readonly byte[] HopperSerial = { 0x40, 0xE2, 0x01 };

        public SecuredTests(Device device) : base(device)
        {
        }

        [Fact]
        public void BnvCodes()
        {
            byte[] newCode = { 0x65, 0x43, 0x21 }, manufacturer = new byte[256];
            Assert.Equal(0, CCTalk.cctalk_SwitchEncryptionCode(ref bus, Validator, BnvCode, CCTalk.CCTALK_ENCRIPTION_CODE_LIBRARY_ONLY, CCTalk.CRC_BNV));
            Assert.Equal(0, CCTalk.cctalk_RequestManufacturerID(ref bus, Validator, manufacturer, CCTalk.CRC_BNV));
            Assert.Equal("Stand-in Notes", Text(manufacturer));
            // ALL reprograms the validator and the library together, so the poll in the new code
            // succeeds; the next switch is sent under the new code and restores the old one.
            Assert.Equal(0, CCTalk.cctalk_SwitchEncryptionCode(ref bus, Validator, newCode, CCTalk.CCTALK_ENCRIPTION_CODE_ALL, CCTalk.CRC_BNV));
            Assert.Equal(0, CCTalk.cctalk_Poll(ref bus, Validator, CCTalk.CRC_BNV));
            Assert.Equal(0, CCTalk.cctalk_SwitchEncryptionCode(ref bus, Validator, BnvCode, CCTalk.CCTALK_ENCRIPTION_CODE_ALL, CCTalk.CRC_BNV));
            Assert.Equal(0, CCTalk.cctalk_Poll(ref bus, Validator, CCTalk.CRC_BNV));
        }

        [Fact]
        public void DesHopper()
        {
            cctalk_encryption_support support;
            cctalk_encrypted_hopperstatus status;
            cctalk_events events;
            cctalk_enc_monetary_id money = new cctalk_enc_monetary_id();
            DES_KEY newKey = Key("NewKey#2");
            byte counter;
            Assert.Equal(0, CctalkDES.RequestEncryptionSupport(ref bus, Hopper, out support));
            // Protocol and command level are 1, with a block size of 8, the DES block.
            Assert.Equal(new byte[] { 1, 1, 8 }, new[] { support.protocol_level, support.command_level, support.command_block_size });
            Assert.Equal(0, CctalkDES.DispenseHopperCoins(ref bus, Hopper, 4, HopperSerial, out counter, CCTalk.CRC_16BIT, HopperKey));
            Assert.Equal(0, CctalkDES.RequestEncryptedHopperStatus(ref bus, Hopper, out status, CCTalk.CRC_16BIT, HopperKey));
            // The status reports the event counter that the dispense returned and 4 coins paid;
            // event 0 then shows result type 4 with result 0.
            Assert.Equal(new byte[] { counter, 4 }, new[] { status.eventcounter, status.lastcoinspaid });
            Assert.Equal(0, CctalkDES.ReadEncryptedEvents(ref bus, Hopper, out events, CCTalk.CRC_16BIT, HopperKey));
            Assert.Equal(new byte[] { counter, 4, 0 }, new[] { (byte)events.eventcount, events.resulttype[0], events.result[0] });
            Assert.Equal(0, CctalkDES.RequestEncryptedMonetaryId(ref bus, Hopper, 2, money, CCTalk.CRC_16BIT, HopperKey));
            // value converts to the zero-padded text 00100.
            Assert.Equal("2 EURO 00100", money.position + " " + money.currency_code + " " + money.value);
            // The switch needs the current key; a status request under newKey proves it took, and
            // switching back leaves HopperKey in force for the class's other tests.
            Assert.Equal(0, CctalkDES.SwitchEncryptionKey(ref bus, Hopper, HopperKey, newKey, CCTalk.CRC_16BIT));
            Assert.Equal(0, CctalkDES.RequestEncryptedHopperStatus(ref bus, Hopper, out status, CCTalk.CRC_16BIT, newKey));
            Assert.Equal(0, CctalkDES.SwitchEncryptionKey(ref bus, Hopper, newKey, HopperKey, CCTalk.CRC_16BIT));
        }

        [Fact]
        public void WrongSecretsAreRefused()
        {
            cctalk_encrypted_hopperstatus status;
            byte counter;
            // Only the library's code changes, so its frames no longer match the validator and the
            // poll gets no answer (-2). A wrong DES key also gives -2, while a wrong serial gives
            // -4.
            Assert.Equal(0, CCTalk.cctalk_SwitchEncryptionCode(ref bus, Validator, new byte[] { 9, 9, 9 }, CCTalk.CCTALK_ENCRIPTION_CODE_LIBRARY_ONLY, CCTalk.CRC_BNV));
            Assert.Equal(-2, CCTalk.cctalk_Poll(ref bus, Validator, CCTalk.CRC_BNV));
            Assert.Equal(-2, CctalkDES.RequestEncryptedHopperStatus(ref bus, Hopper, out status, CCTalk.CRC_16BIT, Key("WrongKey")));
            Assert.Equal(-4, CctalkDES.DispenseHopperCoins(ref bus, Hopper, 1, new byte[] { 1, 2, 3 }, out counter, CCTalk.CRC_16BIT, HopperKey));
        }
    }
}
