/*
 * These tests run the built launcher end to end. The UpdateServer fixture starts a bash script
 * that serves the package on a free loopback port, and it waits until that port accepts
 * connections. For each run, Launch copies the build output into a fresh folder, rewrites the
 * TorviLix_uri setting and starts the launcher under mono with a private HOME. If a dialog is
 * expected, Launch presses Return in it through xdotool. It then takes the exit code and the
 * arguments from the client's "SOLconnect started: " line on stdout, which the tests compare with
 * the launcher's process id and path.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace ObdaNex.Tests
{
    // Runs stubs/update-server.sh on 127.0.0.1 for the tests.
    public sealed class UpdateServer : IDisposable
    {
        /// <summary>
        /// Walks upward from the test binary folder to the nearest directory that contains
        /// src/ObdaNex.csproj.
        /// </summary>
        public static readonly string RepoRoot = FindRoot(AppContext.BaseDirectory);
        public readonly string PackageUri;
        private readonly Process server;

        public UpdateServer()
        {
            // Binding to port 0 lets the OS pick a free port. The port is read and the listener
            // stopped so that the script can bind the same port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // The script takes the port as its only argument. Both output streams are redirected
            // and drained asynchronously, so a full pipe cannot stall the server.
            server = Process.Start(new ProcessStartInfo("bash", [Path.Combine(RepoRoot, "stubs", "update-server.sh"), port.ToString()]) { RedirectStandardOutput = true, RedirectStandardError = true })!;
            server.BeginOutputReadLine();
            server.BeginErrorReadLine();
            // Tests write this address into the launcher's config as the package URL.
            PackageUri = $"http://127.0.0.1:{port}/downloads/TorviLix.zip";
            // Polls by connecting every 200 ms. After 60 s the exception filter turns false, the
            // SocketException escapes and the fixture fails to construct.
            DateTime deadline = DateTime.Now.AddSeconds(60);
            while (true)
            {
                try
                {
                    using var client = new TcpClient("127.0.0.1", port);
                    break;
                }
                catch (SocketException) when (DateTime.Now < deadline)
                {
                    Thread.Sleep(200);
                }
            }
        }

        public void Dispose()
        {
            // Kill(true) ends bash together with its whole process tree, not just the bash
            // process.
            server.Kill(true);
            server.WaitForExit();
        }

        private static string FindRoot(string dir) =>
            File.Exists(Path.Combine(dir, "src", "ObdaNex.csproj")) ? dir : FindRoot(Path.GetDirectoryName(dir.TrimEnd('/'))!);
    }

    // Each test starts the built ObdaNex.exe under mono, with a HOME of its own, as a user would.
    public sealed class LauncherTests : IClassFixture<UpdateServer>, IDisposable
    {
        /// <summary>
        /// The .invalid top-level domain is reserved and never resolves, so every download from
        /// this address fails.
        /// </summary>
        private const string Unreachable = "http://torvilix.invalid/downloads/TorviLix.zip";
        // Starts the update server (script $0, port $1) and the launcher in a network of their own, whose 127.0.0.1 answers no ping;
        // stops the server when the launcher ends, and leaves the client it started running.
        private const string NoPingNetwork = "ip link set lo up && sysctl -qw net.ipv4.icmp_echo_ignore_all=1 && { bash \"$0\" $1 >/dev/null 2>&1 & until (: </dev/tcp/127.0.0.1/$1) 2>/dev/null; do sleep 0.2; done; shift; \"$@\"; code=$?; kill $!; exit $code; }";
        /// <summary>
        /// When set, Launch runs the launcher through NoPingNetwork in a separate network namespace
        /// with its own server.
        /// </summary>
        private bool pingBlocked = false;
        private readonly UpdateServer server;
        /// <summary>
        /// xUnit builds a new instance per test, so each test gets its own temp tree, which Dispose
        /// deletes.
        /// </summary>
        private readonly string root = Directory.CreateTempSubdirectory("obdanex").FullName;
        private readonly List<Process> oldClients = new List<Process>();
        /// <summary>
        /// Numbers the app folders, so every Launch in a test gets a fresh copy and config.
        /// </summary>
        private int launches = 0;

        /// <summary>
        /// ClientArgs is empty when no client line was printed. Pid and Exe are the started
        /// process's id and the copied exe path, which the tests expect among the client arguments.
        /// </summary>
        private record Run(int ExitCode, string[] ClientArgs, string Pid, string Exe);

        public LauncherTests(UpdateServer server)
        {
            this.server = server;
            // The Desktop folder is created up front so the launcher has a place for the shortcut.
            Directory.CreateDirectory(Path.Combine(Home, "Desktop"));
        }

        private string Home => Path.Combine(root, "home");
        private string VendorDirectory => Path.Combine(Home, ".config", "Remote Vendor");
        private string ClientDirectory => Path.Combine(VendorDirectory, "SOLconnect");
        private string Shortcut => Path.Combine(Home, "Desktop", "SOLconnect.lnk");

        public void Dispose()
        {
            // Old clients run sleep 60, so any that an update did not end are killed here.
            foreach (Process old in oldClients.Where(old => !old.HasExited))
            {
                old.Kill();
            }
            Directory.Delete(root, true);
        }

        [Fact]
        public void NoArgument_InstallsAndStartsTheClient()
        {
            Run run = Launch(server.PackageUri, null);

            Assert.Equal(0, run.ExitCode);
            Assert.True(File.Exists(Path.Combine(ClientDirectory, "SOLconnect.exe")));
            Assert.False(File.Exists(Path.Combine(ClientDirectory, "SOLconnect.zip")));
            // With no arguments, the client receives the launcher's pid, "false", the launcher
            // path, "false", "false", and the downloaded zip is gone after extraction.
            Assert.Equal([run.Pid, "false", run.Exe, "false", "false"], run.ClientArgs);
        }

        [Fact]
        public void Install_InstallsOnce_AndLeavesAnInstalledClient()
        {
            Run run = Launch(server.PackageUri, null, "install");
            Assert.Equal(0, run.ExitCode);
            Assert.Equal([run.Pid, "false", run.Exe, "true", "false"], run.ClientArgs);

            // A second install finds the client present: it starts nothing and leaves extra files
            // in place.
            string kept = Path.Combine(ClientDirectory, "kept.txt");
            File.WriteAllText(kept, "");
            run = Launch(server.PackageUri, null, "install");
            Assert.Equal(0, run.ExitCode);
            Assert.Empty(run.ClientArgs);
            Assert.True(File.Exists(kept));

            // With the installation deleted and ping blocked, install still proceeds. The first
            // argument is skipped because run.Pid is then the unshare process's id, not mono's.
            Directory.Delete(VendorDirectory, true);
            pingBlocked = true;
            run = Launch(server.PackageUri, null, "install");
            Assert.Equal(0, run.ExitCode);
            Assert.Equal(["false", run.Exe, "true", "false"], run.ClientArgs.Skip(1));
        }

        [Fact]
        public void ForceUpdate_RemovesTheOldInstallation_AndInstallsAgain()
        {
            // Seeds an older installation (a RustDesk folder, a client file and a desktop
            // shortcut), all of which forceupdate must remove.
            string rustDesk = Directory.CreateDirectory(Path.Combine(VendorDirectory, "RustDesk")).FullName;
            string oldFile = Path.Combine(Directory.CreateDirectory(ClientDirectory).FullName, "old.txt");
            File.WriteAllText(oldFile, "");
            File.WriteAllText(Shortcut, "");

            Run run = Launch(server.PackageUri, null, "forceupdate");

            Assert.Equal(0, run.ExitCode);
            Assert.False(Directory.Exists(rustDesk));
            Assert.False(File.Exists(oldFile));
            Assert.False(File.Exists(Shortcut));
            Assert.True(File.Exists(Path.Combine(ClientDirectory, "SOLconnect.exe")));
            Assert.Equal([run.Pid, "false", run.Exe, "true", "false"], run.ClientArgs);
        }

        [Fact]
        public void UpdateFromTheRunningClient_EndsIt_AndDeletesItsFolder()
        {
            File.WriteAllText(Shortcut, "");
            Process old = StartOldClient("old");
            // Passes the running client's pid and "true". The update must end that process and
            // delete the folder holding its executable.
            Run run = Launch(server.PackageUri, null, old.Id.ToString(), "true");

            Assert.Equal(0, run.ExitCode);
            Assert.True(old.WaitForExit(5000));
            Assert.False(Directory.Exists(Path.Combine(root, "old")));
            Assert.False(File.Exists(Shortcut));
            Assert.Equal([run.Pid, "true", run.Exe, "false", "true"], run.ClientArgs);

            old = StartOldClient("given");
            // Here the folder to delete is passed explicitly as the fourth argument, after
            // "false", the pid and "true".
            run = Launch(server.PackageUri, null, "false", old.Id.ToString(), "true", Path.Combine(root, "given"));

            Assert.Equal(0, run.ExitCode);
            Assert.False(Directory.Exists(Path.Combine(root, "given")));
        }

        [Fact]
        public void UnreachableServer_InstallsNothing_AndAbortsAnUpdate()
        {
            // With the server unreachable, install and forceupdate both exit 0 without creating
            // the vendor folder.
            Assert.Equal(0, Launch(Unreachable, null, "install").ExitCode);
            Assert.Equal(0, Launch(Unreachable, null, "forceupdate").ExitCode);
            Assert.False(Directory.Exists(VendorDirectory));

            Process old = StartOldClient("old");
            // The update called from a running client shows this box instead and must leave the
            // old client running.
            Assert.Equal(0, Launch(Unreachable, "Verbindungsfehler", old.Id.ToString(), "true").ExitCode);
            Assert.False(old.HasExited);
        }

        [Fact]
        public void BadArguments_ShowTheStartfehlerBox()
        {
            // A pid that is not a number makes the launcher show the Startfehler box and exit with
            // 1, starting no client.
            Run run = Launch(server.PackageUri, "Startfehler", "abc", "true");

            Assert.Equal(1, run.ExitCode);
            Assert.Empty(run.ClientArgs);
        }

        [Fact]
        public void MissingPackage_ShowsTheStartfehlerBox()
        {
            // Points at a package name other than TorviLix.zip on the same server.
            Run run = Launch(server.PackageUri.Replace("TorviLix.zip", "Missing.zip"), "Startfehler");

            Assert.Equal(1, run.ExitCode);
            Assert.Empty(run.ClientArgs);
        }

        // Starts a copy of the build output whose TorviLix_uri is uri; presses OK in the box titled box, if given.
        private Run Launch(string uri, string? box, params string[] args)
        {
            string app = Directory.CreateDirectory(Path.Combine(root, "app" + launches++)).FullName;
            // Copies the net48 Debug output, so that editing the config never touches the build
            // folder.
            foreach (string file in Directory.GetFiles(Path.Combine(UpdateServer.RepoRoot, "src", "bin", "Debug", "net48")))
            {
                File.Copy(file, Path.Combine(app, Path.GetFileName(file)));
            }
            string exe = Path.Combine(app, "ObdaNex.exe");
            // Replaces only the value attribute of the TorviLix_uri key. The Assert.Contains
            // checks below fail if the config's format kept the regex or the runtime insert from
            // matching.
            string config = Regex.Replace(File.ReadAllText(exe + ".config"), "(key=\"TorviLix_uri\" value=)\"[^\"]*\"", $"$1\"{uri}\"");
            // Mono's WinForms at times throws in a DoubleBuffer finalizer when a window goes; this keeps that from ending the launcher with 255.
            config = config.Replace("<runtime>", "<runtime><legacyUnhandledExceptionPolicy enabled=\"1\" />");
            Assert.Contains(uri, config);
            Assert.Contains("legacyUnhandledExceptionPolicy", config);
            File.WriteAllText(exe + ".config", config);

            // The blocked-ping branch runs NoPingNetwork with $0 set to the server script and $1
            // to the package port (for example 41234). After shift, "$@" is the mono command.
            string[] command = pingBlocked ? ["unshare", "--net", "bash", "-c", NoPingNetwork, Path.Combine(UpdateServer.RepoRoot, "stubs", "update-server.sh"), new Uri(uri).Port.ToString(), "mono", exe, .. args] : ["mono", exe, .. args];
            var info = new ProcessStartInfo(command[0], command[1..]) { RedirectStandardOutput = true };
            // Removing the XDG_ variables makes Mono derive its config and desktop folders from
            // the HOME set next, which the Home-based paths assume.
            foreach (string name in info.Environment.Keys.Where(name => name.StartsWith("XDG_")).ToList())
            {
                info.Environment.Remove(name);
            }
            info.Environment["HOME"] = Home;
            // Makes Mono map Windows-style paths, ignoring case and accepting backslashes.
            info.Environment["MONO_IOMAP"] = "all";
            using Process launcher = Process.Start(info)!;
            // Stdout is read from the start, so the launcher cannot block on a full pipe while the
            // test waits.
            var output = launcher.StandardOutput.ReadToEndAsync();
            try
            {
                if (box != null)
                {
                    // search --sync waits until a window with that title exists; the first id
                    // found is used.
                    string window = Xdotool("search", "--sync", "--name", box).Split('\n')[0];
                    Assert.NotEqual("", window);
                    // A key pressed before the box takes it is lost: press it again while the launcher runs.
                    for (int presses = 0; presses < 10 && !launcher.HasExited; presses++)
                    {
                        Xdotool("windowfocus", "--sync", window, "key", "Return");
                        launcher.WaitForExit(3000);
                    }
                }
                // Allows 60 s. The finally block kills a hung launcher so it does not outlive the
                // test.
                Assert.True(launcher.WaitForExit(60000), "the launcher hangs");
            }
            finally
            {
                if (!launcher.HasExited)
                {
                    launcher.Kill();
                }
            }
            Assert.True(output.Wait(30000));
            // Skip(2) drops "SOLconnect" and "started:". If no such line was printed, the empty
            // string yields no arguments.
            string line = output.Result.Split('\n').FirstOrDefault(line => line.StartsWith("SOLconnect started: ")) ?? "";
            return new Run(launcher.ExitCode, line.Split(' ').Skip(2).ToArray(), launcher.Id.ToString(), exe);
        }

        // A native program in a folder of its own stands for the running client: the update deletes that folder.
        private Process StartOldClient(string folder)
        {
            // The copy of /bin/sleep is named TorviLix and sleeps 60 s, which gives the update a
            // live process and folder to remove.
            string program = Path.Combine(Directory.CreateDirectory(Path.Combine(root, folder)).FullName, "TorviLix");
            File.Copy("/bin/sleep", program);
            Process old = Process.Start(program, "60");
            oldClients.Add(old);
            return old;
        }

        private static string Xdotool(params string[] args)
        {
            using Process xdotool = Process.Start(new ProcessStartInfo("timeout", ["30", "xdotool", .. args]) { RedirectStandardOutput = true })!;
            string text = xdotool.StandardOutput.ReadToEnd();
            xdotool.WaitForExit();
            // Trim drops the trailing newline, so window ids compare and split cleanly.
            return text.Trim();
        }
    }
}
