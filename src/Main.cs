/*
 * Runs as a Windows service that launches agent executables as hidden child processes on a
 * repeating schedule and writes timestamped lines to a log file. OnStart prepares the tmp folder,
 * clears the state file, reads the version, announces the start through init.exe and then starts a
 * worker thread running DoWork. DoWork calls the three init_ launchers, and each starts a process
 * without waiting for it and disposes it when it exits. OnStop announces the stop, signals
 * StopRequest and joins the worker, so the service finishes stopping only once the loop sees that
 * signal.
 */
using System;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Diagnostics;
using System.Threading;
using System.ComponentModel;

namespace VALRIVIA
{
    public class Main : ServiceBase
    {
        /// <summary>
        /// Created in OnStart and joined in OnStop, so OnStop relies on OnStart having set it.
        /// </summary>
        private Thread Worker;
        /// <summary>
        /// Starts unsignaled and is set by OnStop; DoWork waits on it, and being auto-reset it
        /// releases one wait and then resets.
        /// </summary>
        private AutoResetEvent StopRequest = new AutoResetEvent(false);
        public static string _type = ".net_2";
        /// <summary>
        /// Default used in the start and stop messages, replaced in OnStart by the contents of
        /// etc\version when that file exists.
        /// </summary>
        public static string _version = "1.0.1";
        public static string _cli_exe = @"C:\Program Files\VALRIVIA\Agent\bin\cli.exe";
        public static string _cli_2_exe = @"C:\Program Files\VALRIVIA\Agent\bin\cli-2.0.exe";
        public static string _cli_4_exe = @"C:\Program Files\VALRIVIA\Agent\bin\cli-4.0.exe";
        // -- components
        private System.ComponentModel.IContainer components = null;
        // -- methods //
        public Main()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            //Init Tmp folder
            // The tmp folder must exist before Log_Write runs, because that method appends to a
            // log file inside it.
            if (!Directory.Exists(@"C:\Program Files\VALRIVIA\Agent\tmp\")) Directory.CreateDirectory(@"C:\Program Files\VALRIVIA\Agent\tmp\");
            // An existing state file is emptied rather than deleted, and a missing one is not
            // created.
            if (File.Exists(@"C:\Program Files\VALRIVIA\Agent\tmp\state")) File.WriteAllText(@"C:\Program Files\VALRIVIA\Agent\tmp\state", "");
            if (File.Exists(@"C:\Program Files\VALRIVIA\Agent\etc\version")) _version = File.ReadAllText(@"C:\Program Files\VALRIVIA\Agent\etc\version");

            // A failure in these calls is logged and the worker thread still starts below.
            try
            {
                Send_Msg_to_VALRIVIA("--start", "Starting VALRIVIA Agent Service - Current Version: " + _version);
                Log_Write("Starting VALRIVIA Agent Service [Active Directory agent]");
                Log_Write("Current Version: " + _version);
                Log_Write("");
            }
            catch
            {
                Log_Write("onStart Error..");
            }
            // DoWork takes an object, so this uses the parameterized thread overload and Start
            // passes null.
            Worker = new Thread(DoWork);
            Worker.Start();
        }

        protected override void OnStop()
        {
            try
            {
                Send_Msg_to_VALRIVIA("--stop", "Stopping VALRIVIA Agent Service - Current version: " + _version);
                Log_Write("Stopping VALRIVIA Agent Service [Active Directory agent]");
            }
            catch
            {
                Log_Write("onStop Error..");
            }
            // Set before Join so DoWork's WaitOne returns true and the thread returns; the signal
            // is checked only at the top of each pass, so Join can wait through the rest of a
            // pass, including its sleep.
            StopRequest.Set();
            Worker.Join();
        }

        private void DoWork(object arg)
        {
            // Each launcher runs once right away, before the first wait.
            init_Users("");
            init_Inventory();
            init_Core();
            int cnt = 0;
            int inv_cnt = 0;
            int core_cnt = 0;
            for (; ; )
            {
                // Each pass waits up to 10 s for the stop signal and then sleeps 10 s more, so a
                // pass takes about 20 s plus launch time.
                if (StopRequest.WaitOne(10 * 1000)) return; // Ends this thread. :-/

                // core_cnt first reaches 6 on the seventh pass and restarts from 0, so core.exe is
                // relaunched every 6 passes, about every 2 minutes; the same scheme sends 'reload'
                // every 30 passes (about 10 minutes) and runs env.exe every 360 passes (about 2
                // hours).
                if (core_cnt == 6)
                {
                    core_cnt = 0;
                    init_Core();
                }

                // On the other 29 of every 30 passes cli.exe gets empty arguments, so it is
                // started on every pass.
                if (cnt == 30)
                {
                    cnt = 0;
                    init_Users("reload");
                }
                else
                {
                    init_Users("");
                }
                if (inv_cnt == 360)
                {
                    inv_cnt = 0;
                    init_Inventory();
                }

                cnt++;
                inv_cnt++;
                core_cnt++;
                Thread.Sleep(10 * 1000);
            }
        }

        public static void init_Users(string _arg)
        {

            try
            {
                // If cli.exe is missing, cli-2.0.exe is copied into its place. File.Copy throws if
                // that source is also missing, and the catch below logs it.
                if (!File.Exists(_cli_exe))
                {
                    File.Copy(_cli_2_exe, _cli_exe);
                }

                ProcessStartInfo startInfo = new ProcessStartInfo();
                startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                startInfo.RedirectStandardOutput = true;
                startInfo.UseShellExecute = false;
                // The plain and 'reload' calls run this same executable and differ only in
                // arguments.
                startInfo.FileName = _cli_exe;
                startInfo.Arguments = _arg;

                Process process = new Process();
                process.StartInfo = startInfo;
                process.EnableRaisingEvents = true;
                // EnableRaisingEvents must be true for Exited to fire; the handler disposes the
                // Process object once the child exits, and the method returns without waiting.
                process.Exited += (sender, e) => process.Dispose();
                process.Start();
            }
            catch
            {
                Log_Write("init_Users Error..");
            }
        }

        public static void init_Inventory()
        {
            try
            {
                ProcessStartInfo startInfo = new ProcessStartInfo();
                startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                startInfo.RedirectStandardOutput = false;
                startInfo.UseShellExecute = false;
                startInfo.FileName = @"C:\Program Files\VALRIVIA\Agent\sbin\env.exe";

                Process process = new Process();
                process.StartInfo = startInfo;
                process.EnableRaisingEvents = true;
                process.Exited += (sender, e) => process.Dispose();
                process.Start();
            }
            catch
            {
                Log_Write("init_Inventory Error..");
            }
        }

        public static void init_Core()
        {
            Log_Write("Core func running..");
            try
            {
                ProcessStartInfo startInfo = new ProcessStartInfo();
                startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                startInfo.RedirectStandardOutput = true;
                startInfo.UseShellExecute = false;
                startInfo.FileName = @"C:\Program Files\VALRIVIA\Agent\sbin\core.exe";
                startInfo.Arguments = "";  

                Process process = new Process();
                process.StartInfo = startInfo;
                process.EnableRaisingEvents = true;
                process.Exited += (sender, e) => process.Dispose();
                process.Start();
            }
            catch
            {
                Log_Write("init_Core Error..");
            }
        }

        /// <summary>
        /// Opens the file, appends one 'yyyy-MM-dd HH:mm:ss -- message' line and closes it on each
        /// call, so every entry is written at once; there is no try here, so an open or write
        /// failure propagates to the caller.
        /// </summary>
        public static void Log_Write(string log)
        {
            System.IO.StreamWriter file = File.AppendText(@"C:\Program Files\VALRIVIA\Agent\tmp\log");
            string _time = String.Format("{0:yyyy-MM-dd HH:mm:ss}", DateTime.Now);
            file.WriteLine(_time + " -- " + log);
            file.Close();
        }

        /// <summary>
        /// Starts init.exe and returns 0 at once without waiting for a result; exceptions are not
        /// caught here, so OnStart and OnStop use their own catch blocks.
        /// </summary>
        public static int Send_Msg_to_VALRIVIA(string proc, string msg)
        {
            // Spaces become '#' so the message reaches init.exe as one argument, e.g. 'Stopping
            // VALRIVIA' becomes '--message=Stopping#VALRIVIA'.
            string arguments = "--send ad " + proc + " --message=" + msg.Replace(" ", "#") + " \n";
            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.WindowStyle = ProcessWindowStyle.Hidden;
            startInfo.RedirectStandardOutput = true;
            startInfo.UseShellExecute = false;
            startInfo.FileName = @"C:\Program Files\VALRIVIA\Agent\sbin\init.exe";
            startInfo.Arguments = arguments;

            Process process = new Process();
            process.StartInfo = startInfo;
            process.EnableRaisingEvents = true;
            process.Exited += (sender, e) => process.Dispose();
            process.Start();
            return 0;
        }
        
        // -- stuff //
        protected override void Dispose(bool disposing)
        {
            // The container is released only on explicit disposal, before the base service
            // cleanup.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Called from the constructor; creates the container that Dispose releases and sets the
        /// service name.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            ServiceName = "Service1";
        }
    }
}
