/*
 * Holds the service's database and scoring settings in one shared instance and keeps them as
 * indented JSON in a per-user application-data folder. LoadSettings copies values from that file
 * into the instance, or assigns a built-in default set when no file exists. SaveSettings writes
 * the current values back through an AppSettings copy. Both methods report their outcome through
 * the MainForm log and never throw to the caller.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text.Json;

namespace TScoreWebService
{
    internal sealed class Settings
    {
        /// <summary>
        /// Backing field for Default; it stays null until the first read of Default creates the
        /// instance.
        /// </summary>
        private static Settings? _defaultInstance;

        /// <summary>
        /// Every reader of Default gets the same object, so values loaded or edited through it are
        /// seen everywhere, including the panel fallback used for posted results.
        /// </summary>
        public static Settings Default
        {
            get
            {
                if (_defaultInstance == null)
                {
                    _defaultInstance = new Settings();
                }
                return _defaultInstance;
            }
        }

        public string ConnectionString { get; set; } = "";
        public string PGServer { get; set; } = "";
        public string PGDatabase { get; set; } = "";
        public string PGUserAccount { get; set; } = "postgres";
        public string PGPassword { get; set; } = "postgres";
        public int ServicePort { get; set; } = 8080;
        public int Panel { get; set; } = 1;
        public int Round { get; set; } = 1;

        /// <summary>
        /// Load and save share this path, so both use the same file under the roaming
        /// application-data folder.
        /// </summary>
        private static string GetSettingsFilePath()
        {
            string folder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "TScoreWebService"
            );
            return Path.Combine(folder, "settings.json");
        }

        public void LoadSettings(MainForm mainForm)
        {
            try
            {
                string filePath = GetSettingsFilePath();

                // There are three outcomes. The file is read and copied. The file is missing, so
                // defaults are assigned. Or the file holds a JSON null, which leaves every
                // property unchanged and logs nothing.
                if (File.Exists(filePath))
                {
                    string json = File.ReadAllText(filePath);
                    // The default serializer options are case-sensitive, so names in the file must
                    // match the AppSettings properties exactly. Malformed JSON throws and is
                    // caught below.
                    AppSettings? settings = JsonSerializer.Deserialize<AppSettings>(json);
                    if (settings != null)
                    {
                        ConnectionString = settings.ConnectionString;
                        PGServer = settings.PGServer;
                        PGDatabase = settings.PGDatabase;
                        PGUserAccount = settings.PGUserAccount;
                        PGPassword = settings.PGPassword;
                        ServicePort = settings.ServicePort;
                        Panel = settings.Panel;
                        Round = settings.Round;

                        mainForm.LogMessage("Settings loaded ok");
                    }
                }
                else
                {
                    mainForm.LogMessage("No saved settings found, using defaults");
                    // Set defaults
                    ConnectionString = "";
                    PGServer = "192.168.1.2";
                    PGDatabase = "demo_uk_rcc_02";
                    PGUserAccount = "postgres";
                    PGPassword = "postgres";
                    ServicePort = 8080;
                    Panel = 1;
                    Round = 1;
                }
            }
            catch (Exception ex)
            {
                // Any read or parse failure is logged in red and swallowed, so the properties keep
                // the values they had before the call.
                mainForm.LogMessage($"Failed to load settings: {ex.Message}", Color.Red);
            }
        }

        public void SaveSettings(MainForm mainForm)
        {
            try
            {
                string folder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "TScoreWebService"
                );
                // File.WriteAllText does not create directories, so the folder must exist first.
                // CreateDirectory does nothing if the folder is already there.
                Directory.CreateDirectory(folder);

                string filePath = GetSettingsFilePath();
                // Strings are trimmed only in the saved copy, so stray spaces do not reach the
                // file while the in-memory properties stay as typed.
                var settings = new AppSettings
                {
                    ConnectionString = this.ConnectionString.Trim(),
                    PGServer = this.PGServer.Trim(),
                    PGDatabase = this.PGDatabase.Trim(),
                    PGUserAccount = this.PGUserAccount.Trim(),
                    PGPassword = this.PGPassword.Trim(),
                    ServicePort = this.ServicePort,
                    Panel = this.Panel,
                    Round = this.Round
                };

                string json = JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true });

                File.WriteAllText(filePath, json);
                mainForm.LogMessage($"Settings saved to {filePath}");
            }
            catch (Exception ex)
            {
                mainForm.LogMessage($"Failed to save settings: {ex.Message}", Color.Red);
            }
        }
    }
}
