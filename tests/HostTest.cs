using System;
using System.IO;
using System.Linq;
using EasyPortal.Example;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

// The plug-in, the registry and the engine stand-in are static: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EasyPortal.Tests
{
    /// <summary>
    /// Runs scenario lines through the example host, as a user runs the sample, from a fresh settings
    /// file and a forgetful tracker. The plug-in's log is read from the console.
    /// </summary>
    public abstract class HostTest : IDisposable
    {
        protected const string CfgPath = "BepInEx/config/easyportal.client.only.cfg";
        protected readonly StringWriter Log = new StringWriter();
        protected readonly Host Host = new Host(TextWriter.Null);
        private readonly TextWriter _console = Console.Out;

        protected HostTest()
        {
            if (File.Exists(CfgPath)) File.Delete(CfgPath);
            PortalTracker.Entries.Clear();
            PortalRegistry.Prune();
            Console.SetOut(Log);
        }

        protected void Run(params string[] lines)
        {
            foreach (string line in lines) Host.Run(line);
        }

        protected static LineRenderer[] Beams
        {
            get { return Object.FindObjectsOfType<LineRenderer>(); }
        }

        protected static Light[] Lights
        {
            get { return Object.FindObjectsOfType<Light>(); }
        }

        protected static GUI.Drawing[] Labels
        {
            get { return GUI.drawn.Where(d => d.kind == "label").ToArray(); }
        }

        public void Dispose()
        {
            Host.Dispose();
            Console.SetOut(_console);
        }
    }
}
