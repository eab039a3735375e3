/*
 * Reads and writes a unit's public data. Read opens the port dialog, refuses a unit whose serial
 * number differs from the expected one, then reads the firmware version and the data and shows the
 * bytes as hyphenated hex text. The dialog object that read the data is kept as the port, together
 * with the version, so BurnData writes the edited text back through the same port with the same
 * version. BurnData therefore needs a successful read first. Validate checks that changed text
 * parses before BurnData parses it again.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Lantavex.Base;
using Lantavex.UI.Generic;

namespace Csbehere.Modules.Controllers
{
    /// <summary>
    /// The public data of the unit with the serial number, read from it on a serial port and
    /// written back to it, shown as hexadecimal bytes.
    /// </summary>
    public class PubDataVM : VMBase
    {
        /// <summary>
        /// The expected serial number; null lets any unit be read.
        /// </summary>
        private readonly byte[] serialnr;
        /// <summary>
        /// Stays null until a read succeeds; its being set is what lets edits of Text count as
        /// modifications.
        /// </summary>
        private IdentifyNewController port;
        private byte version;
        private string text;
        private bool isModified;

        public PubDataVM(byte[] serialnr)
        {
            this.serialnr = serialnr;
            Read = new RelayCommand(async () => await ReadData());
        }

        public ICommand Read { get; }

        public string Text
        {
            get => text;
            set
            {
                // Text set before any read, or while port is null during loading, does not mark
                // the data as modified.
                if (SetProperty(ref text, value))
                    IsModified = port != null;
            }
        }

        public bool IsModified { get => isModified; private set => SetProperty(ref isModified, value); }

        private async Task ReadData()
        {
            var id = new IdentifyNewController();
            if (id.ShowDialog() != true || id.SelectedPort == null)
                return;
            try
            {
                var serial = await id.GetSerial();
                if (serialnr != null && !serial.SequenceEqual(serialnr))
                {
                    MessageBox.Show("Jednotka na portu má jiné sériové číslo než tento řadič.");
                    return;
                }
                version = await id.GetVersion(0);
                var data = await id.GetPubData(version);
                // Clearing the port first keeps the loaded text from counting as a user edit.
                port = null;
                Text = BitConverter.ToString(data.Bytes);
                port = id;
                // When the read text equals the current text, SetProperty reports no change and
                // the setter leaves IsModified untouched, so an earlier edit flag is cleared here.
                IsModified = false;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Čtení dat jednotky se nezdařilo");
            }
        }

        /// <summary>
        /// Splits on hyphens and spaces, drops empty pieces, and parses each piece as base 16, so
        /// "0A-FF 12" gives 0x0A, 0xFF, 0x12 and empty text gives an empty array.
        /// </summary>
        private byte[] Bytes() => Text.Split(new[] { '-', ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(b => Convert.ToByte(b, 16)).ToArray();

        /// <summary>
        /// Changed data must be bytes in hexadecimal.
        /// </summary>
        public bool Validate()
        {
            // Unchanged data pass without parsing.
            if (!IsModified)
                return true;
            try
            {
                // The bytes are parsed only to check them and are then discarded.
                Bytes();
                return true;
            }
            catch (FormatException)
            {
                MessageBox.Show("Data jednotky musí být bajty v šestnáctkové soustavě, např. 0A-FF-12.");
                return false;
            }
        }

        /// <summary>
        /// Writes the data to the unit; the user interface keeps running meanwhile.
        /// </summary>
        public void BurnData()
        {
            var t = port.SetPubData(new Arduino.PubData(Bytes(), version), version);
            // PushFrame runs a nested message loop until the continuation clears Continue when the
            // write task ends. The UI keeps responding, yet BurnData returns only after the write.
            var frame = new DispatcherFrame();
            t.ContinueWith(_ => frame.Continue = false);
            Dispatcher.PushFrame(frame);
            // GetResult rethrows the write's own exception rather than an AggregateException, so a
            // failed write leaves IsModified set.
            t.GetAwaiter().GetResult();
            IsModified = false;
        }
    }
}
