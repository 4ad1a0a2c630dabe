/*
 * Starts the program by running MainForm on an STA thread.
 */
using System;
using System.Windows.Forms;

namespace Daemon_MP3_Recorder
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.Run(new MainForm());
        }
    }
}
