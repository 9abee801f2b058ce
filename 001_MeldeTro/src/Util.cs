/*
 * Static helpers for the client. They read the game server region from the game's saved-variables
 * Lua file, read files that the game may be writing, convert UTC times to Unix seconds, append
 * exceptions to an error log, and add or remove a shortcut to this executable. CreateShortCut and
 * RemoveShortCut both get their path from ShortCutPath, so they always work on the same .lnk file.
 */
using Lua;
using System;
using System.IO;
using System.Reflection;

namespace MeldeTro
{
    public static class Util
    {
        /// <summary>
        /// A relative path, so the log is written to the process's current directory, which need
        /// not be the executable's folder.
        /// </summary>
        private const string ErrorLogPath = "ErrorLog.txt";

        /// <summary>
        /// The region of the first account in the saved variables that names one; Unknown when the
        /// file is missing or no account names a region.
        /// </summary>
        public static ServerRegion GetServerRegion()
        {
            var savedVarFullPath = Path.Combine(Constants.SavedVariableDirectory, Constants.SavedVariableFileName);
            if (!File.Exists(savedVarFullPath))
            {
                return ServerRegion.Unknown;
            }

            var content = ReadFile(savedVarFullPath);
            if (string.IsNullOrEmpty(content) || content.IndexOf("{") == -1)
            {
                return ServerRegion.Unknown;
            }

            // Text before the first brace is dropped so the Lua reader gets only the table
            // constructor; for example, "Name = { ... }" becomes "{ ... }".
            var savedVar = new LuaSerializer().Deserialize<LuaModels.SavedVarModel>(content.Substring(content.IndexOf("{")));
            // Accounts are visited in dictionary enumeration order, so when several of them name a
            // region, the first one enumerated wins.
            foreach (var account in savedVar.Default.Values)
            {
                if (account.AccountWide != null && account.AccountWide.ServerRegion != ServerRegion.Unknown)
                {
                    return account.AccountWide.ServerRegion;
                }
            }
            return ServerRegion.Unknown;
        }

        /// <summary>
        /// Reads the whole file while the game may still hold it open for writing.
        /// </summary>
        public static string ReadFile(string path)
        {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }

        public static long UtcDateTimeToTimeStamp(DateTime dateTime)
        {
            // Gives whole seconds since the Unix epoch, truncated toward zero; 1 minute 30.9
            // seconds after the epoch gives 90. DateTime subtraction ignores Kind, so the argument
            // must already be in UTC.
            return (long)(dateTime - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        }

        public static void LogError(Exception ex)
        {
            // Each entry is one timestamp followed by the exception's ToString, which includes the
            // stack trace and any inner exceptions.
            File.AppendAllText(ErrorLogPath, String.Format("{0:u} {1}{2}", DateTime.Now, ex, Environment.NewLine));
        }

        /// <summary>
        /// Writes "folder\ApplicationName.lnk" pointing at this executable, through the Windows
        /// Script Host.
        /// </summary>
        public static void CreateShortCut(Environment.SpecialFolder folder, string arguments = null)
        {
            // WScript.Shell is created late-bound from its ProgID, and CreateShortcut is invoked
            // through reflection. Only the returned object is cast to the interop shortcut
            // interface.
            var shellType = Type.GetTypeFromProgID("WScript.Shell");
            var shell = Activator.CreateInstance(shellType);
            var shortcut = (IWshRuntimeLibrary.IWshShortcut)shellType.InvokeMember(
                "CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { ShortCutPath(folder) });
            shortcut.TargetPath = Assembly.GetEntryAssembly().Location;
            if (arguments != null)
            {
                // A null argument leaves the shortcut without arguments; App starts minimized when
                // the arguments contain "Silent".
                shortcut.Arguments = arguments;
            }
            shortcut.Save();
        }

        public static void RemoveShortCut(Environment.SpecialFolder folder)
        {
            var path = ShortCutPath(folder);
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }

        private static string ShortCutPath(Environment.SpecialFolder folder)
        {
            return Path.Combine(Environment.GetFolderPath(folder), Constants.ApplicationName + ".lnk");
        }
    }
}
