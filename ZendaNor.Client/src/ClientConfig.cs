using System.IO;

namespace ZendaNor.Client
{
    public class ClientConfig
    {
        // Fixed permanent identity — never changes across restarts
        public string ClientId { get; set; } = System.Guid.NewGuid().ToString();

        public string RegistryUrl { get; set; } = "http://203.0.113.10:9600";   // default = the public registry
        public string DirectoryUrl { get; set; } = "http://203.0.113.10:9700"; // default = the public directory
        public string ServerIp { get; set; } = "203.0.113.10";   // fallback transfer server
        public int ServerPort { get; set; } = 9500;
        public string DownloadPath { get; set; } = DefaultDownloadBase();
        public AppTheme Theme { get; set; } = AppTheme.Dark;

        // Display-only UI scale (1.0 = 100%).
        public float FontScale { get; set; } = 1.0f;

        // Remember credentials for auto-login
        public bool SaveCredentials { get; set; } = true;

        // The recipient chosen in the last send.
        public string LastRecipientId { get; set; } = string.Empty;

        // Port to listen on for incoming peer-to-peer transfers.
        public int ListenPort { get; set; } = 9500;

        // Peer-to-peer address (ip:port) last connected to.
        public string LastPeerAddress { get; set; } = string.Empty;

        public string LastUsername { get; set; } = string.Empty;

        // Default download folder: under Wine prefers Z:\home\<user>\Downloads (then Desktop, then home),
        // otherwise the Windows profile's Downloads, falling back to Documents — each with a
        // trailing ZendaNor Downloads folder.
        private static string DefaultDownloadBase()
        {
            try
            {
                if (RunningUnderWine())
                {
                    string user = System.Environment.UserName;
                    // Wine maps the Linux root to Z:, so these candidates point into the real
                    // Linux home folder.
                    string[] homeCandidates = { @"Z:\home\" + user + @"\Downloads", @"Z:\home\" + user + @"\Desktop", @"Z:\home\" + user };
                    foreach (var h in homeCandidates)
                        if (System.IO.Directory.Exists(h)) return Path.Combine(h, "ZendaNor Downloads");
                }
                string downloads = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile), "Downloads");
                if (Directory.Exists(downloads)) return Path.Combine(downloads, "ZendaNor Downloads");
            }
            catch { }
            return Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal), "ZendaNor Downloads");
        }

        // True under Wine (Linux).
        public static bool RunningUnderWine()
        {
            try { using (var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Wine")) return k != null; }
            catch { return false; }
        }

        // Convert a Wine drive path (Z:\home\... -> /home/...) for display to Linux users.
        public static string DisplayPath(string winPath)
        {
            if (string.IsNullOrEmpty(winPath)) return winPath;
            // Example: "Z:\home\sam\Downloads" becomes "/home/sam/Downloads". Paths on other drive
            // letters are returned unchanged.
            if (RunningUnderWine() && winPath.Length >= 2 && winPath.Substring(0, 2).Equals("Z:", System.StringComparison.OrdinalIgnoreCase))
                return winPath.Substring(2).Replace('\\', '/');
            return winPath;
        }

        /// <summary>
        /// The file sits beside the executable, so it is read and written only where that folder
        /// allows it.
        /// </summary>
        private static readonly string ConfigFile = Path.Combine(
            System.AppDomain.CurrentDomain.BaseDirectory, "ClientConfig.ini");

        public static ClientConfig Load()
        {
            var config = new ClientConfig();

            // On first run the defaults, including the new ClientId, are written out at once so
            // the identity stays the same; where the folder can't be written, they apply for this run.
            if (!File.Exists(ConfigFile))
            {
                try { config.Save(); } catch { }
                return config;
            }

            foreach (var line in File.ReadAllLines(ConfigFile))
            {
                if (string.IsNullOrWhiteSpace(line) || line.StartsWith("#")) continue;
                // Splits only on the first '=', so values such as URLs can contain '='. Lines with
                // no '=' and unknown keys are ignored.
                var parts = line.Split(new[] { '=' }, 2);
                if (parts.Length != 2) continue;
                switch (parts[0].Trim())
                {
                    case "ClientId": config.ClientId = parts[1].Trim(); break;
                    case "RegistryUrl": config.RegistryUrl = parts[1].Trim(); break;
                    case "DirectoryUrl": config.DirectoryUrl = parts[1].Trim(); break;
                    case "ServerIp": config.ServerIp = parts[1].Trim(); break;
                    case "ServerPort": if (int.TryParse(parts[1].Trim(), out int port)) config.ServerPort = port; break;
                    case "DownloadPath": config.DownloadPath = parts[1].Trim(); break;
                    case "Theme": if (System.Enum.TryParse(parts[1].Trim(), out AppTheme t)) config.Theme = t; break;
                    // float.TryParse uses the current culture, and Save writes FontScale the same
                    // way, so a file saved under a comma-decimal culture may not read back the
                    // same under another culture.
                    case "FontScale": if (float.TryParse(parts[1].Trim(), out float fs)) config.FontScale = fs; break;
                    // Any value other than exactly "true" loads as false.
                    case "SaveCredentials": config.SaveCredentials = parts[1].Trim() == "true"; break;
                    case "LastRecipientId": config.LastRecipientId = parts[1].Trim(); break;
                    case "ListenPort": if (int.TryParse(parts[1].Trim(), out int lp)) config.ListenPort = lp; break;
                    case "LastPeerAddress": config.LastPeerAddress = parts[1].Trim(); break;
                    case "LastUsername": config.LastUsername = parts[1].Trim(); break;
                }
            }

            // 443 was a mistaken default — migrate any client still on it to 9500 automatically.
            if (config.ListenPort == 443)
            {
                config.ListenPort = 9500;
                // Save errors are ignored here; the corrected value still applies for this run.
                try { config.Save(); } catch { }
            }

            // Under Wine, move a download path that isn't on the Z: drive to the default
            // (when that default is on Z:), then persist so the next run is already fixed.
            if (RunningUnderWine() && !string.IsNullOrEmpty(config.DownloadPath) &&
                !config.DownloadPath.StartsWith("Z:", System.StringComparison.OrdinalIgnoreCase))
            {
                string fixedDefault = DefaultDownloadBase();
                // The path is replaced only when the default actually resolves to Z:, so a user
                // with no Z: home keeps the configured path.
                if (fixedDefault.StartsWith("Z:", System.StringComparison.OrdinalIgnoreCase))
                {
                    config.DownloadPath = fixedDefault;
                    try { config.Save(); } catch { }
                }
            }

            return config;
        }

        public void Save()
        {
            // Keys written here must match the names in Load's switch, or those values go back to
            // their defaults on the next load.
            File.WriteAllText(ConfigFile,
                $"# ZendaNor Client Configuration — v1.2\n" +
                $"# Author: Alex Example\n" +
                $"# Your ClientId is your permanent address. Do not change it.\n\n" +
                $"ClientId={ClientId}\n" +
                $"RegistryUrl={RegistryUrl}\n" +
                $"DirectoryUrl={DirectoryUrl}\n" +
                $"ServerIp={ServerIp}\n" +
                $"ServerPort={ServerPort}\n" +
                $"DownloadPath={DownloadPath}\n" +
                $"Theme={Theme}\n" +
                $"FontScale={FontScale}\n" +
                $"SaveCredentials={SaveCredentials.ToString().ToLower()}\n" +
                $"LastRecipientId={LastRecipientId}\n" +
                $"ListenPort={ListenPort}\n" +
                $"LastPeerAddress={LastPeerAddress}\n" +
                $"LastUsername={LastUsername}\n");
        }

        // Default download dir for a user: a "<user>'s files" folder under the base, so multiple accounts
        // on one client each land in their own space. Falls back to the base for an empty username.
        public string UserDownloadDir(string username)
        {
            if (string.IsNullOrWhiteSpace(username)) return DownloadPath;
            // Invalid file-name characters become '_', so "a/b" gives the folder "a_b's files".
            foreach (var c in Path.GetInvalidFileNameChars()) username = username.Replace(c, '_');
            string sub = username + "'s files";
            // Trailing separators are trimmed so GetFileName returns the last folder name and not
            // an empty string.
            string baseDir = DownloadPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // If the configured DownloadPath already IS this user's own folder, don't nest another copy inside it.
            if (string.Equals(Path.GetFileName(baseDir), sub, System.StringComparison.OrdinalIgnoreCase)) return baseDir;
            return Path.Combine(DownloadPath, sub);
        }
    }
}
