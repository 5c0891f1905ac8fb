/*
 * Tests of PfdFromFileExtractor that touch only strings or the registry: VerifyXml on XML text,
 * and the HYSYS lookup that reads ProgId keys under HKEY_CLASSES_ROOT and the ASPENROOT value
 * under the setup key. HiddenHysysVersions deletes any registered version keys for one test and
 * recreates them on dispose. The root test also puts the setup key back as it found it. The
 * assembly attribute makes every test class in the assembly run one test at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HysysPfdExtractor;
using Microsoft.Win32;
using Xunit;

// The library finds its HYSYS by comparing process lists and keeps its error in a static field
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HysysPfdExtractor.Tests
{
    public class RegistryTests
    {
        private const string AspenSetup = @"SOFTWARE\Wow6432Node\AspenTech\Setup";

        [Fact]
        public void VerifyXmlAcceptsWellFormedAndReportsMalformed()
        {
            var extractor = new PfdFromFileExtractor(false);

            Assert.True(extractor.VerifyXml("<pfd><stream name=\"Feed\"/></pfd>"));
            Assert.Equal(string.Empty, extractor.Err);

            // The unclosed stream element makes the text malformed.
            Assert.False(extractor.VerifyXml("<pfd><stream></pfd>"));
            Assert.StartsWith("Error found when verifying XML", extractor.Err);
        }

        [Fact]
        public void InitHysysAppFailsWithNoVersionRegistered()
        {
            using (new HiddenHysysVersions())
            {
                var extractor = new PfdFromFileExtractor(false);

                // With every key from V8.0 to V10.9 hidden, no version is found and the exact
                // message is expected.
                Assert.False(extractor.InitHysysApp());
                Assert.Equal("No Hysys versions installed", extractor.Err);
            }
        }

        [Fact]
        public void HysysRootIsAspenRootAndHighestVersion()
        {
            // The first key on the setup path that the test creates, if any, goes again after it
            var created = Enumerable.Range(1, 4)
                .Select(n => string.Join("\\", AspenSetup.Split('\\').Take(n)))
                .FirstOrDefault(path => Registry.LocalMachine.OpenSubKey(path) == null);
            // oldRoot keeps any ASPENROOT value so that finally can restore it, while created
            // picks what to remove instead. For example, if only SOFTWARE\Wow6432Node exists,
            // created is SOFTWARE\Wow6432Node\AspenTech and that whole tree is deleted.
            var oldRoot = Registry.GetValue(@"HKEY_LOCAL_MACHINE\" + AspenSetup, "ASPENROOT", null);
            using (new HiddenHysysVersions())
            {
                try
                {
                    using (var setup = Registry.LocalMachine.CreateSubKey(AspenSetup))
                    {
                        setup.SetValue("ASPENROOT", @"D:\Aspen");
                        // Mono writes values to its files later, and the fresh domain reads the files
                        setup.Flush();
                    }
                    Registry.ClassesRoot.CreateSubKey("Hysys.Application.NewInstance.V9.7").Close();
                    // V10.4 must win over V9.7, which an ordinal string comparison would rank
                    // higher, so the expected root requires versions to be compared as numbers.
                    Registry.ClassesRoot.CreateSubKey("Hysys.Application.NewInstance.V10.4").Close();

                    // HysysRoot caches what it finds, and so does starting HYSYS: read it in a fresh domain
                    var domain = AppDomain.CreateDomain("HysysRoot", null, AppDomain.CurrentDomain.SetupInformation);
                    // Static state is not shared between domains, so ReadHysysRoot passes the
                    // value back through the domain's data slot.
                    domain.DoCallBack(ReadHysysRoot);
                    // The expected value is ASPENROOT, then "Aspen HYSYS V" and the highest
                    // version, ending in a backslash.
                    Assert.Equal(@"D:\Aspen\Aspen HYSYS V10.4\", domain.GetData("HysysRoot"));
                    AppDomain.Unload(domain);
                }
                finally
                {
                    // Passing false skips the error when a key is already gone.
                    Registry.ClassesRoot.DeleteSubKey("Hysys.Application.NewInstance.V9.7", false);
                    Registry.ClassesRoot.DeleteSubKey("Hysys.Application.NewInstance.V10.4", false);
                    if (created != null)
                    {
                        Registry.LocalMachine.DeleteSubKeyTree(created);
                    }
                    else if (oldRoot != null)
                    {
                        Registry.SetValue(@"HKEY_LOCAL_MACHINE\" + AspenSetup, "ASPENROOT", oldRoot);
                    }
                    else
                    {
                        // The key existed but had no ASPENROOT value, so only the added value is
                        // removed.
                        using (var setup = Registry.LocalMachine.OpenSubKey(AspenSetup, true))
                        {
                            setup.DeleteValue("ASPENROOT");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A static method lets DoCallBack run it in the other domain without an instance to
        /// marshal.
        /// </summary>
        private static void ReadHysysRoot()
        {
            AppDomain.CurrentDomain.SetData("HysysRoot", PfdFromFileExtractor.HysysRoot);
        }

        // Hides the registered HYSYS versions (V8.0 to V10.9) for one test; the keys that the
        // stand-in registers hold no values, so they come back by name
        private sealed class HiddenHysysVersions : IDisposable
        {
            private readonly List<string> _hidden = new List<string>();

            public HiddenHysysVersions()
            {
                // Checks 3 majors times 10 minors, 30 ProgIds in all.
                for (int major = 8; major <= 10; major++)
                {
                    for (int minor = 0; minor <= 9; minor++)
                    {
                        var progId = "Hysys.Application.NewInstance.V" + major + "." + minor;
                        if (Registry.ClassesRoot.OpenSubKey(progId) != null)
                        {
                            // Only keys that existed are recorded, so Dispose recreates just
                            // those.
                            Registry.ClassesRoot.DeleteSubKeyTree(progId);
                            _hidden.Add(progId);
                        }
                    }
                }
            }

            public void Dispose()
            {
                foreach (var progId in _hidden)
                {
                    Registry.ClassesRoot.CreateSubKey(progId).Close();
                }
            }
        }
    }
}
