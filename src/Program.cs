/*
 * Runs the MileRel form in a message loop on an STA thread.
 */
using System;
using System.Windows.Forms;

namespace MileRel
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.Run(new MileRel());
        }
    }
}
