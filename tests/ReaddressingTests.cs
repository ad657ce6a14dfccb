/*
 * Moves the coin acceptor onto the hopper's address 3, then sends the hopper alone to a random
 * address, and checks the result with a clash query and an address poll.
 */
using System.Linq;
using Xunit;

namespace Bradatec.LibCCTalk.Tests
{
    public class ReaddressingTests : BusTests
    {
        public ReaddressingTests(Device device) : base(device)
        {
        }

        [Fact]
        public void ReaddressingDevices()
        {
            char[] slaves = new char[4];
            cctalk_device_list[] polled = new cctalk_device_list[8];
            uint count = 0;
            // After the move, two devices share address 3, so the clash query gets two answers.
            Assert.Equal(0, CCTalk.cctalk_AddressChange(ref bus, 2, 3, CCTalk.CRC_8BIT));
            Assert.Equal(0, CCTalk.cctalk_AddressClash(ref bus, 3, slaves, 4, ref count));
            Assert.Equal(new[] { '\x3', '\x3' }, slaves.Take((int)count));
            // only the hopper answers a CRC-16 frame, and moves
            Assert.Equal(0, CCTalk.cctalk_AddressRandom(ref bus, 3, CCTalk.CRC_16BIT));
            // Three devices remain; the moved hopper is at index 1, at an address other than 0, 1,
            // 3 or 40, and it still answers CRC-16.
            Assert.Equal(0, CCTalk.cctalk_AddressPoll(ref bus, polled, 8, ref count));
            int[] addresses = polled.Take((int)count).Select(d => (int)d.ccTalkAddress).ToArray();
            Assert.Equal(3, addresses.Length);
            Assert.Equal(new[] { 3, 40 }, new[] { addresses[0], addresses[2] });
            Assert.DoesNotContain(addresses[1], new[] { 0, 1, 3, 40 });
            Assert.Equal(0, CCTalk.cctalk_Poll(ref bus, addresses[1], CCTalk.CRC_16BIT));
        }
    }
}
