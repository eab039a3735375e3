// Stand-in for Microsoft.WindowsAPICodePack.Dialogs, which is not served here: CommonOpenFileDialog
// over WinForms' FolderBrowserDialog (every caller picks a folder).
using System.Windows.Forms;

namespace Microsoft.WindowsAPICodePack.Dialogs
{
    public enum CommonFileDialogResult { None, Ok, Cancel }

    public class CommonOpenFileDialog
    {
        public bool IsFolderPicker { get; set; }
        public string FileName { get; private set; }

        public CommonFileDialogResult ShowDialog()
        {
            using (var d = new FolderBrowserDialog())
            {
                if (d.ShowDialog() != DialogResult.OK)
                    return CommonFileDialogResult.Cancel;
                FileName = d.SelectedPath;
                return CommonFileDialogResult.Ok;
            }
        }
    }
}
