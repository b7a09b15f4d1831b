using System.Diagnostics;
using System.IO;

namespace PELTELOR.ElreVia.Utilities
{
    /// <summary>
    /// Starts a program with its standard input and output as anonymous pipes
    /// </summary>
    public class SimpleAnonPipeIPCClient
    {
        private readonly Process _process;
        private readonly BinaryReader _reader;
        private readonly BinaryWriter _writer;

        /// <param name="traceErrors">trace what the program writes to its error output</param>
        /// <param name="logTrace">trace the program's start</param>
        public SimpleAnonPipeIPCClient(string file, bool traceErrors, bool logTrace)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo(file)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = traceErrors
            };
            _process = Process.Start(startInfo);
            if (traceErrors)
            {
                _process.ErrorDataReceived += (sender, e) =>
                {
                    if (e.Data != null)
                    {
                        Trace.WriteLine(file + ": " + e.Data);
                    }
                };
                _process.BeginErrorReadLine();
            }
            if (logTrace)
            {
                Trace.WriteLine("Started " + file + " as process " + _process.Id);
            }
            _reader = new BinaryReader(_process.StandardOutput.BaseStream);
            _writer = new BinaryWriter(_process.StandardInput.BaseStream);
        }

        public Process Process { get { return _process; } }

        /// <summary>Reads the program's output</summary>
        public BinaryReader Reader { get { return _reader; } }

        /// <summary>Writes the program's input</summary>
        public BinaryWriter Writer { get { return _writer; } }
    }
}
