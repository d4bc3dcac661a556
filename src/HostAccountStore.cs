/*
 * Manages hosting accounts kept in the local-machine registry: a list key holds one value per
 * account name, and a separate subkey per account holds its settings. Each mutating operation
 * opens the needed key, writes or deletes values, closes it, then appends a line to a log file
 * whose path GetLogFilePath reads from an XML file beside the executable. CreateAccount calls
 * IsAccountNameAvailable first, so a name that is already listed is not written again. The
 * mutating operations catch every exception and return false, while IsAccountNameAvailable returns
 * true on error.
 */
using System.IO;
using System.Xml;
using System.Windows.Forms;
using Microsoft.Win32;

namespace WebHostTools
{
    class HostAccountStore
    {
        /// <summary>
        /// Registry path under HKEY_LOCAL_MACHINE whose value names are the existing account names;
        /// IsAccountNameAvailable scans it, and CreateAccount and DeleteAccount add and remove
        /// entries.
        /// </summary>
        private string accountListKey = string.Intern(TextTransform.ShiftChars("", 1432214357));
        /// <summary>
        /// Prefix for per-account subkeys: the account name is appended directly, so a name "web1"
        /// opens accountKeyRoot + "web1"; DeleteAccount instead opens this path itself and deletes
        /// the child named by the account.
        /// </summary>
        private string accountKeyRoot = string.Intern(TextTransform.ShiftChars("", 1499180940));

        public HostAccountStore() { }

        /// <summary>
        /// Builds the log path from the XML config beside the executable: the text of a nested node
        /// is taken as the directory and a fixed file-name string is appended. A missing file, a
        /// missing node (SelectSingleNode returns null) or a parse error falls back to a fixed
        /// path.
        /// </summary>
        public string GetLogFilePath()
        {
            try
            {
                string startupPath=Application.StartupPath;
                XmlDocument configDocument = new XmlDocument();
                configDocument.Load(startupPath + string.Intern(TextTransform.ShiftChars("", 1411402049)));

                XmlNode configNode = configDocument.SelectSingleNode(string.Intern(TextTransform.ShiftChars("", 217683633)));
                string logDirectory = configNode.SelectSingleNode(string.Intern(TextTransform.ShiftChars("", 281144282))).InnerText;

                return logDirectory + string.Intern(TextTransform.ShiftChars("", 559023260));
            }
            catch
            {
                return string.Intern(TextTransform.ShiftChars("", 1607786994));
            }
        }
        public bool CreateAccount(string accountName, string directory, string address, long diskQuotaMb, int connectionLimit, int uploadRateKb, int downloadRateKb)
        {
            try
            {
                // If the name is already listed, nothing is written and false is returned.
                if (IsAccountNameAvailable(accountName))
                {
                    // CreateSubKey opens the list key or creates it if absent, so the first
                    // account also creates the list.
                    RegistryKey listKey = Registry.LocalMachine.CreateSubKey(accountListKey);
                    listKey.SetValue(accountName, string.Intern(TextTransform.ShiftChars("", 336582544)));
                    RegistryKey accountKey = Registry.LocalMachine.CreateSubKey(accountKeyRoot + accountName);

                    // The address is stored twice: once here with a suffix appended and once
                    // unchanged below.
                    accountKey.SetValue(string.Intern(TextTransform.ShiftChars("", 554492709)), address + string.Intern(TextTransform.ShiftChars("", 359869976)));

                    // Quota arrives in megabytes and is stored as bytes between a prefix and a
                    // suffix, e.g. 5 becomes 5 * 1024 * 1024 = 5242880; zero leaves the value
                    // unwritten. The product is computed in long because diskQuotaMb is long.
                    if (diskQuotaMb != 0) accountKey.SetValue(string.Intern(TextTransform.ShiftChars("", 1778206521)),  string.Intern(TextTransform.ShiftChars("", 1171006467)) + (diskQuotaMb * 1024 * 1024).ToString() + string.Intern(TextTransform.ShiftChars("", 1345004635)));
                    accountKey.SetValue(string.Intern(TextTransform.ShiftChars("", 2071973697)), address);

                    // A zero connection limit leaves the value unwritten.
                    if (connectionLimit!=0) accountKey.SetValue(string.Intern(TextTransform.ShiftChars("", 962045634)), connectionLimit.ToString());
                    accountKey.SetValue(string.Intern(TextTransform.ShiftChars("", 1888624401)), directory);
                    accountKey.SetValue(string.Intern(TextTransform.ShiftChars("", 1409806639)), string.Intern(TextTransform.ShiftChars("", 102674004)));
                    accountKey.SetValue(string.Intern(TextTransform.ShiftChars("", 280841806)), "");
                    // Rates arrive in kilobytes and are stored as bytes, e.g. 64 becomes 65536;
                    // zero leaves each value unwritten.
                    if(uploadRateKb!=0)accountKey.SetValue(string.Intern(TextTransform.ShiftChars("", 1606811193)), (uploadRateKb*1024).ToString());
                    if (downloadRateKb != 0) accountKey.SetValue(string.Intern(TextTransform.ShiftChars("", 1874286527)), (downloadRateKb * 1024).ToString());

                    accountKey.SetValue(string.Intern(TextTransform.ShiftChars("", 2138698919)), string.Intern(TextTransform.ShiftChars("", 703654660)));
                    listKey.Close();
                    accountKey.Close();

                    // Logging runs after the registry writes, so a log failure is caught and
                    // returns false even though the account values are already in place.
                    FileInfo logFile = new FileInfo(GetLogFilePath());
                    using (StreamWriter logWriter = logFile.AppendText())
                    {
                        logWriter.WriteLine(string.Intern(TextTransform.ShiftChars("", 269299936)));
                        logWriter.Close();
                    }

                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch
            {
                return false;
            }
        }
        public bool ChangePassword(string accountName, string password)
        {
            try
            {
                // OpenSubKey with true requests write access; for an unknown account it returns
                // null, SetValue then throws, and the method returns false.
                RegistryKey accountKey = Registry.LocalMachine.OpenSubKey(accountKeyRoot + accountName, true);
                // The password is stored exactly as passed in.
                accountKey.SetValue(string.Intern(TextTransform.ShiftChars("", 1354108234)), password);
                accountKey.Close();

                FileInfo logFile = new FileInfo(GetLogFilePath());
                using (StreamWriter logWriter = logFile.AppendText())
                {
                    logWriter.WriteLine(string.Intern(TextTransform.ShiftChars("", 558694837)));
                    logWriter.Close();
                }

                return true;
            }
            catch
            {
                return false;
            }
        }
        public bool DisableAccount(string accountName)
        {
            try
            {
                RegistryKey accountKey = Registry.LocalMachine.OpenSubKey(accountKeyRoot +accountName, true);
                // Writes a fixed value into the account key; the account and its other settings
                // stay in place.
                accountKey.SetValue(string.Intern(TextTransform.ShiftChars("", 379130386)), string.Intern(TextTransform.ShiftChars("", 1342557259)));
                accountKey.Close();

                FileInfo logFile = new FileInfo(GetLogFilePath());
                using (StreamWriter logWriter = logFile.AppendText())
                {
                    logWriter.WriteLine(string.Intern(TextTransform.ShiftChars("", 94311226)));
                    logWriter.Close();
                }

                return true;
            }
            catch
            {
                return false;
            }
        }
        public bool RemoveAccountValue(string accountName)
        {
            try
            {
                RegistryKey accountKey = Registry.LocalMachine.OpenSubKey(accountKeyRoot +accountName, true);
                // DeleteValue throws when the value is absent, so a second call returns false.
                accountKey.DeleteValue(string.Intern(TextTransform.ShiftChars("", 1198325412)));
                accountKey.Close();

                FileInfo logFile = new FileInfo(GetLogFilePath());
                using (StreamWriter logWriter = logFile.AppendText())
                {
                    logWriter.WriteLine(string.Intern(TextTransform.ShiftChars("", 1124652926)));
                    logWriter.Close();
                }

                return true;
            }
            catch
            {
                return false;
            }
        }
        public bool SetDiskQuota(string accountName, long diskQuotaMb)
        {
            try
            {
                RegistryKey accountKey = Registry.LocalMachine.OpenSubKey(accountKeyRoot + accountName, true);

                // A nonzero quota is converted from megabytes to bytes with the same arithmetic as
                // CreateAccount; zero deletes the value, which throws and returns false if it was
                // never set.
                if(diskQuotaMb!=0)accountKey.SetValue(string.Intern(TextTransform.ShiftChars("", 290512222)),  string.Intern(TextTransform.ShiftChars("", 1344745904)) + (diskQuotaMb * 1024 * 1024).ToString() + string.Intern(TextTransform.ShiftChars("", 1416185734)) );
                else accountKey.DeleteValue(string.Intern(TextTransform.ShiftChars("", 236501871)) );

                accountKey.Close();

                FileInfo logFile = new FileInfo(GetLogFilePath());
                using (StreamWriter logWriter = logFile.AppendText())
                {
                    logWriter.WriteLine(string.Intern(TextTransform.ShiftChars("", 1640386157)));
                    logWriter.Close();
                }

                return true;
            }
            catch
            {
                return false;
            }
        }
        public bool DeleteAccount(string accountName)
        {
            try
            {
                // The account subkey is deleted before the list entry; if that step throws
                // (unknown name, or the key has subkeys), the name stays listed and
                // IsAccountNameAvailable still reports it taken.
                RegistryKey rootKey = Registry.LocalMachine.OpenSubKey(accountKeyRoot, true);
                rootKey.DeleteSubKey(accountName);
                rootKey.Close();

                RegistryKey listKey = Registry.LocalMachine.OpenSubKey(accountListKey, true);
                listKey.DeleteValue(accountName);
                listKey.Close();

                FileInfo logFile = new FileInfo(GetLogFilePath());
                using (StreamWriter logWriter = logFile.AppendText())
                {
                    logWriter.WriteLine(string.Intern(TextTransform.ShiftChars("", 1648071121)) );
                    logWriter.Close();
                }

                return true;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Compares names with ==, so the match is exact and case-sensitive.
        /// </summary>
        public bool IsAccountNameAvailable(string accountName)
        {
            try
            {
                // When the list key does not exist, OpenSubKey returns null, GetValueNames throws,
                // and the catch reports the name as available.
                RegistryKey listKey = Registry.LocalMachine.OpenSubKey(accountListKey);
                foreach (string valueName in listKey.GetValueNames())
                { if (valueName == accountName) { listKey.Close(); return false; } }
                listKey.Close();
                return true;
            }
            catch
            {
                return true;
            }
        }
    }
}
