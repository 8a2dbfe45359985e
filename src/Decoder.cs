using System;
using System.IO;

namespace Lossless_Audio_Checker {
    /// <summary>
    /// One embedded program that a queued file is run through: Source names its resource, Exe is
    /// where it was extracted, and Args, where {0} is the file to check, are its arguments.
    /// </summary>
    public class Decoder {
        // One path for the whole run: the FLAC pass writes it, the WAV pass reads and deletes it.
        static readonly String _waveFileTempPath = Path.GetTempPath() + Guid.NewGuid().ToString() + ".wav";

        String _exe;
        String _source;
        String _args;
        int _validExitCode;

        public static String WAVEFileTempPath {
            get { return _waveFileTempPath; }
        }

        public String Exe {
            get { return _exe; }
            set { _exe = value; }
        }

        public String Source {
            get { return _source; }
            set { _source = value; }
        }

        public String Args {
            get { return _args; }
            set { _args = value; }
        }

        public int ValidExitCode {
            get { return _validExitCode; }
            set { _validExitCode = value; }
        }
    }
}
