using System;
using System.Windows.Forms;

namespace KhorinisOnlineUpdater;

internal static class Program
{
    private static readonly Uri DefaultManifestUri =
        new("https://203.0.113.10/client/manifest.json");

    [STAThread]
    private static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();

        Uri manifestUri = DefaultManifestUri;
        string? gothicPath = null;

        for (int index = 0; index < args.Length; index++)
        {
            switch (args[index])
            {
                // An option as the last argument, with no value, is skipped; unknown arguments are
                // ignored.
                case "--manifest-url" when index + 1 < args.Length:
                    // Throws UriFormatException for a non-absolute URL, before any window is
                    // shown.
                    manifestUri = new Uri(args[++index], UriKind.Absolute);
                    break;
                case "--gothic-path" when index + 1 < args.Length:
                    gothicPath = args[++index];
                    break;
            }
        }

        Application.Run(new MainForm(manifestUri, gothicPath));
    }
}
