using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Bradatec.LibCCTalk.DES;
using Xunit;

namespace Bradatec.LibCCTalk.Tests
{
    /// <summary>
    /// The device stand-in on a link of its own for one test class, with coin 1 queued twice.
    /// </summary>
    public sealed class Device : IDisposable
    {
        /// <summary>
        /// Each fixture gets a unique path, so test classes running in parallel never share a link.
        /// </summary>
        public readonly string Link = Path.Combine(Path.GetTempPath(), "ccbus-" + Guid.NewGuid().ToString("N"));
        private readonly Process process;

        public Device()
        {
            // The arguments give the link path and queue coin 1 twice.
            process = Process.Start(new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "ccdevice"), Link + " 1 1") { RedirectStandardOutput = true });
            // This waits up to 250 × 20 ms = 5 s for the link. If the link never appears, the
            // constructor returns anyway and bus setup then fails.
            for (int i = 0; i < 250 && !File.Exists(Link); i++)
                Thread.Sleep(20);
        }

        public void Dispose()
        {
            // The process is killed before the link file is removed.
            process.Kill();
            process.WaitForExit();
            File.Delete(Link);
        }
    }

    /// <summary>
    /// Each test opens the bus to its class's device as a program does, and closes it.
    /// </summary>
    public abstract class BusTests : IClassFixture<Device>, IDisposable
    {
        protected static readonly byte[] BnvCode = { 0x12, 0x34, 0x56 };
        protected static readonly DES_KEY HopperKey = Key("HopperK1");
        protected IntPtr bus = IntPtr.Zero;

        protected BusTests(Device device)
        {
            // This timeout of 100 is the value OpeningABus expects back as the old timeout.
            Assert.Equal(0, CCTalk.cctalk_setup(ref bus, device.Link, 9600, 8, 0, 1, 100, 1));
        }

        public void Dispose()
        {
            CCTalk.cctalk_shutdown(ref bus);
        }

        protected static DES_KEY Key(string text)
        {
            return new DES_KEY { KeyBits = Encoding.ASCII.GetBytes(text) };
        }

        protected static string Text(byte[] buffer)
        {
            return Encoding.ASCII.GetString(buffer).Split('\0')[0];
        }
    }
}
