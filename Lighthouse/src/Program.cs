/*
 * Loads the settings, builds the host on the program's own folder, starts the plug-ins and
 * sign-on, then runs the window's message loop.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace Lighthouse
{
    public static class Program
    {
        [STAThread]
        public static void Main()
        {
            Application.EnableVisualStyles();
            Host host = new Host(Settings.Load(), Path.GetDirectoryName(typeof(Program).Assembly.Location));
            host.Start();
            Application.Run(host.Window);
        }
    }
}
