using System;
using System.Configuration;
using System.Windows.Forms;

namespace SelleZo.Drareria.Setup
{
    public static class Program
    {
        /// <summary>
        /// Starts the setup on the components manifest that the command line names.
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: SelleZo.Drareria.Setup.exe <components manifest>");
                return 2;
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm(ConfigurationManager.AppSettings, args[0]));
            return 0;
        }
    }
}
