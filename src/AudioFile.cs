/*
 * Holds one list entry. It keeps the decoder in use, the path that decoder is fed, the original
 * path that is shown and logged, and the displayed check state. Each state setter raises
 * PropertyChanged with its own property name through CallerMemberName, so bound views refresh.
 */
using System;
using System.ComponentModel;

namespace Lossless_Audio_Checker {
    public class AudioFile : INotifyPropertyChanged {
        Decoder _decoder;
        String _fileToCheck;
        String _file;

        String _result;
        bool _inProgress;
        int _progress;
        bool _progressPaused;
        bool _progressIndeterminate;
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// FileToCheck and File start equal; only FileToCheck can later be pointed at another file.
        /// </summary>
        public AudioFile(Decoder decoder, String file) {
            _decoder = decoder;
            _fileToCheck = file;
            _file = file;

            _result = "";
            _inProgress = false;
            _progress = 0;
            _progressPaused = false;
            _progressIndeterminate = false;
        }

        /// <summary>
        /// Decoder and FileToCheck raise no change notification when set.
        /// </summary>
        public Decoder Decoder {
            get { return _decoder; }
            set { _decoder = value; }
        }

        public String FileToCheck {
            get { return _fileToCheck; }
            set { _fileToCheck = value; }
        }

        public String File {
            get { return _file; }
        }

        /// <summary>
        /// Notifies on every assignment, even when the value is unchanged.
        /// </summary>
        void SetProperty<T>(ref T storage, T value, [System.Runtime.CompilerServices.CallerMemberName] String propertyName = null) {
            storage = value;

            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public String Result {
            get { return _result; }
            set {
                // A result marks the check finished, so two notifications follow: Result, then
                // InProgress.
                SetProperty(ref _result, value);
                InProgress = false;
            }
        }
        
        public bool InProgress {
            get { return _inProgress; }
            set { SetProperty(ref _inProgress, value); }
        }
        
        public int Progress {
            get { return _progress; }
            set { SetProperty(ref _progress, value); }
        }

        public bool ProgressPaused {
            get { return _progressPaused; }
            set { SetProperty(ref _progressPaused, value); }
        }

        public bool ProgressIndeterminate {
            get { return _progressIndeterminate; }
            set { SetProperty(ref _progressIndeterminate, value); }
        }
    }
}
