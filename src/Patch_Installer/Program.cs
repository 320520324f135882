/*
 * Acts as a web-launched bootstrapper for a desktop client. It reads its options from the
 * ClickOnce activation address, then either patches and launches an existing local install or
 * prepares and starts a separate elevated installer. Main drives everything in one pass, and
 * DetermineInstallPath must run first because it sets RISClientInstallActualLocation, which every
 * later local path uses. Server files under the web location's Configuration and Patch folders are
 * fetched through ReadWebFile. The helpers decide which patch files to copy, rewrite the local
 * version XML and check the registry for the required .NET Framework release; most outcomes end
 * the process through Environment.Exit rather than by returning.
 */
using System;
using System.Linq;
using System.Xml;
using System.Net;
using System.Windows.Forms;
using System.IO;
using System.Diagnostics;
using System.Reflection;
using SevenZip;
using System.Deployment.Application;
using System.Collections.Specialized;
using System.Web;
using Microsoft.Win32;




namespace RISClientInstaller
{
    static class Program
    {

        /// <summary>
        /// Set in Main to the path DetermineInstallPath returns, with the vendor subfolder segment
        /// removed.
        /// </summary>
        public static string RISClientInstallLocationBase = "";
        /// <summary>
        /// Empty until DetermineInstallPath runs. It then holds the folder with the client
        /// executable, its version text file and the workstation ini, and all patch downloads are
        /// written beneath it.
        /// </summary>
        public static string RISClientInstallActualLocation = "";

        [STAThread]
        static void Main(string[] args)
        {
            // Routes unhandled Windows Forms thread exceptions to a message box.
            Application.ThreadException += new System.Threading.ThreadExceptionEventHandler(Application_ThreadException);

            // Only an architecture variable of x86 is rejected here; any other value, such as
            // AMD64, continues.
            if (System.Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE").ToLower().Equals("x86"))
            {
                MessageBox.Show("OS version is not supported for running 64 bit application");
                Environment.Exit(0);
            }
            // The whole flow depends on ClickOnce data, because the update and activation
            // addresses supply the server location and the launch options. A copy started any
            // other way goes to the final else and exits.
            if (ApplicationDeployment.IsNetworkDeployed)
            {
                

                // The server folder is derived by cutting the manifest file name, the last update
                // segment, out of the activation address. An activation ending in
                // setup.application?mode=launchris leaves the folder followed by ?mode=launchris.
                string[] urlSegments = ApplicationDeployment.CurrentDeployment.UpdateLocation.Segments;
                string appFileName = urlSegments[urlSegments.Length - 1];

                string dUri = ApplicationDeployment.CurrentDeployment.ActivationUri.AbsoluteUri.Replace(appFileName, "");

                NameValueCollection queryColl = null;
                string RISAppWebLocation = "";
                
                // When a query exists, it is parsed and also removed from dUri, leaving only the
                // server folder. Without one, queryColl stays null, which later counts as the
                // default launch mode.
                if (ApplicationDeployment.CurrentDeployment.ActivationUri != null && ApplicationDeployment.CurrentDeployment.ActivationUri.ToString() != "" && ApplicationDeployment.CurrentDeployment.ActivationUri.Query != "")
                {
                    queryColl = HttpUtility.ParseQueryString(ApplicationDeployment.CurrentDeployment.ActivationUri.Query);
                    RISAppWebLocation = dUri.Replace(ApplicationDeployment.CurrentDeployment.ActivationUri.Query, "");
                    
                }
                else { RISAppWebLocation = dUri; }

                // Upper-cases every value while keys keep their case, so later checks compare
                // against upper-case literals; mode=LaunchRis becomes LAUNCHRIS and debugvs=true
                // becomes TRUE.
                for (int i=0;queryColl!=null && i<queryColl.Count;i++)
                {
                    queryColl.Set(queryColl.Keys[i], queryColl.Get(i).ToUpper());
                }

                // With debugvs=true in the query, a debugger is offered if none is attached, then
                // execution breaks into it before any install work.
                if (queryColl != null && queryColl["debugvs"] != null && queryColl["debugvs"] == "True".ToUpper())
                {
                    if (!Debugger.IsAttached)
                    {
                        Debugger.Launch();
                    }
                    Debugger.Break();
                }
                else { }

                // Either variable in this process's environment is taken as a sign of a server
                // machine, and installation stops.
                if (Environment.GetEnvironmentVariable("RIS_AGENTSERV_PATH",EnvironmentVariableTarget.Process) != null ||Environment.GetEnvironmentVariable("RIS_IIS_ROLE_EXIST", EnvironmentVariableTarget.Process) != null)
                {
                    MessageBox.Show("RIS client can't be installed on RIS server machine, exiting");
                    Environment.Exit(0);
                }
                else { }
                

                // The patch-and-launch path runs with no query or with mode LAUNCHRIS or
                // LIMITEDINSTALL. Any other mode goes straight to the elevated installer step, and
                // so does this path when it neither launches nor exits.
                if (queryColl == null || queryColl["mode"] == ("LaunchRIS".ToUpper()) || queryColl["mode"] == ("LimitedInstall".ToUpper()))
                {
                    //before installing we need to check if actual RIS client installed not from ClickOnce folder
                    RISClientInstallLocationBase = DetermineInstallPath().Replace(@"\Carestream","");
                    // DetermineInstallPath, just called, has filled RISClientInstallActualLocation
                    // for this check. An existing install needs both the executable and its
                    // version text file; otherwise the elevated installer step runs.
                    if ((Directory.Exists(RISClientInstallActualLocation)) && (File.Exists(RISClientInstallActualLocation + @"\Carestream RIS.exe")) && (File.Exists(RISClientInstallActualLocation + @"\r2ui_version.txt")))
                    {
                        // The assembly version comes from loading the executable's bytes, and the
                        // product version from its file version resource. Each is compared against
                        // a different line of the server's version file.
                        byte[] bytes = File.ReadAllBytes(RISClientInstallActualLocation + @"\Carestream RIS.exe");
                        System.Threading.Thread.Sleep(100);
                        string localAssemblyVersion = Assembly.Load(bytes).GetName().Version.ToString();
                        FileVersionInfo fileVersionInfo = FileVersionInfo.GetVersionInfo(RISClientInstallActualLocation + @"\Carestream RIS.exe");
                        string localReleaseVersion = fileVersionInfo.ProductVersion;

                        bool lowerbuild = false;

                        string returnVersion = ReadWebFile(RISAppWebLocation + "/Configuration/r2ui_version.txt");
                        string[] sversion = returnVersion.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                        string[] returnRISversion = sversion[0].Replace("var version = '", "").Replace("';", "").Split(new string[] { "." }, StringSplitOptions.RemoveEmptyEntries);
                        string[] returnReleaseVersion = sversion[1].Replace("var ComVersion = 'Version ", "").Replace("';", "").Replace("(64-bit)", "").Split(new string[] { "." }, StringSplitOptions.RemoveEmptyEntries);

                        // Only the first four parts are kept, so any further parts are dropped.
                        string servedRISVersion = returnRISversion[0] + "." + returnRISversion[1] + "." + returnRISversion[2] + "." + returnRISversion[3];
                        string serverReleaseVersion = returnReleaseVersion[0] + "." + returnReleaseVersion[1] + "." + returnReleaseVersion[2] + "." + returnReleaseVersion[3];

                        string localVersionPart1 = localReleaseVersion.Substring(0, localReleaseVersion.LastIndexOf('.'));
                        string localVersionPart2 = localReleaseVersion.Substring(localReleaseVersion.LastIndexOf('.') + 1);
                        string serverVersionPart1 = serverReleaseVersion.Substring(0, serverReleaseVersion.LastIndexOf('.'));
                        string serverVersionPart2 = serverReleaseVersion.Substring(serverReleaseVersion.LastIndexOf('.') + 1);

                        if (localVersionPart1.Equals(serverVersionPart1) && int.Parse(localVersionPart2) < int.Parse(serverVersionPart2))
                        {
                            lowerbuild = true;
                        }
                        
                        
                        
                        //if assembly version matches the served version or release build is older than served release
                        if (servedRISVersion == localAssemblyVersion || lowerbuild)
                        {
                            // skipExe starts true and is cleared only when the stored
                            // configuration already matches the server's. A changed or unreadable
                            // configuration therefore leaves launching to the elevated installer
                            // instead of starting the local executable.
                            bool skipExe = true;
                            //update configuration file as well
                            try
                            {
                                // The server stores the ini as one line with ~~ marking line
                                // breaks, which are turned back into CRLF before comparing.
                                string configuration = ReadWebFile(RISAppWebLocation + "/Configuration/r2WorkstationConfig.htm").Replace("~~", "\r\n");

                                string RISClientSettings = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\Carestream\RIS";
                                if (!Directory.Exists(RISClientSettings))
                                {
                                    System.IO.Directory.CreateDirectory(RISClientSettings);
                                }

                                // The roaming AppData ini must equal the served text, ignoring
                                // case. Only when that file is absent is the install-folder ini
                                // checked, and there merely containing the served text is enough.
                                if (File.Exists(RISClientSettings + @"\r2WorkstationConfig.ini"))
                                {
                                    if (File.ReadAllText(RISClientSettings + @"\r2WorkstationConfig.ini").ToLower().Equals(configuration.ToLower()))
                                    {
                                        skipExe = false;
                                    }
                                }
                                else if (File.Exists(RISClientInstallActualLocation + @"\r2WorkstationConfig.ini"))
                                {
                                    if (File.ReadAllText(RISClientInstallActualLocation + @"\r2WorkstationConfig.ini").ToLower().Contains(configuration.ToLower()))
                                    {
                                        skipExe = false;
                                    }
                                }


                                // The served configuration overwrites the AppData ini only after
                                // the comparison above has read the old contents.
                                File.WriteAllText(RISClientSettings + @"\r2WorkstationConfig.ini", configuration);


                                // For a patch, the same ini is also copied over the one in the
                                // install folder.
                                if (lowerbuild)
                                {
                                    File.Copy(RISClientSettings + @"\r2WorkstationConfig.ini", RISClientInstallActualLocation + @"\r2WorkstationConfig.ini", true);
                                }

                            }
                            catch
                            {
                                //do nothing
                            }

                                // Patching runs only for a newer build with the same version
                                // prefix. It refuses to start while any process named like the
                                // client executable is running.
                                if (lowerbuild)
                                {
                                    Process[] instance = Process.GetProcessesByName("Carestream RIS");
                                    if (instance.Length !=0)
                                    {
                                        MessageBox.Show("RIS is running. please close RIS and hit launch again");
                                        Environment.Exit(0);
                                    }
                                    else
                                    {

                                        // The log is built in memory and written once after the
                                        // patch attempt, whether it succeeded or not.
                                        String logRISPatchInstaller = "";
                                        bool updateError = false;
                                        bool exeneedUpdate = false;
                                        try
                                        {
                                            // PatchFilesChanged.txt lists relative paths, one per
                                            // line or joined by ~~. Each path is fetched from the
                                            // server's Patch folder and saved to the same relative
                                            // path under the install folder.
                                            string filesAndFolderschanges = ReadWebFile(RISAppWebLocation + "/Patch/PatchFilesChanged.txt").Replace("~~", "\r\n");
                                            string[] fileParts = filesAndFolderschanges.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries); 
                                            foreach (string file in fileParts)
                                            {
                                                // The patch executable is held back and fetched last
                                                // under the local executable's name, so it is
                                                // replaced only after every other file and the
                                                // version XML have succeeded.
                                                if (!file.ToLower().EndsWith("lanvirio ris.exe"))
                                                {
                                                    // allowedFiles overrides forbiddenFiles. A path
                                                    // ending in .pdb is normally skipped, but one ending
                                                    // in ReadEncLookup.pdb is still downloaded.
                                                    if ((!forbiddenFiles(file)) || (allowedFiles(file)))
                                                    {
                                                        {
                                                            logRISPatchInstaller += "About to download file: " + file + Environment.NewLine;
                                                            using (WebClient client = new WebClient())
                                                            {
                                                                //make sure directory existed
                                                                if (!Directory.Exists((RISClientInstallActualLocation + @"\" + file).Substring(0, ((RISClientInstallActualLocation + @"\" + file).LastIndexOf('\\')))))
                                                                {
                                                                    Directory.CreateDirectory((RISClientInstallActualLocation + @"\" + file).Substring(0, ((RISClientInstallActualLocation + @"\" + file).LastIndexOf('\\'))));
                                                                }
                                                                client.DownloadFile(new Uri(RISAppWebLocation + "/Patch/" + file), RISClientInstallActualLocation + @"\" + file);
                                                            }
                                                            logRISPatchInstaller += "Downloaded file: " + file + Environment.NewLine;
                                                        }
                                                    }
                                                }
                                                else { exeneedUpdate = true; }
                                            }

                                            logRISPatchInstaller += "About to update RIS Version: " + serverReleaseVersion + Environment.NewLine;
                                            // The version XML is rewritten before the executable
                                            // is replaced, and a failure there also reaches the
                                            // catch below.
                                            writeRISVersionFile(RISAppWebLocation);
                                            logRISPatchInstaller += "Done updating RIS Version"+ Environment.NewLine;
                                            

                                            if (exeneedUpdate)
                                            {
                                                logRISPatchInstaller += "About to download file: Lanvirio RIS.exe" + Environment.NewLine;
                                                using (WebClient client = new WebClient())
                                                {
                                                    client.DownloadFile(new Uri(RISAppWebLocation + "/Patch/Lanvirio RIS.exe"), RISClientInstallActualLocation +  @"\Carestream RIS.exe");
                                                }
                                                logRISPatchInstaller += "Downloaded file: Lanvirio RIS.exe" + Environment.NewLine;
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            // Any download or version-file failure ends patching.
                                            // The exception is logged and the user is told, and
                                            // after the log is written the process exits without
                                            // launching.
                                            updateError = true;
                                            logRISPatchInstaller += "Error while executing patch installer, exception: " + ex.ToString() + Environment.NewLine;
                                            MessageBox.Show("Error while executing RIS Patch installer, Please check installer logs");
                                        }

                                        logRISPatchInstaller += "Finished patch installer";

                                        // The log goes under the all-users application data
                                        // folder, not the per-user folder used for the ini.
                                        string loadPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\Carestream\RIS";
                                        string logFolder = loadPath + @"\log\core";
                                        if (!Directory.Exists(logFolder))
                                        {
                                            System.IO.Directory.CreateDirectory(logFolder);
                                        }

                                        File.WriteAllText(logFolder + @"\RISPatchInstallerLog.txt",logRISPatchInstaller);

                                        // After a successful patch, the client starts only if the
                                        // configuration was unchanged and the framework release is
                                        // present. Otherwise control reaches the same check below,
                                        // which also fails, and then the elevated installer step.
                                        if (!updateError)
                                        {
                                            if (!skipExe && CheckFrameworkInstalledFromRegistry())
                                            {
                                                Process p = new Process();
                                                p.StartInfo.FileName = RISClientInstallActualLocation + @"\Carestream RIS.exe";
                                                p.StartInfo.WorkingDirectory = RISClientInstallActualLocation;
                                                p.Start();
                                                Environment.Exit(0);
                                            }
                                            else { }
                                        }
                                        else { Environment.Exit(0); }
                                    }
                                }
                            // Reached for a matching assembly version without a patch, or after a
                            // successful patch that did not launch. Starting the executable from
                            // its own folder and exiting ends the bootstrapper.
                            if (!skipExe && CheckFrameworkInstalledFromRegistry())
                            {
                                Process p = new Process();
                                p.StartInfo.FileName = RISClientInstallActualLocation + @"\Carestream RIS.exe";
                                p.StartInfo.WorkingDirectory = RISClientInstallActualLocation;
                                p.Start();
                                Environment.Exit(0);
                            }
                            else { }
                        }
                    }
                }
                
                // The elevated payload is fetched only when either of its two executables is
                // missing beside this program.
                if (!File.Exists(Path.GetDirectoryName(Application.ExecutablePath) + @"\Elevated\ElevatedRISInstaller.exe") || !File.Exists(Path.GetDirectoryName(Application.ExecutablePath) + @"\Elevated\NDP462-KB3151800-x86-x64-AllOS-ENU.exe"))
                {
                    try
                    {
                        using (WebClient client = new WebClient())
                        {
                            // A download failure ends Main with an error box, so nothing further
                            // is installed.
                            client.DownloadFile(new Uri(RISAppWebLocation + "/Configuration/Elevated.zip"), Path.GetDirectoryName(Application.ExecutablePath) + @"\Elevated.zip");
                        }
                    }
                    catch (Exception ex)
                    {
                        ShowMessageBoxError("Error while downloading Elevated Zip file. " + ex.ToString());
                        return;
                    }

                    try
                    {
                        // The archive is renamed by copying it to a .7z name and deleting the
                        // .zip. Failures here are ignored, and extraction below then fails if no
                        // .7z exists.
                        File.Copy(Path.GetDirectoryName(Application.ExecutablePath) + @"\Elevated.zip", Path.GetDirectoryName(Application.ExecutablePath) + @"\Elevated.7z", true);
                        File.Delete(Path.GetDirectoryName(Application.ExecutablePath) + @"\Elevated.zip");

                    }
                    catch (Exception)
                    {}

                    try
                    {
                        // The native 7z library is chosen by OSInfo.Architecture from folders
                        // under the current working directory. Unrecognized values use the same
                        // 7z.dll as x86.
                        if (OSInfo.Architecture.ToLower() == "amd64")
                        {
                            SevenZipExtractor.SetLibraryPath(System.Environment.CurrentDirectory + @"\x64lib\7z.dll");
                        }
                        else if (OSInfo.Architecture.ToLower() == "x86")
                        {
                            SevenZipExtractor.SetLibraryPath(System.Environment.CurrentDirectory + @"\7z.dll");
                        }
                        else if (OSInfo.Architecture.ToLower() == "ia64")
                        {
                            SevenZipExtractor.SetLibraryPath(System.Environment.CurrentDirectory + @"\ia64lib\7z.dll");
                        }
                        else { SevenZipExtractor.SetLibraryPath(System.Environment.CurrentDirectory + @"\7z.dll"); }

                        SevenZipExtractor extractor = new SevenZipExtractor(Path.GetDirectoryName(Application.ExecutablePath) + @"\Elevated.7z");
                        extractor.PreserveDirectoryStructure = true;
                        // Extraction keeps the archive's folder structure, which must yield the
                        // Elevated subfolder checked above for the later launches to find their
                        // files.
                        extractor.ExtractArchive(Path.GetDirectoryName(Application.ExecutablePath));
                    }
                    catch (Exception ex)
                    {
                        ShowMessageBoxError("Error while extracting Elevated Zip file. " + ex.ToString());
                        return;
                    }
                }
                
                
                // rebootNeeded stays false unless the framework installer runs and the splash
                // screen's call sets it, and it is passed on to the elevated installer.
                bool rebootNeeded = false;
                try
                {
                    // When the registry check fails, the bundled framework installer runs
                    // passively without a restart. This thread waits for it while the splash
                    // screen is shown.
                    if (!CheckFrameworkInstalledFromRegistry())
                    {
                        Process framwork = new Process();
                        framwork.StartInfo.FileName = Path.GetDirectoryName(Application.ExecutablePath) + @"\Elevated\NDP462-KB3151800-x86-x64-AllOS-ENU.exe";
                        framwork.StartInfo.Arguments = "/passive /norestart";
                        SplashScreen spl = new SplashScreen();
                        spl.Show();
                        framwork.Start();
                        framwork.WaitForExit();
                        // The splash screen receives the installer's exit code, may set
                        // rebootNeeded, and returns whether to go on; false exits the process.
                        bool continueInstall = spl.ShowMSGBOX(framwork.ExitCode, ref rebootNeeded);
                        spl.Dispose();
                        if (!continueInstall)
                        {
                            Environment.Exit(0);
                        }
                    }

                }
                catch (Exception)
                {
                    // Any exception in the check or the framework setup, including a missing
                    // installer file, ends the process.
                    MessageBox.Show("Error in checking framework version, exiting");
                    Environment.Exit(0);
                }
                     
                    
                // The elevated installer gets four space-separated arguments: the deployment flag,
                // the update address, the activation address and rebootNeeded, as in True <update>
                // <activation> False. Main returns right after starting it and does not wait.
                Process inst = new Process();

                
                inst.StartInfo.FileName = Path.GetDirectoryName(Application.ExecutablePath) + @"\Elevated\ElevatedRISInstaller.exe";
                inst.StartInfo.Arguments = ApplicationDeployment.IsNetworkDeployed.ToString() + " " + ApplicationDeployment.CurrentDeployment.UpdateLocation.ToString() + " " + ApplicationDeployment.CurrentDeployment.ActivationUri.ToString() + " " + rebootNeeded.ToString();
                inst.Start();

                
            }
            else {
                // Reached when started outside ClickOnce, since no server location can be derived.
                MessageBox.Show("This application was not launched from the web, exiting");
                Environment.Exit(0);
            }
          
        }

        /// <summary>
        /// Returns true when the path ends, ignoring case, with one of five names. These files pass
        /// the patch filter even when forbiddenFiles also matches.
        /// </summary>
        private static bool allowedFiles(string file)
        {
            bool allowed = false;

            string[] allowedFiles = { "r2Atalasoft.pdb", "ReadEncLookup.pdb", "Lanvirio RIS.pdb", "r2ui_version.txt", "Lanvirio RIS.exe.config" };

            foreach (string allowedfile in allowedFiles)
            {
                if (file.ToLower().EndsWith(allowedfile.ToLower()))
                {
                    allowed = true;
                    break;
                }
            }
            return allowed;
        }

        /// <summary>
        /// Uses a case-insensitive suffix match to mark extensions and names that patching skips
        /// unless allowedFiles matches. A path matching none of the four returns false.
        /// </summary>
        private static bool forbiddenFiles(string file)
        {
            bool forbidden = false;

            string[] forbiddenFiles = { ".pdb", ".resources.dll", "patchfileschanged.txt", "r2WorkstationConfig.ini" };

            foreach (string forbiddenfile in forbiddenFiles)
            {
                if (file.ToLower().EndsWith(forbiddenfile.ToLower()))
                {
             
                    forbidden = true;
                    break;
                }
            }
            return forbidden;
        }

        /// <summary>
        /// Rebuilds the local version XML from the server's RISVersion.xml and places a copy in the
        /// integration subfolder. The served document needs a RISClientVersion root with
        /// InstallerVersion, Comments, CommercializedVersion and InternalVersion children; if one
        /// is missing, the indexer yields null and InnerText throws.
        /// </summary>
        private static void writeRISVersionFile(string RISWebLocation)
        {
            string loadPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\Carestream\RIS";
            string ADFSSSOPath = loadPath + @"\RisPacsIntegration";

            string returnXMLVersion = ReadWebFile(RISWebLocation + "/Configuration/RISVersion.xml");

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(returnXMLVersion);
            

            string installerVersion = doc["RISClientVersion"]["InstallerVersion"].InnerText;
            string comment = doc["RISClientVersion"]["Comments"].InnerText;
            string commerciliazedVersion = doc["RISClientVersion"]["CommercializedVersion"].InnerText;
            string internalVersion = doc["RISClientVersion"]["InternalVersion"].InnerText;
            
            string version_file = loadPath + @"\RISVersion.xml";
            string version_file2 = ADFSSSOPath + @"\RISVersion.xml";
            // The upgrade time uses a fixed day-first pattern with invariant formatting, so the
            // stored text does not depend on the machine's culture.
            string versionUpgradeDate = DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss", System.Globalization.DateTimeFormatInfo.InvariantInfo);

            if (File.Exists(version_file))
            {
                File.Delete(version_file);
            }
            if (File.Exists(version_file2))
            {
                File.Delete(version_file2);
            }


            // The output repeats the served values in a fixed element order and adds
            // VersionUpgradeDate. Neither target folder is created here, so both must already
            // exist or the write or copy throws.
            using (XmlWriter writer = XmlWriter.Create(version_file))
            {
                writer.WriteStartDocument();
                writer.WriteStartElement("RISClientVersion");

                writer.WriteElementString("CommercializedVersion", commerciliazedVersion);
                writer.WriteElementString("InternalVersion", internalVersion);
                writer.WriteElementString("InstallerVersion", installerVersion);
                writer.WriteElementString("VersionUpgradeDate", versionUpgradeDate);
                writer.WriteElementString("Comments", comment);
                writer.WriteEndElement();
                writer.WriteEndDocument();
            }

            // Overwrites the integration copy, so both files end up identical.
            File.Copy(version_file, version_file2, true);
        }

        /// <summary>
        /// Shows an error box titled with the installer name; each caller returns from Main right
        /// after.
        /// </summary>
        private static void ShowMessageBoxError(string content)
        {
            MessageBox.Show(content, "RIS Client Installer", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }


        /// <summary>
        /// Shows only the exception's message, not its type or stack trace.
        /// </summary>
        private static void Application_ThreadException(object sender, System.Threading.ThreadExceptionEventArgs e)
        {
            MessageBox.Show(e.Exception.Message);
        }



        /// <summary>
        /// Chooses the install folder and records it in RISClientInstallActualLocation. If an
        /// executable already exists under roaming AppData, the install stays there and AppData
        /// itself is returned. Otherwise the folder beneath Program Files is used, and its parent
        /// vendor folder is returned.
        /// </summary>
        private static string DetermineInstallPath()
        {

            //RIS Client will be installed under HKLM Program Files
            //but if it already exists as clickonce under user profile, it should remlain so
            string userProfileInstallLocation = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\Carestream\RIS\Assemblies";

            if ((Directory.Exists(userProfileInstallLocation)) && (File.Exists(userProfileInstallLocation + @"\Carestream RIS.exe")))
            {
                //Existing installed in ClickOnce users profile, we keep it there
                //file copy needed
                RISClientInstallActualLocation = userProfileInstallLocation;
                return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            }
            else
            {
                //normal flow, file copy install in Program Files
                RISClientInstallActualLocation = getProgramFilesPath() + @"\Carestream\RIS";
                return getProgramFilesPath() + @"\Carestream";
            }

        }
        /// <summary>
        /// Gets the Program Files folder
        /// </summary>
        public static string getProgramFilesPath()
        {
            string programFilesPath = "";

            if (OSInfo.Architecture.ToLower() == "x86") programFilesPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);//applies to x86 machine only
            else programFilesPath = Environment.GetEnvironmentVariable("programfiles(x86)");//applies x64 machine only

            // The returned value is read from this process's programfiles environment variable.
            programFilesPath = Environment.GetEnvironmentVariable("programfiles");

            return programFilesPath;
        }

        /// <summary>
        /// Returns the current user's roaming application data folder.
        /// </summary>
        public static string GetUserProfilePath()
            {
                return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            }
        
     
        /// <summary>
        /// Downloads the whole resource at the given address as text through a StreamReader, which
        /// detects a byte-order mark and otherwise reads UTF-8. Errors are rethrown, so each
        /// caller's own catch, or lack of one, decides the outcome.
        /// </summary>
        private static string ReadWebFile(string file)
        {
            try
            {
                string content = "";
                using (WebClient newclient = new WebClient())
                {
                    using (StreamReader rd = new StreamReader(newclient.OpenRead(new Uri(file))))
                    {
                        content = rd.ReadToEnd();
                    }
                }
                return content;
            }
            catch (Exception ex)
            {
              
                throw ex;
            }
        }



        
       
        

        /// <summary>
        /// Reads the Release value of the .NET Framework 4 full setup key in the local machine
        /// hive. A missing key or value gives false; otherwise CheckForDotNetVersion decides.
        /// </summary>
        private static bool CheckFrameworkInstalledFromRegistry()
        {
            bool rs = false;
            using (RegistryKey ndpKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full\"))
            {
                if (ndpKey != null && ndpKey.GetValue("Release") != null)
                {
                    if(CheckForDotNetVersion((int)ndpKey.GetValue("Release")))
                    {
                        rs = true;
                    }
                }
                else
                {
                    rs = false;
                }
            }
            return rs;
        }

        // Checking the version using >= will enable forward compatibility, 
        // however you should always compile your code on newer versions of
        // the framework to ensure your app works the same. 
        private static bool CheckForDotNetVersion(int releaseKey)
        {
            // Returns true for 394802 or any higher release value, and false for anything lower,
            // such as 394801.
            bool rs = false;

            if (releaseKey >= 394802) // Windows 10 Version which has .Net 4.6.2  OR  Other OS WIth .Net 4.6.2
            {
                rs = true;
            }

            return rs;
        }

    }

}
