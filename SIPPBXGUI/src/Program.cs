using System;
using System.Windows.Forms;

namespace SIPPBXGUI
{
    static class Program
    {
        /// <summary>
        /// The window's start: runs the main form until it closes.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run(new PBXMainForm());
        }
    }
}
