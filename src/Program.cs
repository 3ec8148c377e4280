/*
 * Runs the Windows Forms message loop around a new TrayApp until it ends.
 */
using System;
using System.Windows.Forms;

namespace MonitorAlign
{
    internal static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run(new TrayApp());
        }
    }
}
