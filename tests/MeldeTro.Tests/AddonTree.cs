using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MeldeTro.Tests
{
    /// <summary>
    /// Constants resolves its folders from the working folder once, so every test runs inside one
    /// add-on tree: Root/SavedVariables and Root/AddOns/Addon/Client (the working folder).
    /// </summary>
    public static class AddonTree
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "MeldeTroTests_" + Guid.NewGuid().ToString("N"));
        public static readonly string ClientDirectory = Path.Combine(Root, "AddOns", "Addon", "Client");
        public static readonly string SavedVariablesDirectory = Path.Combine(Root, "SavedVariables");

        static AddonTree()
        {
            Directory.CreateDirectory(ClientDirectory);
            Directory.CreateDirectory(SavedVariablesDirectory);
            Environment.CurrentDirectory = ClientDirectory;
        }

        /// <summary>
        /// Makes sure the tree exists and is the working folder before a test touches Constants.
        /// </summary>
        public static void Enter()
        {
        }

        public static string SavedVariablesPath
        {
            get { return Path.Combine(SavedVariablesDirectory, Constants.SavedVariableFileName); }
        }

        /// <summary>
        /// Writes the saved-variables file the way the game does, or removes it when text is null.
        /// </summary>
        public static void WriteSavedVariables(string text)
        {
            if (text == null)
            {
                File.Delete(SavedVariablesPath);
            }
            else
            {
                File.WriteAllText(SavedVariablesPath, text);
            }
        }
    }
}
