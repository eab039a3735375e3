/*
 * Talks to a device over a serial port at 9600 baud, 8 data bits, no parity and one stop bit,
 * using framed byte messages. CallFunction sends a function code plus optional data through write,
 * which frames and escapes it. It then waits for one reply through readwtimeout and read, which
 * unframe it. The port opened in the constructor is shared by all calls and closed by Dispose, and
 * a reply is matched to its request only by the echoed function code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.IO.Ports;

namespace Csbehere.Arduino
{
    class ArduinoSerial : IDisposable
    {
        public const byte FUN_EEPROMRESET = 0x20;
        public const byte FUN_GETPRIVEEPROM = 0x21;
        public const byte FUN_GETFACTEEPROM = 0x22;
        public const byte FUN_SETFACTEEPROM = 0x23;
        public const byte FUN_GETPUBEEPROM = 0x24;
        public const byte FUN_SETPUBEEPROM = 0x25;
        public const byte FUN_SENDUDP = 0x26;
        public const byte FUN_TOTALRESETALL = 0xFF;

        // communication is byte oriented
        // bytemessages start with 0x02 and end with 0x03

        private SerialPort sp;

        public ArduinoSerial(string portname)
        {
            sp = new SerialPort(portname, 9600, Parity.None, 8, StopBits.One);
            sp.Open();
        }

        public void Dispose()
        {
            sp.Close();
        }

        /// <summary>
        /// Frames data as 0x02 … 0x03 and escapes the three special bytes with 0x19; for example,
        /// {0x21, 0x03} is sent as 02 21 19 33 03.
        /// </summary>
        public void write(byte[] data)
        {
            var d = new List<byte>();
            d.Add(0x02);
            foreach (var b in data)
            {
                switch (b)
                {
                    case 0x02: d.Add(0x19); d.Add(0x32); break;
                    case 0x03: d.Add(0x19); d.Add(0x33); break;
                    case 0x19: d.Add(0x19); d.Add(0x19); break;
                    default: d.Add(b); break;
                }
            }
            d.Add(0x03);
            sp.Write(d.ToArray(), 0, d.Count);
        }

        private enum ReadingState { invalid, readingnormal, readingescape, valid }

        /// <summary>
        /// A read that returns no byte, as at end of stream, throws and so ends the whole read.
        /// </summary>
        private async Task<byte> ReadByte()
        {
            var buffer = new byte[1];
            if ((await sp.BaseStream.ReadAsync(buffer, 0, 1)) != 1)
                throw new Exception("invalid number of bytes read");
            return buffer[0];
        }

        /// <summary>
        /// Reads byte by byte until a complete frame arrives and returns its unescaped payload.
        /// allbytes receives every raw byte, framing included, so a caller can report what was
        /// seen. Bytes before the first 0x02 are ignored, and a new 0x02 at any point restarts the
        /// frame.
        /// </summary>
        public async Task<byte[]> read(List<byte> allbytes)
        {
            var state = ReadingState.invalid;
            var bytes = new List<byte>();

            while(true)
            {
                var b = await ReadByte();

                allbytes.Add(b);

                switch (state)
                {
                    case ReadingState.invalid:
                        if (b == 0x02)
                        {
                            bytes.Clear();
                            state = ReadingState.readingnormal;
                        }
                        break;
                    case ReadingState.readingnormal:
                        switch (b)
                        {
                            case 0x02:
                                bytes.Clear();
                                break;
                            case 0x03:
                                // message ok!
                                return bytes.ToArray();
                            case 0x19: // escape start
                                state = ReadingState.readingescape;
                                break;
                            default:
                                bytes.Add(b);
                                break;
                        }
                        break;
                    case ReadingState.readingescape:
                        switch (b)
                        {
                            case 0x02:
                                bytes.Clear();
                                state = ReadingState.readingnormal;
                                break;
                            case 0x32:
                                bytes.Add(0x02);
                                state = ReadingState.readingnormal;
                                break;
                            case 0x33:
                                bytes.Add(0x03);
                                state = ReadingState.readingnormal;
                                break;
                            case 0x19:
                                bytes.Add(0x19);
                                state = ReadingState.readingnormal;
                                break;
                            // An escape followed by any other byte spoils the frame; bytes are
                            // then skipped until the next 0x02.
                            default:
                                state = ReadingState.invalid;
                                break;
                        }
                        break;
                    default:
                        throw new Exception("unexpected state!");
                }

            }
        }

        /// <summary>
        /// On timeout the port is closed and opened again, which ends the pending read, so it
        /// cannot consume bytes of a later reply.
        /// </summary>
        private async Task<byte[]> readwtimeout(int millis)
        {
            List<byte> allbytes = new List<byte>();
            var readt = read(allbytes);
            // With the default of 30000 ms, this waits up to 30 seconds for a full frame.
            if (await Task.WhenAny(readt, Task.Delay(millis)) == readt)
                return await readt;
            sp.Close();
            sp.Open();
            throw new ArduinoReadException("Timeout!", allbytes.ToArray());
        }

        public const int DefaultTimeout = 30000;

        public async Task<byte[]> CallFunction(byte fun, byte[] data = null, int timeout = DefaultTimeout)
        {
            // The function code is always the first payload byte, and any data follows it.
            if (data == null)
                write(new byte[] { fun });
            else
                write(new byte[] { fun }.Concat(data).ToArray());

            var ret = await readwtimeout(timeout);

            // A good reply starts with 0x01 and echoes the function code, and only the bytes after
            // these two are returned. For example, {0x01, 0x21, 0xAA} for function 0x21 gives
            // {0xAA}. Any other reply throws, even a well-framed one.
            if (ret.Length >= 2 && ret[0] == 0x01 && ret[1] == fun)
                return ret.Skip(2).ToArray();
            throw new Exception("arduino call failed!");
        }
    }
}
