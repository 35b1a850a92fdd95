/*
 * Puts one directory at the front of the current user's PATH when the installer passes two
 * arguments, and removes it again when the uninstaller passes one. On install, the older directory
 * is read from the InstallPath value of a registry subkey named by the first argument. That
 * directory and the new one are dropped from PATH, the new one is put first, and the result is
 * written back to the registry and pushed through Environment. Main catches every exception and
 * hands it to Logger, which writes it to a file under the roaming application data folder.
 */
using System;
using System.Windows.Forms;
using System.Security.Principal;
using Microsoft.Win32;
using System.IO;

namespace Case2927_action
{
    static class Program
    {
        private static uint HWND_BROADCAST = 0;
        private static uint WM_SETTINGCHANGE = 26;
        private static uint SMTO_ABORTIFHUNG = 2;
        private static string EVRAREX_TOKEN = "EvraRexToken";

        /// <summary>
        /// Returns the InstallPath value of the current-user subkey named by a_n3Type. Returns ""
        /// when the subkey or the value is missing, so that the install filter then matches only
        /// empty PATH entries.
        /// </summary>
        private static string GetNotowania3TargetDir(string a_n3Type)
        {
            RegistryKey n3InstallKey = Registry.CurrentUser.OpenSubKey("Software\\Tornera\\" + a_n3Type);
            if (n3InstallKey == null)
            {
                return "";
            }

            Object o = n3InstallKey.GetValue("InstallPath");

            if (o == null)
            {
                return "";
            }

            return (string)o;
        }

        /// <summary>
        /// Reads PATH from the user Environment key, or from the machine Session Manager key when
        /// a_bForLocalMachine is true. The user key is opened first in both cases and replaced by
        /// the machine key. GetValue without options returns ExpandString data with variables such
        /// as %SystemRoot% already expanded. Returns "" when the key or value is missing, or when
        /// the value is some other kind, such as binary.
        /// </summary>
        private static String GetPATHEvnironmentVar( bool a_bForLocalMachine)
        {
            RegistryKey n4PathRoot;
            n4PathRoot = Registry.CurrentUser.OpenSubKey("Environment");
            if (a_bForLocalMachine == true)
            {
                n4PathRoot = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Control\\Session Manager\\Environment", true);
            }
            if (n4PathRoot == null)
            {
                return "";
            }

            Object o = n4PathRoot.GetValue("PATH");
            if (o != null)
            {
                RegistryValueKind kind = n4PathRoot.GetValueKind("PATH");
                if (kind == RegistryValueKind.String ||
                    kind == RegistryValueKind.ExpandString)
                {
                    return (String)o;
                }
                else if (kind == RegistryValueKind.MultiString)
                {
                    String retVal = "";
                    String[] retStrs = ((String[])o);
                    foreach (String str in retStrs)
                    {
                        // Entries are joined in their order, each followed by ";".
                        retVal += str + ";";
                    }
                    return retVal;
                }
            }

            return ""; //PATH value nonexisting
        }

        /// <summary>
        /// The machine branch writes only over an existing "Path" value and returns silently if it
        /// is absent. The user branch creates PATH if it is missing; it needs only the Environment
        /// key to exist.
        /// </summary>
        private static void SetPATHEnvVar(String a_newPathEnv, bool a_bForLocalMachine)
        {
            RegistryKey n4PathRoot;
            n4PathRoot = Registry.CurrentUser.OpenSubKey("Environment", RegistryKeyPermissionCheck.ReadWriteSubTree);
            if (a_bForLocalMachine == true)
            {
                n4PathRoot = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Control\\Session Manager\\Environment", true);
                if( n4PathRoot == null )
                {
                    return;
                }
                if (n4PathRoot.GetValue("Path") == null)
                {
                    return;
                }
                n4PathRoot.SetValue("Path", a_newPathEnv);
                // Writes PATH through the framework too, which on Windows broadcasts WM_SETTINGCHANGE so
                // running programs see the new PATH.
                Environment.SetEnvironmentVariable("Path", a_newPathEnv, EnvironmentVariableTarget.Machine);
            }
            else //write in user registry
            {
                if (n4PathRoot == null)
                {
                    return;
                }

                n4PathRoot.SetValue("PATH", a_newPathEnv);
                // Writes PATH through the framework too, which on Windows broadcasts WM_SETTINGCHANGE so
                // running programs see the new PATH.
                Environment.SetEnvironmentVariable("PATH", a_newPathEnv, EnvironmentVariableTarget.User);
            }
        }

        /// <summary>
        /// Strips one trailing double quote from a_n4Path. Removes every PATH entry that matches
        /// the old install directory or a_n4Path, ignoring case. Rebuilds PATH from the entries
        /// left and prepends a_n4Path. Example: PATH "C:\A;C:\Old;C:\New", old dir C:\Old and
        /// a_n4Path C:\New give tokens ["C:\A","",""]. Rebuilding gives "C:\A;", because a
        /// separator follows every kept token except the last index. The stored value is
        /// "C:\New;C:\A;".
        /// </summary>
        private static void RunDuringInstallation(String a_n3PathRegisterId, String a_n4Path, bool a_bIfLocalMachine)
        {
            String ntowania3dir = GetNotowania3TargetDir( a_n3PathRegisterId );
            
            // An empty a_n4Path throws IndexOutOfRangeException here, which Main catches and logs.
            if (a_n4Path[a_n4Path.Length - 1] == '"')
            {
                a_n4Path = a_n4Path.Substring(0, a_n4Path.Length - 1);
            }
            
            String pathEnv = GetPATHEvnironmentVar( a_bIfLocalMachine );

            String[] pathTokens = pathEnv.Split(';');

            // be sure to remove older setup paths
            String upperNotowania3dir = ntowania3dir.ToUpper();
            String upperN4Path = a_n4Path.ToUpper();
            for (int i = 0; i < pathTokens.Length; ++i)
            {
                if (pathTokens[i].ToUpper().Equals(upperNotowania3dir))
                {
                    pathTokens[i] = "";
                }
                if (pathTokens[i].ToUpper().Equals(upperN4Path))
                {
                    pathTokens[i] = "";
                }
            }
            pathEnv = "";

            // filter empty tokens
            bool bAlreadyAdded = false;

            for (int i = 0; i < pathTokens.Length; ++i)
            {
                if (pathTokens[i].Length > 0)
                {
                    pathEnv += pathTokens[i];

                    // Compares the running joined string, not the single token, with a_n4Path, and
                    // is case-sensitive.
                    if (pathEnv.CompareTo(a_n4Path) == 0)
                    {                                                
                        bAlreadyAdded = true;
                        break; 
                    }

                    if (i != pathTokens.Length - 1)
                    {
                        pathEnv += ";";
                    }
                }
            }
            if (bAlreadyAdded == true)
            {
                return;
            }

            pathEnv = a_n4Path + ";" + pathEnv; //on first place to override system paths
            SetPATHEnvVar(pathEnv, a_bIfLocalMachine);
        }

        /// <summary>
        /// The installer entry point always edits the user PATH.
        /// </summary>
        private static void RunDuringInstallation(String a_n3PathRegisterId, String a_n4Path)
        {
            RunDuringInstallation(a_n3PathRegisterId, a_n4Path, false);
        }

        /// <summary>
        /// a_n4Path must already be upper case, because each token is upper-cased before the
        /// comparison. Each kept entry is followed by ";", and empty entries are dropped. Example:
        /// "C:\A;c:\app;" with a_n4Path "C:\APP" becomes "C:\A;".
        /// </summary>
        private static void SetPathEnvForUserKeyForUninstalation(String a_n4Path, bool a_bIfLocalMachine)
        {
            String pathEnv = GetPATHEvnironmentVar( a_bIfLocalMachine );

            String[] pathTokens = pathEnv.Split(';');

            pathEnv = "";

            for (int i = 0; i < pathTokens.Length; ++i)
            {                                
                if (!pathTokens[i].ToUpper().Equals(a_n4Path) && pathTokens[i].Length > 0)
                {                    
                    pathEnv += pathTokens[i];
                    pathEnv += ";";
                }
            }

            SetPATHEnvVar(pathEnv, a_bIfLocalMachine);
        }

        private static void RunDuringUninstallation(String a_n4Path)
        {
            // Same trailing-quote strip as on install, so both receive the path in the same form;
            // an empty argument throws here.
            if ( a_n4Path[a_n4Path.Length -1] == '"')
            {
                a_n4Path = a_n4Path.Substring(0, a_n4Path.Length - 1);
            }

            String upperN4Path = a_n4Path.ToUpper();
            // Uninstallation always edits the user PATH.
            SetPathEnvForUserKeyForUninstalation(upperN4Path, false);
        }

        [STAThread]
        static void Main(string[] args)
        {
            // Any other argument count does nothing and exits without logging.
            if (args.Length == 2)
            {
                try
                {
                    RunDuringInstallation(args[0], args[1]); //n3PathRegisterId, path
                }
                catch (Exception exc)
                {
                    Logger.Log( exc.ToString() );
                }
                catch
                {
                    Logger.Log( "Nieokrelony wyjatek podczas instalacji aplikacji" );
                }
            }
	        else if (args.Length == 1) // during removal only path arg is given
            {
                try
                {
                    RunDuringUninstallation(args[0]);
                }
                catch (Exception exc)
                {
                    Logger.Log( exc.ToString() );
                }
                catch
                {
                    Logger.Log( "Nieokrelony wyjatek podczas odinstalowywania aplikacji");
                }
            }
        }
    }

    class Logger
    {
        /// <summary>
        /// Set once per process on first use, so all entries of a run go to the same file name.
        /// </summary>
        private static string _fileName;

        private static StreamWriter Writter
        {
            get
            {
                if( _fileName == null )
                    _fileName = ("pathSetterLog_"+DateTime.Now.ToLongTimeString()+".log").Replace(':','_');

                string roamingProfilePath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                string npath = System.IO.Path.Combine(roamingProfilePath, "Tornera");
                string pathToFile = System.IO.Path.Combine(npath, _fileName);

                // This constructor overwrites an existing file, so each Log call replaces the
                // previous entry. It throws if the Tornera folder does not exist.
                return new StreamWriter(pathToFile);
            }
        }

        /// <summary>
        /// Opens the file, writes the entry with no newline, and disposes the writer so it is
        /// flushed and closed before returning. A failure to open the file propagates to the
        /// caller, which in Main is outside any try.
        /// </summary>
        public static void Log(string a_logEntry)
        {
            using (StreamWriter sw = Writter)
            {
                sw.Write(a_logEntry);
            }
        }
    }
}
