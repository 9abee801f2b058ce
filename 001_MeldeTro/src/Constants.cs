/*
 * Gathers fixed values used across the program: site URIs read from settings, file paths, batch
 * and list limits, and the running assembly's version. The readonly fields are computed once, when
 * the class is first used.
 */
using MeldeTro.Resources;
using System;
using System.IO;
using System.Reflection;

namespace MeldeTro
{
    public static class Constants
    {
        /// <summary>
        /// The Uri constructor throws on a malformed setting, and that makes every access to this
        /// class fail.
        /// </summary>
        public static readonly Uri EUSiteUri = new Uri(Properties.Settings.Default.EUSiteUri);
        public static readonly Uri NASiteUri = new Uri(Properties.Settings.Default.NASiteUri);
        /// <summary>
        /// GetFullPath resolves relative paths against the process's current directory at that
        /// moment, so these locations depend on where the program is started from.
        /// </summary>
        public static readonly string SavedVariableDirectory = Path.GetFullPath("../../../SavedVariables");
        public static readonly string ApplicationName = StringResource.ApplicationName;
        public static readonly string UpdaterDir = "Updater";
        public static readonly string UpdaterPath = Path.Combine(UpdaterDir, "AutoUpdate.exe");
        public static readonly string AddonDirectory = Path.GetFullPath("../");
        public static readonly string PriceTableNAPath = Path.Combine(AddonDirectory, "PriceTableNA.lua");
        public static readonly string PriceTableEUPath = Path.Combine(AddonDirectory, "PriceTableEU.lua");
        public static readonly string ItemLookupTablePath = Path.Combine(AddonDirectory, "ItemLookUpTable_EN.lua");
        public const string ItemLookUpTablePattern = "ItemLookUpTable_*.lua";
        public const string SavedVariableFileName = "QuameTec.lua";
        public const int MessageListMaxCount = 100;
        public const int PostBatchSize = 100;
        public const int MinSupportedSavedVarVersion = 10;
        public static readonly Version ClientVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
    }
}
