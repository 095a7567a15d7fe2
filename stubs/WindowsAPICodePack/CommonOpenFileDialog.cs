// Stand-in for the folder picker of Microsoft.WindowsAPICodePack.Dialogs, which NuGet here does not serve.
// Only the members that MainWindow calls; it hands on to WPF's own folder picker (Microsoft.Win32.OpenFolderDialog).
using Microsoft.Win32;

namespace Microsoft.WindowsAPICodePack.Dialogs
{
    public enum CommonFileDialogResult
    {
        Ok,
        Cancel
    }

    public class CommonOpenFileDialog
    {
        public bool IsFolderPicker { get; set; }
        public bool EnsurePathExists { get; set; }
        public string Title { get; set; }
        public string FileName { get; private set; }

        public CommonFileDialogResult ShowDialog()
        {
            OpenFolderDialog dialog = new OpenFolderDialog { Title = Title };
            if (dialog.ShowDialog() == true)
            {
                FileName = dialog.FolderName;
                return CommonFileDialogResult.Ok;
            }
            return CommonFileDialogResult.Cancel;
        }
    }
}
