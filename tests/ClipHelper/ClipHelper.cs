using System;
using System.Reflection;
using System.Windows.Forms;

namespace DaldeTia.Tests
{
    // Runs AppMiCom_v2025's own Main under Mono, then prints the clipboard that it left: the clipboard
    // is served only while this process lives, so it is read here. The command line is this helper's.
    class ClipHelper
    {
        [STAThread]
        static void Main()
        {
            Assembly.Load("AppMiCom_v2025").EntryPoint.Invoke(null, null);
            Console.WriteLine();
            Console.WriteLine("Clipboard=" + Clipboard.GetText());
        }
    }
}
