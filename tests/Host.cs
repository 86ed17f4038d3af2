// Starts Plugin through the example's world in a fresh data folder and keeps what it logs.
// Harmony patches are global, so every test that installs the plug-in runs in this one collection.
using System;
using System.IO;
using Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AeroLTPlus.Tests
{
    internal sealed class Host : IDisposable
    {
        readonly TextWriter console = Console.Out;
        internal readonly StringWriter Log = new();
        internal readonly string Folder;
        internal World World { get; private set; }

        internal Host(string folder = null)
        {
            Folder = folder ?? Path.Combine(Path.GetTempPath(), "aeroltplus-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            Console.SetOut(Log);
            Restart();
        }

        internal Plugin Plugin => World.Plugin;
        internal string DataFile(string name) => Path.Combine(Folder, "AeroltPlus", name);

        /// <summary>Quits the running plug-in, if any, and starts a new world and plug-in on the same folder.</summary>
        internal void Restart()
        {
            World?.Dispose();
            World = new World(Folder);
            World.Start();
            World.Step();
        }

        public void Dispose()
        {
            World.Dispose();
            Console.SetOut(console);
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }
    }
}
