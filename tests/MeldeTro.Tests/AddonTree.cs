using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class ModuleInitializerAttribute : Attribute
    {
    }
}

namespace MeldeTro.Tests
{
    /// <summary>
    /// Constants resolves its folders from the working folder and the site addresses from the
    /// settings once, so every test runs inside one add-on tree, Root/SavedVariables and
    /// Root/AddOns/Addon/Client (the working folder), against stand-in sites on free loopback ports.
    /// Mono's settings provider reads the entry assembly's config, which a test host does not have,
    /// so the addresses are set here rather than in an App.config.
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
            Properties.Settings.Default["NASiteUri"] = LoopbackAddress();
            Properties.Settings.Default["EUSiteUri"] = LoopbackAddress();
        }

        private static string LoopbackAddress()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return "http://127.0.0.1:" + port + "/";
        }

        /// <summary>
        /// Runs when the test assembly loads: Mono runs Constants' initializer as soon as a method
        /// that names it is compiled, before that method's first line.
        /// </summary>
        [ModuleInitializer]
        internal static void Enter()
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
