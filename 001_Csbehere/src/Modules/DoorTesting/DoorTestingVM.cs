/*
 * Holds the door test tab: its view and a view model that wraps each given controller in a row.
 * One context button tests the rows in turn. A row with a controller asks the service to open that
 * door and shows whether the call reported success. A row without a controller is marked as not
 * tested and named by a fixed text.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using CSBeHereEFModel;
using Lantavex.Base;
using Lantavex.UI.Desktop;
using Lantavex.UI.Generic;

namespace Csbehere.Modules.DoorTesting
{
    public partial class DoorTestingV : UserControlBase
    {
        public DoorTestingV()
        {
            InitializeComponent();
        }
    }

    /// <summary>
    /// Opens the door of each controller for a moment through the service and shows how it went.
    /// </summary>
    public class DoorTestingVM : VMBase, IHasContextButtons
    {
        public class Row : VMBase
        {
            private string result;

            public controller Controller { get; set; }
            public string Name => Controller?.name ?? "Řadič, který není v databázi";
            public string Result { get => result; set => SetProperty(ref result, value); }
        }

        private bool testing;

        public DoorTestingVM(IEnumerable<controller> controllers)
        {
            Rows = controllers.Select(c => new Row { Controller = c }).ToList();
            // The command's condition keeps the button disabled while the testing flag is set, so
            // two runs do not overlap.
            ContextButtons = new[] { new ButtonData { Label = "Otestovat dveře", Command = new RelayCommand(async () => await TestAll(), () => !testing), Drawing = (Drawing)Application.Current.FindResource("DG_Refresh") } };
        }

        public string TabTitle => "Test dveří";
        public List<Row> Rows { get; }
        public IEnumerable<ButtonData> ContextButtons { get; }

        private async Task TestAll()
        {
            testing = true;
            foreach (var r in Rows)
            {
                if (r.Controller == null)
                {
                    r.Result = "Netestováno";
                    continue;
                }
                // The in-progress text shows until the awaited call returns.
                r.Result = "Testuji...";
                // The id is copied to a local before the lambda captures it.
                var id = r.Controller.controllerid;
                // Each call is awaited before the next row starts, so doors open one after
                // another. The fixed 3000 goes where the controllers module passes the dialog's
                // OpenFor.
                r.Result = await ServerAccess.InvokeNoThrowAsync(c => c.OpenDoorAsync(id, 3000)) ? "Dveře otevřeny" : "Chyba";
            }
            testing = false;
        }
    }
}
