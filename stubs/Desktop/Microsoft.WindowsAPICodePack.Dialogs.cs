// Stand-in for Microsoft.WindowsAPICodePack.Dialogs, which is not served here: CommonOpenFileDialog
// over WinForms' FolderBrowserDialog (IsFolderPicker) or OpenFileDialog.
using System.Windows.Forms;

namespace Microsoft.WindowsAPICodePack.Dialogs
{
    public enum CommonFileDialogResult { None, Ok, Cancel }

    public class CommonOpenFileDialog
    {
        public bool IsFolderPicker { get; set; }
        public string Title { get; set; }
        public string FileName { get; private set; }

        public CommonFileDialogResult ShowDialog()
        {
            if (IsFolderPicker)
                using (var d = new FolderBrowserDialog { Description = Title, UseDescriptionForTitle = Title != null })
                    return Result(d.ShowDialog(), d.SelectedPath);
            using (var f = new OpenFileDialog { Title = Title })
                return Result(f.ShowDialog(), f.FileName);
        }

        private CommonFileDialogResult Result(DialogResult r, string name)
        {
            if (r != DialogResult.OK)
                return CommonFileDialogResult.Cancel;
            FileName = name;
            return CommonFileDialogResult.Ok;
        }
    }
}
