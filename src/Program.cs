/*
 * Starts the app by setting the interface language from saved settings, then opening the main
 * window.
 */
using System;
using System.Windows.Forms;

namespace MmmStudio;

static class Program
{
    [STAThread]
    static void Main()
    {
        // Any saved language other than "en" falls back to Italian.
        L.Language = Settings.Load().Language == "en" ? "en" : "it";
        ApplicationConfiguration.Initialize();
        Application.Run(new MainForm());
    }
}
