/*
 * Runs one executable from the application's base directory as a hidden child process with
 * redirected output. Each non-empty stdout or stderr line is passed on through OutputReceived, and
 * ProcessStarted and ProcessStopped mark the start and end of the process. Calling Start while a
 * process is running returns true without launching another. Output and exit events come from the
 * Process class's own threads, so subscribers must marshal as needed. Stop kills the process,
 * waits for it, disposes it and clears it, so a later Start creates a fresh process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace NodePass
{
    public class ProcessManager
    {
        public event EventHandler? ProcessStarted;
        public event EventHandler? ProcessStopped;
        public event EventHandler<string>? OutputReceived;

        private Process? _process;
        private readonly string _executablePath;
        private readonly string _arguments;

        /// <summary>
        /// False before the first start and after Stop has cleared the process.
        /// </summary>
        public bool IsRunning => _process != null && !_process.HasExited;

        public ProcessManager(string executableName, string? arguments = "")
        {
            // The executable is resolved against AppContext.BaseDirectory. Null arguments become
            // an empty string.
            _executablePath = Path.Combine(AppContext.BaseDirectory, executableName);
            _arguments = arguments ?? string.Empty;
        }

        public bool Start()
        {
            if (IsRunning)
            {
                return true;
            }

            try
            {
                if (!File.Exists(_executablePath))
                {
                    throw new FileNotFoundException($"Missing executable: {_executablePath}");
                }

                // UseShellExecute must be false for redirection, and EnableRaisingEvents is needed
                // for Exited to fire. The working directory is the executable's folder.
                _process = new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        FileName = _executablePath,
                        Arguments = _arguments,
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        CreateNoWindow = true,
                        WorkingDirectory = Path.GetDirectoryName(_executablePath)!
                    },
                    EnableRaisingEvents = true
                };

                // Raised once per process, whether it exits by itself or is killed by Stop.
                _process.Exited += (sender, e) =>
                {
                    ProcessStopped?.Invoke(this, EventArgs.Empty);
                };
                // Lines from stderr and stdout go to the same event. Empty lines and the null that
                // marks end of stream are dropped.
                _process.ErrorDataReceived += (sender, e) =>
                {
                    if (!string.IsNullOrEmpty(e.Data))
                    {
                        OutputReceived?.Invoke(this, e.Data);
                    }
                };
                _process.OutputDataReceived += (sender, e) =>
                {
                    if(!string.IsNullOrEmpty(e.Data))
                    {
                        OutputReceived?.Invoke(this, e.Data);
                    }
                };

                // Asynchronous line reading begins only after a successful start. ProcessStarted
                // is raised on the caller's thread before Start returns.
                var started = _process.Start();

                if (started)
                {
                    _process.BeginOutputReadLine();
                    _process.BeginErrorReadLine();

                    ProcessStarted?.Invoke(this, EventArgs.Empty);
                }

                return started;
            }
            catch (Exception ex)
            {
                // Every failure, including a missing file, comes out as one Exception with this
                // message prefix and the original error as InnerException.
                throw new Exception($"Unable to start process: {ex.Message}", ex);
            }
        }

        public async Task Stop()
        {
            // Does nothing if the process was never started or has already exited. ProcessStopped
            // is raised by the Exited handler once the killed process has exited.
            if (_process != null && !_process.HasExited)
            {
                try
                {
                    _process.Kill();
                    // Waits until the killed process has actually exited before it is disposed.
                    await _process.WaitForExitAsync();
                }
                finally
                {
                    // The finally block runs even if Kill throws, so the handle is released.
                    _process?.Dispose();
                    _process = null;
                }
            }
        }
    }
}
