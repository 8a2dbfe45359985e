/*
 * Runs TaskWatcher queues through real sh processes and checks, from a shared log, which callbacks
 * fired and in what order. The class is its own SynchronizationContext: Post queues callbacks onto
 * one background thread that installs this context, and OnUi runs an action there and blocks until
 * it finishes. Every watcher callback appends to _log under its lock and pulses it, so WaitFor can
 * sleep until a condition holds. Each test then filters the log by the first word of its entries
 * and compares the sequence.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Xunit;

namespace Lossless_Audio_Checker.Tests {
    /// <summary>
    /// Drives a TaskWatcher over the rows as MainWindow does: the watcher is made, called and calls
    /// back on one thread, as on the WPF dispatcher, and each row is checked by a real sh process.
    /// </summary>
    public sealed class TaskWatcherTests : SynchronizationContext, IDisposable {
        /// <summary>
        /// Bounds both OnUi and WaitFor, so a stuck watcher fails the test instead of hanging it.
        /// </summary>
        static readonly TimeSpan Timeout = TimeSpan.FromSeconds(20);

        // Prints the file name, as one line of output, then exits or waits to be killed.
        readonly Decoder _quick = new Decoder { Exe = "sh", Args = "-c \"echo {0}\"", Source = "LAC" };
        /// <summary>
        /// exec makes sleep replace the shell, so killing the started process ends the sleep
        /// itself; the echo comes first, so one progress report arrives before the wait.
        /// </summary>
        readonly Decoder _slow = new Decoder { Exe = "sh", Args = "-c \"echo {0}; exec sleep 30\"", Source = "LAC" };

        /// <summary>
        /// The one queue that the UI thread drains; Post and OnUi both add to it, so callbacks and
        /// test actions run in the order they were queued.
        /// </summary>
        readonly BlockingCollection<Action> _uiQueue = new BlockingCollection<Action>();
        readonly List<String> _log = new List<String>();
        /// <summary>
        /// A set, so a Process object reused for several files counts once; the first test relies
        /// on this to see that one process serves the whole queue.
        /// </summary>
        readonly HashSet<Process> _processes = new HashSet<Process>();
        readonly ObservableCollection<AudioFile> _files = new ObservableCollection<AudioFile>();
        TaskWatcher<AudioFile> _watcher;
        /// <summary>
        /// Tests replace this to act when a file ends; by default it does nothing.
        /// </summary>
        Action<AudioFile> _onEnd = file => { };

        public TaskWatcherTests() {
            // The pulse after each action wakes WaitFor even when the action logged nothing, so
            // conditions on watcher state such as IsWorking are checked again.
            new Thread(() => {
                SetSynchronizationContext(this);
                foreach (Action action in _uiQueue.GetConsumingEnumerable()) {
                    action();
                    lock (_log) { Monitor.PulseAll(_log); }
                }
            }) { IsBackground = true }.Start();

            // Made on the UI thread, so the watcher lives on the same thread that runs its
            // callbacks.
            OnUi(() => _watcher = new TaskWatcher<AudioFile>(_files, () => Log("empty"), (progress, currentTask, nbTasks, paused) => { },
                (file, process) => {
                    _processes.Add(process);
                    Log("start " + file.FileToCheck);
                    process.StartInfo.FileName = file.Decoder.Exe;
                    // {0} takes the file to check; for file "a" with _quick the arguments become
                    // -c "echo a".
                    process.StartInfo.Arguments = String.Format(file.Decoder.Args, file.FileToCheck);
                }, Check, (file, percent) => {
                    file.Progress += percent;
                    Log("progress " + file.File + " " + percent);
                }, (file, paused) => { }, file => {
                    Log("end " + file.File);
                    _onEnd(file);
                }));
        }

        // Reports each line's length as progress and, as CheckWAVE does, tops a failed check up to 100.
        void Check(AudioFile file, Process process, IProgress<int> safeProgress) {
            // Sums what was reported; for "abcd" the one line gives 4, and a killed run then tops
            // up by 96 to reach 100.
            int reported = 0;
            String line;
            while ((line = process.StandardOutput.ReadLine()) != null) {
                safeProgress.Report(line.Length);
                reported += line.Length;
            }
            // Reading to end of stream does not mean the process has exited; waiting here makes
            // ExitCode readable.
            process.WaitForExit();
            if (process.ExitCode != file.Decoder.ValidExitCode) {
                safeProgress.Report(100 - reported);
            }
            Log("done " + file.FileToCheck + " " + process.ExitCode);
        }

        public override void Post(SendOrPostCallback callback, object state) {
            _uiQueue.Add(() => callback(state));
        }

        /// <summary>
        /// An exception thrown on the UI thread is carried back and rethrown here, so failed
        /// asserts inside the action fail the test.
        /// </summary>
        void OnUi(Action action) {
            Exception error = null;
            using (ManualResetEventSlim done = new ManualResetEventSlim()) {
                _uiQueue.Add(() => {
                    try { action(); } catch (Exception e) { error = e; }
                    done.Set();
                });
                Assert.True(done.Wait(Timeout), "the UI thread did not answer");
            }
            if (error != null) { throw error; }
        }

        void Log(String entry) {
            lock (_log) {
                _log.Add(entry);
                Monitor.PulseAll(_log);
            }
        }

        // Woken by each log entry and each action that ends on the UI thread.
        void WaitFor(Func<bool> condition) {
            // The deadline is fixed once, so repeated wake-ups never stretch the total wait past
            // Timeout.
            DateTime end = DateTime.UtcNow + Timeout;
            lock (_log) {
                while (!condition()) {
                    TimeSpan left = end - DateTime.UtcNow;
                    Assert.True(left > TimeSpan.Zero, "timed out; log: " + String.Join(", ", _log));
                    // Wait releases the lock, letting Log add entries while this thread sleeps.
                    Monitor.Wait(_log, left);
                }
            }
        }

        String[] Logged(params String[] kinds) {
            lock (_log) {
                // The kind is an entry's first word, so "progress" lines are left out unless asked
                // for.
                return _log.Where(entry => kinds.Contains(entry.Split(' ')[0])).ToArray();
            }
        }

        public void Dispose() {
            // Ends the consuming loop, letting the UI thread finish.
            _uiQueue.CompleteAdding();
        }

        [Fact]
        public void QueueRunsEachFileInOrderThroughOneProcess() {
            OnUi(() => {
                foreach (String name in new[] { "a", "b", "c" }) {
                    _watcher.AddTask(new AudioFile(_quick, name));
                }
            });
            WaitFor(() => _log.Contains("end c") && !_watcher.IsWorking());

            // Each start, done and end comes before the next file starts, showing the files ran
            // one at a time.
            Assert.Equal(new[] { "start a", "done a 0", "end a", "start b", "done b 0", "end b", "start c", "done c 0", "end c" }, Logged("start", "done", "end"));
            Assert.Single(_processes);
        }

        [Fact]
        public void EndCallbackThatRedoesRunsTheSameFileAgainBeforeTheNext() {
            // Compared by reference below, so only this instance triggers the second pass.
            Decoder flac = new Decoder { Exe = "sh", Args = "-c \"echo {0}\"", Source = "FLAC" };
            // As MainWindow's end callback: the FLAC pass is followed by the WAV pass on the decoded file.
            _onEnd = file => {
                if (file.Decoder == flac) {
                    file.Decoder = _quick;
                    file.FileToCheck = "decoded";
                    _watcher.ReDoTaskRightNow();
                }
            };
            OnUi(() => {
                _watcher.AddTask(new AudioFile(flac, "x.flac"));
                _watcher.AddTask(new AudioFile(_quick, "y.wav"));
            });
            WaitFor(() => _log.Contains("end y.wav") && !_watcher.IsWorking());

            // "end x.flac" appears twice because File keeps its name while FileToCheck changes to
            // "decoded".
            Assert.Equal(new[] { "start x.flac", "end x.flac", "start decoded", "end x.flac", "start y.wav", "end y.wav" }, Logged("start", "end"));
        }

        [Fact]
        public void RemovingTheRunningFileKillsItAndRemovingAQueuedOneKeepsTheOrder() {
            AudioFile a = new AudioFile(_slow, "a");
            AudioFile b = new AudioFile(_quick, "b");
            OnUi(() => {
                _watcher.AddTask(a);
                _watcher.AddTask(b);
                _watcher.AddTask(new AudioFile(_quick, "c"));
            });
            // The progress line proves a's process is running, so the later removal has a live
            // process to kill.
            WaitFor(() => _log.Contains("progress a 1"));

            OnUi(() => _watcher.RemoveTask(b));
            // b was still queued, so it is dropped without ever starting.
            Assert.Equal(new[] { "a", "c" }, _files.Select(file => file.File));

            OnUi(() => _watcher.RemoveTask(a));
            WaitFor(() => _log.Contains("end c") && !_watcher.IsWorking());

            // 137 is the exit code a process killed by SIGKILL reports; a's removal logs no "end
            // a".
            Assert.Equal(new[] { "start a", "done a 137", "start c", "done c 0", "end c" }, Logged("start", "done", "end"));
        }

        [Fact]
        public void ClearKillsTheRunningFileAndRunsNothingMore() {
            OnUi(() => {
                _watcher.AddTask(new AudioFile(_slow, "a"));
                _watcher.AddTask(new AudioFile(_quick, "b"));
            });
            WaitFor(() => _log.Contains("progress a 1"));

            OnUi(() => _watcher.ClearTasks());
            WaitFor(() => _log.Contains("done a 137") && !_watcher.IsWorking());

            Assert.Empty(_files);
            // Clearing leaves the list empty, and the empty callback fires exactly once.
            Assert.Single(Logged("empty"));
            Assert.Equal(new[] { "start a", "done a 137" }, Logged("start", "done", "end"));
        }

        [Fact]
        public void CancelKillsTheRunningFileAndStartsNoQueuedOne() {
            OnUi(() => {
                _watcher.AddTask(new AudioFile(_slow, "a"));
                _watcher.AddTask(new AudioFile(_quick, "b"));
            });
            WaitFor(() => _log.Contains("progress a 1"));

            // As when the window closes while working.
            OnUi(() => _watcher.CancelTasks());
            WaitFor(() => !_watcher.IsWorking());

            // b never starts once the tasks are cancelled.
            Assert.Equal(new[] { "start a", "done a 137" }, Logged("start", "done"));
        }

        [Fact]
        public void PauseWhileIdleHoldsNewFilesBackUntilResume() {
            OnUi(() => {
                _watcher.PauseTasks();
                _watcher.AddTask(new AudioFile(_quick, "a"));
                _watcher.AddTask(new AudioFile(_quick, "b"));
            });
            // Nothing has started by the time OnUi returns, even though two files are queued.
            Assert.Empty(Logged("start"));

            OnUi(() => _watcher.ResumeTasks());
            WaitFor(() => _log.Contains("end b") && !_watcher.IsWorking());

            Assert.Equal(new[] { "start a", "end a", "start b", "end b" }, Logged("start", "end"));
        }

        [Fact]
        public void ProgressReachesTheRunningFileAndIsDroppedOnceItIsRemoved() {
            AudioFile file = new AudioFile(_slow, "abcd");
            OnUi(() => _watcher.AddTask(file));
            WaitFor(() => _log.Contains("progress abcd 4"));
            Assert.Equal(4, file.Progress);

            // The killed check still reports its top-up to 100, after the row is gone.
            OnUi(() => _watcher.RemoveTask(file));
            WaitFor(() => _log.Contains("done abcd 137") && !_watcher.IsWorking());

            // The 96 top-up reported after removal never reaches the file, so its progress stays
            // at 4.
            Assert.Equal(4, file.Progress);
        }
    }
}
