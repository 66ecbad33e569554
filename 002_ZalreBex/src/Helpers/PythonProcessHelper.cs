/*
 * Finds and stops local Python processes, either by the full path of their executable or by the
 * TCP port they listen on. Executable matching walks the process list and compares each Python
 * process's main module path. Port lookups run netstat -ano and parse its TCP lines, so they only
 * work on Windows. Kill helpers swallow their errors, so callers learn the outcome only from later
 * checks such as the return value of ClearPort.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading;
using IO = System.IO;

namespace ZalreBex.Helpers
{
    public static class PythonProcessHelper
    {
        private static readonly Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// True if any process started from this executable has not exited. A process whose state
        /// cannot be read is skipped.
        /// </summary>
        public static bool IsExecutableRunning(string pythonPath)
        {
            foreach (var process in MatchingPythonProcesses(pythonPath))
            {
                try
                {
                    if (!process.HasExited)
                        return true;
                }
                catch
                {
                    continue;
                }
            }

            return false;
        }

        /// <summary>
        /// Does nothing for a blank path, a path that cannot be resolved or a missing file.
        /// Otherwise it kills every matching process and waits up to 2 seconds for each.
        /// </summary>
        public static void KillByExecutable(string pythonPath)
        {
            if (string.IsNullOrWhiteSpace(pythonPath))
                return;

            string fullPath;
            try
            {
                fullPath = IO.Path.GetFullPath(pythonPath);
            }
            catch
            {
                return;
            }

            if (!IO.File.Exists(fullPath))
                return;

            foreach (var process in MatchingPythonProcesses(pythonPath))
                KillProcess(process);
        }

        /// <summary>
        /// The path is made absolute so it can be compared with MainModule.FileName, which is a
        /// full path. A relative argument resolves against the current directory.
        /// </summary>
        private static List<Process> MatchingPythonProcesses(string pythonPath)
        {
            var matches = new List<Process>();
            if (string.IsNullOrWhiteSpace(pythonPath))
                return matches;

            string fullPath;
            try
            {
                fullPath = IO.Path.GetFullPath(pythonPath);
            }
            catch
            {
                return matches;
            }

            if (!IO.File.Exists(fullPath))
                return matches;

            foreach (var process in Process.GetProcesses())
            {
                try
                {
                    // The current process is never returned, even when it runs from the same file.
                    if (process.Id == Process.GetCurrentProcess().Id)
                        continue;

                    // The name check runs before MainModule, which can throw for processes this
                    // one cannot inspect. Those processes land in the catch and are skipped.
                    if (process.ProcessName.IndexOf("python", StringComparison.OrdinalIgnoreCase) < 0)
                        continue;

                    var mainModulePath = process.MainModule.FileName;
                    if (string.Equals(mainModulePath, fullPath, StringComparison.OrdinalIgnoreCase))
                        matches.Add(process);
                }
                catch
                {
                    continue;
                }
            }

            return matches;
        }

        /// <summary>
        /// Stop processes listening on a TCP port (Windows) before starting a replacement instance.
        /// </summary>
        public static bool ClearPort(ushort port)
        {
            // Port 0 and non-Windows hosts report success straight away without stopping anything.
            if (port == 0 || !RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                return true;

            // Each round lists the listeners, kills them and sleeps 200 ms. After 5 seconds a
            // final check decides the result, so the call can run longer than 5 seconds when kills
            // wait their full 2 seconds.
            var deadline = DateTime.UtcNow.AddSeconds(5);
            while (true)
            {
                var pids = FindListeningPids(port);
                if (pids.Count == 0)
                    return true;

                foreach (var pid in pids)
                    KillPid(pid);

                if (DateTime.UtcNow >= deadline)
                {
                    var portInUse = FindListeningPids(port).Count > 0;
                    if (portInUse)
                        Logger.Warn("Port {0} is still in use after stopping the previous process", port);
                    return !portInUse;
                }

                Thread.Sleep(200);
            }
        }

        public static bool IsPortListening(ushort port)
        {
            return IsAnyPortListening(port);
        }

        /// <summary>
        /// Returns false on non-Windows hosts, for no ports, or when netstat fails. Ports equal to
        /// 0 are ignored.
        /// </summary>
        public static bool IsAnyPortListening(params ushort[] ports)
        {
            if (ports == null || ports.Length == 0 || !RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                return false;

            var output = ReadNetstat();
            if (string.IsNullOrEmpty(output))
                return false;

            var portStrings = new List<string>();
            foreach (var port in ports)
            {
                if (port != 0)
                    portStrings.Add(port.ToString(CultureInfo.InvariantCulture));
            }

            var lines = output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var line in lines)
            {
                var parts = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length < 4 || !parts[0].Equals("TCP", StringComparison.OrdinalIgnoreCase))
                    continue;

                if (!IsListeningRemote(parts[2]))
                    continue;

                foreach (var portText in portStrings)
                {
                    if (EndpointPortEquals(parts[1], portText))
                        return true;
                }
            }

            return false;
        }

        private static void KillPid(int pid)
        {
            // Ignores non-positive PIDs and the current process. For a PID that has already gone,
            // GetProcessById throws, and the catch swallows it.
            if (pid <= 0 || pid == Process.GetCurrentProcess().Id)
                return;

            try
            {
                using (var process = Process.GetProcessById(pid))
                {
                    KillProcess(process);
                }
            }
            catch
            {
            }
        }

        private static void KillProcess(Process process)
        {
            try
            {
                if (process.HasExited)
                    return;

                process.Kill();
                // Waits at most 2 seconds. A process still running after that is left to the
                // caller's next check.
                process.WaitForExit(2000);
            }
            catch
            {
            }
        }

        private static List<int> FindListeningPids(ushort port)
        {
            var pids = new List<int>();
            var output = ReadNetstat();
            if (string.IsNullOrEmpty(output))
                return pids;

            var portText = port.ToString(CultureInfo.InvariantCulture);
            var lines = output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var line in lines)
            {
                var parts = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length < 4 || !parts[0].Equals("TCP", StringComparison.OrdinalIgnoreCase))
                    continue;

                if (!EndpointPortEquals(parts[1], portText))
                    continue;

                if (!IsListeningRemote(parts[2]))
                    continue;

                // The PID is the last column. Each PID is added once, so a process listening on
                // both IPv4 and IPv6 appears only once.
                if (int.TryParse(parts[parts.Length - 1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var pid))
                {
                    if (pid > 0 && !pids.Contains(pid))
                        pids.Add(pid);
                }
            }

            return pids;
        }

        private static bool EndpointPortEquals(string endpoint, string portText)
        {
            // Uses the last colon so IPv6 endpoints work: "[::]:8052" yields "8052". An endpoint
            // with no colon or ending in one never matches, and the exact text comparison keeps
            // "8052" from matching "80520".
            var portSeparator = endpoint.LastIndexOf(':');
            if (portSeparator < 0 || portSeparator >= endpoint.Length - 1)
                return false;

            var endpointPort = endpoint.Substring(portSeparator + 1);
            return string.Equals(endpointPort, portText, StringComparison.Ordinal);
        }

        private static bool IsListeningRemote(string remote)
        {
            // Only these three foreign-address forms count as a listening socket.
            return remote == "0.0.0.0:0" || remote == "[::]:0" || remote == "*:*";
        }

        private static string ReadNetstat()
        {
            try
            {
                using (var check = new Process())
                {
                    check.StartInfo = new ProcessStartInfo
                    {
                        FileName = "netstat",
                        Arguments = "-ano",
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        CreateNoWindow = true
                    };
                    check.Start();
                    // Output is read to the end before waiting, so a full output pipe cannot stall
                    // netstat. The wait is capped at 5 seconds.
                    var output = check.StandardOutput.ReadToEnd();
                    check.WaitForExit(5000);
                    return output;
                }
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Could not list TCP listeners");
                // Null means netstat could not run, and callers treat it as no listeners.
                return null;
            }
        }
    }
}
