// Stand-in for pfAppConfigManager.exe, the settings editor of the suite that pfPgpKeyStoreManager's
// Application Settings menu starts (PFAppProcessor.ShowAppConfigManager); the real program is not part of
// this source. It shows the appSettings of the program named by its first argument and saves the changed
// values to that program's config file. Arguments, as ShowAppConfigManager passes them:
// "<program .exe>" "<help file>" "<caption>" "<original settings file>"; the help file and the original
// settings file are not used here.
using System;
using System.Configuration;
using System.Drawing;
using System.Windows.Forms;

namespace pfAppConfigManager
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("Usage: pfAppConfigManager.exe <program .exe> [help file] [caption] [original settings file]");
                return 1;
            }
            Configuration config = ConfigurationManager.OpenExeConfiguration(args[0]);
            KeyValueConfigurationCollection settings = config.AppSettings.Settings;

            Form frm = new Form { Text = args.Length > 2 ? args[2] : "Application Settings", ClientSize = new Size(600, 360) };
            DataGridView grid = new DataGridView { Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false };
            grid.Columns.Add("Key", "Setting");
            grid.Columns.Add("Value", "Value");
            grid.Columns[0].ReadOnly = true;
            grid.Columns[0].Width = 200;
            grid.Columns[1].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            foreach (string key in settings.AllKeys)
            {
                grid.Rows.Add(key, settings[key].Value);
            }
            Button save = new Button { Text = "Save", Dock = DockStyle.Bottom };
            save.Click += (s, e) =>
            {
                grid.EndEdit();
                foreach (DataGridViewRow row in grid.Rows)
                {
                    settings[(string)row.Cells[0].Value].Value = (string)row.Cells[1].Value ?? string.Empty;
                }
                config.Save(ConfigurationSaveMode.Modified);
                frm.Close();
            };
            frm.Controls.Add(grid);
            frm.Controls.Add(save);
            Application.Run(frm);
            return 0;
        }
    }
}
