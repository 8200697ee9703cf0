using System;
using System.Windows.Forms;

namespace ZendaNor.Client
{
    public static class Program
    {
        // Sign-in comes first; the main window opens only after the directory accepts it.
        [STAThread]
        public static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            ClientConfig config = ClientConfig.Load();
            ThemeManager.ApplyTheme(config.Theme);
            ThemeManager.SetFontScale(config.FontScale);
            var directory = new DirectoryClient(config.DirectoryUrl);

            using (var login = new LoginForm(directory, config))
            {
                if (login.ShowDialog() != DialogResult.OK)
                    return;
            }
            Application.Run(new MainForm());
        }
    }
}
