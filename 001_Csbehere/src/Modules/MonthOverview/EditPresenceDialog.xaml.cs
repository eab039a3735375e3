using System;
using System.Windows;
using MilaLio.Data;
using MilaLio.Modules;

namespace Csbehere.Modules.MonthOverview
{
    public partial class EditPresenceDialog : Window
    {
        public EditPresenceDialog()
        {
            InitializeComponent();
            Owner = Application.Current.MainWindow;
        }
    }

    /// <summary>
    /// The presence dialog for the logged person.
    /// </summary>
    public class EditPresenceDialogVM : EditPresenceDialogAbs
    {
        public EditPresenceDialogVM(PersonPresence personPresence, bool fillEnd) : base(App.LoggedPersonId, personPresence, fillEnd)
        {
        }

        public EditPresenceDialogVM(int personid, DateTime currentDateTime) : base(App.LoggedPersonId, personid, currentDateTime)
        {
        }
    }

    /// <summary>
    /// A day of the month overview: the day of each person shown, by person id.
    /// </summary>
    public class GridDayRowVM
    {
        public GridDayRowVM(Interval day)
        {
            Day = day;
        }

        public Interval Day { get; }
        public System.Collections.Generic.Dictionary<int, PersonDayVM> dayPresences { get; } = new System.Collections.Generic.Dictionary<int, PersonDayVM>();
    }
}
