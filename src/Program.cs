using System;
using System.Windows.Forms;

namespace CompanyServer
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            // This must run before the first window is created, so it comes before
            // Application.Run.
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new 上海直报());
        }
    }
}
