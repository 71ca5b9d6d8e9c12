/*
 * Runs the Start form as the main window on an STA thread.
 */
using System;
using System.Windows.Forms;

namespace WebsiteHelper
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.Run(new Start());
        }
    }
}
