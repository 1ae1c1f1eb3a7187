/*
 * Runs SilentLoop.exe under mono and drives it from outside: its standard error is logged and
 * watched for the looping PlaySound call, and lines are sent to it over a named pipe to check
 * which line makes it exit. A second test holds the named mutex itself and runs the program's
 * entry point in this process, expecting it to return promptly.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Reflection;
using System.Threading;
using Xunit;

namespace SilentLoop.Tests
{
    public class SilentLoopTests
    {
        // The helper's own output folder, where silent.wav and libwinmm.so lie beside it.
        private static readonly string OutputFolder = AppDomain.CurrentDomain.BaseDirectory
            .Replace(Path.Combine("tests", "bin"), Path.Combine("src", "bin"));

        /// <summary>
        /// Each call opens a fresh connection for one line; Connect throws TimeoutException if no
        /// pipe server appears within 10 seconds.
        /// </summary>
        private static void Send(string line)
        {
            using (var client = new NamedPipeClientStream(".", "WhiteClothCapture_SilentLoopPipe", PipeDirection.Out))
            {
                client.Connect(10000);
                // Disposing the writer flushes the line before the pipe closes.
                using (var writer = new StreamWriter(client))
                    writer.WriteLine(line);
            }
        }

        [Fact]
        public void StartsLoopingAndStopsOnExitAfterAWrongLine()
        {
            var log = new StringWriter();
            var started = new ManualResetEventSlim();
            var info = new ProcessStartInfo("mono", "SilentLoop.exe")
            {
                WorkingDirectory = OutputFolder,
                UseShellExecute = false,
                RedirectStandardError = true,
            };
            using (var process = new Process { StartInfo = info })
            {
                process.ErrorDataReceived += (_, e) =>
                {
                    log.WriteLine(e.Data);
                    // Only this exact line signals that looping began; every line is still logged.
                    if (e.Data == "PlaySound(silent.wav, 0x20009) -> TRUE")
                        started.Set();
                };
                process.Start();
                process.BeginErrorReadLine();
                try
                {
                    // The collected log becomes the failure message, so a timeout shows what the
                    // program printed.
                    Assert.True(started.Wait(30000), log.ToString());

                    Send("exit");
                    // False means the process was still running 2 seconds after the lowercase
                    // line.
                    Assert.False(process.WaitForExit(2000));

                    Send("EXIT");
                    Assert.True(process.WaitForExit(10000));
                    // The untimed wait also drains what is left of standard error.
                    process.WaitForExit();
                    Assert.Contains("PlaySound(NULL, 0x1) -> TRUE", log.ToString());
                }
                finally
                {
                    if (!process.HasExited)
                        process.Kill();
                }
            }
        }

        [Fact]
        public void MainReturnsWhileTheMutexIsHeld()
        {
            // Mono's named mutexes are process-local, so the check is shown in this process.
            using (var mutex = new Mutex(true, "WhiteClothCapture_SilentLoopMutex"))
            {
                var program = Assembly.LoadFrom(Path.Combine(OutputFolder, "SilentLoop.exe"));
                // Join returns false if Main blocks past 5 seconds, and the background flag keeps
                // such a thread from holding the test host open.
                var main = new Thread(() => program.EntryPoint.Invoke(null, null)) { IsBackground = true };
                main.Start();
                Assert.True(main.Join(5000));
            }
        }
    }
}
