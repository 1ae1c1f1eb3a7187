/*
 * Keeps a WAV file looping through the Windows sound API from one invisible instance until another
 * process sends "EXIT" over a named pipe. Main takes a named mutex so a second launch quits,
 * starts the pipe listener on a worker thread, then runs a hidden form whose Load handler starts
 * playback. While playing, a timer reissues the same looped play call on an interval. On EXIT the
 * listener stops the timer and sound, then closes the form on its own thread, which ends
 * Application.Run.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Threading;

namespace SilentLoop
{
    static class Program
    {
        [DllImport("winmm.dll", SetLastError = true)]
        private static extern bool PlaySound(string pszSound, IntPtr hmod, uint fdwSound);
        
        /// <summary>
        /// SND_FILENAME reads the string as a file path, SND_ASYNC returns at once, and SND_LOOP
        /// repeats the sound until it is stopped.
        /// </summary>
        private const uint SND_ASYNC = 0x0001;
        private const uint SND_LOOP = 0x0008;
        private const uint SND_FILENAME = 0x00020000;

        /// <summary>
        /// Used as both the first delay and the repeat period of the refresh timer.
        /// </summary>
        private const int LOOP_REFRESH_INTERVAL_SECONDS = 300; // 5 minutes

        /// <summary>
        /// Kept in a static field so the name stays held for the life of the process.
        /// </summary>
        private static Mutex mutex;
        private static System.Threading.Timer loopRefreshTimer;
        private static string currentWavPath;

        [STAThread]
        static void Main()
        {
            bool createdNew;
            // createdNew is false when another process already created this name, so this launch
            // ends at once.
            mutex = new Mutex(true, "WhiteClothCapture_SilentLoopMutex", out createdNew);
            if (!createdNew)
                return;

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            var form = new HiddenForm();
            // WaitForConnection blocks, so the listener must run off the UI thread.
            System.Threading.Tasks.Task.Run(() => WaitForExitSignal(form));
            Application.Run(form);
        }

        public static void StartLoop(string wavPath)
        {
            // Stored so the timer callback replays the path given here.
            currentWavPath = wavPath;
            // Start playing the WAV file asynchronously
            PlaySound(wavPath, IntPtr.Zero, SND_FILENAME | SND_ASYNC | SND_LOOP);

            // Set timer to restart the sound at regular intervals to prevent timeout
            loopRefreshTimer = new System.Threading.Timer(_ => 
            {
                PlaySound(currentWavPath, IntPtr.Zero, SND_FILENAME | SND_ASYNC | SND_LOOP);
            }, null, TimeSpan.FromSeconds(LOOP_REFRESH_INTERVAL_SECONDS), TimeSpan.FromSeconds(LOOP_REFRESH_INTERVAL_SECONDS));
        }

        public static void StopLoop()
        {
            // The null check lets StopLoop run even when no loop was started.
            if (loopRefreshTimer != null)
            {
                loopRefreshTimer.Dispose();
                loopRefreshTimer = null;
            }
            // A null sound name stops whatever sound is currently playing.
            PlaySound(null, IntPtr.Zero, SND_ASYNC);
        }

        private static void WaitForExitSignal(Form form)
        {
            while (true)
            {
                using (var pipeServer = new System.IO.Pipes.NamedPipeServerStream("WhiteClothCapture_SilentLoopPipe", System.IO.Pipes.PipeDirection.In))
                {
                    // One connection per server instance; after a line other than "EXIT" the loop
                    // waits for the next caller on the same pipe name.
                    pipeServer.WaitForConnection();
                    using (StreamReader reader = new StreamReader(pipeServer))
                    {
                        string message = reader.ReadLine();
                        if (message == "EXIT")
                        {
                            StopLoop();
                            // Invoke runs Close on the form's owning thread; closing the main form
                            // ends Application.Run.
                            form.Invoke(new Action(() => form.Close()));
                            return;
                        }
                    }
                }
            }
        }
    }

    public class HiddenForm : Form
    {
        private const int WS_EX_TOOLWINDOW = 0x80;

        public HiddenForm()
        {
            this.ShowInTaskbar = false;
            this.FormBorderStyle = FormBorderStyle.None;
            this.Opacity = 0; // Borderless and out of the taskbar is not enough; this hides the window.
            this.Load += HiddenForm_Load;
        }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                // The tool-window style also keeps the window out of the Alt+Tab list.
                cp.ExStyle |= WS_EX_TOOLWINDOW;
                return cp;
            }
        }

        private void HiddenForm_Load(object sender, EventArgs e)
        {
            // A relative path resolves against the current working directory.
            Program.StartLoop("silent.wav");
        }
    }
}
