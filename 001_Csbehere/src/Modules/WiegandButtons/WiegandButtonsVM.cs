/*
 * Keeps the Wiegand button definitions in an observable list backed by the view model's database
 * context, with the activities to choose from. Add and Remove change the context and the visible
 * list together, so the two stay in step until the base class saves the context.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using CSBeHereEFModel;
using Lantavex.UI.Generic;

namespace Csbehere.Modules.WiegandButtons
{
    /// <summary>
    /// The buttons of the Wiegand readers: the code each sends and the activity it chooses.
    /// </summary>
    public class WiegandButtonsVM : DBBasedVM_WithNotifications
    {
        private wiegandbutton selected;

        public WiegandButtonsVM()
        {
            Buttons = new ObservableCollection<wiegandbutton>(dbctx.wiegandbuttons.OrderBy(b => b.code));
            Activities = dbctx.activities.OrderBy(a => a.name).ToList();
            // The new code is one above the highest shown: with codes 3 and 7 it gets 8, and with
            // no buttons DefaultIfEmpty yields 0, giving 1.
            Add = new RelayCommand(() => Buttons.Add(dbctx.wiegandbuttons.Add(new wiegandbutton { code = Buttons.Select(b => b.code).DefaultIfEmpty().Max() + 1 })));
            Remove = new RelayCommand(() =>
            {
                // Selected is removed from both the context and the list; the command is disabled
                // while nothing is selected.
                dbctx.wiegandbuttons.Remove(Selected);
                Buttons.Remove(Selected);
            }, () => Selected != null);
        }

        public override string TabTitle => Properties.Labels.DefiniceTlacitekWiegand;
        public ObservableCollection<wiegandbutton> Buttons { get; }
        public List<activity> Activities { get; }
        public wiegandbutton Selected { get => selected; set => SetProperty(ref selected, value); }
        public ICommand Add { get; }
        public ICommand Remove { get; }
    }
}
