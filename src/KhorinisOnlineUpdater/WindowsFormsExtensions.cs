using System.Windows.Forms;

// Members that Windows Forms has only from .NET Core 3 on. On .NET Framework, high DPI comes from the
// application manifest, and the dialog always shows its description in its body.
namespace System.Windows.Forms
{
    internal enum HighDpiMode
    {
        SystemAware
    }
}

internal static class WindowsFormsExtensions
{
    extension(Application)
    {
        public static void SetHighDpiMode(HighDpiMode highDpiMode)
        {
        }
    }

    extension(FolderBrowserDialog dialog)
    {
        public bool UseDescriptionForTitle
        {
            get => false;
            set { }
        }

        // SelectedPath is where the dialog opens, so it stands in for the folder to start at.
        public string InitialDirectory
        {
            get => dialog.SelectedPath;
            set => dialog.SelectedPath = value;
        }
    }
}
