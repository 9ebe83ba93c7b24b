/*
 * Starts the Windows Forms application on an STA thread with visual styles enabled, running
 * BridgeWindow until it closes.
 */
using System;
using System.Windows.Forms;

namespace IxriDex
{
    internal static class AndroidBridge
    {
        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new BridgeWindow());
        }
    }
}
