/*
 * Stand-in for Windows' file manager, explorer.exe, for PhoneStage on Linux, built as
 * explorer-window.exe and run by the explorer.exe script beside it, which the start command puts on
 * PATH. It shows which folder it opens and, for /select,"PATH", which file
 * it selects there, in a message window, and prints the same on its output.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace PhoneStage.StandIns
{
    static class Explorer
    {
        static void Main(string[] args)
        {
            string target = string.Join(" ", args).Trim().Trim('"'), selected = "";
            if (target.StartsWith("/select,", StringComparison.OrdinalIgnoreCase)) {
                selected = target.Substring("/select,".Length).Trim('"');
                target = Path.GetDirectoryName(selected);
            }
            string text = "Folder: " + target + (selected.Length > 0 ? "\nSelected: " + Path.GetFileName(selected) : "");
            Console.WriteLine(text);
            MessageBox.Show(text, "explorer.exe stand-in: " + target);
        }
    }
}
