/*
 * Runs the entries of a collection owned by the caller one at a time, in list order, through a
 * single reused Process. At each stage it calls back to the owner: OnTaskStart configures the
 * process, OnTaskDo drives it on a thread-pool task, OnTaskEnd follows, and other callbacks report
 * progress and pause state. _nextTaskIndex marks the next entry and _currentTask, default(T) when
 * idle, marks the running one. Adding, removing, clearing, pausing and cancelling all adjust these
 * two fields, so the collection has to be changed through this class.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Text;
using System.Threading.Tasks;

namespace Lossless_Audio_Checker {
    public class TaskWatcher<T> : IDisposable {
        public delegate void OnProgressEmpty();
        public delegate void OnProgressNonEmpty(int progress, T currentTask, int nbTasks, bool paused);
        public delegate void OnTaskDo(T task, Process process, IProgress<int> safeProgress);
        public delegate void OnTaskEnd(T task);
        public delegate void OnTaskPause(T task, bool paused);
        public delegate void OnTaskProgress(T task, int percent);
        public delegate void OnTaskStart(T task, Process process);

        private bool _paused;
        private int _nextTaskIndex;
        private T _currentTask;
        private Collection<T> _tasks;
        private Process _process;
        private OnProgressEmpty _onProgressEmpty;
        private OnProgressNonEmpty _onProgressNonEmpty;
        private OnTaskStart _onTaskStart;
        private OnTaskDo _onTaskDo;
        private OnTaskProgress _onTaskProgress;
        private OnTaskPause _onTaskPause;
        private OnTaskEnd _onTaskEnd;
        private IProgress<int> _safeProgress;
        private Task _taskToWaitOnCancel;

        private bool _disposed = false;

        public TaskWatcher(
            Collection<T> tasks,
            OnProgressEmpty onProgressEmpty,
            OnProgressNonEmpty onProgressNonEmpty,
            OnTaskStart onTaskStart,
            OnTaskDo onTaskDo,
            OnTaskProgress onTaskProgress,
            OnTaskPause onTaskPause,
            OnTaskEnd onTaskEnd
        ) {
            _paused = false;
            _nextTaskIndex = 0;
            _currentTask = default(T);
            _tasks = tasks;
            _process = new Process();
            _process.StartInfo.UseShellExecute = false;
            _process.StartInfo.CreateNoWindow = true;
            _process.StartInfo.RedirectStandardOutput = true;
            _process.StartInfo.StandardOutputEncoding = Encoding.UTF8;
            _onProgressEmpty = onProgressEmpty;
            _onProgressNonEmpty = onProgressNonEmpty;
            _onTaskStart = onTaskStart;
            _onTaskDo = onTaskDo;
            _onTaskProgress = onTaskProgress;
            _onTaskPause = onTaskPause;
            _onTaskEnd = onTaskEnd;
            _disposed = false;

            // Progress<int> posts reports to the context that built the watcher; reports for an
            // entry that has since been removed are dropped.
            _safeProgress = new Progress<int>((int percent) => {
                if (_tasks.Contains(_currentTask)) {
                    _onTaskProgress(_currentTask, percent);
                    UpdateProgressWhenNonEmpty();
                }
            });
        }

        private void KillProcess() {
            try {
                _process.Kill();
            } catch (Exception) {
                // Ignore the error if it has already ended
            }
        }

        /// <summary>
        /// The index is advanced before the run, so RemoveTask and ReDoTaskRightNow can adjust it
        /// meanwhile. OnTaskEnd runs only if the entry is still listed; then the next entry starts
        /// unless the watcher is paused or the index has reached the count.
        /// </summary>
        private async void DoNextTaskAsync() {
            _currentTask = _tasks[_nextTaskIndex++];
            _onTaskStart(_currentTask, _process);

            _process.Start();
            // The task is kept so CancelTasks can wait for the handler to finish.
            _taskToWaitOnCancel = Task.Factory.StartNew(() => _onTaskDo(_currentTask, _process, _safeProgress));
            await _taskToWaitOnCancel;

            if (_tasks.Contains(_currentTask)) {
                _onTaskEnd(_currentTask);
            }

            if (!_paused && _nextTaskIndex != _tasks.Count) {
                DoNextTaskAsync();
            } else {
                _currentTask = default(T);
            }
        }

        public void AddTask(T task) {
            _tasks.Add(task);

            UpdateProgressWhenNonEmpty();
            // While a run is under way, the running loop reaches the new entry by itself.
            if (!_paused && !IsWorking()) {
                DoNextTaskAsync();
            }
        }

        public void ReDoTaskRightNow() {
            // Called from OnTaskEnd, before the loop decides whether to continue, so that the same
            // entry runs again.
            --_nextTaskIndex;
        }

        /// <summary>
        /// Removing an entry below the index moves the index down one. If it was the running entry,
        /// which then sits exactly at the index, its process is killed and OnTaskEnd is skipped
        /// because the entry is gone. Example: entry 2 runs with index 3; removing it sets the
        /// index to 2, the following entry's new position.
        /// </summary>
        public void RemoveTask(T task) {
            int removedTaskIndex = _tasks.IndexOf(task);
            if (removedTaskIndex < _nextTaskIndex) {
                --_nextTaskIndex;
                if (removedTaskIndex == _nextTaskIndex && IsWorking()) {
                    KillProcess();
                }
            }
            _tasks.RemoveAt(removedTaskIndex);

            UpdateProgress();
        }

        /// <summary>
        /// With the index and count both zero, the interrupted loop stops once its handler returns.
        /// </summary>
        public void ClearTasks() {
            _nextTaskIndex = 0;
            if (IsWorking()) {
                KillProcess();
            }
            _tasks.Clear();

            _onProgressEmpty();
        }

        public void CancelTasks() {
            // Paused, so no further task starts once the killed one returns.
            _paused = true;
            if (IsWorking()) {
                KillProcess();
                _taskToWaitOnCancel.Wait();
            }
        }

        public void PauseTasks() {
            _paused = true;
            if (IsWorking()) {
                // The running entry stays suspended until ResumeTasks; _paused stops the loop from
                // starting another.
                _process.SuspendProcess();

                _onTaskPause(_currentTask, true);
            }
            UpdateProgress();
        }

        public void ResumeTasks() {
            _paused = false;
            if (IsWorking()) {
                _process.ResumeProcess();

                _onTaskPause(_currentTask, false);
            } else if (_nextTaskIndex != _tasks.Count) {
                DoNextTaskAsync();
            }
            UpdateProgress();
        }

        public bool IsWorking() {
            // _currentTask is set when an entry starts and reset to default(T) when the loop
            // stops.
            return !EqualityComparer<T>.Default.Equals(_currentTask, default(T));
        }

        public bool Paused { get { return _paused; } }

        private void UpdateProgressWhenNonEmpty() {
            _onProgressNonEmpty(_nextTaskIndex, _currentTask, _tasks.Count, _paused);
        }

        private void UpdateProgress() {
            if (_tasks.Count == 0) {
                _onProgressEmpty();
            } else {
                UpdateProgressWhenNonEmpty();
            }
        }

        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        
        ~TaskWatcher() {
            Dispose(false);
        }

        /// <summary>
        /// The shared process is disposed only on an explicit Dispose.
        /// </summary>
        protected virtual void Dispose(bool disposing) {
            if (!_disposed) {
                if (disposing) {
                    _process.Dispose();
                }

                _disposed = true;
            }
        }
    }
}
