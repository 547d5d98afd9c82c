using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Windows.Forms;

namespace Bravevia.Astra
{
    /// <summary>
    /// BRAVEVIA Astra — standalone Windows launcher.
    ///
    /// On each start it:
    ///   1. If the current version is not already installed (checked via a version
    ///      marker file), extracts the embedded payload.zip resource into
    ///      %LOCALAPPDATA%\Programs\Astra.
    ///   2. Starts the installed Astra.exe as a child process, forwarding all
    ///      command-line arguments.
    ///   3. Returns immediately, except in smoke-test mode, where it waits a
    ///      bounded time for the child.
    /// </summary>
    internal static class StandaloneLauncher
    {
        private const string APP_VERSION = "0.3.0";
        private const string APP_FOLDER = "Astra";
        private const string EXE_NAME = "Astra.exe";
        /// <summary>
        /// For version 0.3.0 this gives "version-0.3.0.marker". Markers from other versions stay on
        /// disk but never match.
        /// </summary>
        private const string MARKER_FILE = "version-" + APP_VERSION + ".marker";

        /// <summary>
        /// STA is required for the WinForms MessageBox shown on failure.
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            // Log file for launch failures.
            string logDir = Path.GetTempPath();
            string logPath = Path.Combine(logDir, "astra-launcher.log");

            try
            {
                string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                string installRoot = Path.Combine(localAppData, "Programs", APP_FOLDER);
                string exePath = Path.Combine(installRoot, EXE_NAME);
                string markerPath = Path.Combine(installRoot, MARKER_FILE);

                // The marker file name embeds APP_VERSION, so changing the version forces a fresh
                // extraction even when Astra.exe is already present.
                bool needsInstall = !File.Exists(exePath) || !File.Exists(markerPath);

                if (needsInstall)
                {
                    if (!Directory.Exists(installRoot))
                    {
                        Directory.CreateDirectory(installRoot);
                    }

                    Assembly asm = Assembly.GetExecutingAssembly();
                    Stream zipStream = null;
                    foreach (string n in asm.GetManifestResourceNames())
                    {
                        // Embedded resource names usually carry a namespace prefix. The last
                        // EndsWith test already covers the first two, and the first matching name
                        // wins.
                        if (n.Equals("payload.zip", StringComparison.OrdinalIgnoreCase) ||
                            n.EndsWith(".payload.zip", StringComparison.OrdinalIgnoreCase) ||
                            n.EndsWith("payload.zip", StringComparison.OrdinalIgnoreCase))
                        {
                            zipStream = asm.GetManifestResourceStream(n);
                            break;
                        }
                    }

                    if (zipStream == null)
                    {
                        throw new FileNotFoundException("Embedded payload.zip resource not found in launcher binary.");
                    }

                    using (ZipArchive archive = new ZipArchive(zipStream, ZipArchiveMode.Read))
                    {
                        foreach (ZipArchiveEntry entry in archive.Entries)
                        {
                            // Directory entries
                            if (string.IsNullOrEmpty(entry.Name) && (entry.FullName.EndsWith("/") || entry.FullName.EndsWith("\\")))
                            {
                                // An entry with an empty Name and a trailing separator is a
                                // folder. It has no content to extract, so only its directory is
                                // created.
                                string dir = Path.Combine(installRoot, entry.FullName);
                                if (!Directory.Exists(dir))
                                {
                                    Directory.CreateDirectory(dir);
                                }
                                continue;
                            }

                            string destPath = Path.Combine(installRoot, entry.FullName);

                            // Guard against zip slip
                            string resolvedDest = Path.GetFullPath(destPath);
                            string resolvedRoot = Path.GetFullPath(installRoot);
                            // Any entry that resolves outside the install root aborts the whole
                            // extraction before the marker is written.
                            if (!resolvedDest.StartsWith(resolvedRoot, StringComparison.OrdinalIgnoreCase))
                            {
                                throw new InvalidOperationException("ZipSlip entry rejected: " + entry.FullName);
                            }

                            string parentDir = Path.GetDirectoryName(destPath);
                            if (!string.IsNullOrEmpty(parentDir) && !Directory.Exists(parentDir))
                            {
                                Directory.CreateDirectory(parentDir);
                            }

                            // Overwrite lets a newer payload replace files from an older install.
                            // Any exception here skips the marker write, so the next start
                            // extracts again.
                            entry.ExtractToFile(destPath, overwrite: true);
                        }
                    }

                    // Write version marker so subsequent launches skip extraction.
                    File.WriteAllText(markerPath, APP_VERSION);
                }

                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = exePath;

                // Forward arguments, quoting those that contain spaces.
                if (args != null && args.Length > 0)
                {
                    // Arguments containing spaces are wrapped in quotes, so "a b" and "c" become
                    // "\"a b\" c".
                    psi.Arguments = string.Join(" ", Array.ConvertAll(args, a =>
                    {
                        if (a.Contains(" "))
                        {
                            return "\"" + a + "\"";
                        }
                        return a;
                    }));
                }

                psi.WorkingDirectory = installRoot;
                // Setting EnvironmentVariables requires UseShellExecute to be false. The child
                // runs with the install root as its working directory.
                psi.UseShellExecute = false;

                // Smoke-test mode is passed on to the child through an environment variable.
                bool launcherSmoke = args != null && Array.Exists(args, a => a.Equals("--smoke-test", StringComparison.OrdinalIgnoreCase));
                // The --smoke-test flag also stays in the forwarded argument list.
                if (launcherSmoke)
                {
                    psi.EnvironmentVariables["ASTRA_SMOKE_TEST"] = "1";
                }

                Process proc = Process.Start(psi);

                if (launcherSmoke && proc != null)
                {
                    // In smoke-test mode, wait a bounded time for the child,
                    // then return its exit code if it has finished.
                    proc.WaitForExit(8000);
                    // If the child is still running after 8000 ms, this returns 0 and leaves the
                    // child running. A null proc also falls through to 0.
                    return proc.HasExited ? proc.ExitCode : 0;
                }

                // Normal launch: return immediately and leave the child running.
                return 0;
            }
            catch (Exception ex)
            {
                // Each failure overwrites the log, so it holds only the latest exception.
                File.WriteAllText(logPath, ex.ToString());

                MessageBox.Show(
                    "Failed to launch Astra:\n" + ex.Message + "\n\nLog written to: " + logPath,
                    "BRAVEVIA Astra Error",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                return 1;
            }
        }
    }
}
