/*
 * Starts the application. It reads the assembly's name and version and writes each embedded
 * decoder executable to its own file in the temp folder. It then starts an update check in the
 * background and shows the main window modally, passing the decoder table and the command-line
 * arguments. The extracted executables are deleted when the window closes, or at once if
 * extraction fails, in which case no window opens.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Reflection;

namespace Lossless_Audio_Checker {
    public partial class App {
        /// <summary>
        /// Fetches a version string, parses it and, only if it is newer than the running version,
        /// offers to open the download page. Any network, parse or launch failure is ignored. It is
        /// called without await, so the main window opens while the request is pending.
        /// </summary>
        async void CheckUpdateAsync(Version currentVersion, String software) {
            try {
                Version latestVersion = new Version(await new HttpClient().GetStringAsync(new Uri("http://software-updates.example/dl/VERSION")));
                if (latestVersion > currentVersion
                    && System.Windows.MessageBox.Show("A new version (" + latestVersion.ToString(3) + ") is available.\rDownload it now?",
                        software,
                        System.Windows.MessageBoxButton.YesNo,
                        System.Windows.MessageBoxImage.Question,
                        System.Windows.MessageBoxResult.Yes
                    ) == System.Windows.MessageBoxResult.Yes
                ) {
                    System.Diagnostics.Process.Start("http://software-updates.example/#downloads");
                }
            } catch (Exception) {
                // Ignore the error
            }
        }

        /// <summary>
        /// File.Delete does not throw for a missing file, so this also works after a partial
        /// extraction.
        /// </summary>
        public static void DeleteResources(Dictionary<string, Decoder> decoders) {
            foreach (KeyValuePair<string, Decoder> item in decoders) {
                File.Delete(item.Value.Exe);
            }
        }

        void Application_Startup(object sender, System.Windows.StartupEventArgs e) {
            AssemblyName assemblyName = System.Windows.Application.ResourceAssembly.GetName();
            Version currentVersion = assemblyName.Version;
            String software = assemblyName.Name;

            // Keys are compared case-insensitively, so ".FLAC" matches too. Args is a
            // String.Format template whose {0} is the input path; the .flac entry writes its
            // output to Decoder.WAVEFileTempPath, which the main window later checks with the .wav
            // decoder.
            Dictionary<string, Decoder> decoders = new Dictionary<string, Decoder>(StringComparer.InvariantCultureIgnoreCase) {
                { ".wav", new Decoder {
                    Exe = Path.GetTempPath() + Guid.NewGuid().ToString() + ".exe",
                    Source = "LAC",
                    Args = "\"{0}\"",
                    ValidExitCode = 0
                } }, { ".flac", new Decoder {
                    Exe = Path.GetTempPath() + Guid.NewGuid().ToString() + ".exe",
                    Source = "FLAC",
                    Args = "-d \"{0}\" -o \"" + Decoder.WAVEFileTempPath + "\" --no-preserve-modtime",
                    ValidExitCode = 0
                } }
            };

            try {
                foreach (KeyValuePair<string, Decoder> item in decoders) {
                    // The resource is looked up by the decoder's Source name; if it is missing,
                    // the null array makes the write throw and control reaches the catch.
                    File.WriteAllBytes(item.Value.Exe, (byte[]) Lossless_Audio_Checker.Properties.Resources.ResourceManager.GetObject(item.Value.Source, Lossless_Audio_Checker.Properties.Resources.Culture));
                }
            } catch (Exception) {
                DeleteResources(decoders);
                System.Windows.MessageBox.Show("Resource extraction failure.", software, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
                return;
            }

            CheckUpdateAsync(currentVersion, software);

            (new MainWindow(software, decoders, e.Args) {
                Title = software + " " + currentVersion.ToString(3)
            }).ShowDialog();

            // ShowDialog blocks until the window closes, so the executables are removed only
            // afterwards.
            DeleteResources(decoders);
        }
    }
}
