// Stand-in for Ookii.Dialogs.Wpf, which no registry here serves: the members the program uses,
// handed on to WPF's own Microsoft.Win32 file dialogs.
using Microsoft.Win32;

namespace Ookii.Dialogs.Wpf
{
    public class VistaOpenFileDialog
    {
        private readonly OpenFileDialog _dialog = new OpenFileDialog();

        public bool Multiselect { get => _dialog.Multiselect; set => _dialog.Multiselect = value; }
        public bool DereferenceLinks { get => _dialog.DereferenceLinks; set => _dialog.DereferenceLinks = value; }
        public bool CheckPathExists { get => _dialog.CheckPathExists; set => _dialog.CheckPathExists = value; }
        public bool CheckFileExists { get => _dialog.CheckFileExists; set => _dialog.CheckFileExists = value; }
        public bool ValidateNames { get => _dialog.ValidateNames; set => _dialog.ValidateNames = value; }
        /// <summary>
        /// FileName can only be read in this stub, unlike Ookii.Dialogs.Wpf, where it can also be
        /// set to preset the dialog's file name.
        /// </summary>
        public string FileName => _dialog.FileName;
        public string[] FileNames => _dialog.FileNames;

        public bool? ShowDialog() => _dialog.ShowDialog();
    }

    public class VistaSaveFileDialog
    {
        private readonly SaveFileDialog _dialog = new SaveFileDialog();

        public bool CreatePrompt { get => _dialog.CreatePrompt; set => _dialog.CreatePrompt = value; }
        public bool OverwritePrompt { get => _dialog.OverwritePrompt; set => _dialog.OverwritePrompt = value; }
        public bool CheckPathExists { get => _dialog.CheckPathExists; set => _dialog.CheckPathExists = value; }
        public bool ValidateNames { get => _dialog.ValidateNames; set => _dialog.ValidateNames = value; }
        public bool AddExtension { get => _dialog.AddExtension; set => _dialog.AddExtension = value; }
        public string DefaultExt { get => _dialog.DefaultExt; set => _dialog.DefaultExt = value; }
        public string FileName => _dialog.FileName;

        public bool? ShowDialog() => _dialog.ShowDialog();
    }
}
