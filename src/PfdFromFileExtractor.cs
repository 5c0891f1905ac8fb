/*
 * Drives a Hysys application instance through late-bound COM calls to open a case file and either
 * read its XML or save it. Each public operation first runs PrepHysysApp, which finds the newest
 * registered ProgID, creates the application hidden and records the one new AspenHysys process it
 * started. The case is then opened through the SimulationCases collection, used, and closed again.
 * Error text is kept in the static _err field, which every failing step overwrites. KillHysysApp
 * and Dispose shut the application down with Quit, and kill the recorded process if Quit does not
 * return in time.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml;
using Microsoft.Win32;

namespace HysysPfdExtractor
{
    //requires .NET framework targeted: 4.x
    public class PfdFromFileExtractor : IDisposable
    {
        public enum NumBits
        {
            Unknown,
            Bits32,
            Bits64,
        }

        /// <summary>
        /// The version string such as "10.2" is appended to this base to form the ProgID that is
        /// tried.
        /// </summary>
        private const string _CProgIdBase = "Hysys.Application.NewInstance.V";
        /// <summary>
        /// With the minimum below, this bounds the version search: major versions 10 down to 8,
        /// each with minor versions 9 down to 0.
        /// </summary>
        private const int _CMaxMajorVerNum = 10;
        private const int _CMinMajorVerNum = 8;
        /// <summary>
        /// Registry path under HKLM that HysysRoot reads for the ASPENROOT value.
        /// </summary>
        private const string AspenSetup = @"SOFTWARE\Wow6432Node\AspenTech\Setup";

        /// <summary>
        /// Static, so every instance and the static version lookup share one error slot, and the
        /// last failure from any of them is what Err returns.
        /// </summary>
        private static string _err = string.Empty;
        /// <summary>
        /// Filled by GetLatestHysysVersion and reused by HysysRoot, so the registry search runs
        /// only until a version is found.
        /// </summary>
        private static string _hysysVersion = string.Empty;
        private static string _aspenRoot = string.Empty;
        /// <summary>
        /// Late-bound COM application object; null means no instance is attached and the next
        /// PrepHysysApp creates one.
        /// </summary>
        private object _app;
        private Type _hysysAppType;
        /// <summary>
        /// Process id captured when this object created the application, used to force a kill; it
        /// is not reset after a kill, and ProcessIdHysys checks whether it is still alive.
        /// </summary>
        private int _processIdHysys;
        private bool _disposed;
        private int timeOut = 210000;

        /// <summary>
        /// With startHysysApp false, the application is first created by InitHysysApp, GetXml or
        /// Save, all of which call PrepHysysApp.
        /// </summary>
        public PfdFromFileExtractor(bool startHysysApp = true, int timeout = 210000)
        {
            // The timeout is halved because it is used twice: once as the watchdog delay before a
            // forced kill, and again as the wait for the killed process to exit. For example,
            // 210000 gives 105000 ms for each step, so the combined worst case stays near the
            // value passed in. The same half also bounds GetXml's wait for the solver.
            timeOut = timeout / 2;
            if (startHysysApp)
            {
                PrepHysysApp();
            }
        }

        ~PfdFromFileExtractor()
        {
            Dispose(false);
        }

        /// <summary>
        /// Reads the shared static error, so it may hold a message set by another instance.
        /// </summary>
        public string Err => _err;

        /// <summary>
        ///  Returns non-zero process id of attached Hysys app instance, or 
        ///  zero if this object is not attached to any Hysys app instance
        /// </summary>
        public int ProcessIdHysys
        {
            get
            {
                // Zero means no process was recorded, so there is nothing to look up.
                if (_processIdHysys == 0)
                {
                    return _processIdHysys;
                }

                var isProcValid = false;

                try
                {
                    // GetProcessById throws when no process has that id, which the empty catch
                    // turns into a result of zero.
                    var proc = System.Diagnostics.Process.GetProcessById(_processIdHysys);
                    if (proc != null)
                    {
                        if (proc.HasExited == false)
                            isProcValid = true;
                    }
                }

                catch
                {
                }

                // A recorded id whose process has exited reports zero, so KillProcess skips it.
                if (!isProcValid) return 0;

                return _processIdHysys;
            }
        }

        /// <summary>
        ///  Retrieves the xml for the specified hysys case and populates the xml param.
        /// </summary>
        /// <param name="fnCase">Full path to the  Hysys File Case file</param>
        /// <param name="xml">On success returns XML as string, otherwise returns empty string</param>
        /// <returns>true if succeeds</returns>
        public bool GetXml(string fnCase, ref string xml)
        {
            // Creates the application on first use; later calls reuse it but still pause one
            // second.
            if (!PrepHysysApp()) return false;

            object curCase = null;
            // On failure OpenCaseFile has set _err and no case is open, so nothing needs closing.
            if (!OpenCaseFile(fnCase, ref curCase)) return false;

            if (!GetXmlFromCase(curCase, ref xml))
            {
                // CloseCase overwrites _err when it fails, so the XML error is saved and restored
                // to be the one the caller sees.
                string err = _err;
                CloseCase(curCase);
                _err = err;
                return false;
            }

            // The case is closed before checking the XML, so a failed check still leaves no case
            // open.
            if (!CloseCase(curCase)) return false;

            // VerifyXml clears _err first, so a true result leaves Err empty.
            if (!VerifyXml(xml)) return false;

            return true;
        }

        /// <summary>
        ///  Save the case at the specified path.
        /// </summary>
        /// <param name="fnCase">Full path to the  Hysys File Case file</param>
        /// <returns>true if case got saved</returns>
        public bool Save(string fnCase)
        {
            if (!PrepHysysApp()) return false;
            // Clears read-only first so the Save call can write the file; any error here is
            // ignored and surfaces later from open or save.
            RemoveFileAttribute(fnCase, FileAttributes.ReadOnly);
            
            object curCase = null;
            if (!OpenCaseFile(fnCase, ref curCase)) return false;
            try
            {
                // Saves to the file the case was opened from, because no path is passed.
                curCase?.GetType().InvokeMember("Save", System.Reflection.BindingFlags.InvokeMethod, null, curCase, null);
            }
            catch (Exception ex)
            {
                // If closing fails, TryCloseCase shuts down the whole application so the case does
                // not stay open.
                TryCloseCase(curCase);
                _err = "Error while Save case: " + ex.Message;
                return false;
            }
            // Save reports success once the save call returns, even if closing afterwards fails
            // and the application is killed.
            TryCloseCase(curCase);
            return true;
        }
        /// <summary>
        ///   Optional API, use if UI uptionally shows Hysys start
        /// </summary>
        /// <returns></returns>
        public bool InitHysysApp()
        {
            return PrepHysysApp();
        }

        /// <summary>
        ///  Kills the Hysys instance if this object created one.
        /// </summary>
        public void KillHysysApp()
        {
            // Both fields are needed to call Quit, so nothing is done when either is missing.
            if (_app == null) return;
            if (_hysysAppType == null) return;

            Timer timer = null;
            bool waiting = true;
            try
            {
                // Watchdog run on a thread-pool thread once timeOut ms have passed; if Quit is
                // still blocking at that point, the process is killed.
                TimerCallback timerDelegate = o =>
                {
                    if (waiting)
                        KillProcess();
                };
                // Fires once: dueTime is timeOut and the period is Infinite.
                timer = new Timer(timerDelegate, null, timeOut, System.Threading.Timeout.Infinite);
                // Quit can block; the timer above is the only thing that limits how long it waits.
                _app.GetType().InvokeMember("Quit", System.Reflection.BindingFlags.InvokeMethod, null, _app, null);
                _app = null;
                Thread.Sleep(100);
            }
            catch
            {
                //ignore
            }
            finally
            {
                // Clearing waiting stops a watchdog that fires after Quit returned from killing
                // the process.
                waiting = false;
                _app = null;
                _hysysAppType = null;
                timer?.Dispose();
            }
            // Runs whatever Quit did; if the process has already exited, ProcessIdHysys returns
            // zero and this does nothing.
            KillProcess();
        }

        public bool VerifyXml(string xmlToVerify)
        {
            XmlDocument doc = null;
            // Cleared first so a successful check leaves Err empty.
            _err = String.Empty;
            try
            {
                doc = new XmlDocument();
                doc.LoadXml(xmlToVerify);
            }
            catch (Exception ex)
            {
                _err = "Error found when verifying XML: " + ex;
                return false;
            }

            if (doc == null)
            {
                _err = "XML validation produced null XML Document";
                return false;
            }

            return true;
        }

        public static string HysysRoot
        {
            get
            {
                // Runs the registry version search only while no version is cached; if it finds
                // none the result ends in "V\" with no version.
                if (String.IsNullOrEmpty(_hysysVersion))
                {
                    _hysysVersion = GetLatestHysysVersion();
                }
                if (string.IsNullOrEmpty(_aspenRoot))
                {
                    string path = null;
                    // Opened from the 64-bit view's Wow6432Node path, where the 32-bit setup keys
                    // are stored.
                    RegistryKey setupKey = Registry.LocalMachine.OpenSubKey(AspenSetup);
                    if (setupKey != null)
                    {
                        path = setupKey.GetValue("ASPENROOT") as string;
                        if (path != null)
                        {
                            // To ensure that the path is ending with the '\' actual should have not been null but anyway precaution taken!
                            if (!path.EndsWith("\\"))
                            {
                                path += "\\";
                            }
                        }
                    }
                    // Falls back to the default install folder when the key or value is missing;
                    // the cached root always ends with a backslash.
                    _aspenRoot = path ?? @"C:\Program Files (x86)\AspenTech\";
                }
                // Joins root, product folder and version, e.g. a version of "10.2" gives a folder
                // ending in "Aspen HYSYS V10.2\".
                return _aspenRoot + @"Aspen HYSYS V" + _hysysVersion + "\\";
            }
        }

        private bool PrepHysysApp()
        {
            // Cleared on every call, including when the application already exists.
            _err = string.Empty;
            if (_app == null)
            {
                try
                {
                    // Snapshot of running AspenHysys processes taken before creation, so the new
                    // process can be found by difference.
                    List<int> preHysysProcessIds = GetCurHysysProcessIds();
                    try
                    {
                        string curHysysVersion = GetLatestHysysVersion();
                        // GetLatestHysysVersion has already set _err for the no-version and
                        // registry-error cases.
                        if (string.IsNullOrEmpty(curHysysVersion)) return false;

                        string sProgId = _CProgIdBase + curHysysVersion;
                        // throwOnError true makes an unregistered ProgID throw, which the catch
                        // below reports.
                        Type type = Type.GetTypeFromProgID(sProgId, true);
                        _app = Activator.CreateInstance(type);
                        _hysysAppType = _app.GetType();
                        if (!SetAppToNotVisible())
                        {
                            _err = "Could not set app to not visible";
                            return false;
                        }
                    }
                    catch (Exception ex)
                    {
                        _err = "Error creating app instance: " + ex.Message;
                        return false;
                    }

                    // Removing every pre-existing id leaves only processes started during
                    // creation.
                    List<int> postHysysProcessIds = GetCurHysysProcessIds();
                    foreach (int preId in preHysysProcessIds)
                    {
                        if (postHysysProcessIds.Contains(preId))
                        {
                            postHysysProcessIds.Remove(preId);
                        }
                    }

                    // Requires exactly one new process; none, or two because another Hysys started
                    // at the same moment, means the id to kill cannot be known.
                    if (postHysysProcessIds.Count != 1)
                    {
                        _processIdHysys = 0;
                        _err = "Failed to retrieve process ID of Hysys";
                        return false;
                    }
                    _processIdHysys = postHysysProcessIds[0];
                }
                catch (Exception ex)
                {
                    _err = "Error creating Hysys app object: " + ex.Message;
                    return false;
                }
            }
            if (_app == null)
            {
                _err = "Failed to create app object";
                return false;
            }
            // Fixed one-second pause after every successful preparation, whether or not the
            // application was just created.
            Thread.Sleep(1000);
            return true;
        }

        private bool SetAppToNotVisible()
        {
            if (_app == null)
            {
                _err = "Failed to set app to not visible because app is null";
                return false;
            }

            //Hide the app
            PropertyDescriptorCollection pdesc = TypeDescriptor.GetProperties(_app);
            // Properties are read through TypeDescriptor because the COM object is late-bound.
            if (pdesc != null && pdesc.Count > 0)
            {
                // The second argument makes the lookup ignore case.
                PropertyDescriptor vis = pdesc.Find("Visible", true);
                if (vis != null)
                {
                    try
                    {
                        vis.SetValue(_app, false);
                    }
                    catch
                    {
                        // no ops! Do not abort the process for this, as it uis a non-essentail operation
                    }
                }
            }
            // Hiding is best effort, so this returns true whenever the application exists.
            return true;
        }

        private bool CloseCase(object curCase)
        {
            try
            {
                // A null case is treated as already closed and returns true.
                curCase?.GetType().InvokeMember("Close", System.Reflection.BindingFlags.InvokeMethod, null, curCase, null);
            }
            catch (Exception ex)
            {
                _err = "Error while closing case: " + ex.Message;
                return false;
            }

            return true;
        }

        private void TryCloseCase(object curCase)
        {
            // A case that cannot be closed leaves the application in an unknown state, so it is
            // shut down instead.
            if (!CloseCase(curCase))
                KillHysysApp();
        }

        private void KillProcess()
        {
            // The property re-checks liveness, so an exited or unknown process is skipped.
            if (ProcessIdHysys != 0)
            {
                try
                {
                    var hproc = System.Diagnostics.Process.GetProcessById(ProcessIdHysys);
                    hproc.Kill();
                    // Waits at most timeOut ms; with the watchdog delay this gives the combined
                    // bound described in the constructor.
                    hproc.WaitForExit(timeOut);
                } // attempt only
                catch
                {
                }
            }
        }

        private bool OpenCaseFile(string filename, ref object simCase)
        {
            if (_app == null)
            {
                _err = "Failed to set app to not visible because app is null";
                return false;
            }

            object simCaseCollection = null;
            try
            {
                // The application exposes its open cases through the SimulationCases property;
                // opening goes through that collection.
                simCaseCollection = _app.GetType().InvokeMember("SimulationCases", System.Reflection.BindingFlags.GetProperty, null, _app, null);
            }
            catch (Exception ex)
            {
                _err = "Error retrieving Simulation Collection from case: " + ex.Message;
                return false;
            }
            if (simCaseCollection == null)
            {
                _err = "Couldn't get Simulation Collection from case";
                return false;
            }
            try
            {
                // The path is passed as given to the collection's Open method.
                simCase = simCaseCollection.GetType().InvokeMember("Open", System.Reflection.BindingFlags.InvokeMethod, null, simCaseCollection, new object[] { filename });
            }
            catch (Exception ex)
            {
                _err = string.Format("Error opening simulation case ({0}): {1}", filename, ex.Message);
                return false;
            }

            if (simCase == null)
            {
                _err = "Couldn't open simulation";
                return false;
            }
            return true;
        }

        // Get the XML, remove trailing chars, and return the XML
        private bool GetXmlFromCase(object simCase, ref string xml)
        {
            if (_app == null)
            {
                _err = "GetXmlFromCase because app is null";
                return false;
            }
            if (simCase == null)
            {
                _err = "GetXmlFromCase because app sim case object is null";
                return false;
            }
            object xmlObj = null;
            try
            {
                // This polls once per second until the solver reports idle, for up to timeOut ms.
                // If the Solver or IsSolving values come back null, the case is treated as not
                // solving and the XML is read straight away.
                var deadline = DateTime.UtcNow.AddMilliseconds(timeOut);
                while (true)
                {
                    if (!IsSolving(simCase))
                    {
                        // Read only once the solver is idle, so the XML is not taken while a solve
                        // is still running.
                        xmlObj = simCase.GetType().InvokeMember("GetXMLForCase", System.Reflection.BindingFlags.InvokeMethod, null, simCase, null);
                        break;
                    }
                    if (DateTime.UtcNow > deadline)
                    {
                        _err = "Timed out waiting for the solver of the case";
                        return false;
                    }
                    Thread.Sleep(1000);
                }
            }
            catch (Exception ex)
            {
                _err = "Error getting XML from case: " + ex.Message;
                return false;
            }

            if (xmlObj == null)
            {
                _err = "Couldn't get XML";
                return false;
            }
            // The COM result is turned into a string with ToString.
            xml = xmlObj.ToString();
            if (string.IsNullOrEmpty(xml) || xml.Trim().Length == 0)
            {
                _err = "Blank value xml returend from case.";
                return false;
            }

            try
            {
                List<char> trailingChars = new List<char>();
                ASCIIEncoding asciiEncoding = new ASCIIEncoding();
                // Checks the eight control characters with codes 0 through 7.
                int numTrailingCharToCheck = 8;
                for (int i = 0; i < numTrailingCharToCheck; i++)
                {
                    // ASCII maps each byte 0 to 7 to the character with the same code.
                    trailingChars.Add(asciiEncoding.GetString(new byte[] { (byte)i }).ToCharArray()[0]);
                }
                bool isTrailingCharPresent = false;
                for (int i = 0; i < numTrailingCharToCheck; i++)
                {
                    if (xml.EndsWith(trailingChars[i].ToString()))
                    {
                        isTrailingCharPresent = true;
                        break;
                    }
                }
                if (isTrailingCharPresent)
                {
                    // TrimEnd removes every trailing character from the set, e.g. two NULs at the
                    // end are both removed, leaving the closing tag last.
                    xml = xml.TrimEnd(trailingChars.ToArray());
                }
            }
            catch (Exception ex)
            {
                _err = "Error while checking XML validity: " + ex.Message;
                return false;
            }
            return true;
        }

        private bool IsSolving(object simCase)
        {
            // Every call reads the Solver property again, so each one-second poll sees the current
            // state.
            object solver = simCase.GetType().InvokeMember("Solver", System.Reflection.BindingFlags.GetProperty, null, simCase, null);
            if (solver == null)
            {
                _err = "Couldn't get Solver object";
                return false;
            }

            object isSolvingObj = solver.GetType().InvokeMember("IsSolving", System.Reflection.BindingFlags.GetProperty, null, solver, null);
            if (isSolvingObj == null)
            {
                _err = "Couldn't get IsSolving object";
                return false;
            }
            // True only for a boxed boolean true; any other value counts as not solving.
            return isSolvingObj.Equals(true);
        }

        private List<int> GetCurHysysProcessIds()
        {
            var result = new List<int>();

            // Matched by process name only, so AspenHysys processes from other users or sessions
            // are also counted.
            var procs = System.Diagnostics.Process.GetProcesses();
            foreach (var proc in procs)
            {
                //Process name known: AspenHysys
                if (string.Compare(proc.ProcessName, "AspenHysys", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    result.Add(proc.Id);
                }
            }
            return result;
        }

        private static bool? DoesHysysVersionExist(int majorVer, int minorVer)
        {
            bool? ret = null;
            var progId = GetCandidateProgId(majorVer, minorVer);
            try
            {
                // A ProgID counts as installed when its key exists under HKEY_CLASSES_ROOT.
                using (var progIdKey = Registry.ClassesRoot.OpenSubKey(progId))
                {
                    ret = progIdKey != null;
                }
            }
            catch (Exception ex)
            {
                _err = "Error reading registry to find latest Hysys version: " +
                       ex.Message;
            }

            return ret;
        }

        private static string GetLatestHysysVersion()
        {
            // Searches from newest to oldest so the first hit is the latest version; e.g. with
            // only 9.0 registered, 10.9 to 10.0 and 9.9 to 9.1 miss before 9.0 is returned.
            var curMajorVer = _CMaxMajorVerNum;

            while (curMajorVer >= _CMinMajorVerNum) //Going down thru MajorVers
            {
                // Minor versions are tried from 9 down to 0 within each major version.
                var curMinorVer = 9;
                while (curMinorVer >= 0) //Going down thru MinorVers
                {
                    var val = DoesHysysVersionExist(curMajorVer, curMinorVer);
                    if (val != null)
                    {
                        if (val == true)
                        {
                            return _hysysVersion = curMajorVer.ToString(CultureInfo.InvariantCulture) + "." + curMinorVer.ToString(CultureInfo.InvariantCulture);
                        }
                    }
                    else
                    {
                        // A null result means the registry read threw; the search stops at once
                        // instead of trying older versions.
                        return string.Empty;
                    }
                    curMinorVer--;
                }
                curMajorVer--;
            }

            _err = "No Hysys versions installed";
            return string.Empty;
        }

        /// <summary>
        /// Builds the base plus "major.minor", e.g. 10 and 2 give the base followed by "10.2".
        /// </summary>
        private static string GetCandidateProgId(int majVer, int minVer)
        {
            var sProg = new StringBuilder();
            sProg.Append(_CProgIdBase);
            sProg.Append(majVer.ToString());
            sProg.Append(".");
            sProg.Append(minVer);
            return sProg.ToString();
        }

        public void Dispose()
        {
            Dispose(true);
            // The finalizer is not needed once the application has been shut down here.
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                // Both explicit disposal and the finalizer shut down the application; only the
                // first call does so.
                KillHysysApp();
                if (disposing)
                {
                    _app = null;
                    _hysysAppType = null;
                }
            }
            _disposed = true;
        }
        private static void RemoveFileAttribute(string path, FileAttributes attributeToRemove)
        {
            try {
                FileAttributes attributes = File.GetAttributes(path);

                // The mask keeps only the ReadOnly bit, so with ReadOnly passed in the attribute
                // is cleared only when the file has it set.
                if ((attributes & FileAttributes.ReadOnly) == attributeToRemove)
                {
                    attributes = attributes & ~attributeToRemove;
                    File.SetAttributes(path, attributes);
                }
            }
            catch { } // no specific action taken in case of any error
        }
    }
}
