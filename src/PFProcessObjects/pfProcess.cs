/*
 * Runs an external program with settings copied from the public properties, then records its
 * output, exit code and run time. Callers set the properties, call Run once, and then read
 * ProcessMessages, ProcessExitCode and ElapsedTime. Run starts the program and, for each
 * redirected stream, a thread that reads it. It then checks the program about once a second until
 * it exits. It kills the program if it runs past MaxProcessRunSeconds, or, when
 * CheckIfProcessWaitingForInput is set, if one of its threads is waiting on an LpcReply.
 * PFProcessWindowStyle mirrors the framework's window styles so the setting can be cast straight
 * across.
 */
using System;
using System.Text;
using System.Diagnostics;

namespace PFProcessObjects
{
    public class PFProcess
    {
        #region Fields
        private bool _useShellExecute = false;
        private bool _redirectStandardOutput = false;
        private bool _redirectStandardError = false;
        private bool _redirectStandardInput = false;
        private bool _checkIfProcessWaitingForInput = false;

        private StringBuilder _msg = new StringBuilder();

        /// <summary>
        /// One Process object belongs to this instance for its whole life; Run overwrites its
        /// StartInfo from the fields before starting it.
        /// </summary>
        private Process oProcess = new Process();

        private string _workingDirectory = string.Empty;
        private string _executableToRun = string.Empty;
        private string _arguments = string.Empty;
        private bool _createNoWindow = true;
        private PFProcessWindowStyle _windowStyle = PFProcessWindowStyle.Hidden;

        private string _processMessages = string.Empty;
        /// <summary>
        /// These result fields keep -1 and TimeSpan.MinValue until Run reaches its end, so they
        /// also show whether a run has completed.
        /// </summary>
        private int _processExitCode = -1;
        private TimeSpan _elapsedTime = TimeSpan.MinValue;
        /// <summary>
        /// Run converts this to milliseconds and applies the limit only when the result is greater
        /// than zero, so zero or a negative value means no time limit.
        /// </summary>
        private int _maxProcessRunSeconds = 60;

        #endregion

        #region Constructors

        public PFProcess() { }

        #endregion

        #region Properties

        public string WorkingDirectory
        {
            get { return _workingDirectory; }
            set { _workingDirectory = value; }
        }

        public string ExecutableToRun
        {
            get { return _executableToRun; }
            set { _executableToRun = value; }
        }

        public string Arguments
        {
            get { return _arguments; }
            set { _arguments = value; }
        }

        public bool CreateNoWindow
        {
            get { return _createNoWindow; }
            set { _createNoWindow = value; }
        }

        public PFProcessWindowStyle WindowStyle
        {
            get { return _windowStyle; }
            set { _windowStyle = value; }
        }

        public bool UseShellExecute
        {
            get { return _useShellExecute; }
            set { _useShellExecute = value; }
        }

        public bool RedirectStandardOutput
        {
            get { return _redirectStandardOutput; }
            set { _redirectStandardOutput = value; }
        }

        public bool RedirectStandardError
        {
            get { return _redirectStandardError; }
            set { _redirectStandardError = value; }
        }

        public bool RedirectStandardInput
        {
            get { return _redirectStandardInput; }
            set { _redirectStandardInput = value; }
        }

        public string ProcessMessages
        {
            get { return _processMessages; }
            set { _processMessages = value; }
        }

        public int ProcessExitCode
        {
            get { return _processExitCode; }
            set { _processExitCode = value; }
        }

        public TimeSpan ElapsedTime
        {
            get { return _elapsedTime; }
            set { _elapsedTime = value; }
        }

        public bool CheckIfProcessWaitingForInput
        {
            get { return _checkIfProcessWaitingForInput; }
            set { _checkIfProcessWaitingForInput = value; }
        }

        public int MaxProcessRunSeconds
        {
            get { return _maxProcessRunSeconds; }
            set { _maxProcessRunSeconds = value; }
        }

        #endregion

        #region Methods

        public void Run()
        {
            // With the default of 60 seconds this gives 60000, which the timeout message later
            // prints as "60,000 ms".
            int maxRunMilliseconds = 1000 * _maxProcessRunSeconds;
            DateTime startTime = DateTime.MinValue;
            DateTime now = DateTime.MinValue;
            TimeSpan deltaTime = TimeSpan.MinValue;

            bool hasProcessRunTooLong = false;
            bool isWaitingForInput = false;


            oProcess.StartInfo.WorkingDirectory = this._workingDirectory;
            oProcess.StartInfo.FileName = this._executableToRun;
            oProcess.StartInfo.Arguments = this._arguments;
            oProcess.StartInfo.CreateNoWindow = this._createNoWindow;
            // This cast works because every PFProcessWindowStyle member is defined with the value
            // of the matching ProcessWindowStyle member.
            oProcess.StartInfo.WindowStyle = (ProcessWindowStyle)this._windowStyle;
            // Process.Start throws if any of the three redirect flags is set while UseShellExecute
            // is true, so redirection needs UseShellExecute left false.
            oProcess.StartInfo.UseShellExecute = this._useShellExecute;
            oProcess.StartInfo.RedirectStandardOutput = this._redirectStandardOutput;
            oProcess.StartInfo.RedirectStandardError = this._redirectStandardError;
            oProcess.StartInfo.RedirectStandardInput = this._redirectStandardInput;

            oProcess.Start();

            string stdOutText = string.Empty;
            string stdErrText = string.Empty;
            System.Threading.Thread outReader = null;
            System.Threading.Thread errReader = null;
            // The reader threads are started before the wait loop so output is drained while the
            // program runs; each lambda writes its text into a local that is read only after Join.
            if (this._redirectStandardOutput)
            {
                outReader = new System.Threading.Thread(() => { stdOutText = oProcess.StandardOutput.ReadToEnd(); });
                outReader.Start();
            }
            if (this._redirectStandardError)
            {
                errReader = new System.Threading.Thread(() => { stdErrText = oProcess.StandardError.ReadToEnd(); });
                errReader.Start();
            }
            
            // Both the timeout check and the final ElapsedTime are measured from this moment,
            // after the program and reader threads have started.
            startTime = DateTime.Now;
      
            // Must wait a bit for threads to launch before checking their state
            System.Threading.Thread.Sleep(1000);

            // Each pass runs the optional stall check and the timeout check, then sleeps one
            // second. Together with the initial sleep, a kill can land up to about a second after
            // its trigger, and the loop exits only once HasExited reports true.
            while (!oProcess.HasExited)
            {
                now = DateTime.Now;
                deltaTime = now.Subtract(startTime);

                if (this._checkIfProcessWaitingForInput)
                {
                    foreach (ProcessThread pt in oProcess.Threads)
                    {
                        // HasExited is checked again for each thread so that the kill is skipped
                        // once the process is seen to have ended. Any thread that is in a Wait
                        // state with reason LpcReply counts as stalled on input.
                        if (!oProcess.HasExited && pt.ThreadState == ThreadState.Wait && pt.WaitReason == ThreadWaitReason.LpcReply)
                        {
                            oProcess.Kill();
                            isWaitingForInput = true;
                        }
                    }
                }


                // Example: with a limit of 60000 ms, the first pass on which deltaTime exceeds
                // 60000 kills the program, and the flag adds the timeout note to the messages.
                if (deltaTime.TotalMilliseconds > maxRunMilliseconds && maxRunMilliseconds > 0)
                {
                    oProcess.Kill();
                    hasProcessRunTooLong = true;
                }
                // Check if process has finshed every 1000 milliseconds
                System.Threading.Thread.Sleep(1000);
            }


            // Streams are read on separate threads while the program runs, so a program that
            // fills a redirected pipe does not block on it.
            _msg.Length = 0;
            // Messages are built in a fixed order: the timeout note, the stall note, standard
            // output followed by a space, and then standard error. Whatever is not enabled is left
            // out.
            if (hasProcessRunTooLong)
            {
                _msg.Append("Process terminated after exceeding maximum allowed runtime. ");
                _msg.Append("Max runtime: ");
                _msg.Append(maxRunMilliseconds.ToString("#,##0 ms"));
                _msg.Append(System.Environment.NewLine);
            }

            if (isWaitingForInput)
            {
                _msg.Append("Process terminated after stalling while waiting for external input. ");
                _msg.Append(System.Environment.NewLine);
            }

            if (this._redirectStandardOutput)
            {
                // Join blocks until ReadToEnd returns, which happens when the program's output
                // stream closes, so stdOutText is complete before it is appended.
                outReader.Join();
                _msg.Append(stdOutText);
                _msg.Append(" ");
            }

            if (this._redirectStandardError)
            {
                errReader.Join();
                _msg.Append(stdErrText);
            }

            this._processMessages = _msg.ToString();
            // ExitCode can only be read after the process has exited; WaitForExit makes sure of
            // that before the value is stored.
            oProcess.WaitForExit();
            this._processExitCode = oProcess.ExitCode;
            now = DateTime.Now;

            // This covers the run from startTime through the polling and reader joins, so it
            // includes the one-second sleeps. Even a program that ends at once shows about a
            // second or more.
            deltaTime = now.Subtract(startTime);
            _elapsedTime = deltaTime;

        }
        #endregion

        #region Events
        #endregion

        #region Delegates
        #endregion
    }

    public enum PFProcessWindowStyle
    {
        Hidden = System.Diagnostics.ProcessWindowStyle.Hidden,
        Normal = System.Diagnostics.ProcessWindowStyle.Normal,
        Maximized = System.Diagnostics.ProcessWindowStyle.Maximized,
        Minimized = System.Diagnostics.ProcessWindowStyle.Minimized

    }
}
