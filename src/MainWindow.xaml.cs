/*
 * Main window that collects audio files from dialogs, drag and drop or command-line paths, and
 * checks them in turn through the task watcher. It shows each file's progress and result, plus
 * overall progress on the taskbar. Only files whose extension has a decoder are added. A .flac
 * file takes two passes: the FLAC decoder writes a temporary WAVE file, then the end callback
 * swaps in the .wav decoder and has the watcher rerun the same entry on that file. Results can be
 * saved as a text log.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Shell;
using Microsoft.Win32;

namespace Lossless_Audio_Checker {
    public partial class MainWindow : Window, IDisposable {
        private string _software;
        private Dictionary<string, Decoder> _decoders;
        ObservableCollection<AudioFile> _audioFiles;
        TaskWatcher<AudioFile> _taskWatcher;
        System.Windows.Forms.FolderBrowserDialog _folderBrowserDialog;
        OpenFileDialog _openFileDialog;
        SaveFileDialog _saveFileDialog;

        private bool _disposed = false;

        public MainWindow(string software, Dictionary<string, Decoder> decoders, string[] args) {
            InitializeComponent();
            _software = software;
            _decoders = decoders;

            _audioFiles = new ObservableCollection<AudioFile>();
            listView.ItemsSource = _audioFiles;

            // The watcher runs CheckAudioFile on a thread-pool task, while its progress reports
            // are posted back through Progress<int>, created here on the UI thread.
            _taskWatcher = new TaskWatcher<AudioFile>(_audioFiles, delegate () {
                TaskbarItemInfo.ProgressValue = 0;
                TaskbarItemInfo.ProgressState = TaskbarItemProgressState.None;
            }, delegate (int progress, AudioFile currentTask, int nbTasks, bool paused) {
                // The progress argument is the index of the next entry, so the running entry
                // counts as done and its missing share is subtracted. Example: 4 files, the 2nd at
                // 40%: (2 - 0.6) / 4 = 0.35.
                TaskbarItemInfo.ProgressValue = (progress - (_audioFiles.Contains(currentTask) ? ((100 - currentTask.Progress) / 100.0) : 0)) / nbTasks;
                TaskbarItemInfo.ProgressState = paused ? TaskbarItemProgressState.Paused : TaskbarItemProgressState.Normal;
            }, delegate (AudioFile audioFile, Process process) {
                listView.ScrollIntoView(audioFile);
                process.StartInfo.FileName = audioFile.Decoder.Exe;
                process.StartInfo.Arguments = String.Format(audioFile.Decoder.Args, audioFile.FileToCheck);
            }, CheckAudioFile, delegate (AudioFile audioFile, int percent) {
                // Reports are increments added to the bar, not totals.
                audioFile.Progress += percent;
            }, delegate (AudioFile audioFile, bool paused) {
                audioFile.ProgressPaused = paused;
            }, delegate (AudioFile audioFile) {
                // InProgress is still true here only after a successful FLAC conversion, because
                // every other path sets Result, which clears it. The entry is then switched to the
                // .wav decoder and the temporary file, and the watcher's index is stepped back so
                // that this same entry runs next.
                if (audioFile.InProgress) {
                    audioFile.Decoder = _decoders[".wav"];
                    audioFile.FileToCheck = Decoder.WAVEFileTempPath;
                    _taskWatcher.ReDoTaskRightNow();
                }
            });

            _folderBrowserDialog = new System.Windows.Forms.FolderBrowserDialog {
                ShowNewFolderButton = false
            };

            // Builds one filter from the decoder keys, e.g. *.wav;*.flac.
            _openFileDialog = new OpenFileDialog {
                Filter = "All supported types|" + String.Join(";", from x in _decoders select "*" + x.Key),
                Multiselect = true
            };

            _saveFileDialog = new SaveFileDialog {
                DefaultExt = ".log",
                FileName = _software,
                Filter = "LOG (*.log)|*.log"
            };

            if (args.Length > 0) { PopulateListView(args); }
        }

        /// <summary>
        /// Parses the LAC decoder's output while it runs: three header lines are skipped, then each
        /// '=' is counted as progress, and finally the rest is read to find the result text.
        /// </summary>
        private void CheckWAVE(AudioFile audioFile, Process process, IProgress<int> safeProgress) {
            StreamReader standardOutputReader = process.StandardOutput;

            for (int i = 0; i < 3; ++i) {
                standardOutputReader.ReadLine();
            }
            int steps = 0;
            // Each '=' is one step of 2%, so 50 steps fill the bar. The first other character ends
            // the loop and is consumed.
            while (standardOutputReader.Read() == '=') {
                safeProgress.Report(2);
                ++steps;
            }

            String[] lastLine = standardOutputReader.ReadToEnd().Split(new string[] { "\nResult: " }, StringSplitOptions.None);
            standardOutputReader.Close();
            process.WaitForExit();

            // A result needs the expected exit code and exactly one "\nResult: " marker. Otherwise
            // the remaining share is reported so the bar reaches 100; e.g. after 30 steps (60%) it
            // adds 40.
            if (process.ExitCode == audioFile.Decoder.ValidExitCode && lastLine.Length == 2) {
                audioFile.Result = lastLine[1].Trim();
            } else {
                safeProgress.Report(100 - (steps * 2));
                audioFile.Result = audioFile.Decoder.Source + " error";
            }
        }
        /// <summary>
        /// For a decoder other than LAC, it only waits for the conversion with an indeterminate
        /// bar, leaving InProgress true on success for the end callback. For LAC, InProgress
        /// already true means this is the second pass on the temporary WAVE file, which is deleted
        /// afterwards; otherwise the file is a plain .wav checked directly.
        /// </summary>
        private void CheckAudioFile(AudioFile audioFile, Process process, IProgress<int> safeProgress) {
            if (audioFile.Decoder.Source != "LAC") {
                audioFile.ProgressIndeterminate = true;
                audioFile.InProgress = true;
                process.WaitForExit();
                if (process.ExitCode != audioFile.Decoder.ValidExitCode) {
                    // The temporary WAVE file is removed before the error is shown.
                    File.Delete(Decoder.WAVEFileTempPath);

                    // To clear progress bar
                    safeProgress.Report(100);

                    audioFile.Result = audioFile.Decoder.Source + " error";
                } else {
                    audioFile.ProgressIndeterminate = false;
                }
            } else {
                if (audioFile.InProgress) {
                    CheckWAVE(audioFile, process, safeProgress);

                    File.Delete(Decoder.WAVEFileTempPath);
                } else {
                    audioFile.InProgress = true;
                    CheckWAVE(audioFile, process, safeProgress);
                }
            }
        }

        private void PopulateListView(String file) {
            String ext = Path.GetExtension(file);

            // The decoder table compares extensions case-insensitively.
            if (_decoders.ContainsKey(ext)) {
                _taskWatcher.AddTask(new AudioFile(_decoders[ext], file));
            }
        }

        /// <summary>
        /// Accepts files and folders, and searches folders recursively. An exception while handling
        /// one path skips the rest of that path only.
        /// </summary>
        private void PopulateListView(String[] paths) {
            Cursor = System.Windows.Input.Cursors.Wait;

            foreach (String path in paths) {
                try {
                    if (File.Exists(path)) {
                        PopulateListView(path);
                    } else if (System.IO.Directory.Exists(path)) {
                        foreach (String file in System.IO.Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories)) {
                            PopulateListView(file);
                        }
                    }
                } catch (Exception) {
                    // Catch any error caused by invalid directories
                }
            }

            Cursor = null;
        }

        private void AddFolderClick(object sender, RoutedEventArgs e) {
            if (_folderBrowserDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK) {
                PopulateListView(new String[] { _folderBrowserDialog.SelectedPath });
            }
        }

        private void AddFilesClick(object sender, RoutedEventArgs e) {
            if (_openFileDialog.ShowDialog() == true) {
                PopulateListView(_openFileDialog.FileNames);
            }
        }

        private void RemoveClick(object sender, RoutedEventArgs e) {
            // Removing an item from the bound collection also unselects it, so the loop ends once
            // nothing is selected.
            while (listView.SelectedItems.Count > 0) {
                _taskWatcher.RemoveTask((AudioFile) listView.SelectedItem);
            }
        }

        private void ClearClick(object sender, RoutedEventArgs e) {
            _taskWatcher.ClearTasks();
        }

        private void SaveLogClick(object sender, RoutedEventArgs e) {
            if (_saveFileDialog.ShowDialog() == true) {
                // Forces a .log extension, e.g. "results" becomes "results.log".
                if (Path.GetExtension(_saveFileDialog.FileName) != ".log") {
                    _saveFileDialog.FileName += ".log";
                }

                StreamWriter logFile;
                try {
                    logFile = new StreamWriter(_saveFileDialog.OpenFile());
                } catch (Exception) {
                    MessageBox.Show("File creation failure.", _software, MessageBoxButton.OK, MessageBoxImage.Hand);
                    return;
                }
                // Day and month names use en-US whatever the system culture; Title carries the
                // name and version set at startup.
                logFile.WriteLine(Title + " logfile from " + DateTime.Now.ToString("dddd dd MMMM yyy hh:mm:ss tt", CultureInfo.CreateSpecificCulture("en-US")));
                logFile.WriteLine();
                foreach (AudioFile audioFile in _audioFiles) {
                    logFile.WriteLine("File:   " + audioFile.File);
                    logFile.WriteLine("Result: " + audioFile.Result);
                    logFile.WriteLine();
                }
                logFile.Close();
            }
        }

        private void PauseClick(object sender, RoutedEventArgs e) {
            // The menu label names the action the next click will take.
            if (_taskWatcher.Paused) {
                _taskWatcher.ResumeTasks();
                pauseMenuItem.Header = "Pause";
            } else {
                _taskWatcher.PauseTasks();
                pauseMenuItem.Header = "Resume";
            }
        }

        private void WebsiteClick(object sender, RoutedEventArgs e) {
            try {
                Process.Start("http://software-updates.example");
            } catch (Exception) {
                // Ignore the error
            }
        }

        private void ListViewDrop(object sender, DragEventArgs e) {
            if (e.Data.GetDataPresent(DataFormats.FileDrop)) {
                PopulateListView((String[])e.Data.GetData(DataFormats.FileDrop));
            } else {
                e.Effects = DragDropEffects.None;
            }
        }

        private void ListViewKeyDown(object sender, System.Windows.Input.KeyEventArgs e) {
            if (e.Key == System.Windows.Input.Key.Delete) {
                RemoveClick(sender, e);
            }
        }
        
        private void ListViewSizeChanged(object sender, SizeChangedEventArgs e) {
            fileColumn.Width = listView.ActualWidth * 0.75;
            // Below 121 pixels the result column is hidden; otherwise it gets a quarter minus 30,
            // e.g. width 400 gives 300 and 70.
            resultColumn.Width = (listView.ActualWidth > 120) ? (listView.ActualWidth * 0.25) - 30 : 0;
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e) {
            // On Yes the window hides and the watcher kills the running decoder and waits for its
            // handler to return, before ShowDialog returns and the executables are deleted.
            if (_taskWatcher.IsWorking()) {
                if (MessageBox.Show("Still working. Close anyway?", _software, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes) {
                    Hide();
                    _taskWatcher.CancelTasks();
                } else {
                    e.Cancel = true;
                }
            }
        }

        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~MainWindow() {
            Dispose(false);
        }

        /// <summary>
        /// Releases the folder dialog and the watcher only on an explicit Dispose; the finalizer
        /// path only sets the flag.
        /// </summary>
        protected virtual void Dispose(bool disposing) {
            if (!_disposed) {
                if (disposing) {
                    _folderBrowserDialog.Dispose();
                    _taskWatcher.Dispose();
                }

                _disposed = true;
            }
        }
    }
}
