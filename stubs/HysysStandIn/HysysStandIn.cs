// Stand-in for HYSYS, the host program that this machine can't have, and for the COM activation
// that Mono lacks. It is not HYSYS: a case file's text is the case's XML, and nothing is solved.
// Run as `HysysStandIn.exe <program.exe> [args...]` it registers itself and runs that program;
// run with no arguments it is the HYSYS process, which ends when its standard input closes.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using HarmonyLib;
using Microsoft.Win32;

namespace HysysStandIn
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                // Tell the starter that the process is up, then wait for Quit
                Console.WriteLine("ready");
                while (Console.In.ReadLine() != null)
                {
                }
                return 0;
            }
            ComActivation.Register();
            return AppDomain.CurrentDomain.ExecuteAssembly(args[0], args.Skip(1).ToArray());
        }
    }

    public static class ComActivation
    {
        private static readonly object _lock = new object();
        private static bool _registered;

        /// <summary>
        ///  Registers the stand-in's ProgId as the installer would, and resolves ProgIds to the
        ///  stand-in classes in this process.
        /// </summary>
        public static void Register()
        {
            lock (_lock)
            {
                if (_registered) return;
                Registry.ClassesRoot.CreateSubKey(typeof(Application).GetCustomAttribute<ProgIdAttribute>().Value).Close();
                var getTypeFromProgId = typeof(Type).GetMethod(nameof(Type.GetTypeFromProgID), new[] { typeof(string), typeof(bool) });
                new Harmony("HysysStandIn.ComActivation").Patch(getTypeFromProgId, new HarmonyMethod(typeof(ComActivation), nameof(GetTypeFromProgId)));
                _registered = true;
            }
        }

        // Harmony prefix: returning false skips Mono's own method, which can't activate
        private static bool GetTypeFromProgId(string progID, bool throwOnError, ref Type __result)
        {
            __result = typeof(ComActivation).Assembly.GetTypes()
                .FirstOrDefault(t => t.GetCustomAttribute<ProgIdAttribute>()?.Value == progID);
            if (__result == null && throwOnError)
            {
                throw new COMException("Class not registered: " + progID);
            }
            return false;
        }
    }

    [ProgId("Hysys.Application.NewInstance.V10.0")]
    public class Application
    {
        private readonly Process _process;

        public Application()
        {
            // BaseDirectory, not the assembly's location, which a test runner may shadow-copy
            var dir = AppDomain.CurrentDomain.BaseDirectory;
            var startInfo = new ProcessStartInfo(Path.Combine(dir, "AspenHysys"), "\"" + Path.Combine(dir, "HysysStandIn.exe") + "\"")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            _process = Process.Start(startInfo);
            // Like COM activation, return once the server runs
            _process.StandardOutput.ReadLine();
        }

        public bool Visible { get; set; }

        public SimulationCases SimulationCases { get; } = new SimulationCases();

        public void Quit()
        {
            _process.StandardInput.Close();
            _process.WaitForExit();
        }
    }

    public class SimulationCases
    {
        public SimulationCase Open(string fileName)
        {
            return new SimulationCase(fileName);
        }
    }

    public class SimulationCase
    {
        private readonly string _fileName;
        private readonly string _xml;

        public SimulationCase(string fileName)
        {
            _fileName = fileName;
            _xml = File.ReadAllText(fileName);
        }

        public Solver Solver { get; } = new Solver();

        public string GetXMLForCase()
        {
            return _xml;
        }

        public void Save()
        {
            File.WriteAllText(_fileName, _xml);
        }

        public void Close()
        {
        }
    }

    public class Solver
    {
        // A test sets this to stand for a case whose solve never ends
        public static bool KeepsSolving { get; set; }

        public bool IsSolving => KeepsSolving;
    }
}
