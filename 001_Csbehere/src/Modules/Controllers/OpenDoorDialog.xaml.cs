/*
 * Dialog for choosing how long to open the door; OK stores the chosen option and closes with a
 * true result.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;

namespace Csbehere.Modules.Controllers {
	/// <summary>
	/// Interaction logic for OpenDoorDialog.xaml
	/// </summary>
	public partial class OpenDoorDialog : Window {
		
		/// <summary>
		/// Set in seconds, read in milliseconds. For example, choosing 5 stores 5000.
		/// </summary>
		public int OpenFor {
			get {
				return _openFor;
			}
			set {
				_openFor = value * 1000;
			}
		}
		static UInt16[] _options = new UInt16[] { 1, 2, 5, 10, 60, 300 };
		public UInt16[] Options {
			get {
				return _options; 
			}
		}
		/// <summary>
		/// Milliseconds, defaulting to 2000 when OK is never clicked.
		/// </summary>
		int _openFor = 2000;
		public OpenDoorDialog() {
			InitializeComponent();
		}
		private void OK_Click(object sender, RoutedEventArgs e) {
			// Casting a null selection throws, so an option must be selected first.
			OpenFor = (UInt16)OptionsCB.SelectedItem;
			DialogResult = true;
		}
	}
}
