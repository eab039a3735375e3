/*
 * Shows an About window with program, database and licence details and the add-in load results,
 * plus a hidden mode for editing licence properties on the server. The window fills an AboutVM
 * once in its constructor from the running assembly, a database context and a server call. Ctrl+F1
 * toggles the hidden mode, which makes the view model fetch the licence properties in the
 * background. OK sends edited values back only if that fetch completed, and Cancel leaves the
 * mode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using System.Windows.Navigation;
using System.Windows.Input;
using System.ServiceModel;
using System.Reflection;
using Csbehere.AddInAccess;
using MilaLio.Logging;
using System.Diagnostics;
using CSBeHereEFModel;

namespace Csbehere.Dialogs
{
    /// <summary>
    /// Interakční logika pro AboutV.xaml
    /// </summary>
    public partial class AboutV : Window
    {
        #region Warning icon
        private static BitmapSource _warningIcon;
        /// <summary>
        /// Created from the system warning icon on first use, then reused from the static field by
        /// every window.
        /// </summary>
        public static BitmapSource WarningIcon
        {
            get
            {
                if (_warningIcon != null)  // existing instance
                    return _warningIcon;
                // create new instance
                return _warningIcon = Imaging.CreateBitmapSourceFromHIcon(System.Drawing.SystemIcons.Warning.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            }
        }
        #endregion

        AboutVM aboutVM;

        public AboutV()
        {
            InitializeComponent();

            DateTime? licensevalidto = null;
            // licensevalidto stays null unless the server call runs its callback.
            ServerAccess.InvokeNoThrow((cbha) => licensevalidto = cbha.LicenseValidTo());

            using (var ctx = new CsbehereDbContext())
            {
                // The initializer reads the globals table three times, and each Single throws
                // unless the table holds exactly one row; the context is disposed before the view
                // model is bound.
                aboutVM = new AboutVM
                {
                    Verze = $"{Assembly.GetExecutingAssembly().GetName().Version}",
                    Server = ctx.GetDataSource(),
                    Database = ctx.GetDatabase(),
                    DBVersion = ctx.csbehereglobals.Single().dbversion,
                    CustomerID = ctx.csbehereglobals.Single().cid,
                    LicenceID = ctx.csbehereglobals.Single().lid,
                    LicenceValidTo = licensevalidto,
                    WarningIcon = WarningIcon,
                    Addins = AddinStore.Addins
                };
            }

            DataContext = aboutVM;


        }

        private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
		{
			Process.Start(e.Uri.ToString());
		}

        private void GroupBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Only the left Ctrl key counts, and each press of F1 with it flips the mode.
            if (e.Key == Key.F1 && Keyboard.IsKeyDown(Key.LeftCtrl))
            {
                // change display mode
                aboutVM.IsSecretMode = !aboutVM.IsSecretMode;
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            aboutVM.IsSecretMode = false;

        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            // SecretModeLoaded becomes true only after a background fetch ended without an
            // exception, so values that were never loaded are not written back.
            if (!aboutVM.SecretModeLoaded)
            {
                aboutVM.IsSecretMode = false;
                System.Windows.MessageBox.Show("Nelze kontaktovat licencni server - změny neuloženy");
                return;
            }
            // The mode is left only inside the callback, so it stays on when the server call does
            // not run it.
            ServerAccess.InvokeNoThrow((cbha) => 
                {
                    cbha.SetLicenceProperties(aboutVM.CustomerExternalID, aboutVM.CustomerNote);
                    aboutVM.IsSecretMode = false;
                });

            
        }
    }

    public class AboutVM : Lantavex.Base.VMBase
    {
        #region lines in status rectangle
        public string Verze { get; set; }
        public string Server { get; set; }
        public string Database { get; set; }
        public int DBVersion { get; set; }
        public int? CustomerID { get; set; }
        public int? LicenceID { get; set; }
        public DateTime? LicenceValidTo { get; set; }
        public BitmapSource WarningIcon { get; set; }
        #endregion lines in status rectangle

        public IEnumerable<AddinInfo> Addins { get; set; }

        private string _customerExternalID;
        public string CustomerExternalID
        {
            get { return _customerExternalID; }
            set { SetProperty(ref _customerExternalID, value); }
        }
        /// <summary>
        /// Checks the name against every recorded add-in, including ones whose loading failed.
        /// </summary>
        public bool IsVIS { get { return AddinStore.Addins.Any(a => a.Name == "VisTheme"); } }

        private string _customerNote;
        public string CustomerNote
        {
            get { return _customerNote; }
            set { SetProperty(ref _customerNote, value); }
        }


        #region Secret mode
        private bool _secretModeLoading; // async biznis
        public bool SecretModeLoading
        {
            get { return _secretModeLoading; }
            set { SetProperty(ref _secretModeLoading, value); }
        }

        private bool _secretModeLoaded;
        public bool SecretModeLoaded
        {
            get { return _secretModeLoaded; }
            set { SetProperty(ref _secretModeLoaded, value); }
        }

        private bool _secretMode;
        public bool IsSecretMode
        {
            get { return _secretMode; }
            set
            {
                // SetProperty reports a change, so the fetch starts only when the mode actually
                // switches from off to on.
                if (SetProperty(ref _secretMode, value) && value)
                    LoadSecret().ContinueWith(t => ExceptionLogging.LogHandledException(t.Exception, true), TaskContinuationOptions.OnlyOnFaulted);

            }
        }

        public AboutVM()
        {
            // The licence properties are fetched once when the view model is created, and failures
            // of the returned task are only logged.
            LoadSecret().ContinueWith(t => ExceptionLogging.LogHandledException(t.Exception, true), TaskContinuationOptions.OnlyOnFaulted);
        }

        private async Task LoadSecret()
        {
            // If a fetch is already running, this call returns at once, so fast toggling starts no
            // second one.
            if (SecretModeLoading)
                return;

            SecretModeLoading = true;

            try
            {
                await Task.Run(() =>
                    {
                        ServerAccess.InvokeNoThrow((cbha) =>
                        {
                            var tmp = cbha.GetLicenceProperties();
                            CustomerExternalID = tmp.Item1;
                            CustomerNote = tmp.Item2; ;
                        });
                        // Set whether or not the server callback ran; only an exception thrown out
                        // of the Task.Run body reaches the catch below.
                        SecretModeLoaded = true;
                    });
            }
            catch (Exception)
            {
                SecretModeLoaded = false;
                CustomerExternalID = "<nelze kontaktovat licencni server>";
                CustomerNote = "<nelze kontaktovat licencni server>";
            }
            finally
            {
                SecretModeLoading = false;
            }
        }
    }
    #endregion

}
