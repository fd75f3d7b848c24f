/*
 * Each test drives the launcher end to end and judges it by what it prints, its exit code, the
 * files left under home and the request lines the stub server logs. The constructor creates home
 * and writes a small jar next to it. StartServer must come before Run in any test that needs the
 * server, and Dispose kills the server and deletes both. Run points the child process at home and
 * at the server through two environment variables. The abort test instead calls the program's
 * entry point in this process, so it sets those variables on its own process.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace LauncherApp.Tests
{
    // Runs the real program, LauncherApp.exe under mono (or its Main in this process), against
    // stubs/UpdateServer on 127.0.0.1, with its data in a fresh folder whose path holds a space.
    public class LauncherTests : IDisposable
    {
        /// <summary>
        /// The GUID keeps repeated or parallel runs from sharing saved data.
        /// </summary>
        private readonly string home = Path.Combine(Path.GetTempPath(), "launcher home " + Guid.NewGuid());
        private readonly string jar;
        /// <summary>
        /// Collects every line the server prints, starting with its "listening on" line; the output
        /// event adds lines on another thread, so access goes through a lock.
        /// </summary>
        private readonly List<string> requests = new List<string>();
        private readonly string serverUrl = "http://127.0.0.1:" + FreePort() + "/";
        private Process server;

        public LauncherTests()
        {
            Directory.CreateDirectory(home);
            // The jar is a sibling of home, for example "/tmp/launcher home <guid> launcher.jar",
            // not a file inside it. Found never sees it, and Dispose must delete it separately.
            jar = home + " launcher.jar";
            File.WriteAllText(jar, "a launcher jar");
        }

        public void Dispose()
        {
            StopServer();
            // Recursive delete removes everything the program saved under home.
            Directory.Delete(home, true);
            File.Delete(jar);
        }

        private static string Beside(string file)
        {
            // The full path is quoted because it is spliced into a single argument string, and the
            // folder may contain spaces.
            return "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file) + "\"";
        }

        private static int FreePort()
        {
            // Port 0 lets the OS pick a free port; stopping at once releases it so the server can
            // bind it.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private void StartServer(string runtimeUrl = "")
        {
            // Arguments are the prefix, the quoted jar path (it contains spaces), runtime code
            // jre, version 17 and build 21. The optional runtime URL is left blank by default, so
            // the server falls back to its own runtime.zip.
            server = Process.Start(new ProcessStartInfo("mono", Beside("UpdateServer.exe") + " " + serverUrl + " \"" + jar + "\" jre 17 21 " + runtimeUrl)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            // Data is null once the stream ends, and that call is skipped.
            server.OutputDataReceived += (sender, e) => { if (e.Data != null) lock (requests) requests.Add(e.Data); };
            server.BeginOutputReadLine();
            // Waits up to 30 s for the first line so the listener is running before the program
            // asks it; the result is not checked.
            SpinWait.SpinUntil(() => { lock (requests) return requests.Count > 0; }, 30000);
        }

        private void StopServer()
        {
            // Dispose calls this even in tests that never started a server.
            if (server != null && !server.HasExited)
            {
                server.Kill();
                // The untimed WaitForExit also waits for the redirected output events, so requests
                // is complete when tests count it afterwards.
                server.WaitForExit();
            }
        }

        // Starts LauncherApp.exe and returns what it printed, the Java stand-in's line among it.
        private string Run(string updateUrl, int exitCode = 0)
        {
            ProcessStartInfo info = new ProcessStartInfo("mono", Beside("LauncherApp.exe"))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            // The program saves its data under this folder, which is why Found looks under home.
            info.EnvironmentVariables["XDG_CONFIG_HOME"] = home;
            info.EnvironmentVariables["LAUNCHER_UPDATE_URL"] = updateUrl;
            using (Process app = Process.Start(info))
            {
                if (!app.WaitForExit(60000))
                {
                    // A killed process will not have the expected exit code, so the assertion
                    // below fails.
                    app.Kill();
                }
                string output = app.StandardOutput.ReadToEnd();
                Assert.Equal(exitCode, app.ExitCode);
                return output;
            }
        }

        private string[] Found(string pattern)
        {
            return Directory.GetFiles(home, pattern, SearchOption.AllDirectories);
        }

        [Fact]
        public void FirstStartDownloadsUnpacksAndStartsJavaOnline()
        {
            StartServer();
            // The extra path segments are fine because the stub matches the update call only by
            // its command query.
            string output = Run(serverUrl + "guard-websrv/web");

            string data = Path.GetDirectoryName(Found("config.json").Single());
            JObject config = JObject.Parse(File.ReadAllText(data + "/config.json"));
            // The saved jar is named after the hash the server reported, which the config keeps.
            string launcher = data + "/version/" + config["launcher.version.hash"] + ".jar";
            // jre, 17 and 21 come from StartServer's arguments; 64 is the bit the program sent,
            // echoed back by the stub.
            string runtime = data + "/runtime/jre/64/17/21";
            Assert.Equal("java \"-jar\" \"" + launcher + "\" \"windows\" \"64\" \"" + runtime + "\" \"" + data + "/home\" \"online\"\n", output);
            Assert.Equal(File.ReadAllBytes(jar), File.ReadAllBytes(launcher));
            // bin/java comes from the stub's runtime zip, unpacked into the runtime folder.
            Assert.True(File.Exists(runtime + "/bin/java"));
        }

        [Fact]
        public void SecondStartDownloadsNothingAndStartsJavaOnline()
        {
            StartServer();
            Run(serverUrl + "web");
            string output = Run(serverUrl + "web");
            StopServer();

            Assert.EndsWith("\"online\"\n", output);
            // Each run asks for the update, but across both runs the runtime and jar are fetched
            // only once.
            Assert.Equal(2, requests.Count(request => request.Contains("command=launcher-update")));
            Assert.Single(requests, request => request.Contains("/runtime.zip"));
            Assert.Single(requests, request => request.Contains("/launcher.jar"));
        }

        [Fact]
        public void WithoutServerStartsJavaOfflineFromConfig()
        {
            StartServer();
            string online = Run(serverUrl + "web");
            StopServer();

            // With the server gone, the program falls back to the saved config and builds the same
            // command line, ending in offline.
            Assert.Equal(online.Replace("\"online\"", "\"offline\""), Run(serverUrl + "web"));
        }

        [Fact]
        public void NoUsableAnswerStartsNothing()
        {
            // no server and nothing saved
            Assert.Equal("", Run(serverUrl + "web"));
            // A failed first start saves nothing.
            Assert.Empty(Found("config.json"));

            // an answer that is not JSON: the jar, asked for under a query that hides the command
            StartServer();
            Run(serverUrl + "web");
            string saved = File.ReadAllText(Found("config.json").Single());
            // The stub answers with the jar bytes instead of JSON; nothing starts and the saved
            // config stays byte for byte the same.
            Assert.Equal("", Run(serverUrl + "launcher.jar?ignored="));
            Assert.Equal(saved, File.ReadAllText(Found("config.json").Single()));
        }

        [Fact]
        public void FailedRuntimeDownloadInstallsAndStartsNothing()
        {
            // The stub answers this URL with 404.
            StartServer(serverUrl + "missing.zip");
            Assert.Equal("", Run(serverUrl + "web"));
            // No partial or empty zip is left behind after the failed download.
            Assert.Empty(Found("*.zip"));
        }

        [Fact]
        public void RuntimeThatCannotBeUnpackedLeavesNoRuntimeFolder()
        {
            // the jar is served as the runtime zip; unpacking it throws and ends the program
            StartServer(serverUrl + "launcher.jar");
            // The exit code is 1 rather than 0, and no folder named runtime may exist anywhere
            // under home.
            Run(serverUrl + "web", 1);
            Assert.Empty(Directory.GetDirectories(home, "runtime", SearchOption.AllDirectories));
        }

        [Fact]
        public void AbortDuringDownloadEndsProgramWithNothingStarted()
        {
            // the runtime download goes to this listener, which takes the connection and never answers
            TcpListener hold = new TcpListener(IPAddress.Loopback, 0);
            hold.Start();
            // The runtime download blocks here, leaving the program's form open while the test
            // acts.
            StartServer("http://127.0.0.1:" + ((IPEndPoint)hold.LocalEndpoint).Port + "/runtime.zip");
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
            Environment.SetEnvironmentVariable("LAUNCHER_UPDATE_URL", serverUrl + "web");
            // The program runs in this process so the test can reach its form; STAThread applies
            // only to a process's first thread, so this thread is set to STA explicitly.
            Thread main = new Thread(() => typeof(LauncherApp.Form).Assembly.EntryPoint.Invoke(null, null));
            main.SetApartmentState(ApartmentState.STA);
            main.Start();
            // Pending turns true once the program's download connection is queued.
            Assert.True(SpinWait.SpinUntil(hold.Pending, 30000));

            // The full name is needed because Form inside this namespace would resolve to
            // LauncherApp.Form; Single expects exactly one open form.
            System.Windows.Forms.Form form = Application.OpenForms.Cast<System.Windows.Forms.Form>().Single();
            // The click runs on the form's own thread through Invoke.
            form.Invoke(new Action(() => ((Button)form.Controls["abort"]).PerformClick()));
            // Main must return within 30 s of the abort, having saved neither a jar nor a config.
            Assert.True(main.Join(30000));
            Assert.Empty(Found("*.jar"));
            Assert.Empty(Found("config.json"));
            hold.Stop();
        }
    }
}
