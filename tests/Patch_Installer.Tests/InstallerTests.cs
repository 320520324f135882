/*
 * End-to-end tests that run the built installer under mono inside a throwaway folder tree, serve
 * its download site from a local Python HTTP server, and check what it downloads, writes and
 * starts. Each test instance copies the installer into its own app folder, starts the server on a
 * free port, and deletes everything in Dispose. The static constructor writes one shared machine
 * registry, which Run points every installer at unless a test overrides it. Run presses OK on
 * message boxes through xdotool and returns how many it saw, and programs built by Fake leave a
 * .run file that WaitForRun reads back.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.CSharp;
using Microsoft.Win32;
using Xunit;

namespace RISClientInstaller.Tests
{
    public class InstallerTests : IDisposable
    {
        //the machine registry of the runs that find .Net 4.6.2 installed
        static readonly string frameworkRegistry = Path.Combine(Path.GetTempPath(), "ris-registry-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// A fresh GUID per test instance keeps tests from sharing files.
        /// </summary>
        readonly string root = Path.Combine(Path.GetTempPath(), "ris-" + Guid.NewGuid().ToString("N"));
        readonly string app, web, client, settings, link;
        readonly Process server;
        /// <summary>
        /// Filled from the server's stderr, where http.server logs each request; the lock is needed
        /// because the handler runs on another thread.
        /// </summary>
        readonly List<string> requests = new List<string>();

        static InstallerTests()
        {
            // The variable has to be set before the first Registry access, so the writes below
            // land in the temp folder.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", frameworkRegistry);
            using (RegistryKey ndpKey = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full"))
            {
                // Runs that use this registry find this Release value; a test that points
                // MONO_REGISTRY_PATH at an empty folder finds none, and so the framework installer
                // runs.
                ndpKey.SetValue("Release", 394802);
            }
        }

        public InstallerTests()
        {
            app = Path.Combine(root, "app");
            web = Path.Combine(root, "web", "RIS");
            // Lies under root/pf because Run sets programfiles to that folder.
            client = Path.Combine(root, "pf", "Carestream", "RIS");
            // Lies under root/config because Run sets XDG_CONFIG_HOME to that folder.
            settings = Path.Combine(root, "config", "Carestream", "RIS", "r2WorkstationConfig.ini");
            Directory.CreateDirectory(app);
            Directory.CreateDirectory(web);
            // The exe pattern also picks up files named after it, such as its .config.
            foreach (string file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.dll").Concat(Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "Patch_Installer.exe*")))
            {
                File.Copy(file, Path.Combine(app, Path.GetFileName(file)));
            }

            // Port 0 lets the OS choose a free port, and -u stops stdout buffering so the startup
            // line arrives at once; serving the parent of web makes URLs start with /RIS/.
            server = Process.Start(new ProcessStartInfo("python3", "-u -m http.server --bind 127.0.0.1 0 --directory " + Path.GetDirectoryName(web)) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            server.ErrorDataReceived += (sender, e) => { lock (requests) { requests.Add(e.Data); } };
            server.BeginErrorReadLine();
            link = "http://127.0.0.1:" + Regex.Match(server.StandardOutput.ReadLine(), @"port (\d+)").Groups[1].Value + "/RIS/RISClientInstaller.application";
        }

        public void Dispose()
        {
            // Deleting recursively removes the copied installer, the served site and every faked
            // program.
            server.Kill();
            Directory.Delete(root, true);
        }

        /// <summary>
        /// Each case changes one variable from Run's defaults; the installer must then show exactly
        /// one box, fetch nothing and extract nothing.
        /// </summary>
        [Theory]
        [InlineData("PROCESSOR_ARCHITECTURE", "x86")]
        [InlineData("CLICKONCE_ACTIVATION_URI", "")]
        [InlineData("RIS_AGENTSERV_PATH", @"C:\RIS\AgentServ")]
        [InlineData("RIS_IIS_ROLE_EXIST", "1")]
        public void RefusesMachinesItMustNotRunOn(string variable, string value)
        {
            Assert.Equal(1, Run(link + "?mode=Install", variable, value));
            lock (requests)
            {
                // The null check covers the final event at end of stream, whose Data is null.
                Assert.DoesNotContain(requests, line => line != null && line.Contains("GET"));
            }
            Assert.False(File.Exists(Path.Combine(app, "Elevated.7z")));
        }

        [Fact]
        public void LaunchesInstalledClientOnceItsConfigurationIsCurrent()
        {
            // The installed version equals the offered one, so no patch is due.
            InstallClient("6.1.2.7");

            //a changed configuration is written, and the install goes on: here it finds no Elevated.zip
            Assert.Equal(1, Run(link + "?mode=LaunchRIS"));
            // The served file separates settings with ~~, and they come back as CRLF lines.
            Assert.Equal("PACSHost=pacs\r\nStation=WS1", File.ReadAllText(settings));
            // The run that changed the configuration does not start the client.
            Assert.False(File.Exists(Path.Combine(client, "Carestream RIS.exe.run")));

            // With the configuration now current there is no box, and the client starts.
            Assert.Equal(0, Run(link));
            // Expected: product version, empty arguments, and the client folder as working folder.
            Assert.Equal("6.1.2.7||" + client, WaitForRun(Path.Combine(client, "Carestream RIS.exe")));
        }

        [Fact]
        public void PatchesOlderBuildThenLaunchesIt()
        {
            InstallClient("6.1.2.9");
            Directory.CreateDirectory(Path.GetDirectoryName(settings));
            // Differs from the served settings only in case; the patch run below expects no box,
            // so this must count as current.
            File.WriteAllText(settings, "pacshost=PACS\r\nstation=ws1");
            Fake(Path.Combine(web, "Patch", "Lanvirio RIS.exe"), "6.1.2.9");
            // Entries are separated by ~~ and may hold a subfolder path; of the two pdb files,
            // only the one matching the executable's name is expected on disk.
            Serve("Patch/PatchFilesChanged.txt", "Lanvirio RIS.exe~~Lib\\Helper.dll~~Other.pdb~~Lanvirio RIS.pdb\r\n");
            Serve("Patch/Lib/Helper.dll", "helper");
            Serve("Patch/Other.pdb", "pdb");
            Serve("Patch/Lanvirio RIS.pdb", "pdb");
            // A random comment makes the copied version files recognisable.
            string comment = Guid.NewGuid().ToString();
            Serve("Configuration/RISVersion.xml", "<RISClientVersion><CommercializedVersion>6.1</CommercializedVersion><InternalVersion>6.1.2.9</InternalVersion><InstallerVersion>6.1.2</InstallerVersion><Comments>" + comment + "</Comments></RISClientVersion>");
            //an installed client has these folders
            string loadPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Carestream", "RIS");
            // The second copy of the version file, checked below, goes into this folder.
            Directory.CreateDirectory(Path.Combine(loadPath, "RisPacsIntegration"));

            //while the client runs, nothing is patched
            string running = Path.Combine(root, "Carestream RIS");
            // A copy of sleep under the client's process name makes the installer see a running
            // client.
            File.Copy("/bin/sleep", running);
            using (Process clientProcess = Process.Start(new ProcessStartInfo(running, "60") { UseShellExecute = false }))
            {
                // One box, and nothing patched while that process lives.
                Assert.Equal(1, Run(link + "?mode=LimitedInstall"));
                clientProcess.Kill();
                clientProcess.WaitForExit();
            }
            Assert.False(File.Exists(Path.Combine(client, "Lib", "Helper.dll")));

            // Once it is gone, the patch goes through with no box.
            Assert.Equal(0, Run(link + "?mode=LimitedInstall"));

            Assert.Equal("6.1.2.9||" + client, WaitForRun(Path.Combine(client, "Carestream RIS.exe")));
            Assert.Equal("helper", File.ReadAllText(Path.Combine(client, "Lib", "Helper.dll")));
            Assert.True(File.Exists(Path.Combine(client, "Lanvirio RIS.pdb")));
            Assert.False(File.Exists(Path.Combine(client, "Other.pdb")));
            Assert.Contains(comment, File.ReadAllText(Path.Combine(loadPath, "RISVersion.xml")));
            Assert.Contains(comment, File.ReadAllText(Path.Combine(loadPath, "RisPacsIntegration", "RISVersion.xml")));
            Assert.Contains("Downloaded file: Lanvirio RIS.exe", File.ReadAllText(Path.Combine(loadPath, "log", "core", "RISPatchInstallerLog.txt")));
        }

        [Fact]
        public void InstallsFrameworkThenHandsOverToElevatedInstaller()
        {
            string package = Path.Combine(root, "package");
            Fake(Path.Combine(package, "Elevated", "ElevatedRISInstaller.exe"), "1.0");
            Fake(Path.Combine(package, "Elevated", "NDP462-KB3151800-x86-x64-AllOS-ENU.exe"), "1.0");
            //a broken package stops the install, and is replaced by the next download
            Serve("Configuration/Elevated.zip", "not an archive");
            Assert.Equal(1, Run(link + "?mode=Install"));
            Assert.False(Directory.Exists(Path.Combine(app, "Elevated")));
            // 7z a adds to an existing archive, so the broken file must go first.
            File.Delete(Path.Combine(web, "Configuration", "Elevated.zip"));

            // Running 7z from the package folder makes every entry start with Elevated/; the
            // archive is in 7z format despite its .zip name.
            using (Process zip = Process.Start(new ProcessStartInfo("7z", "a -t7z \"" + Path.Combine(web, "Configuration", "Elevated.zip") + "\" Elevated") { WorkingDirectory = package, UseShellExecute = false, RedirectStandardOutput = true }))
            {
                zip.StandardOutput.ReadToEnd();
                zip.WaitForExit();
            }

            // An empty registry hides the framework, so its installer runs first.
            Assert.Equal(0, Run(link + "?mode=Install", "MONO_REGISTRY_PATH", Path.Combine(root, "registry")));

            // The fake exits 0, so the install goes on to the elevated installer.
            Assert.StartsWith("1.0|/passive /norestart|", WaitForRun(Path.Combine(app, "Elevated", "NDP462-KB3151800-x86-x64-AllOS-ENU.exe")));
            Assert.StartsWith("1.0|True " + link + " " + link + "?mode=Install False|", WaitForRun(Path.Combine(app, "Elevated", "ElevatedRISInstaller.exe")));
        }

        [Fact]
        public void FrameworkInstallerExitCodeDecidesWhetherInstallGoesOn()
        {
            int boxes = 0;
            using (SplashScreen splash = new SplashScreen())
            using (System.Windows.Forms.Timer closer = new System.Windows.Forms.Timer { Interval = 200 })
            {
                // MessageBox.Show runs a modal loop in which the timer keeps ticking, and the test
                // expects each box to appear in Application.OpenForms, where it is closed and
                // counted.
                closer.Tick += (sender, e) => { foreach (Form box in Application.OpenForms.Cast<Form>().ToList()) { box.Close(); boxes++; } };
                closer.Start();
                foreach (int exitCode in new[] { 3010, 1641 })
                {
                    bool rebootNeeded = false;
                    Assert.True(splash.ShowMSGBOX(exitCode, ref rebootNeeded));
                    Assert.True(rebootNeeded);
                }
                foreach (int exitCode in new[] { 1602, 1603, 5100, 1 })
                {
                    bool rebootNeeded = false;
                    Assert.False(splash.ShowMSGBOX(exitCode, ref rebootNeeded));
                    Assert.False(rebootNeeded);
                }
            }
            // Two restart codes and four failures each show one box; code 0 is not tested, as it
            // shows none.
            Assert.Equal(6, boxes);
        }

        //the client installed in Program Files at product version 6.1.2.7, and the server offering releaseVersion
        void InstallClient(string releaseVersion)
        {
            Fake(Path.Combine(client, "Carestream RIS.exe"), "6.1.2.7");
            File.WriteAllText(Path.Combine(client, "r2ui_version.txt"), "");
            Serve("Configuration/r2ui_version.txt", "var version = '6.1.0.0';\r\nvar ComVersion = 'Version " + releaseVersion + " (64-bit)';\r\n");
            Serve("Configuration/r2WorkstationConfig.htm", "PACSHost=pacs~~Station=WS1");
        }

        void Serve(string path, string content)
        {
            // Creates subfolders such as Patch/Lib on demand.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(web, path)));
            File.WriteAllText(Path.Combine(web, path), content);
        }

        //a program of assembly version 6.1.0.0 that records its product version, arguments and working folder in <its path>.run
        static void Fake(string path, string productVersion)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string source = "[assembly: System.Reflection.AssemblyVersion(\"6.1.0.0\")]\n[assembly: System.Reflection.AssemblyInformationalVersion(\"" + productVersion + "\")]\n"
                + "class Fake { static void Main(string[] args) { System.IO.File.WriteAllText(System.Reflection.Assembly.GetEntryAssembly().Location + \".run\", \"" + productVersion + "|\" + string.Join(\" \", args) + \"|\" + System.Environment.CurrentDirectory); } }";
            CompilerResults results = new CSharpCodeProvider().CompileAssemblyFromSource(new CompilerParameters { GenerateExecutable = true, OutputAssembly = path }, source);
            Assert.Empty(results.Errors);
        }

        //starts the installer as the README does, presses OK on each message box it shows, and counts them
        int Run(string activation, params string[] environment)
        {
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(app, "Patch_Installer.exe") + "\"") { UseShellExecute = false };
            // MONO_IOMAP=all lets Windows-style paths, with backslashes and any letter case,
            // resolve on Linux.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            // AMD64 passes the architecture check by default; a test can still override it.
            start.EnvironmentVariables["PROCESSOR_ARCHITECTURE"] = "AMD64";
            start.EnvironmentVariables["programfiles"] = Path.Combine(root, "pf");
            start.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(root, "config");
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = frameworkRegistry;
            start.EnvironmentVariables["CLICKONCE_ACTIVATION_URI"] = activation;
            // The extra arguments come in name, value pairs.
            for (int i = 0; i < environment.Length; i += 2)
            {
                start.EnvironmentVariables[environment[i]] = environment[i + 1];
            }

            int boxes = 0;
            using (Process installer = Process.Start(start))
            {
                // Waits up to 240 × 500 ms, two minutes; each half second a visible window named
                // exactly OK gets a Return key press.
                for (int i = 0; i < 240 && !installer.WaitForExit(500); i++)
                {
                    if (Xdotool("search --onlyvisible --name ^OK$") == 0)
                    {
                        Xdotool("key Return");
                        boxes++;
                    }
                }
                // Fails the test if the installer still runs after the time limit.
                Assert.True(installer.HasExited);
            }
            return boxes;
        }

        static int Xdotool(string arguments)
        {
            using (Process xdotool = Process.Start(new ProcessStartInfo("xdotool", arguments) { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                xdotool.StandardOutput.ReadToEnd();
                xdotool.WaitForExit();
                return xdotool.ExitCode;
            }
        }

        static string WaitForRun(string program)
        {
            // Waits up to 60 seconds for the fake to run.
            for (int i = 0; i < 120 && !File.Exists(program + ".run"); i++)
            {
                Thread.Sleep(500);
            }
            // The short pause gives the fake time to finish writing before the file is read.
            Thread.Sleep(200);
            return File.ReadAllText(program + ".run");
        }
    }
}
