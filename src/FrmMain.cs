/*
 * Parses command-line arguments into install and update flags, checks that the download host
 * answers, prepares a folder under the user's application data, downloads and unpacks a zip
 * archive there and starts the unpacked executable with arguments that describe how this run
 * began. The Load handler calls ExecuteParams before starting WorkTask, so the flags are set
 * before WorkTask reads them. The WebClient event handlers pass results to the polling download
 * method through the DownloadComplete and DownloadError fields. WorkTask ends the process with
 * Environment.Exit: code 0 on success or on a deliberate stop, and code 1 after showing an error
 * dialog.
 */
using System;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ObdaNex
{
    public partial class FrmMain : Form
    {
        /// <summary>
        /// Path of this executable, taken from argument 0. It is passed on, quoted, to the launched
        /// program.
        /// </summary>
        private string ObdaNexFile = String.Empty;
        private string MainUserDirectory = String.Empty;
        private string TorviLixDirectory = String.Empty;
        private string RustDeskDirectory = String.Empty;
        /// <summary>
        /// Previous install folder, deleted during an update. It is set from the calling process's
        /// module path, a fallback path or the fifth argument. WorkTask clears it when it equals
        /// TorviLixDirectory.
        /// </summary>
        private string TorviLix_old_Directory = String.Empty;
        private string TorviLixShortcut = String.Empty;

        private bool TorviLixUpdate = false;
        /// <summary>
        /// Process ID of the caller, which is killed before an update. 0 means no ID was given.
        /// </summary>
        private int CallingPID = 0;
        private bool OnlyInstall = false;
        private bool ForceUpdate = false;

        /// <summary>
        /// Written by WebClient_DownloadFileCompleted and polled by Download_TorviLix_Async. It is
        /// never reset, so one form instance can run only one download.
        /// </summary>
        private bool DownloadComplete = false;
        private Exception DownloadError = null;

        private WebClient webClient = new WebClient();
        /// <summary>
        /// Read during construction. If the TorviLix_uri setting is missing, the Uri constructor
        /// throws before the form exists.
        /// </summary>
        private Uri TorviLix_uri = new Uri(ConfigurationManager.AppSettings["TorviLix_uri"]);

        public FrmMain()
        {
            InitializeComponent();

            Load += FrmMain_Load;
            webClient.DownloadProgressChanged += WebClient_DownloadProgressChanged;
            webClient.DownloadFileCompleted += WebClient_DownloadFileCompleted;

            Icon = Properties.Resources.torvilix12;

            FormBorderStyle = FormBorderStyle.None;
            // Starts at the shorter 155-pixel height with the bar hidden. Later code switches to
            // 180 when the progress bar is shown and back to 155 when it is hidden.
            Size = new System.Drawing.Size(450, 155);
            TopMost = false;
            StartPosition = FormStartPosition.CenterScreen;
            Progress_Startup.Maximum = 100;
            Progress_Startup.Visible = false;
        }

        private void FrmMain_Load(object sender, EventArgs e)
        {
            lbl_Status.Text = String.Empty;
            ExecuteParams();
            // WorkTask runs off the UI thread, so each of its UI changes goes through Invoke.
            Task.Run(() => WorkTask());
        }

        /// <summary>
        /// Invoke moves the percentage, 0 to 100 to match Maximum, onto the control's thread before
        /// setting Value.
        /// </summary>
        private void WebClient_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            Action action = () => {
                Progress_Startup.Value = e.ProgressPercentage;
            };
            Progress_Startup.Invoke(action);
        }

        /// <summary>
        /// The error is stored before the flag is set, so the poller can read DownloadError as soon
        /// as it sees completion.
        /// </summary>
        private void WebClient_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            DownloadError = e.Error;
            DownloadComplete = true;
        }

        /// <summary>
        /// The argument count includes the executable at index 0. A count of 1 is a plain start, 2
        /// adds a mode word, 3 adds a PID and an update flag, and 5 adds an install flag, PID,
        /// update flag and old folder. For example, "app.exe 1234 true" sets CallingPID to 1234 and
        /// TorviLixUpdate to true. Any other count leaves ObdaNexFile empty. A PID that is not
        /// numeric exits with code 1.
        /// </summary>
        private void ExecuteParams()
        {
            try
            {
                string[] CliAr = Environment.GetCommandLineArgs();
                if (CliAr.Length == 1)
                {
                    ObdaNexFile = CliAr[0];
                }
                else if (CliAr.Length == 2)
                {
                    if (String.Equals(CliAr[1], "install", StringComparison.InvariantCultureIgnoreCase))
                    {
                        OnlyInstall = true;
                        ForceUpdate = false;
                    }
                    else if (String.Equals(CliAr[1], "forceupdate", StringComparison.InvariantCultureIgnoreCase))
                    {
                        OnlyInstall = false;
                        ForceUpdate = true;
                    }
                    else
                    {
                        ForceUpdate = false;
                        OnlyInstall = false;
                    }
                    ObdaNexFile = CliAr[0];
                }
                else if (CliAr.Length == 3)
                {
                    if (String.Equals(CliAr[2], "true", StringComparison.InvariantCultureIgnoreCase))
                    {
                        TorviLixUpdate = true;
                    }
                    else
                    {
                        TorviLixUpdate = false;
                    }
                    ObdaNexFile = CliAr[0];
                    CallingPID = Convert.ToInt32(CliAr[1]);
                    try
                    {
                        // Takes the old install folder from the caller's executable. If the
                        // process cannot be read, for example because it has already exited, a
                        // fixed folder under local application data is used instead.
                        TorviLix_old_Directory = Path.GetDirectoryName(Process.GetProcessById(CallingPID).MainModule.FileName);
                    }
                    catch (Exception)
                    {
                        TorviLix_old_Directory = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\Remote Vendor\TorviLix";
                    }
                }
                else if (CliAr.Length == 5)
                {
                    if (String.Equals(CliAr[1], "true", StringComparison.InvariantCultureIgnoreCase))
                    {
                        OnlyInstall = true;
                    }
                    else
                    {
                        OnlyInstall = false;
                    }
                    if (String.Equals(CliAr[3], "true", StringComparison.InvariantCultureIgnoreCase))
                    {
                        TorviLixUpdate = true;
                    }
                    else
                    {
                        TorviLixUpdate = false;
                    }
                    ObdaNexFile = CliAr[0];
                    CallingPID = Convert.ToInt32(CliAr[2]);
                    TorviLix_old_Directory = CliAr[4];
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Fehler beim Parameteraufruf." + Environment.NewLine + Environment.NewLine + "Fehlernachricht:" + Environment.NewLine + ex.Message, "Startfehler", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Environment.Exit(1);
            }
        }

        /// <summary>
        /// This is async void, so exceptions cannot reach a caller. The whole body is wrapped, and
        /// both its normal end and its catch block call Environment.Exit.
        /// </summary>
        private async void WorkTask()
        {
            try
            {
                MainUserDirectory = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\Remote Vendor";
                TorviLixDirectory = MainUserDirectory + @"\SOLconnect";
                TorviLixShortcut = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory) + @"\SOLconnect.lnk";
                RustDeskDirectory = MainUserDirectory + @"\RustDesk";

                // Keeps the later old-folder delete from removing the folder that is about to be
                // reinstalled.
                if (TorviLix_old_Directory == TorviLixDirectory)
                {
                    TorviLix_old_Directory = String.Empty;
                }

                //Testing connection to update server or website
                if (!await PingAddressAsync(TorviLix_uri.Host) && !RequestAddress(TorviLix_uri))
                {
                    // The host counts as unreachable only when both the ping and the HEAD request
                    // fail. Install and forceupdate runs then exit silently, and an update shows
                    // an error first. A plain start carries on and fails later, at the download.
                    if (OnlyInstall || ForceUpdate)
                    {
                        Environment.Exit(0);
                    }
                    else if (TorviLixUpdate)
                    {
                        MessageBox.Show("Verbindung zum Updateserver fehlgeschlagen. Update wird abgebrochen.", "Verbindungsfehler", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        Environment.Exit(0);
                    }
                }

                //If TorviLix is already installed
                if (OnlyInstall && Directory.Exists(MainUserDirectory) && Directory.Exists(TorviLixDirectory))
                {
                    // Install mode stops when both folders already exist, leaving that
                    // installation untouched.
                    Environment.Exit(0);
                }

                //If ForceUpdate is requested
                if (ForceUpdate && Directory.Exists(MainUserDirectory))
                {
                    // Force update removes the install folder, the RustDesk folder and the desktop
                    // shortcut. This runs only when MainUserDirectory exists.
                    if (Directory.Exists(TorviLixDirectory))
                    {
                        Directory.Delete(TorviLixDirectory, true);
                    }
                    if (Directory.Exists(RustDeskDirectory))
                    {
                        Directory.Delete(RustDeskDirectory, true);
                    }
                    if (File.Exists(TorviLixShortcut))
                    {
                        File.Delete(TorviLixShortcut);
                    }
                }

                if (TorviLixUpdate)
                {
                    //Update TorviLix
                    Action action = () => {
                        lbl_Status.Text = "Aktualisiere TorviLix...";
                        Size = new System.Drawing.Size(450, 180);
                        Progress_Startup.Visible = true;
                    };
                    this.Invoke(action);

                    //Kill old process
                    try
                    {
                        // Kills the caller and waits two seconds so its files can be released
                        // before the old folder is deleted. Any failure, such as the process
                        // having already exited, is ignored.
                        if (CallingPID > 0)
                        {
                            Process.GetProcessById(CallingPID).Kill();
                            await Task.Delay(2000);
                        }
                    }
                    catch (Exception) { }

                    //Remove old file
                    if (File.Exists(TorviLixShortcut))
                    {
                        File.Delete(TorviLixShortcut);
                    }
                    // Empty means no old folder was given, or it matched the new folder and was
                    // cleared.
                    if (TorviLix_old_Directory != String.Empty && Directory.Exists(TorviLix_old_Directory))
                    {
                        Directory.Delete(TorviLix_old_Directory, true);
                    }
                }
                else
                {
                    //Install TorviLix
                    Action action = () => {
                        lbl_Status.Text = "Lade TorviLix...";
                        Size = new System.Drawing.Size(450, 180);
                        Progress_Startup.Visible = true;
                    };
                    this.Invoke(action);
                }

                //Create new directory
                if (!Directory.Exists(MainUserDirectory))
                {
                    Directory.CreateDirectory(MainUserDirectory);
                    Directory.CreateDirectory(TorviLixDirectory);
                }
                else if (Directory.Exists(TorviLixDirectory))
                {
                    // Deleting and recreating the folder leaves it empty. This matters because
                    // ExtractToDirectory throws when a file it would write already exists.
                    Directory.Delete(TorviLixDirectory, true);
                    Directory.CreateDirectory(TorviLixDirectory);
                }
                else
                {
                    Directory.CreateDirectory(TorviLixDirectory);
                }

                // Download or extraction failures propagate to the catch block below, which
                // reports them as a load or update error.
                await Download_TorviLix_Async();

                //Start remote session of TorviLix
                StartRemoteSession();

                // StartRemoteSession exits with code 1 on its own failure, so reaching this line
                // means the launch call returned.
                Environment.Exit(0);
            }
            catch (Exception ex)
            {
                if (TorviLixUpdate)
                {
                    MessageBox.Show("Fehler beim Aktualisieren von TorviLix. Bitte versuchen Sie es erneut oder wenden Sie sich an Ihren Administrator." + Environment.NewLine + Environment.NewLine + "Fehlernachricht:" + Environment.NewLine + ex.Message, "Startfehler", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                else
                {
                    MessageBox.Show("Fehler beim Laden von TorviLix. Bitte versuchen Sie es erneut oder wenden Sie sich an Ihren Administrator." + Environment.NewLine + Environment.NewLine + "Fehlernachricht:" + Environment.NewLine + ex.Message, "Startfehler", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                Environment.Exit(1);
            }
        }

        /// <summary>
        /// Starts the asynchronous download, then polls the completion flag every 100 ms instead of
        /// awaiting an event. A failed download's exception is rethrown here.
        /// </summary>
        private async Task Download_TorviLix_Async()
        {
            try
            {
                webClient.DownloadFileAsync(TorviLix_uri, TorviLixDirectory + @"\SOLconnect.zip");

                while (DownloadComplete == false)
                {
                    await Task.Delay(100);
                }

                if (DownloadError != null)
                {
                    throw DownloadError;
                }

                if (File.Exists(TorviLixDirectory + @"\SOLconnect.zip"))
                {
                    Action action = () => {
                        lbl_Status.Text = "Entpacke Dateien...";
                        Size = new System.Drawing.Size(450, 155);
                        Progress_Startup.Visible = false;
                    };
                    this.Invoke(action);
                    // Extraction reports no progress, so the bar is hidden and the form shrunk
                    // just before it starts. The archive is deleted after extraction so that only
                    // the unpacked files remain.
                    ZipFile.ExtractToDirectory(TorviLixDirectory + @"\SOLconnect.zip", TorviLixDirectory);
                    File.Delete(TorviLixDirectory + @"\SOLconnect.zip");
                }
                else
                {
                    throw new FileNotFoundException("TorviLix.zip not found.");
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Returns true only for IPStatus.Success within 1000 ms. Other statuses and exceptions,
        /// such as a host name that cannot be resolved, give false.
        /// </summary>
        private async Task<bool> PingAddressAsync(string address)
        {
            try
            {
                using (Ping pingTest = new Ping())
                {
                    PingReply reply = await pingTest.SendPingAsync(address, 1000);
                    if (reply.Status == IPStatus.Success)
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Sends a HEAD request with a 5-second timeout. Any response that GetResponse returns
        /// counts as reachable. HTTP error statuses throw WebException and give false.
        /// </summary>
        private bool RequestAddress(Uri address)
        {
            try
            {
                WebRequest request = WebRequest.Create(address);
                request.Method = "HEAD";
                request.Timeout = 5000;
                using (request.GetResponse())
                {
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        private void StartRemoteSession()
        {
            try
            {
                //Start TorviLix
                if (File.Exists(TorviLixDirectory + @"\SOLconnect.exe"))
                {
                    // The arguments are, in order: this PID, the update flag, the quoted own path,
                    // the install-or-force flag and whether an old folder exists. For example, a
                    // plain start of app.exe as PID 4321 passes: 4321 false "app.exe" false false.
                    string Arguments = Process.GetCurrentProcess().Id.ToString();
                    if (TorviLixUpdate)
                    {
                        Arguments = Arguments + " true" + @" """ + ObdaNexFile + @"""";
                    }
                    else
                    {
                        Arguments = Arguments + " false" + @" """ + ObdaNexFile + @"""";
                    }
                    if (OnlyInstall || ForceUpdate)
                    {
                        Arguments += @" true";
                    }
                    else
                    {
                        Arguments += @" false";
                    }
                    // Only the presence of an old folder is passed on, not its path.
                    if (TorviLix_old_Directory != String.Empty)
                    {
                        Arguments += @" true";
                    }
                    else
                    {
                        Arguments += @" false";
                    }

                    Process.Start(TorviLixDirectory + @"\SOLconnect.exe", Arguments);
                }
                else
                {
                    // An archive without this executable ends here, and the dialog below exits
                    // with code 1.
                    throw new FileNotFoundException("TorviLix.exe not found.");
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Fehler beim Starten von TorviLix. Bitte versuchen Sie es erneut oder wenden Sie sich an Ihren Administrator." + Environment.NewLine + Environment.NewLine + "Fehlernachricht:" + Environment.NewLine + ex.Message, "Startfehler", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Environment.Exit(1);
            }
        }
    }
}
