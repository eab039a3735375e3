/*
 * Runs ArduinoSerial against a pseudo-terminal, so its framing can be checked byte for byte
 * without hardware. Each test opens a Device and passes its slave path to ArduinoSerial. It starts
 * CallFunction without awaiting it, reads the request frame from the master end, writes a reply,
 * and only then awaits the call. The reply is written only after the request has been read, so the
 * ordering of the exchange is part of what each test checks.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Csbehere.Arduino;
using Xunit;

namespace MilaLio.Tests
{
    /// <summary>
    /// ArduinoSerial talks to the slave end of a pseudo-terminal; the test plays the unit on the master end.
    /// SerialPort.Open puts the slave into raw mode itself, so bytes pass unchanged.
    /// </summary>
    public class ArduinoSerialTests
    {
        /// <summary>
        /// Owns the master end of one pseudo-terminal. Name is the slave path that the serial port
        /// opens, and Dispose closes the master descriptor.
        /// </summary>
        sealed class Device : IDisposable
        {
            /// <summary>
            /// Mirrors struct pollfd: an int descriptor followed by two shorts, kept in declaration
            /// order so poll can fill revents in place.
            /// </summary>
            [StructLayout(LayoutKind.Sequential)] struct PollFd { public int fd; public short events, revents; }
            [DllImport("libc", SetLastError = true)] static extern int posix_openpt(int flags);
            [DllImport("libc", SetLastError = true)] static extern int grantpt(int fd);
            [DllImport("libc", SetLastError = true)] static extern int unlockpt(int fd);
            [DllImport("libc", SetLastError = true)] static extern IntPtr ptsname(int fd);
            [DllImport("libc", SetLastError = true)] static extern int poll(ref PollFd fds, nuint n, int timeout);
            [DllImport("libc", SetLastError = true)] static extern nint read(int fd, byte[] buf, nint n);
            [DllImport("libc", SetLastError = true)] static extern nint write(int fd, byte[] buf, nint n);
            [DllImport("libc")] static extern int close(int fd);

            readonly int fd;
            public string Name { get; }

            public Device()
            {
                fd = posix_openpt(0x2 | 0x100 | 0x80000); // O_RDWR | O_NOCTTY | O_CLOEXEC
                // The slave can only be opened after both grantpt and unlockpt succeed. The errno
                // reported belongs to the first failing call, because && stops there and every
                // import sets the last error.
                Assert.True(fd >= 0 && grantpt(fd) == 0 && unlockpt(fd) == 0, "pty: errno " + Marshal.GetLastWin32Error());
                // ptsname returns a pointer into static libc storage, so the name is copied into a
                // managed string at once.
                Name = Marshal.PtrToStringAnsi(ptsname(fd));
            }

            /// <summary>The raw bytes of one request, up to and including its 0x03.</summary>
            public byte[] ReadFrame()
            {
                var frame = new System.Collections.Generic.List<byte>();
                var b = new byte[1];
                // Stops as soon as the last byte read is 0x03, so a 0x03 arriving as the very
                // first byte also ends the frame.
                while (frame.Count == 0 || frame[^1] != 0x03)
                {
                    var p = new PollFd { fd = fd, events = 1 }; // POLLIN
                    // Every byte gets its own 5000 ms poll, so a stalled request fails the test
                    // instead of blocking the read forever.
                    Assert.True(poll(ref p, 1, 5000) == 1, "no request from ArduinoSerial");
                    // Reading one byte at a time stops exactly at the 0x03 and leaves any later
                    // bytes unread.
                    Assert.Equal(1, (int)read(fd, b, 1));
                    frame.Add(b[0]);
                }
                return frame.ToArray();
            }

            public void Write(string hex)
            {
                var b = H(hex);
                // A short write would leave the reply incomplete, so the byte count is asserted.
                Assert.Equal(b.Length, (int)write(fd, b, b.Length));
            }

            public void Dispose() => close(fd);
        }

        /// <summary>
        /// Spaces only aid reading: "02 21 03" becomes the three bytes 0x02, 0x21, 0x03.
        /// </summary>
        static byte[] H(string hex) => Convert.FromHexString(hex.Replace(" ", ""));

        [Fact]
        public async Task RequestIsEscapedAndEscapedReplyAfterNoiseYieldsItsData()
        {
            using var dev = new Device();
            // ard is declared after dev, so C# disposes it first and the serial port closes before
            // the master end does.
            using var ard = new ArduinoSerial(dev.Name);
            // The task is started but not awaited, so the request goes out while the test reads it
            // below.
            var call = ard.CallFunction(ArduinoSerial.FUN_SETPUBEEPROM, H("02 03 19 41"));
            // Between the 02 start byte and 03 end byte, the payload bytes 02, 03 and 19 appear as
            // 19 32, 19 33 and 19 19, while 41 passes unchanged.
            Assert.Equal(H("02 25 19 32 19 33 19 19 41 03"), dev.ReadFrame());
            // The FF before the start byte is noise to be skipped. After 02, status 01 and
            // function 25, the escaped data must come back as 02 03 19 42.
            dev.Write("FF 03 02 01 25 19 32 19 33 19 19 42 03");
            Assert.Equal(H("02 03 19 42"), await call);
        }

        [Theory]
        [InlineData("02 01 21 AA 02 01 21 BB 03")]          // a new start byte mid-frame restarts it
        [InlineData("02 01 21 19 02 01 21 BB 03")]          // so does one right after an escape
        [InlineData("02 01 21 19 55 AA 03 02 01 21 BB 03")] // an unknown escape drops the frame
        public async Task BrokenFrameIsDroppedAndTheNextOneCounts(string reply)
        {
            using var dev = new Device();
            using var ard = new ArduinoSerial(dev.Name);
            var call = ard.CallFunction(ArduinoSerial.FUN_GETPRIVEEPROM);
            // A call with no payload sends only the start byte, the function byte and the end
            // byte.
            Assert.Equal(H("02 21 03"), dev.ReadFrame());
            dev.Write(reply);
            // In each case only the final complete frame counts, so its single data byte BB is the
            // result.
            Assert.Equal(H("BB"), await call);
        }

        [Theory]
        [InlineData("02 01 03")]    // too short
        [InlineData("02 00 21 03")] // status other than 0x01
        [InlineData("02 01 22 03")] // another function's reply
        public async Task ReplyNotConfirmingTheFunctionFails(string reply)
        {
            using var dev = new Device();
            using var ard = new ArduinoSerial(dev.Name);
            var call = ard.CallFunction(ArduinoSerial.FUN_GETPRIVEEPROM);
            dev.ReadFrame();
            dev.Write(reply);
            // All three shapes fail with the same plain Exception and message, so a caller cannot
            // tell them apart by type.
            var ex = await Assert.ThrowsAsync<Exception>(() => call);
            Assert.Equal("arduino call failed!", ex.Message);
        }

        [Fact]
        public async Task UnfinishedReplyTimesOutWithTheBytesReceived()
        {
            using var dev = new Device();
            using var ard = new ArduinoSerial(dev.Name);
            var call = ard.CallFunction(ArduinoSerial.FUN_GETFACTEEPROM, null, 1000);
            dev.ReadFrame();
            // The reply starts but never reaches 0x03, so the read can only end by timing out.
            dev.Write("7E 02 01");
            var ex = await Assert.ThrowsAsync<ArduinoReadException>(() => call);
            // The exception carries every byte read so far, including the noise byte 7E.
            Assert.Equal(H("7E 02 01"), ex.ReceivedBytes);

            // The timed-out read takes no byte of the next call's reply.
            call = ard.CallFunction(ArduinoSerial.FUN_GETPRIVEEPROM, null, 1000);
            dev.ReadFrame();
            dev.Write("02 01 21 AA 03");
            Assert.Equal(H("AA"), await call);
        }
    }
}
