using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using CSBeHereEFModel;
using Lantavex.UI.Desktop;
using Lantavex.UI.Generic;

namespace Csbehere.Main
{
    public static class GlobalCommands
    {
        /// <summary>
        /// Shows an authentication; set by the module that can, null while none can.
        /// </summary>
        public static ICommand GoToAuthentication { get; set; }
    }

    public static class FavouriteButtons
    {
        /// <summary>
        /// A button for each module the logged person may open, by caption.
        /// </summary>
        public static IEnumerable<ButtonData> GetFavouriteButtons(person person)
            => Modules.Modules.Items.Values.Where(v => Modules.Modules.ModuleAccessible(v.view)).OrderBy(v => v.Caption)
                .Select(v => new ButtonData { Label = v.Caption, Command = new RelayCommand(() => MainWindow.Instance.OpenModule(v.view)) }).ToList();
    }
}
