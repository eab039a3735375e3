/*
 * Dialog window for choosing a serial port and calling a controller attached to it. Ports lists
 * WMI Plug-and-Play entries of one device class, pairing each display name with the COM name taken
 * from its parenthesized suffix. The chosen pair is bound through SelectedPort. Each public call
 * opens a fresh ArduinoSerial on that port, shows a wait dialog, sends one function code with an
 * optional payload, and decodes the reply.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Management;
using System.Text.RegularExpressions;
using Csbehere.Utils;

namespace Csbehere.Modules.Controllers {
	/// <summary>
	/// Interaction logic for IdentifyNewController.xaml
	/// </summary>
	public partial class IdentifyNewController : Window, System.ComponentModel.INotifyPropertyChanged {
		public IdentifyNewController() {
			// Owner is set before InitializeComponent, so the window belongs to the main window
			// from the start.
			Owner = Csbehere.Main.MainWindow.Instance;
			InitializeComponent();
		}
		public IEnumerable<Tuple<string, string>> Ports {
			get {
				// The WMI query runs again on every read of Ports.
				using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_PnPEntity WHERE ClassGuid=\"{4d36e978-e325-11ce-bfc1-08002be10318}\"")) {
					using var found = searcher.Get();
					var ports = found.Cast<ManagementBaseObject>().ToList();

					// Captures the "COMn" inside parentheses. For example, "USB Serial Device
					// (COM3)" gives "COM3", and a name without a match gives an empty string.
					var r = new Regex(".*[(](COM[0-9]+)[)]");
					// The select is deferred, so the tuples are built each time the result is
					// enumerated.
					return from p in ports select Tuple.Create(p["Name"].ToString(), r.Match(p["Name"].ToString()).Groups[1].Value);
				}
			}
		}
		private Tuple<string, string> selectedPort;
		public Tuple<string, string> SelectedPort {
			get {
				return selectedPort;
			}
			set {
				selectedPort = value;
				PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(SelectedPort)));
			}
		}
		public string GetPort() {
			// Throws NullReferenceException when no port is selected.
			return SelectedPort.Item2;
		}
		async private Task<byte[]> InternalCallArduino(string title, byte fun, int waitAfterConnectingMS, byte[] data = null) {
			Arduino.ArduinoSerial ard;
			try {
				// Failures while opening the port are rethrown as CouldNotOpenPortException, with
				// the original as inner exception.
				ard = new Arduino.ArduinoSerial(SelectedPort.Item2);
			} catch (Exception ex) {
				throw new CouldNotOpenPortException("Nepodařilo se navázat spojení s řídicí jednotkou: " + ex.Message, ex); 
			}
			// Both the port and the wait dialog are disposed on return or exception. StopWait runs
			// only when the call succeeds.
			using (ard)
			using (var wait = new WaitForResponseDialog() { Owner = Csbehere.Main.MainWindow.Instance, Title = title }) {
				wait.StartWait(Arduino.ArduinoSerial.DefaultTimeout);
				wait.Show();
				// Gives the device time after connecting before the call. Only GetVersion passes a
				// nonzero delay.
				if (waitAfterConnectingMS > 0) {
					await Task.Delay(waitAfterConnectingMS);
				}
				var resp = await ard.CallFunction(fun, data, Arduino.ArduinoSerial.DefaultTimeout);
				wait.StopWait();
				return resp;
			}
		}

		async public Task<byte[]> GetSerial() {
			var resp = await InternalCallArduino("Získávání sériového čísla", Arduino.ArduinoSerial.FUN_GETFACTEEPROM, 0);
			// The reply bytes are read as a FactData structure, and only its serial field is
			// returned.
			return resp.ByteArrayToStructure<Arduino.FactData>().serial;
		}
		async public Task<byte> GetVersion(int waitAfterConnectingMS) {
			var resp = await InternalCallArduino("Získávání verze FW", Arduino.ArduinoSerial.FUN_GETPRIVEEPROM, waitAfterConnectingMS);
			return resp.ByteArrayToStructure<Arduino.PrivData>().fwversionused;
		}
		async public Task<Arduino.PubData> GetPubData(byte version) {
			var resp = await InternalCallArduino("Získávání veřejných dat", Arduino.ArduinoSerial.FUN_GETPUBEEPROM, 0);
			// The firmware version picks the byte layout used to decode the public data.
			return Arduino.PubData.FromBytes(resp, version);
		}
		async public Task SetPubData(Arduino.PubData data, byte version) {
			var d = data.ToBytes(version);
			await InternalCallArduino("Zápis veřejných dat", Arduino.ArduinoSerial.FUN_SETPUBEEPROM, 0, d);
		}
		async public Task SendUDP(byte udpfun, IEnumerable<byte> data) {
			// The payload is the udpfun byte followed by data.
			await InternalCallArduino("Zasílám UDP", Arduino.ArduinoSerial.FUN_SENDUDP, 0, new byte[] { udpfun }.Concat(data).ToArray());
		}
		public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
	}
	/// <summary>
	/// Marks failure to open the serial port, as distinct from errors during the call itself.
	/// </summary>
	public class CouldNotOpenPortException : Exception {
		public CouldNotOpenPortException(string message) : base(message) { }
		public CouldNotOpenPortException(string message, Exception innerException)
			: base(message, innerException) { }
	}
}
