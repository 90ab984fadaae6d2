/*
 * Runs the installer's main form in a Windows Forms message loop.
 */
using System;
using System.Windows.Forms;

namespace JalnoRen
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            Application.Run(new MainInstallerForm());
        }
    }
}
