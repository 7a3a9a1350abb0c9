/*
 * Runs UploadEx.exe under mono as a child process with an upload URL, a file path and two ids,
 * then checks the one SendMessage line on its standard output, whose third number is -2, -1 or 1
 * by case. Start sets or clears USER32_WINDOW, which decides whether the main window is found. Run
 * waits for the exit and collects both outputs. FreeUrl gives a loopback URL whose port is free
 * until a test binds it. Failure cases use no server or a hand-driven HttpListener, and the
 * success case runs UploadServer.exe and compares the stored bytes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

namespace UploadEx.Tests
{
    /// <summary>
    /// Runs UploadEx.exe as the main window starts it, with the User32 stand-in beside it.
    /// </summary>
    public class ProgramTests
    {
        const string MainWindowTitle = "校园广播";
        /// <summary>
        /// Milliseconds, used both for a child process to exit and for the upload server to report
        /// that it is listening.
        /// </summary>
        const int TimeLimit = 60000;
        /// <summary>
        /// Both executables are started from the test assembly's folder, so they must be copied
        /// there beside it.
        /// </summary>
        static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;

        static Process Start(string exe, bool windowOpen, params string[] args)
        {
            // Each argument is wrapped in quotes, so a path with spaces, such as the one in
            // FileIsUploadedInChunksAndReportsOne, stays one argument.
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + Path.Combine(Dir, exe) + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\"")));
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            // Lets Mono accept Windows-style paths, with backslashes and case-insensitive names.
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            // The variable is removed first, so a value inherited from the test runner cannot make
            // a windowOpen of false still find the window.
            info.EnvironmentVariables.Remove("USER32_WINDOW");
            if (windowOpen)
            {
                info.EnvironmentVariables["USER32_WINDOW"] = MainWindowTitle;
            }
            return Process.Start(info);
        }

        static Tuple<int, string, string> Run(bool windowOpen, params string[] args)
        {
            using (Process p = Start("UploadEx.exe", windowOpen, args))
            {
                // Both outputs are read before waiting. A child that fills a redirected pipe would
                // block, and WaitForExit would then run into the time limit.
                Task<string> stdout = p.StandardOutput.ReadToEndAsync();
                Task<string> stderr = p.StandardError.ReadToEndAsync();
                if (!p.WaitForExit(TimeLimit))
                {
                    // The child is killed so that a hung upload does not outlive the test.
                    p.Kill();
                    throw new TimeoutException("UploadEx.exe did not end");
                }
                return Tuple.Create(p.ExitCode, stdout.Result, stderr.Result);
            }
        }

        static string FreeUrl()
        {
            // Port 0 makes the system pick a free port. The listener is stopped at once, so
            // nothing answers on the URL until a test binds it.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return "http://127.0.0.1:" + port + "/";
        }

        [Fact]
        public void WrongArgumentCountReportsMinusTwo()
        {
            Assert.Equal("SendMessage 1 1407 -2 0\n", Run(true).Item2);
        }

        [Fact]
        public void MissingFileReportsMinusOne()
        {
            // The URL has no listener, but the file check fails first.
            Assert.Equal("SendMessage 1 1407 -1 0\n", Run(true, FreeUrl(), "/no/such/file.txt", "7", "3").Item2);
        }

        [Fact]
        public void ServerThatDoesNotAnswerReportsMinusOne()
        {
            // GetTempFileName creates an empty file, so only the unreachable URL can cause the
            // failure.
            string file = Path.GetTempFileName();
            try
            {
                Assert.Equal("SendMessage 1 1407 -1 0\n", Run(true, FreeUrl(), file, "7", "3").Item2);
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public async Task LostLaterChunkReportsMinusOne()
        {
            string file = Path.GetTempFileName();
            // One byte past 2 MiB, so the upload takes the second request that the test waits for.
            File.WriteAllBytes(file, new byte[2 * 1024 * 1024 + 1]);
            string url = FreeUrl();
            using (HttpListener server = new HttpListener())
            {
                server.Prefixes.Add(url);
                server.Start();
                // Run blocks until the program exits, so it goes to the thread pool while this
                // method answers the requests.
                Task<Tuple<int, string, string>> run = Task.Run(() => Run(true, url, file, "7", "3"));
                try
                {
                    // the first chunk is answered 100, the second is lost
                    // a program that ends without sending a chunk ends the wait, too
                    Task<HttpListenerContext> firstRequest = server.GetContextAsync();
                    Assert.Same(firstRequest, await Task.WhenAny(firstRequest, run));
                    HttpListenerContext first = await firstRequest;
                    // The body is read to its end before answering, so the client has finished
                    // sending when the reply comes.
                    first.Request.InputStream.CopyTo(Stream.Null);
                    // The reply body is the ASCII text 100.
                    first.Response.Close(new byte[] { (byte)'1', (byte)'0', (byte)'0' }, true);
                    Task<HttpListenerContext> secondRequest = server.GetContextAsync();
                    Assert.Same(secondRequest, await Task.WhenAny(secondRequest, run));
                    HttpListenerContext second = await secondRequest;
                    second.Request.InputStream.CopyTo(Stream.Null);
                    // The second chunk gets a server error instead of 100.
                    second.Response.StatusCode = 500;
                    second.Response.Close();

                    Assert.Equal("SendMessage 1 1407 -1 0\n", (await run).Item2);
                }
                finally
                {
                    File.Delete(file);
                }
            }
        }

        [Fact]
        public void MainWindowNotOpenFails()
        {
            Tuple<int, string, string> result = Run(false);

            // The run must exit with a nonzero code and report the missing window on standard
            // error.
            Assert.NotEqual(0, result.Item1);
            Assert.Contains("Could not find Main window!", result.Item3);
        }

        [Fact]
        public async Task FileIsUploadedInChunksAndReportsOne()
        {
            string work = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            // The space and non-ASCII characters check that the name survives the argument quoting
            // and the name field that the server decrypts.
            string file = Path.Combine(work, "报告 一.bin");
            string received = Path.Combine(work, "received");
            Directory.CreateDirectory(work);
            byte[] content = new byte[4 * 1024 * 1024 + 1000];
            // The fixed seed gives the same content on every run.
            new Random(1).NextBytes(content);
            File.WriteAllBytes(file, content);
            string url = FreeUrl();
            Process server = Start("UploadServer.exe", false, url, received);
            try
            {
                // The client is started only after the server prints its Listening line. Posting
                // earlier could hit no listener and report -1.
                Task<string> listening = server.StandardOutput.ReadLineAsync();
                Assert.Same(listening, await Task.WhenAny(listening, Task.Delay(TimeLimit)));
                Assert.StartsWith("Listening", await listening);

                Assert.Equal("SendMessage 1 1407 1 0\n", Run(true, url, file, "7", "3").Item2);
                // The server stores the file under its folder, then the third argument, then the
                // fourth.
                Assert.Equal(content, File.ReadAllBytes(Path.Combine(received, "7", "3", "报告 一.bin")));
            }
            finally
            {
                // UploadServer loops forever, so it has to be killed.
                server.Kill();
                server.Dispose();
                Directory.Delete(work, true);
            }
        }
    }
}
