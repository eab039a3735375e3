using System;
using System.Runtime.InteropServices;

namespace Csbehere.Arduino
{
    /// <summary>
    /// Start of the reply to FUN_GETFACTEEPROM (0x22): the factory data burnt into the unit.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct FactData
    {
        // The unit's serial number, stored as controller.serialnr; its length is not given by the
        // callers, 16 bytes (a 128-bit unique id) is assumed.
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public byte[] serial;
    }

    /// <summary>
    /// Start of the reply to FUN_GETPRIVEEPROM (0x21): the unit's private data.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct PrivData
    {
        // The firmware version; it selects the layout of PubData.
        public byte fwversionused;
    }

    /// <summary>
    /// The unit's public settings (FUN_GETPUBEEPROM 0x24 / FUN_SETPUBEEPROM 0x25). Their layout
    /// depends on the firmware version, and no field of it is read by the client, so they are kept
    /// as the raw bytes together with the version they were read under.
    /// </summary>
    public class PubData
    {
        public byte Version { get; }
        public byte[] Bytes { get; }

        public PubData(byte[] bytes, byte version)
        {
            Bytes = bytes ?? throw new ArgumentNullException(nameof(bytes));
            Version = version;
        }

        public static PubData FromBytes(byte[] data, byte version) => new PubData((byte[])data.Clone(), version);

        public byte[] ToBytes(byte version) => (byte[])Bytes.Clone();
    }

    /// <summary>
    /// A reply from the unit did not arrive in time; ReceivedBytes holds every raw byte read till then.
    /// </summary>
    public class ArduinoReadException : Exception
    {
        public byte[] ReceivedBytes { get; }

        public ArduinoReadException(string message, byte[] receivedBytes) : base(message)
        {
            ReceivedBytes = receivedBytes;
        }
    }
}
