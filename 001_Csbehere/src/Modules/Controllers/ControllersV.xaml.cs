/*
 * Registers the controllers module and gives its view a table view model over the controllers,
 * sorted by name, with each controller's week schedule loaded. The context buttons replace the
 * base button labelled Labels.Novy with one that reads a unit's serial number and firmware version
 * from a serial port. That button stores the unit as a new controller unless a stored controller
 * has the same serial number. Two more buttons copy settings from the selected controller through
 * a dialog and ask the service to open its door. Adding a unit or a successful copy reloads the
 * table.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.Entity;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CSBeHereEFModel;
using Csbehere.Dialogs;
using Lantavex.UI.Desktop;
using Lantavex.UI.Generic;

namespace Csbehere.Modules.Controllers
{
    /// <summary>
    /// Places the module named Controllers at Správa/Zařízení in the module tree, with the two
    /// levels full access and read only.
    /// </summary>
    class ControllersModuleInfo : ModuleInfoAttribute
    {
        public ControllersModuleInfo() : base("Controllers", TreePositions.Sprava.Zarizeni, Properties.Labels.Radice, AccessLevelNames.FullAndReadOnly) { }
    }

    [ControllersModuleInfo]
    public partial class ControllersV : UserControl
    {
        public ControllersV()
        {
            InitializeComponent();
            // Each view creates its own view model, so every open tab has its own table state.
            DataContext = new ControllersVM();
        }
    }

    /// <summary>
    /// The controllers; a new unit is identified on a serial port, another's settings copied, a
    /// door opened for a while.
    /// </summary>
    public class ControllersVM : TableVMBase<controller, ControllerV, ControllerVM>
    {
        protected override string GenericTitle => Properties.Labels.Radice;

        protected override void FillItems()
        {
            // Include loads the week schedule with the controllers, so the rows can show it after
            // the using block has disposed the context.
            using (var ctx = new CsbehereDbContext())
                Items = new ObservableCollection<controller>(ctx.controllers.Include(c => c.weekschedule).OrderBy(c => c.name));
        }

        protected override void CreateContextButtons(List<ButtonData> list)
        {
            base.CreateContextButtons(list);
            // A unit gets its serial number only from its port.
            list.RemoveAll(b => b.Label == Properties.Labels.Novy);
            // Enabled by the base class's CanInsert, the same condition that governed the removed
            // button.
            list.Add(new ButtonData { Label = "Nová jednotka z portu", Command = new RelayCommand(IdentifyNew, () => CanInsert), Drawing = (Drawing)Application.Current.FindResource("DG_New") });
            // The dialog gets the id of the only selected item, and Single throws unless exactly
            // one is selected. The table reloads only when Execute returns true.
            list.Add(new ButtonData { Label = "Kopie nastavení", Command = new RelayCommand(() => { if (new CloneControllerV { Owner = Application.Current.MainWindow }.Execute(SelectedItemsTyped.Single().controllerid)) RefreshData(); }, () => CanClone), Drawing = (Drawing)Application.Current.FindResource("_045_copyDrawingGroup") });
            // The condition of exactly one selected item is also what OpenDoor's Single needs.
            list.Add(new ButtonData { Label = "Otevřít dveře", Command = new RelayCommand(OpenDoor, () => SelectedItems?.Count == 1), Drawing = (Drawing)Application.Current.FindResource("DG_Edit") });
        }

        /// <summary>
        /// Errors from the dialog's port reads or from saving are caught below and shown, so they
        /// do not escape this async void method.
        /// </summary>
        private async void IdentifyNew()
        {
            var id = new IdentifyNewController();
            // A cancelled dialog, or one closed without a chosen port, ends here without reading
            // anything.
            if (id.ShowDialog() != true || id.SelectedPort == null)
                return;
            try
            {
                var serial = await id.GetSerial();
                // The version is read on the same dialog object after the serial number, so both
                // come from the same unit.
                var version = await id.GetVersion(0);
                using (var ctx = new CsbehereDbContext())
                {
                    // The controllers are loaded with ToList first because SequenceEqual on byte
                    // arrays runs in memory rather than in the database query. Controllers without
                    // a serial number never match.
                    var known = ctx.controllers.ToList().FirstOrDefault(c => c.serialnr != null && c.serialnr.SequenceEqual(serial));
                    // BitConverter.ToString writes the bytes as hyphenated hex, so the serial
                    // bytes 0x0A, 0xFF become "0A-FF".
                    MessageBox.Show($"Sériové číslo {BitConverter.ToString(serial)}, verze firmwaru {version}." + (known != null ? $" Jednotka je již evidována jako {known.name}." : " Jednotka bude přidána."));
                    if (known == null)
                    {
                        // The placeholder name embeds the serial, which keeps new units apart in
                        // the list until someone renames them.
                        ctx.controllers.Add(new controller { name = "Nová jednotka " + BitConverter.ToString(serial), serialnr = serial });
                        ctx.SaveChanges();
                    }
                }
                // The table reloads whether or not a unit was added.
                RefreshData();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Identifikace jednotky se nezdařila");
            }
        }

        private async void OpenDoor()
        {
            var dialog = new OpenDoorDialog { Owner = Application.Current.MainWindow };
            // Nothing is sent when the dialog is cancelled.
            if (dialog.ShowDialog() != true)
                return;
            // The id is taken after the dialog closes, from the single selected item the command
            // requires.
            var controllerid = SelectedItemsTyped.Single().controllerid;
            // InvokeNoThrowAsync gives a bool, and only true produces a message here.
            if (await ServerAccess.InvokeNoThrowAsync(c => c.OpenDoorAsync(controllerid, dialog.OpenFor)))
                MessageBox.Show("Dveře otevřeny.");
        }
    }
}
