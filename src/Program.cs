/*
 * Marks the process DPI-aware, turns on visual styles and GDI text rendering, then runs MainForm's
 * message loop on this STA thread until it closes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace PhoneStage
{
    static class Program
    {
        internal static readonly Icon AppIcon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);

        [STAThread]
        static void Main()
        {
            WindowSources.SetProcessDPIAware();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }
    }
}
