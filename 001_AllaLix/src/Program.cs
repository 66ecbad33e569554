using System;
using System.Windows.Forms;

namespace AllaLix
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Application.Run without a form runs until Application.Exit. Leaving the using block
            // then disposes pi, which stops every server.
            using (ProcessIcon pi = new ProcessIcon())
            {
                pi.Display();

                // Make sure the application doesn't quit.
                Application.Run();
            }
        }
    }
}
