/*
 * xUnit tests that run PfdFromFileExtractor against the HYSYS process its constructor starts,
 * which is ended when the extractor is disposed at the end of each test. xUnit builds a new
 * instance per test, so each test gets its own temp directory, where WriteCase puts case files for
 * GetXml and Save. The tests cover the started process, GetXml's result and error text for good,
 * missing, malformed and blank cases, a case that never stops solving, saving a read-only file,
 * and killing and restarting HYSYS.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using HysysPfdExtractor;
using HysysStandIn;
using Xunit;

namespace HysysPfdExtractor.Tests
{
    // Runs the library against the HYSYS stand-in; for it, a case file's text is the case's XML
    public class HysysTests : IDisposable
    {
        /// <summary>
        /// A random name per instance keeps the case files of different tests apart.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public HysysTests()
        {
            Directory.CreateDirectory(_dir);
        }

        public void Dispose()
        {
            // The recursive delete removes the written case files along with the directory.
            Directory.Delete(_dir, true);
        }

        [Fact]
        public void StartsHysysProcess()
        {
            using (var extractor = new PfdFromFileExtractor())
            {
                Assert.Equal(string.Empty, extractor.Err);
                // The id names a live process called AspenHysys, which is the executable that the
                // Application constructor launches.
                Assert.Equal("AspenHysys", Process.GetProcessById(extractor.ProcessIdHysys).ProcessName);
            }
        }

        [Fact]
        public void GetXmlTrimsTrailingCharsAndReportsBadCases()
        {
            using (var extractor = new PfdFromFileExtractor())
            {
                string xml = null;
                // The two trailing NUL characters are in the file but must not be in the returned
                // XML.
                Assert.True(extractor.GetXml(WriteCase("plant.hsc", "<pfd><unit name=\"V-100\"/></pfd>\0\0"), ref xml));
                Assert.Equal("<pfd><unit name=\"V-100\"/></pfd>", xml);

                Assert.False(extractor.GetXml(Path.Combine(_dir, "missing.hsc"), ref xml));
                Assert.StartsWith("Error opening simulation case", extractor.Err);

                Assert.False(extractor.GetXml(WriteCase("text.hsc", "not a pfd"), ref xml));
                Assert.StartsWith("Error found when verifying XML", extractor.Err);

                // Whitespace-only text gets the blank-case message, not the malformed-XML one, and
                // the message is compared exactly.
                Assert.False(extractor.GetXml(WriteCase("blank.hsc", " \n"), ref xml));
                Assert.Equal("Blank value xml returend from case.", extractor.Err);
            }
        }

        [Fact]
        public void GetXmlGivesUpOnCaseThatKeepsSolving()
        {
            var path = WriteCase("plant.hsc", "<pfd/>");
            using (var extractor = new PfdFromFileExtractor(true, 6000))
            {
                // KeepsSolving is static, so every Solver reports IsSolving. The finally block
                // resets it so that later tests, which run one at a time, see solving end.
                Solver.KeepsSolving = true;
                try
                {
                    string xml = null;
                    var getXml = Task.Run(() => extractor.GetXml(path, ref xml));
                    // Running GetXml on another task lets Wait(10000) fail the test instead of
                    // hanging if GetXml never returns.
                    Assert.True(getXml.Wait(10000));
                    Assert.False(getXml.Result);
                    Assert.StartsWith("Timed out", extractor.Err);
                }
                finally
                {
                    Solver.KeepsSolving = false;
                }
            }
        }

        [Fact]
        public void SaveClearsReadOnly()
        {
            var path = WriteCase("plant.hsc", "<pfd/>");
            File.SetAttributes(path, FileAttributes.ReadOnly);
            using (var extractor = new PfdFromFileExtractor())
            {
                Assert.True(extractor.Save(path));
            }
            Assert.False(File.GetAttributes(path).HasFlag(FileAttributes.ReadOnly));
            // Save writes back the text that was read on open, so the content is unchanged.
            Assert.Equal("<pfd/>", File.ReadAllText(path));
        }

        [Fact]
        public void KillHysysAppEndsProcessAndNextInitStartsAnother()
        {
            using (var extractor = new PfdFromFileExtractor())
            {
                // The Process is fetched before the kill because ProcessIdHysys is 0 afterward.
                var hysys = Process.GetProcessById(extractor.ProcessIdHysys);
                extractor.KillHysysApp();
                Assert.True(hysys.HasExited);
                Assert.Equal(0, extractor.ProcessIdHysys);

                Assert.True(extractor.InitHysysApp());
                Assert.NotEqual(0, extractor.ProcessIdHysys);
                Assert.NotEqual(hysys.Id, extractor.ProcessIdHysys);
            }
        }

        [Fact]
        public void KillHysysAppKillsHysysThatCannotQuit()
        {
            using (var extractor = new PfdFromFileExtractor(true, 2000))
            {
                var hysys = Process.GetProcessById(extractor.ProcessIdHysys);
                try
                {
                    // A stopped process can't end on Quit, so only the watchdog ends it
                    Process.Start("kill", "-STOP " + hysys.Id).WaitForExit();
                    Assert.True(Task.Run(() => extractor.KillHysysApp()).Wait(10000));
                    Assert.True(hysys.HasExited);
                    Assert.Equal(0, extractor.ProcessIdHysys);
                }
                finally
                {
                    // If an assertion failed, the stopped process is still there, and Kill ends it
                    // so it does not outlive the test.
                    if (!hysys.HasExited)
                    {
                        hysys.Kill();
                    }
                }
            }
        }

        private string WriteCase(string name, string text)
        {
            var path = Path.Combine(_dir, name);
            File.WriteAllText(path, text);
            return path;
        }
    }
}
