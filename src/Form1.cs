/*
 * Fetches a map catalog as XML, lists the maps in a tree, and downloads and installs a chosen map
 * version into the game's folders. Form1_Load registers the messages and tooltips, then starts
 * DownloadXml on a background thread. That thread checks the beta-tester list and the program
 * version, and either hands off to the self-update path or to SortXml. SortXml fills Maps, builds
 * the tree and starts one image thread per map. Each MapInfo's downloader reports progress through
 * Downloader_Connect and ends by calling InstallFiles. The eventHandlerPause flag, the
 * downloaders' EnableEventHandlers, FilesBeingInstalled and XDisabled decide which progress is
 * shown and whether the window may close.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows;
using System.Windows.Forms;
using System.Xml;
using Microsoft.Win32;
using Microsoft.VisualBasic.Devices;
using System.Diagnostics;
using System.Reflection;
using SharpZipLib;
using System.Windows.Forms.Integration;

using System.Runtime.InteropServices;

namespace QuanoFen
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Gets the window's system menu. DisableXButton calls it with false to get a handle it can
        /// edit, and with true to reset the menu.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);
        /// <summary>
        /// Grays a system menu item. DisableXButton uses it to gray the close command.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern int EnableMenuItem(IntPtr hMenu, int wIDEnableItem, int wEnable);
        /// <summary>
        /// Called after graying the close item; its return value is discarded.
        /// </summary>
        [DllImport("User32.Dll")]
        public static extern int GetMenuItemCount(IntPtr hMenu);

        /// <summary>
        /// Catalog read once at startup by DownloadXml. Its root is expected to hold MapsMods and
        /// ProgramVersions elements, and optionally BetaTesters.
        /// </summary>
        const string XML_DOWNLOAD = "http://mapmanager.example/downloads/manager/UMM.xml"; //Use this for publishing

        /// <summary>
        /// Command id of the close item, passed to EnableMenuItem.
        /// </summary>
        const int SC_CLOSE = 0xF060;
        /// <summary>
        /// Flag passed with SC_CLOSE so the close item shows as grayed.
        /// </summary>
        const int MF_GRAYED = 0x00000001;

        /// <summary>
        /// CheckForUpdates compares this with the last ProgramVersions entry; UpdateProgram
        /// compares it with each earlier entry to decide whether the update is mandatory.
        /// </summary>
        private float ProgramVersion = 1.4f;
        /// <summary>
        /// Runs DownloadXml. FormClosing aborts it if it is still running.
        /// </summary>
        private Thread StartupThread;
        /// <summary>
        /// One thread per map image, appended by DownloadMapImageInit. FormClosing aborts any that
        /// are still running.
        /// </summary>
        private List<Thread> ImageDownloaderThreads = new List<Thread>();
        /// <summary>
        /// Downloads the new program executable. It is separate from the per-map downloaders, and
        /// its progress goes to UpdateDownloader_Connect.
        /// </summary>
        private DownloadingUtility UpdateDownloader = new DownloadingUtility();

        /// <summary>
        /// True lists every map with all its versions (MapListShowAll). False lists only the next
        /// version the user lacks (MapListShowUpdates). It also makes the download click ask for a
        /// target folder. SortXml forces it to true when the mods folder is missing.
        /// </summary>
        bool MapViewShowAll;
        /// <summary>
        /// One flag shared by all map downloads. While it is true, Downloader_Connect ignores
        /// progress. AfterSelect sets it, and it is cleared only when the selected map has a
        /// running download or a new download starts.
        /// </summary>
        bool eventHandlerPause;
        /// <summary>
        /// True while InstallFiles runs; FormClosing refuses to close while it is set.
        /// </summary>
        bool FilesBeingInstalled;
        /// <summary>
        /// Set by RunAsBetaTester before SortXml runs. While false, both list builders skip maps
        /// marked IsBetaRelease.
        /// </summary>
        bool IsBetaTester;
        /// <summary>
        /// While true, Paint grays the close button again and FormClosing cancels every close. It
        /// is set during the self-update hand-off.
        /// </summary>
        bool XDisabled;

        /// <summary>
        /// Filled in Form1_Load. A lookup with a key that was not added throws
        /// KeyNotFoundException, so no message can be shown before Load has run.
        /// </summary>
        Dictionary<string, Message> Messages = new Dictionary<string, Message>();
        /// <summary>
        /// Holds the entries that parsed successfully, in catalog order. Image threads address maps
        /// by their position in this list.
        /// </summary>
        List<MapInfo> Maps = new List<MapInfo>();
        /// <summary>
        /// Ends with a backslash, so a map folder name can be appended directly.
        /// </summary>
        string ModsFolder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\Activision\CoDWaW\mods\";
        /// <summary>
        /// Downloaded zips, their extracted folders and the update executable all go here;
        /// Form1_Load empties it at startup.
        /// </summary>
        public string TempSavePath = Path.GetTempPath() + @"PELVETO Map Manager\";

        /// <summary>
        /// Created without a path. ModsFolderWatcherInit sets the path and starts it only if the
        /// mods folder exists or is created.
        /// </summary>
        FileSystemWatcher ModsFolderWatcher = new FileSystemWatcher();
        /// <summary>
        /// Filled in Form1_Load and shown as the detail text of the About message.
        /// </summary>
        string UpdateLog = "";

        /// <summary>
        /// Cloned because the current culture is read-only and its number format is changed in the
        /// constructor. It is used whenever version numbers are parsed.
        /// </summary>
        CultureInfo CurrentCultureInfo = (CultureInfo)CultureInfo.CurrentCulture.Clone();

        public Form1()
        {
            InitializeComponent();
            //If the computer has a ',' to signify the seperation of a decimal (Instead of a '.'), set it to '.'
            CurrentCultureInfo.NumberFormat.CurrencyDecimalSeparator = ".";
            // Shown while the startup thread fetches the catalog.
            ProgressBarInfo.Text = "Downloading Map Data...";
            // Runs in the constructor so Menu exists before Form1_Load calls UpdateMapLaunchMenu,
            // which indexes into it.
            CreateMenu();
        }

        /// <summary>
        /// Repaints can restore the system menu's look, so the grayed close item is reapplied on
        /// each paint while XDisabled is set.
        /// </summary>
        private void Form1_Paint(object sender, PaintEventArgs e)
        {
            if (XDisabled)
                DisableXButton();
        }
        #region Event Handlers

        #region MapView
        /// <summary>
        /// Rebuilds the tree in the current mode without toggling it. The handler then refreshes
        /// the detail panel; passing nulls to it works because MapListView_AfterSelect reads only
        /// MapListView.SelectedNode and never its arguments.
        /// </summary>
        private void ShowThirdPartyMaps_CheckedChanged(object sender, EventArgs e)
        {
            if (MapViewShowAll)
                MapListShowAll();
            else
                MapListShowUpdates();
            MapListView_AfterSelect(null, null);
        }
        /// <summary>
        /// Opens the selected map's topic link. DownloadSelectedMapButton_Click also calls it, with
        /// nulls, for featured maps.
        /// </summary>
        private void PELVETOWebsiteLink_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            try
            {
                if (MapListView.SelectedNode != null)
                {
                    // The group node has no Tag, so the cast yields null and reading Parent
                    // throws; the catch turns that into the LinkClickError message.
                    string TopicLink = ((MapVersions)MapListView.SelectedNode.Tag).Parent.TopicLink;
                    // Throwing sends an empty link to the same error message as any other failure.
                    if (String.IsNullOrWhiteSpace(TopicLink)) throw new Exception();
                    System.Diagnostics.Process.Start(TopicLink);
                }
            }
            catch (Exception)
            {
                Messages["LinkClickError"].ShowMessage();
            }
        }
        /// <summary>
        /// Syncs the right-hand panel with the current selection: description, picture, topic link,
        /// and the buttons and progress bar driven by that map's downloader. It also picks which
        /// downloader may report to the shared progress bar.
        /// </summary>
        private void MapListView_AfterSelect(object sender, TreeViewEventArgs e)
        {
            // The selection is nothing or the group node. The pause keeps progress events from a
            // running download from refilling the panel that is cleared here.
            if (!MapIsSelected()) //the parent node was selected
            {
                eventHandlerPause = true;

                ProgressBar.Value = 0;
                DownloadSelectedMapButton.Enabled = false;
                CancelSelectedDownloadButton.Enabled = false;
                ProgressBarInfo.Text = "Nothing selected.";

                PELVETOWebsiteLink.Text = "";
                PELVETOWebsiteLink.Enabled = false;

                MapPicture.Image = null;

                textBlockScrollingWPF1.description.Text = "";
                return;
            }
            // Every other node carries a MapVersions in its Tag, set by MapListShowUpdates or
            // MapListShowAll.
            MapVersions SelectedNodeVersion = (MapVersions)MapListView.SelectedNode.Tag;

            textBlockScrollingWPF1.description.Text = SelectedNodeVersion.Description;

            {
                // The image may still be null or loading. It stays centered until
                // DoneLoadingImage, then it is stretched. DownloadMapImage also swaps the picture
                // in itself if this map is still selected when it finishes.
                MapPicture.Image = SelectedNodeVersion.Parent.MapImage;
                if (SelectedNodeVersion.Parent.DoneLoadingImage)
                    MapPicture.SizeMode = PictureBoxSizeMode.StretchImage;
                else
                    MapPicture.SizeMode = PictureBoxSizeMode.CenterImage;
            }

            PELVETOWebsiteLink.Text = "Link To " + SelectedNodeVersion.Parent.MapDisplayName + "'s Topic";
            PELVETOWebsiteLink.Enabled = true;

            // Silences every map's downloader; only the selected map's downloader is re-enabled
            // below, so no other map's progress reaches the shared bar.
            for (int i = 0; i < Maps.Count; i++)
                Maps[i].Downloader.EnableEventHandlers = false;

            eventHandlerPause = true;

            // A download that is still waiting for its response counts as running. It can be
            // cancelled but not started a second time.
            if (SelectedNodeVersion.Parent.Downloader.DownloadIsActive || SelectedNodeVersion.Parent.Downloader.DownloadGettingResponse)
            {
                DownloadSelectedMapButton.Enabled = false;
                CancelSelectedDownloadButton.Enabled = true;
                ProgressBar.Value = SelectedNodeVersion.Parent.Downloader.Progress;

                SelectedNodeVersion.Parent.Downloader.EnableEventHandlers = true;
                eventHandlerPause = false;

                // For example, Progress 42 and Kbps 310 show "42% Done at 310kb/s".
                ProgressBarInfo.Text = SelectedNodeVersion.Parent.Downloader.Progress + "% Done at " + SelectedNodeVersion.Parent.Downloader.Kbps + "kb/s";
            }
            else
            {
                // No download for this map: the pause set above stays on, so no other map's events
                // can change the bar.
                DownloadSelectedMapButton.Enabled = true;
                CancelSelectedDownloadButton.Enabled = false;
                ProgressBarInfo.Text = "No active downloads for this map.";
                ProgressBar.Value = 0;
            }
        }
        /// <summary>
        /// Flips the view mode, rebuilds the tree, then refreshes the panel for whatever node the
        /// rebuild selected.
        /// </summary>
        private void ChangeMapListViewButton_Click(object sender, EventArgs e)
        {
            MapViewShowAll = !MapViewShowAll;
            if (MapViewShowAll)
                MapListShowAll();
            else
                MapListShowUpdates();
            MapListView_AfterSelect(null, null);
        }
        #endregion
        #region Form1.cs
        /// <summary>
        /// Startup on the UI thread. It builds the message table and tooltips, clears the temp
        /// folder, builds the launch menu, starts the folder watcher and disables the controls,
        /// then starts DownloadXml. The controls stay disabled until SortXml enables them.
        /// </summary>
        private void Form1_Load(object sender, EventArgs e)
        {
            #region a bunch of stuff i dont need to do
            // Must be set before the About message below, which takes UpdateLog as its detail
            // text.
            UpdateLog =
                "Log of program updates and info about coming releases:\n\n" +
                "Version 1.3.4:\n" +
                "  * Fixed a bug where, when the mods folder was manually chosen, the program would dump the map files into the mods folder instead of installing them properly.\n\n" +
                "Version 1.3.5:\n" +
                "  * Made the \"Uh-oh\" connection error more clear to hopefully prevent the same question from being asked repeatedly on a daily basis in the forum topic.\n\n" +
                "Version 1.3.6:\n" +
                "  * Temporary update for the ModDB Mod of the Year 2013 contest. Other misc bugfixes.\n\n" +
                "Version 1.3.8:\n" +
                "  * Removed ModDB voting. Thank you for participating! Results will be posted on the forum when we have them.\n\n" +
                "Version 1.3.9:\n" +
                "  * Added ModDB Top 100 voting. Please make an additional vote so that we can be ranked within the Top 100 list!\n\n" +
                "Version 1.4.0:\n" +
                "  * Fixed a bug which may have prevented some users from connecting to the Map Manager server supposedly due to \"firewall settings\". This fix may also decrease program startup time for some users. More details about what the bug have been posted in the Map Manager forum topic. \n" +
                "  * Removed ModDB Top 100 voting. Thank you to everyone who participated! The results will be posted on the PELVETO forum once we have them."
                ;
            #endregion
            // MapPicture sits 3 pixels inside this box on every side (225,9 at 300x178 against
            // 228,12 at 294x172), so the black image shows as a frame around the map picture.
            MapPictureBG.Image = Properties.Resources.black;
            // Each Message takes the text, caption, button set, icon, a MessageBoxResult and a
            // detail string. Callers compare what ShowMessage returns with Yes where the buttons
            // are YesNo.
            Messages.Add("StartupConnection",
                new Message("Could not connect to the internet.",
                "Connection Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error,
                MessageBoxResult.OK,
                "Your Internet connection is currently unavailable, or our map data is currently unavailable.\n\nHelp:\n" +
                "1) Make sure mapmanager.example is online.\n" +
                "2) If so, check for any announcements related to server downtime. If none are present, please post a topic or wait until the servers are working again."));
            Messages.Add("CodExeNotFound",
                new Message("Could not find your CoDWaW.exe. This should probably be in C:\\Program Files\\Activision\\Call of Duty - World at War\\.",
                "CoDWaW.exe Not Found",
                MessageBoxButton.OK,
                MessageBoxImage.Error,
                MessageBoxResult.OK,
                "Help:\n" +
                "Make sure your CoDWaW.exe file is correctly placed in your Cod Root folder, and it is currently accessible."));
            // ModsFolderWatcherInit shows this startup variant; MapListShowUpdates shows the plain
            // one below.
            Messages.Add("ModsFolderNotFoundStartup",
                new Message("Could not find your mods folder. Create one? If not, automatic updating of the mods folder is turned off until the program restarts.",
                "Mods Folder Not Found",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                MessageBoxResult.Yes,
                "Help:\n" +
                "Make sure you have a mods folder in YourUserFolder\\Local\\Activision\\CoDWaW\\."));
            Messages.Add("ModsFolderNotFound",
                new Message("Could not find your mods folder. Create one?",
                "Mods Folder Not Found",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                MessageBoxResult.Yes,
                "Help:\n" +
                "Make sure you have a mods folder in YourUserFolder\\Local\\Activision\\CoDWaW\\."));
            Messages.Add("MapAlreadyDownloading",
                new Message("This map is already being updated. Please wait until all downloads for this map is completed.",
                "Update In Progress",
                MessageBoxButton.OK,
                MessageBoxImage.Information,
                MessageBoxResult.OK,
                ""));
            // FormClosing shows this once if any map download is active. Yes lets the close go on.
            Messages.Add("CloseWarningDownloads",
                new Message("Download(s) are in progress. Are you sure you want to exit? (Partially downloaded files will be deleted!)",
                "Are you sure you want to exit?",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                MessageBoxResult.No,
                ""));
            Messages.Add("InstallPathNotFound",
                new Message("The program's install path was not found. This is required to download and install files. Would you like to choose an install path?",
                "Install Path Not Found",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                MessageBoxResult.Yes,
                ""));
            Messages.Add("LinkClickError",
                new Message("Could not link to this map's topic.",
                "Topic Link Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error,
                MessageBoxResult.OK,
                ""));
            Messages.Add("UpdateDownloadingError",
                new Message("An error occurred when updating the program.", 
                "Updating Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error,
                MessageBoxResult.OK,
                ""));
            Messages.Add("UpdateDownloadingFinsihed",
                new Message("The update has finished downloading. Press OK to continue.",
                "Update Finished Downloading",
                MessageBoxButton.OK,
                MessageBoxImage.Information,
                MessageBoxResult.OK,
                ""));
            // Takes UpdateLog as its detail text, which is why UpdateLog is filled first.
            Messages.Add("About",
                new Message("Program created by [PELVETO]Synovo and maintained by the [PELVETO] team.\n\n" +
                "The PELVETO Map Manager allows you to quickly download and install new updates of PELVETO maps.\n\n" +
                "Zip Extraction:\nSharpZipLib\nHelp from the people at Code Project and SharpZipLib's forums.",
                "About PELVETO Map Manager",
                MessageBoxButton.OK,
                MessageBoxImage.None,
                MessageBoxResult.OK,
                UpdateLog));
            // InstallFiles shows this with the last reached ErrorCode appended.
            Messages.Add("InstallMapFail",
                new Message("Installing the downloaded map failed. The downloaded zip will be kept in the user temp folder until the program closes.",
                "Map Install Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error,
                MessageBoxResult.OK,
                "Help:\n" +
                "Because the specific point at which the install failed is unknown, nothing will be erased from what was completed of the install. However, the zip file downloaded is kept in your user temp folder. You may use it to see what files should be installed, and delete ones that successfully installed if you'd like."));
            // Shown by FormClosing while FilesBeingInstalled is set.
            Messages.Add("CanNotClose",
                new Message("Maps are being installed right now, so the program can not close. However, you may force-close via Task Manager.",
                "Can Not Close",
                MessageBoxButton.OK,
                MessageBoxImage.Warning,
                MessageBoxResult.OK,
                "Once the map(s) are finished being installed, you may close regularly."));
            Messages.Add("VersionCheckError",
                new Message("A problem occurred when checking for self updates. This program will assume there are no updates.",
                "Self-Update Error",
                MessageBoxButton.OK,
                MessageBoxImage.Warning,
                MessageBoxResult.OK,
                ""));
            // Shown when Globals.ActiveDownloadCount reaches Globals.ActiveDownloadLimit. The
            // number in the text is not read from that limit.
            Messages.Add("TooManyDownloads",
                new Message("Only 2 downloads may be active at once.",
                "Too Many Active Downloads",
                MessageBoxButton.OK,
                MessageBoxImage.Information,
                MessageBoxResult.OK,
                ""));
            Messages.Add("NotBetaTester",
                new Message("You do not appear to be a beta tester. If you would like to sign up to be a beta tester, click 'Apply to be a Beta Tester...' in the menu and you may get approved.",
                "Not a Beta Tester",
                MessageBoxButton.OK,
                MessageBoxImage.Warning,
                MessageBoxResult.OK,
                ""));

            Messages.Add("FailedToLaunch",
                new Message("Unable to connect to the PELVETO-Mods download server. \nCHECK YOUR FIREWALL SETTINGS AND ALLOW THE MAP MANAGER ACCESS TO THE INTERNET. DO NOT POST ON OUR WEBSITE ABOUT THIS PROBLEM BEFORE CHECKING YOUR FIREWALL SETTINGS.",
                "No Internet Access",
                MessageBoxButton.OK,
                MessageBoxImage.Error,
                MessageBoxResult.OK,
                ""));

            ToolTip.SetToolTip(MapListView, "Select a map or update to download and install.");
            ToolTip.SetToolTip(CancelSelectedDownloadButton, "Cancels the download associated with the selected map or update.");
            ToolTip.SetToolTip(DownloadSelectedMapButton, "Downloads and installs the map or update selected.\nOnly one download for a map can be running at once.");
            ToolTip.SetToolTip(ChangeMapListViewButton, "Switches the map view between showing every map and update\navailable and maps or updates that you dont have.");

            // Removes files left from an earlier run. Failures such as a locked file are ignored
            // so startup continues.
            try { RemoveDirectory(TempSavePath); }
            catch (Exception) { }
            // Built before the watcher starts, so the menu matches the folder even when the
            // watcher stays off.
            UpdateMapLaunchMenu();

            // May ask whether to create the mods folder. On No, the watcher stays off until
            // restart.
            ModsFolderWatcherInit();
            // Keeps the map controls off until SortXml has filled Maps and built the tree.
            HandleControls(false);

            Cursor.Current = Cursors.AppStarting;
            // DownloadXml runs off the UI thread and sends every UI change through Invoke.
            StartupThread = new Thread(() => DownloadXml());
            StartupThread.Start();
        }
        /// <summary>
        /// The clicked item's Tag is its parent menu item, whose Text is the mod folder name. The
        /// executable comes from the registry value first. If that does not exist, the root folder
        /// plus the exe name is tried; with no registry root, that is a relative path.
        /// </summary>
        private void LaunchMapMenuClick(object sender, EventArgs e)
        {
            string CoDExecutable = GetCodExe();
            if (!File.Exists(CoDExecutable)) CoDExecutable = GetRootFolder() + @"CoDWaW.exe";//Still not found. Move on.

            if (File.Exists(CoDExecutable))
            {
                // For a folder named mymap, the arguments are "+set fs_game mods/mymap". The
                // working directory is the game root, so the game's relative paths resolve.
                Process.Start(new ProcessStartInfo(CoDExecutable, "+set fs_game mods/" + ((MenuItem)((MenuItem)sender).Tag).Text)
                {//Creates a Process object, which allows your program to launch a new process (a program)
                    WorkingDirectory = GetRootFolder()
                }); // (where the file is, the commands to be used on launch)
            }
            else
            {
                Messages["CodExeNotFound"].ShowMessage();
            }
        }
        /// <summary>
        /// Same as LaunchMapMenuClick, but it also loads a map named like the folder: "+set fs_game
        /// mods/mymap +map mymap".
        /// </summary>
        private void LaunchMapIntoSoloMenuClick(object sender, EventArgs e)
        {
            string CoDExecutable = GetCodExe();
            if (!File.Exists(CoDExecutable)) CoDExecutable = GetRootFolder() + @"CoDWaW.exe";//Still not found. Move on.

            if (File.Exists(CoDExecutable))
            {
                Process.Start(new ProcessStartInfo(CoDExecutable, "+set fs_game mods/" + ((MenuItem)((MenuItem)sender).Tag).Text + " +map " + ((MenuItem)((MenuItem)sender).Tag).Text)
                {//Creates a Process object, which allows your program to launch a new process (a program)
                    WorkingDirectory = GetRootFolder()
                }); // (where the file is, the commands to be used on launch)
            }
            else
            {
                Messages["CodExeNotFound"].ShowMessage();
            }
        }
        /// <summary>
        /// Watcher events arrive on a worker thread, so the rebuild is sent to the UI thread.
        /// InstallFiles also calls this with nulls. In show-all mode only the menu is rebuilt,
        /// because that list does not depend on installed files.
        /// </summary>
        private void ModsFolderWatcher_Changed(object sender, EventArgs e)
        {
            Invoke(new Action(() =>
                {//Maybe this wont be an on-change event for the mods folder watcher... Idk how it will perform on very large mods folders.
                    UpdateMapLaunchMenu();
                    if (!MapViewShowAll)
                        MapListShowUpdates();
                }));
        }
        #endregion
        #region Downloading
        /// <summary>
        /// Checks run in this order: a map is selected, the global download limit, featured maps, a
        /// download already running for this map, and the install folder. Only then is the selected
        /// map's downloader set up and started.
        /// </summary>
        private void DownloadSelectedMapButton_Click(object sender, EventArgs e)
        {
            if (!MapIsSelected()) return;

            if (Globals.ActiveDownloadCount >= Globals.ActiveDownloadLimit)
            {
                Messages["TooManyDownloads"].ShowMessage();
                return;
            }

            MapVersions SelectedNodeVersion = (MapVersions)MapListView.SelectedNode.Tag;
            // ThirdPartyStatus 0 puts a map at the top level and any other value puts it under the
            // group node. Only the value 2 turns the download into opening the topic link.
            if (SelectedNodeVersion.Parent.ThirdPartyStatus == 2) //its a featured map
            {//Open the featured map's topic link instead of trying to download it.
                PELVETOWebsiteLink_LinkClicked(null, null);
                return;
            }

            if (SelectedNodeVersion.Parent.Downloader.DownloadIsActive)
            {
                Messages["MapAlreadyDownloading"].ShowMessage();
                return;
            }

            // For a map named mymap, the default path is ModsFolder + "mymap\".
            string InstallPath = ModsFolder + SelectedNodeVersion.Parent.MapName + @"\";

            // In show-all mode the user picks the mods folder, and Cancel returns before the
            // downloader is touched. Choosing D:\mods gives D:\mods\mymap\.
            if (MapViewShowAll)
            {
                FolderBrowserDialog FBD = new FolderBrowserDialog();
                FBD.Description = "Your mods folder could not be determined. Please select it below. You should find it here: " + ModsFolder;
                FBD.SelectedPath = ModsFolder;
                if (FBD.ShowDialog() == System.Windows.Forms.DialogResult.Cancel)//showing "all" updates ("all" may not actually be all updates, depending on timings between clicking things)
                    return;

                InstallPath = FBD.SelectedPath + @"\" + SelectedNodeVersion.Parent.MapName + @"\";
            }

            //Change settings based on chosen map to update
            SelectedNodeVersion.Parent.Downloader.FileLink = SelectedNodeVersion.DownloadLink;
            // The zip is saved in the temp folder under the link's file name. InstallFiles
            // rebuilds this same path from DownloadLink, so the two must stay in step. For
            // example, a link ending in mymap_v2.zip saves to TempSavePath + "mymap_v2.zip".
            SelectedNodeVersion.Parent.Downloader.SavePathAndName = TempSavePath + Path.GetFileName(SelectedNodeVersion.DownloadLink);
            // Downloader_Connect receives this downloader's progress and completion events.
            SelectedNodeVersion.Parent.Downloader.Connect += Downloader_Connect;
            // The closure captures the version and install path chosen now. Later selections do
            // not change what gets installed.
            SelectedNodeVersion.Parent.Downloader.FinishCode = () => this.InstallFiles(SelectedNodeVersion, InstallPath);

            // Lets this downloader report and lifts the shared pause, so its progress shows on the
            // bar from the first event.
            SelectedNodeVersion.Parent.Downloader.EnableEventHandlers = true;
            eventHandlerPause = false;

            SelectedNodeVersion.Parent.Downloader.StartDownload();
            DownloadSelectedMapButton.Enabled = false;
            CancelSelectedDownloadButton.Enabled = true;
        }
        /// <summary>
        /// Stops the selected map's download and deletes its partial file. The buttons are reset by
        /// the stopped branch in Downloader_Connect.
        /// </summary>
        private void CancelSelectedDownloadButton_Click(object sender, EventArgs e)
        {
            if (!MapIsSelected()) return;

            MapVersions SelectedNodeVersion = (MapVersions)MapListView.SelectedNode.Tag;
            SelectedNodeVersion.Parent.Downloader.StopDownload(true);
        }
        /// <summary>
        /// Called with a downloader's progress. The pause is checked again inside the UI action,
        /// because AfterSelect may set it between this check and the UI thread running the action.
        /// </summary>
        private void Downloader_Connect(DownloadingUtility sender)
        {
            if (eventHandlerPause) return;
            Invoke(new Action(() =>
            {
                #region Stuff
                // A finished, failed or stopped download returns the panel to the no-download
                // state.
                if (sender.DownloadHasFinished || sender.DownloadFailed || sender.DownloadIsForceStopped)//thats if map was forcestopped
                {
                    if (!eventHandlerPause) DownloadSelectedMapButton.Enabled = true;
                    if (!eventHandlerPause) CancelSelectedDownloadButton.Enabled = false;
                    if (!eventHandlerPause) ProgressBarInfo.Text = "No active downloads for this map.";
                    if (!eventHandlerPause) ProgressBar.Value = 0;
                    return;
                }
                else
                {
                    if (!eventHandlerPause) ProgressBarInfo.Text = sender.Progress + "% Done at " + sender.Kbps + "kb/s";
                    if (!eventHandlerPause) ProgressBar.Value = sender.Progress;
                }
                #endregion
            }));
        }
        /// <summary>
        /// Installs a downloaded zip. It marks the map as installing and refreshes, extracts the
        /// zip to the temp folder, then sends each top-level Mod, User or Root folder to its
        /// destination. Any failure is reported with the last step reached.
        /// </summary>
        private void InstallFiles(MapVersions MapVersion, string ModInstallPath)
        {
            FilesBeingInstalled = true;
            string ErrorCode = "";
            try
            {
                // ErrorCode records the last step reached: plain digits for the outer steps, "x-y"
                // codes inside the loops. It is shown in the failure message.
                ErrorCode = "0";
                // Installing hides the map from both list builders. The refresh right after
                // removes it from the tree for the length of the install.
                MapVersion.Parent.Installing = true;
                ModsFolderWatcher_Changed(null, null);
                ErrorCode = "1";
                // For a link ending in mymap_v2.zip: ExtractPath is TempSavePath + "mymap_v2\" and
                // ZipPath is TempSavePath + "mymap_v2.zip", the path the download click saved to.
                string ExtractPath = TempSavePath + Path.GetFileNameWithoutExtension(MapVersion.DownloadLink) + @"\";
                string ZipPath = TempSavePath + Path.GetFileName(MapVersion.DownloadLink);
                ErrorCode = "2";
                if (!ZipHelperUI.ExtractToFolder(ZipPath, ExtractPath, true, this))
                {
                    ErrorCode = "3";
                    throw new Exception();
                }
                // Only top-level folders are read, so loose files at the root of the zip are not
                // installed.
                string[] folders = Directory.GetDirectories(ExtractPath, "*", SearchOption.TopDirectoryOnly);
                ErrorCode = "4";
                foreach (string folder in folders)
                {
                    string DestinationRoot = "";
                    string SourceRoot = "";
                    FileInfo[] files = null;
                    bool UnknownFolder = false;
                    ErrorCode = "1-1";
                    // Mod goes to the chosen install path, User to the user profile, and Root to
                    // the game root from the registry; Root is an empty, relative root when no
                    // install path is registered. Any other folder name is skipped.
                    switch (Path.GetFileName(folder))
                    {
                        case "Mod":
                            DestinationRoot = GetActualDirectoryPath(ModInstallPath);
                            SourceRoot = ExtractPath + @"Mod\";
                            ErrorCode = "2-1";
                            break;
                        case "User":
                            DestinationRoot = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + @"\";
                            SourceRoot = ExtractPath + @"User\";
                            ErrorCode = "2-2";
                            break;
                        case "Root":
                            DestinationRoot = GetRootFolder();
                            SourceRoot = ExtractPath + @"Root\";
                            ErrorCode = "2-3";
                            break;
                        default:
                            UnknownFolder = true;
                            ErrorCode = "2-4";
                            break;
                    }
                    if (!UnknownFolder)
                        files = new DirectoryInfo(SourceRoot).GetFiles("*", SearchOption.AllDirectories);
                    ErrorCode = "1-2";
                    // An unknown folder, or one with no files, installs nothing.
                    if (UnknownFolder || files == null || files.Length == 0)
                    {
                        ErrorCode = "1-3";
                    }
                    else
                    {
                        foreach (FileInfo file in files)
                        {
                            ErrorCode = "3-1";
                            // The folder gets a trailing backslash so SourceFile begins with
                            // SourceRoot. The rest is the relative path. For example, SourceRoot
                            // "...\mymap_v2\Mod\" and file "...\Mod\maps\a.ff" give "maps\a.ff",
                            // which goes to DestinationRoot + "maps\a.ff".
                            string SourceFile = GetActualDirectoryPath(file.DirectoryName) + file.Name;
                            string DestinationFile = DestinationRoot + SourceFile.Substring(SourceRoot.Length);
                            // With an empty Root, DestinationFile can be a bare name such as
                            // "a.ff". Its full path gives the current directory rather than an
                            // empty folder name, which CreateDirectory rejects.
                            string DestinationFolder = Path.GetDirectoryName(Path.GetFullPath(DestinationFile)); //a relative game root has no folder part
                            ErrorCode = "3-2";
                            // An empty file whose target does not exist falls through to the else
                            // branch and is moved into place as an empty file.
                            if (file.Length == 0L && Directory.Exists(DestinationFolder) && File.Exists(DestinationFile))
                            {//An empty file marks an installed file to be removed
                                ErrorCode = "3-3";
                                File.Delete(DestinationFile);
                            }
                            else
                            {
                                ErrorCode = "3-4";
                                // The extension test is case-sensitive, so a file ending in .ZIP
                                // is replaced instead of merged.
                                if ((Path.GetExtension(SourceFile) == ".zip" || Path.GetExtension(SourceFile) == ".iwd") && File.Exists(DestinationFile))
                                {//Merge into the archive that is already installed
                                    ErrorCode = "3-5";
                                    // When the merge succeeds, continue skips the move. The source
                                    // stays in the extract folder and is removed with it.
                                    if (ZipHelperUI.ExtractToZip(SourceFile, DestinationFile, true, true, ExtractPath, true, this))
                                        continue;
                                    ErrorCode = "3-6";
                                    throw new Exception();
                                }
                                ErrorCode = "3-7";
                                // File.Move throws if the destination exists, so an existing file
                                // is deleted first and then replaced.
                                if (Directory.Exists(DestinationFolder) && File.Exists(DestinationFile))
                                    File.Delete(DestinationFile);
                                ErrorCode = "3-8";
                                // Creates any missing parent folders, and does nothing when the
                                // folder already exists.
                                Directory.CreateDirectory(DestinationFolder);
                                // Moves rather than copies, so the extract folder is emptied as
                                // files install.
                                File.Move(SourceFile, DestinationFile);
                                ErrorCode = "3-9";
                            }
                        }
                    }
                }
                ErrorCode = "5";
                MapVersion.Parent.Installing = false;
                ErrorCode = "6";
                RemoveDirectory(ExtractPath);
                ErrorCode = "7";
                File.Delete(ZipPath);
            }
            catch (Exception)
            {
                MapVersion.Parent.Installing = false;
                // Codes 6 and 7 mean only the temp cleanup failed after every file was placed, so
                // no error is shown. Earlier failures leave the zip in the temp folder, as the
                // message says.
                if (ErrorCode != "6" && ErrorCode != "7")
                    Messages["InstallMapFail"].ShowMessage(this, "Error Code - Please show this to [PELVETO]Synovo:\n" + ErrorCode);
            }
            // The refresh runs after success or failure so the tree and launch menu match the new
            // files. The flag is cleared last, so closing stays blocked until the refresh is done.
            ModsFolderWatcher_Changed(null, null);
            FilesBeingInstalled = false;
        }
        #endregion

        /// <summary>
        /// Close checks, in order: XDisabled cancels every close; active downloads ask once; an
        /// install in progress blocks. After that, threads are aborted, downloads stopped and the
        /// process ended.
        /// </summary>
        private void Form1_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (XDisabled)
            {
                e.Cancel = true;
                return;
            }

            // Stops at the first active download, so the question is asked at most once however
            // many downloads are running.
            foreach (MapInfo info in Maps)
            {
                if (info.Downloader.DownloadIsActive)
                {
                    if (Messages["CloseWarningDownloads"].ShowMessage() == System.Windows.MessageBoxResult.Yes)
                        break;
                    else
                    {
                        e.Cancel = true;
                        return;
                    }
                }
            }

            if (FilesBeingInstalled)
            {
                Messages["CanNotClose"].ShowMessage();
                e.Cancel = true;
                return;
            }

            //End threads
            if (StartupThread != null)
                if (StartupThread.ThreadState == System.Threading.ThreadState.Running)
                    StartupThread.Abort();
            // Stopped whether or not an update download was ever started.
            UpdateDownloader.StopDownload(true);
            foreach (Thread imgThread in ImageDownloaderThreads)
            {//If image thread is somehow still running after trying to download zip
                if (imgThread.ThreadState == System.Threading.ThreadState.Running)
                    imgThread.Abort();
            }
            foreach (MapInfo info in Maps)
            {//If zip download is still running for any reason
                info.Downloader.StopDownload(true);
            }

            // Ends the process, including any foreground thread the aborts above did not end.
            Environment.Exit(0);//make sure everything ends
        }
        /// <summary>
        /// Shows self-update progress on the shared bar. It has no pause check, because the map
        /// list is not built while an update downloads.
        /// </summary>
        private void UpdateDownloader_Connect(DownloadingUtility sender)
        {
            Invoke(new Action(() =>
            {
                //Connect
                if (sender.DownloadHasFinished || sender.DownloadFailed)
                {
                    ProgressBar.Value = 0;
                    ProgressBarInfo.Text = "";
                }
                else
                {
                    ProgressBarInfo.Text = sender.Progress + "% Done at " + sender.Kbps + "kb/s";
                    ProgressBar.Value = sender.Progress;
                }
            }));
        }
        #region Menu
        /// <summary>
        /// Goes through FormClosing, so every close check applies.
        /// </summary>
        private void exitToolStripMenuItem_Click(object sender, EventArgs e)
        {
            this.Close();
        }
        private void aboutToolStripMenuItem_Click(object sender, EventArgs e)
        {
            Messages["About"].ShowMessage();
        }
        #endregion
        #endregion
        #region Methods
        //Handling program pre-init
        private void ModsFolderWatcherInit()
        {
            // The else belongs to the inner if: if the folder is missing and the user answers No,
            // the method returns with the watcher unset; if the user answers Yes, the folder is
            // created and setup continues.
            if (!Directory.Exists(ModsFolder))
                if (Messages["ModsFolderNotFoundStartup"].ShowMessage() == MessageBoxResult.Yes)
                    Directory.CreateDirectory(ModsFolder);
                else return;
            ModsFolderWatcher.Path = ModsFolder;

            // All four events go to one handler, which rebuilds the whole launch menu. Copying a
            // map folder can raise several events, and each one causes a rebuild.
            ModsFolderWatcher.Changed += new FileSystemEventHandler(ModsFolderWatcher_Changed);
            ModsFolderWatcher.Created += new FileSystemEventHandler(ModsFolderWatcher_Changed);
            ModsFolderWatcher.Deleted += new FileSystemEventHandler(ModsFolderWatcher_Changed);
            ModsFolderWatcher.Renamed += new RenamedEventHandler(ModsFolderWatcher_Changed);

            ModsFolderWatcher.EnableRaisingEvents = true;
        }
        /// <summary>
        /// Turns the map controls on or off together. With change_cancel_dl false, the cancel
        /// button keeps its state; SortXml uses this so cancel stays off when no download is
        /// running.
        /// </summary>
        private void HandleControls(bool on, bool change_cancel_dl = true)
        {
            MapListView.Enabled = on;
            ChangeMapListViewButton.Enabled = on;
            MapDescriptionHost.Enabled = on;
            PELVETOWebsiteLink.Enabled = on;
            ProgressBar.Enabled = on;
            if(change_cancel_dl)
                CancelSelectedDownloadButton.Enabled = on;
            DownloadSelectedMapButton.Enabled = on;
        }
        //Other methods
        private WebResponse CheckConnectionTo(string website)
        {
            // Returns null without sending a request when no network is available.
            Computer PC = new Computer();
            if (!PC.Network.IsAvailable) return null;
            WebRequest request = WebRequest.Create(new Uri(website));
            // A 15000 ms timeout for GetResponse.
            request.Timeout = 15000; //15sec timeout
            // A null proxy bypasses the system proxy settings.
            request.Proxy = null;
            WebResponse response = null;
            try
            {
                response = request.GetResponse();
            }
            catch (Exception)
            {
                // Any failure gives null, which DownloadXml reports as the server being
                // unreachable.
                return null;
            }
            return response;
        }
        /// <summary>
        /// Hides Control.Invoke for Action calls. The action runs on the UI thread and the caller
        /// waits for it to finish, so values it writes are visible once this returns. Calls made
        /// from the UI thread run inline.
        /// </summary>
        private void Invoke(Action invoke)
        {
            try
            {
                base.Invoke(new MethodInvoker(() => invoke()));
            }
            catch (Exception) when (!IsHandleCreated) //the form is gone; the action's own exceptions reach the caller
            {

            }
        }
        #region Map Launch Menu
        /// <summary>
        /// Tools is at index 1 and Launch Maps is its first item; UpdateMapLaunchMenu finds the
        /// launch menu by these positions.
        /// </summary>
        private void CreateMenu()
        {
            Menu = new MainMenu();
            MenuItem ManagerMenu = new MenuItem("Manager");
            MenuItem ToolsMenu = new MenuItem("Tools");
            MenuItem AboutItem = new MenuItem("About", new EventHandler(this.aboutToolStripMenuItem_Click));
            MenuItem ExitItem = new MenuItem("Exit", new EventHandler(this.exitToolStripMenuItem_Click));
            ManagerMenu.MenuItems.Add(AboutItem);
            ManagerMenu.MenuItems.Add(ExitItem);
            MenuItem LaunchMapsItem = new MenuItem("Launch Maps");
            ToolsMenu.MenuItems.Add(LaunchMapsItem);
            Menu.MenuItems.Add(ManagerMenu);
            Menu.MenuItems.Add(ToolsMenu);
        }
        /// <summary>
        /// Rebuilt from scratch on each call. Each mods subfolder gets a submenu with Launch and
        /// Launch Into Solo items, and each item's Tag points to the folder's menu item.
        /// </summary>
        private void UpdateMapLaunchMenu()
        {
            MenuItem LaunchMenu = Menu.MenuItems[1].MenuItems[0];
            LaunchMenu.MenuItems.Clear();
            if (!Directory.Exists(ModsFolder))
            {
                // A placeholder item with no click handler.
                LaunchMenu.MenuItems.Add("No maps to launch!");
                return;
            }

            string[] folders = Directory.GetDirectories(ModsFolder);
            if (folders.Length == 0)
                LaunchMenu.MenuItems.Add("No maps to launch!");
            else
            {
                MenuItem Map;
                MenuItem Option;
                MenuItem OptionSolo;
                foreach (string folder in folders)
                {
                    Map = new MenuItem(Path.GetFileName(folder));

                    Option = new MenuItem("Launch", new EventHandler(this.LaunchMapMenuClick));
                    OptionSolo = new MenuItem("Launch Into Solo", new EventHandler(this.LaunchMapIntoSoloMenuClick));
                    Option.Tag = Map;
                    OptionSolo.Tag = Map;

                    Map.MenuItems.Add(Option);
                    Map.MenuItems.Add(OptionSolo);
                    LaunchMenu.MenuItems.Add(Map);
                }
            }
        }
        #endregion
        #region Root Folder Path, Cod Executable Path, Get Actual Path
        /// <summary>
        /// Reads InstallPath from the registry under HKLM. A missing key or value gives "", which
        /// stays empty, so callers build relative paths. "C:\Games\X" becomes "C:\Games\X\".
        /// </summary>
        private string GetRootFolder()
        {
            RegistryKey CoDHKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Activision\Call of Duty WAW");
            string CoDRoot = CoDHKey == null ? "" : Convert.ToString(CoDHKey.GetValue(@"InstallPath"));
            if (CoDHKey != null)
                CoDHKey.Close();
            if (String.IsNullOrWhiteSpace(CoDRoot))
                CoDRoot = ""; //use relative path
            return GetActualDirectoryPath(CoDRoot);
        }
        /// <summary>
        /// Returns the registry's executable path, or "" when there is none. File.Exists("") is
        /// false, so callers fall back to the root folder.
        /// </summary>
        private string GetCodExe()
        {
            RegistryKey CoDHKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Activision\Call of Duty WAW");
            string CoDExe = CoDHKey == null ? "" : Convert.ToString(CoDHKey.GetValue(@"EXEStringS"));
            if (CoDHKey != null)
                CoDHKey.Close();
            if (String.IsNullOrWhiteSpace(CoDExe))
                CoDExe = "";
            return CoDExe;
        }
        /// <summary>
        /// Adds a trailing backslash when one is missing. "C:\mods" becomes "C:\mods\", "C:\mods\"
        /// is unchanged, and "" stays "".
        /// </summary>
        private string GetActualDirectoryPath(string path)
        {
            if (path.Length > 0 && path[path.Length - 1] != '\\')
                path += "\\";
            return path;
        }
        #endregion
        /// <summary>
        /// Does nothing if the folder is missing. Deletes every file, then the folder tree.
        /// Exceptions reach the caller: Form1_Load ignores them and InstallFiles stays silent at
        /// code 6.
        /// </summary>
        public static void RemoveDirectory(string Path)
        {
            if (Directory.Exists(Path))
            {
                string[] files = Directory.GetFiles(Path, "*", SearchOption.AllDirectories);
                //Delete all files
                foreach (string f in files)
                    File.Delete(f); //Delete file      
                //Delete directory
                Directory.Delete(Path, true);
            }
        }
        /// <summary>
        /// Records the state in XDisabled so Paint and FormClosing follow it. With Disabled true,
        /// the window's system menu is fetched on the UI thread and its close item grayed. With
        /// false, the system menu is reset.
        /// </summary>
        private void DisableXButton(bool Disabled = true)
        {
            XDisabled = Disabled;
            if (Disabled)
            {
                // The closure writes hMenu on the UI thread. Invoke waits for the action, so the
                // value is ready when it is read below.
                IntPtr hMenu = IntPtr.Zero;
                Invoke(new Action(() =>
                {
                    hMenu = GetSystemMenu(this.Handle, false);
                }));
                // A zero handle, as when the form is gone and Invoke skipped the action, leaves
                // the menu alone.
                if (hMenu != IntPtr.Zero)
                {
                    EnableMenuItem(hMenu, SC_CLOSE, MF_GRAYED);
                    GetMenuItemCount(hMenu);
                }           
            }
            else
            {
                Invoke(new Action(() =>
                {
                    GetSystemMenu(this.Handle, true);
                }));
                EnableMenuItem(IntPtr.Zero, 0xF120, 400 + 624);
            }
        }
        /// <summary>
        /// In show-all mode a map's own node counts as a selection; its Tag is the first version.
        /// The group node is recognized only by its Text, which must match the text the list
        /// builders give it.
        /// </summary>
        private bool MapIsSelected()
        {
            if (MapListView.SelectedNode == null)
                return false;
            if (MapListView.SelectedNode.Text == "Featured Non-PELVETO Maps")
                return false;
            return true;
        }
        #endregion
        #region Download XML, Prep Files and Software
        /// <summary>
        /// Startup sequence on StartupThread: connect, load the XML, check beta testers, check the
        /// version, then run UpdateProgram or SortXml on the UI thread.
        /// </summary>
        private void DownloadXml() //where PELVETO maps are downloaded
        {
            WebResponse Response = CheckConnectionTo(XML_DOWNLOAD);

            Thread.Sleep(1000); //a delay just to look cool!! sadly its just for me, lol. It takes a while for xml to download, but it is cool (thats the excuse im going with)

            // On failure the controls stay disabled and only the message is shown. No retry
            // happens until the program restarts.
            if (Response == null)
            {
                Invoke(new Action(() =>
                    {
                        ProgressBarInfo.Text = "Error: Could not reach the server.";
                    }));
                Messages["StartupConnection"].ShowMessage(this);
                return;
            }

            Invoke(new Action(() =>
                {
                    ProgressBarInfo.Text = "Reading...";
                }));
            try
            {
                XmlDocument XmlDoc = new XmlDocument();
                // With no resolver, the loader does not fetch external DTDs or entities referenced
                // by the document.
                XmlDoc.XmlResolver = null;
                XmlDoc.Load(Response.GetResponseStream());
                Response.Close(); //frees its connection for the downloads
                // Runs before SortXml so IsBetaTester is already set when beta maps are filtered.
                RunAsBetaTester(XmlDoc);
                // On a version parse failure, CheckForUpdates shows its own message and returns
                // false, and the maps are listed.
                if (CheckForUpdates(XmlDoc))
                {
                    Invoke(new Action(() =>
                        {
                            ProgressBarInfo.Text = "Update!";
                        }));
                    Cursor.Current = Cursors.Arrow;
                    Invoke(new Action(() =>
                        {
                            // UpdateProgram runs on the UI thread, and this thread waits until its
                            // message box is answered and the download has started.
                            UpdateProgram(XmlDoc);
                        }));
                }
                else
                {
                    Invoke(new Action(() =>
                        {
                            // Parsing and tree building run entirely on the UI thread.
                            SortXml(XmlDoc);
                        }));
                    Cursor.Current = Cursors.Arrow;
                }
            }
            catch (Exception e)
            {
                // Reached by any exception from loading, the beta check, the version checks or
                // SortXml, including exceptions thrown inside the actions run through Invoke. The
                // controls stay off and the raw exception text is shown.
                Invoke(new Action(() =>
                {
                    ProgressBarInfo.Text = "Error: Could not read the server data.";
                }));
                Cursor.Current = Cursors.Arrow;
                Invoke(new Action(() => HandleControls(false)));
                System.Windows.Forms.MessageBox.Show(e.ToString());
                return;
            }
            

        }
        #region Sort and Handle All Maps
        /// <summary>
        /// Builds Maps from the children of MapsMods. Each entry needs Name, PatchName, TopicLink
        /// and Image; ThirdParty, DisplayName and IsBeta are optional; Update descendants give the
        /// versions. It then builds the tree, enables the controls, starts the image threads and
        /// restores the close button.
        /// </summary>
        private void SortXml(XmlDocument Xml)
        {
            Invoke(new Action(() =>
            {
                ProgressBarInfo.Text = "Parsing...";
            }));
            // A missing MapsMods element makes the indexer return null. ChildNodes then throws,
            // and DownloadXml's catch handles it.
            XmlNodeList MapList = Xml.GetElementsByTagName("MapsMods")[0].ChildNodes;
            // Counts every child, skipped ones too, so Index is the catalog position and can
            // differ from the position in Maps.
            int i_count = 0; //does it, reads it, sets it as an index
            // Each child is cast to XmlElement, so MapsMods must contain only elements.
            foreach (XmlElement map in MapList)
            {
                MapInfo NewMapInfo = new MapInfo();
                NewMapInfo.Index = i_count;
                bool skip = false;

                try
                {
                    // A missing attribute gives null, and reading InnerXml throws; the catch then
                    // skips this entry.
                    NewMapInfo.MapName = map.Attributes["Name"].InnerXml;
                    NewMapInfo.PatchFFName = map.Attributes["PatchName"].InnerXml;
                    NewMapInfo.TopicLink = map.Attributes["TopicLink"].InnerXml;
                    NewMapInfo.MapImageLink = map.Attributes["Image"].InnerXml;

                    // A non-numeric ThirdParty value throws in Convert, and the whole map is
                    // skipped.
                    if (map.HasAttribute("ThirdParty"))
                        NewMapInfo.ThirdPartyStatus = Convert.ToInt32(map.Attributes["ThirdParty"].InnerXml);
                    else
                        NewMapInfo.ThirdPartyStatus = 0;

                    if (map.HasAttribute("DisplayName"))
                        NewMapInfo.MapDisplayName = map.Attributes["DisplayName"].InnerXml;
                    else
                        NewMapInfo.MapDisplayName = NewMapInfo.MapName;

                    // The value is read as an integer: "1" or any other nonzero value means beta,
                    // and "0" means not beta.
                    if (map.HasAttribute("IsBeta"))
                        NewMapInfo.IsBetaRelease = Convert.ToBoolean(Convert.ToInt32(map.Attributes["IsBeta"].InnerXml));
                    else
                        NewMapInfo.IsBetaRelease = false;
                }
                catch (Exception) { skip = true; }

                //Attributes are all retrieved. Now handle all versions of the update in question.
                if (!skip)
                {
                    int version_count = 0;
                    // Finds Update elements at any depth below the map. Their document order sets
                    // the version order, and MapListShowUpdates treats the last one as the newest.
                    foreach (XmlElement update in map.GetElementsByTagName("Update"))
                    {
                        MapVersions MapVersion = new MapVersions();
                        skip = false;
                        try
                        {
                            MapVersion.Description = update.Attributes["Description"].InnerXml;
                            MapVersion.DownloadLink = update.Attributes["Link"].InnerXml;
                            MapVersion.MD5 = update.Attributes["MD5"].InnerXml;

                            float x;
                            // The return value is ignored, so a version that fails to parse is
                            // kept with Version 0.
                            float.TryParse(update.Attributes["Version"].InnerXml, System.Globalization.NumberStyles.Any,
                                CurrentCultureInfo, out x);
                            MapVersion.Version = x;
                            // version_count grows only for kept updates, so VersionIndex is the
                            // position in Versions.
                            MapVersion.VersionIndex = version_count;
                        }
                        catch (Exception) { skip = true; }

                        if (!skip)
                        {
                            MapVersion.Parent = NewMapInfo;
                            NewMapInfo.Versions.Add(MapVersion);

                            version_count++;
                        }

                    }
                    // Added once its attributes have parsed, however many of its updates were
                    // kept.
                    Maps.Add(NewMapInfo);
                }
                i_count++;
            }
            // With no mods folder, show-all mode is forced so MapListShowUpdates does not ask to
            // create the folder.
            if (!Directory.Exists(ModsFolder)) 
                MapViewShowAll = true;
            if (MapViewShowAll) 
                MapListShowAll(); 
            else
                MapListShowUpdates();
            // Leaves cancel disabled. The AfterSelect call at the end sets the real button states
            // for the selection.
            HandleControls(true, change_cancel_dl: false);

            // Each thread gets the map's position in Maps, which DownloadMapImage uses as its
            // index.
            for (int i = 0; i < Maps.Count; i++)
            {
                DownloadMapImageInit(i);
            }
            // Clears XDisabled and resets the system menu, so normal closing works again.
            DisableXButton(false);
            Invoke(new Action(() =>
                {
                    ProgressBarInfo.Text = "Nothing selected.";
                }));
            MapListView_AfterSelect(null, null);
        }
        #endregion
        #region Check For Updates & Download Updated Program
        /// <summary>
        /// Compares the last ProgramVersions child with ProgramVersion; a Number of "1.41" gives
        /// 1.41 &gt; 1.4, so the result is true. An empty list gives false. A missing element or
        /// attribute shows VersionCheckError and gives false.
        /// </summary>
        private bool CheckForUpdates(XmlDocument Xml)
        {
            try
            {
                XmlNodeList VersionList = Xml.GetElementsByTagName("ProgramVersions")[0].ChildNodes;
                if (VersionList.Count > 0)
                {
                    float LatestVersion;
                    bool success = float.TryParse(VersionList[VersionList.Count - 1].Attributes["Number"].InnerXml, System.Globalization.NumberStyles.Any,
                        CurrentCultureInfo, out LatestVersion);
                    if (!success)
                    {
                        Messages["VersionCheckError"].ShowMessage();
                        return false; //catch
                    }
                    if (ProgramVersion < LatestVersion)
                        return true;
                    else
                        return false;
                }
                else
                    return false;
            }
            catch (Exception)
            {
                Messages["VersionCheckError"].ShowMessage();
                return false;//This could catch errors with other things (floats), but it doesnt matter because they should have already been handled and prev. user should have gotten an error
            }
        }
        /// <summary>
        /// Asks whether to install the newest version and starts its download. The update is
        /// mandatory if the last entry has Mandatory "1", or if any earlier entry newer than
        /// ProgramVersion does. With 1.4 installed and entries 1.38 (mandatory), 1.41 (mandatory)
        /// and 1.42: 1.38 is older and ignored, while 1.41 makes the update mandatory.
        /// </summary>
        private void UpdateProgram(XmlDocument Xml)
        {
            XmlNodeList VersionList = Xml.GetElementsByTagName("ProgramVersions")[0].ChildNodes;
            bool mandatory = false;
            //Check updates for mandatory
            if (VersionList[VersionList.Count - 1].Attributes["Mandatory"].InnerXml == "1")
                mandatory = true;
            else for (int i = 0; i < VersionList.Count - 1; i++) //the test above checks the last version, this one checks the other versions
            {
                // float.Parse throws on a bad number. The exception passes back through Invoke to
                // DownloadXml's catch.
                if (ProgramVersion < float.Parse(VersionList[i].Attributes["Number"].InnerXml, System.Globalization.NumberStyles.Any,
                        CurrentCultureInfo))
                    if (VersionList[i].Attributes["Mandatory"].InnerXml == "1")
                    {
                        mandatory = true;
                        break;
                    }
            }
            float LatestVersion = float.Parse(VersionList[VersionList.Count - 1].Attributes["Number"].InnerXml, System.Globalization.NumberStyles.Any,
                        CurrentCultureInfo);

            // A fractional part longer than one digit gets a second dot after its first digit.
            // 1.41 gives "1.41" with the dot at 1; 4 - 2 = 2 > 1, so a dot is inserted at 3,
            // giving "1.4.1". 1.5 stays "1.5", and 2 has no dot and is unchanged.
            string ConvertZerosVersion = Convert.ToString(LatestVersion);            
            try
            {
                int loc; //if it equals -1, it doesnt contain it. wouldnt cause us problems?
                if ((loc = ConvertZerosVersion.IndexOf('.')) != -1)
                {
                    if ((ConvertZerosVersion.Length - (loc + 1)) > 1) //if after decimal is > 1 sig fig
                    {
                        ConvertZerosVersion = ConvertZerosVersion.Insert(loc+2, ".");
                    }
                }
            }
            catch(Exception)
            {

            }

            string MessageBoxText = "An update is available for this program (Version: " + ConvertZerosVersion + "). Would you like to install it now?\n\nDescription:\n";
            if (mandatory)
                MessageBoxText = "A mandatory update is available for this program (Version: " + ConvertZerosVersion + "). Do you want to continue?\n\nDescription:\n";
            MessageBoxText += VersionList[VersionList.Count - 1].Attributes["Description"].InnerXml;
            // Answering No to a mandatory update ends the program. No to an optional update lists
            // the maps instead.
            MessageBoxResult r = System.Windows.MessageBox.Show(MessageBoxText, "New Update Available!", MessageBoxButton.YesNo, MessageBoxImage.Information);
            if (r == MessageBoxResult.No)
            {
                if (mandatory)
                    Environment.Exit(0);
                else
                {
                    SortXml(Xml);
                    return;
                }
            }
            //use temp dir for download and software install
            UpdateDownloader.FileLink = VersionList[VersionList.Count - 1].Attributes["DownloadLink"].InnerXml;
            // A fixed file name; UpdateDownloadCompleted's command moves the file from exactly
            // this path.
            UpdateDownloader.SavePathAndName = TempSavePath + "Program Update.exe"; //this file is only actually saved here... seems inappropriate
            // The downloader calls one of these two delegates when the download ends.
            UpdateDownloader.FailureCode = () => this.UpdateDownloadFailed();
            UpdateDownloader.FinishCode = () => this.UpdateDownloadCompleted();
            UpdateDownloader.Connect += UpdateDownloader_Connect;

            UpdateDownloader.EnableEventHandlers = true;

            UpdateDownloader.StartDownload();
        }
        /// <summary>
        /// After the error message the program exits, so no map list is shown.
        /// </summary>
        private void UpdateDownloadFailed()
        {
            Messages["UpdateDownloadingError"].ShowMessage();
            Environment.Exit(0);
        }
        /// <summary>
        /// Grays the close button, then starts a command chain that waits, deletes the running
        /// executable, moves the new one beside it, renames it to the old name and starts it. This
        /// process exits right after starting the chain.
        /// </summary>
        private void UpdateDownloadCompleted()
        {
            Messages["UpdateDownloadingFinsihed"].ShowMessage();
            DisableXButton(true);
            string CurrExePath = System.Windows.Forms.Application.ExecutablePath;

            string MoveExe = GetActualDirectoryPath(Path.GetDirectoryName(CurrExePath)) + "Program Update.exe";
            // rename takes only the new file name. For C:\Apps\Manager.exe, MoveExe is
            // "C:\Apps\Program Update.exe" and RenameToExe is "Manager.exe".
            string RenameToExe = Path.ChangeExtension(Path.GetFileName(CurrExePath), ".exe");

            string cmds = "";
            // /C runs the chain and closes. Each & runs the next command whatever the last one
            // returned. The single ping waits up to 1500 ms, giving this process time to exit
            // before Del runs on its file.
            cmds += "/C ping 1.1.1.1 -n 1 -w 1500 > NUL & ";
            if(File.Exists(CurrExePath))
                cmds += "Del \"" + CurrExePath + "\" & ";
            cmds += "move \"" + TempSavePath + "Program Update.exe\" \"" + Path.GetDirectoryName(CurrExePath) + "\" & ";
            cmds += "rename \"" + MoveExe + "\" \"" + RenameToExe + "\" & ";
            cmds += "\"" + CurrExePath + "\"";

            // No console window opens. The output is redirected and never read.
            Process.Start(new ProcessStartInfo("cmd.exe", cmds)
            {//Creates a Process object, which allows your program to launch a new process (a program)
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true
            }); // (where the file is, the commands to be used on launch)

            // Exits at once so the executable is no longer in use when the chain deletes it.
            Environment.Exit(0);
        }
        #endregion
        #region Image Downloader
        /// <summary>
        /// MapIndex is a parameter, so each thread's lambda keeps its own index.
        /// </summary>
        private void DownloadMapImageInit(int MapIndex)
        {
            ImageDownloaderThreads.Add(new Thread(() => DownloadMapImage(MapIndex)));
            ImageDownloaderThreads[ImageDownloaderThreads.Count - 1].Start();
        }
        /// <summary>
        /// Fetches the map's image; any failure uses the bundled placeholder image. Then, on the UI
        /// thread, it marks the image as loaded and shows it if this map is still selected.
        /// </summary>
        private void DownloadMapImage(int MapIndex)
        {
            string ImageLink = Maps[MapIndex].MapImageLink;
            WebResponse webresponse = null;
            try
            {
                WebRequest webrequest = WebRequest.Create(ImageLink);
                webrequest.Proxy = null;
                // A 15000 ms timeout for GetResponse.
                webrequest.Timeout = 15000; //15sec timeout
                webresponse = webrequest.GetResponse();
                Stream stream = webresponse.GetResponseStream();

                Maps[MapIndex].MapImage = Image.FromStream(stream);

                stream.Dispose();
                webresponse.Close();
            }
            catch (Exception)
            {
                if (webresponse != null)
                    webresponse.Close();
                Maps[MapIndex].MapImage = Properties.Resources.image_not_found;
            }
            Invoke(new Action(() =>
                {
                    Maps[MapIndex].DoneLoadingImage = true;
                    // The selection may have changed while loading, so the picture is swapped only
                    // when the selected entry belongs to this map.
                    if (!MapIsSelected())
                        return;
                    MapVersions SelectedNodeVersion = (MapVersions)MapListView.SelectedNode.Tag;
                    if (SelectedNodeVersion.Parent == Maps[MapIndex])
                    {
                        MapPicture.Image = SelectedNodeVersion.Parent.MapImage;
                        MapPicture.SizeMode = PictureBoxSizeMode.StretchImage;
                    }
                    return;
                }));
        }
        #endregion
        #region Map List Controller
        /// <summary>
        /// For each visible map, hashes the installed patch file and finds the version with that
        /// MD5, then offers the next one. With versions v1, v2 and v3: a match on v2 (index 1)
        /// offers v3; no match (index -1) offers v1; a match on v3 offers nothing.
        /// </summary>
        private void MapListShowUpdates() //Shows a list of maps that the user doesnt have, or does have but isnt updated
        {
            // No turns on show-all mode and lists everything; Yes creates the folder and goes on.
            if (!Directory.Exists(ModsFolder))
                if (Messages["ModsFolderNotFound"].ShowMessage() != MessageBoxResult.Yes)
                {
                    MapViewShowAll = true;
                    MapListShowAll();
                    return;
                }
                else
                    Directory.CreateDirectory(ModsFolder);

            // Clearing the tree discards the nodes, so the group node's expanded state is read
            // first and restored after the rebuild.
            bool thirdpartyExpanded = false;
            //Find out if the thirdparty tree view is expanded
            TreeNode[] nodes = MapListView.Nodes.Find("ThirdParty", false);
            if (nodes.Length > 0)
                if (nodes[0].IsExpanded)
                    thirdpartyExpanded = true;

            ChangeMapListViewButton.Text = "Show all map versions";
            MapListView.Nodes.Clear();

            textBlockScrollingWPF1.description.Text = "";
            MapPicture.Image = null;

            List<MapVersions> UpdateAvailable = new List<MapVersions>();
            foreach (MapInfo map in Maps)
            {
                if (map.IsBetaRelease && !IsBetaTester)
                    continue;
                if (map.Installing)
                    continue; //means its either about to get uninstalled or installed.
                string InstalledMD5 = MD5Complete.GetMD5File(ModsFolder + map.MapName + @"\" + map.PatchFFName);
                int VersionIndex = -1;
                for (int i = 0; i < map.Versions.Count; i++)
                {
                    // A later match overwrites an earlier one, so when two versions share a hash
                    // the higher index wins.
                    if (map.Versions[i].MD5 == InstalledMD5)
                        VersionIndex = i;
                }
                if (VersionIndex != map.Versions.Count - 1) // if they arent updated, or not installed at all. 
                    UpdateAvailable.Add(map.Versions[VersionIndex + 1]);
            }
            //Sort by non-pelveto maps
            TreeNode ThirdParty = new TreeNode("Featured Non-PELVETO Maps");
            foreach (MapVersions map in UpdateAvailable)
            {
                TreeNode MapNode = new TreeNode();

                // Whole numbers get ".0" added, so a Version of 2 shows as "v2.0"; other versions
                // show VisiVersion.
                if (map.Version % 1f == 0)
                    MapNode.Text = map.Parent.MapDisplayName + " v" + map.Version + ".0";
                else
                    MapNode.Text = map.Parent.MapDisplayName + " v" + map.VisiVersion;

                if (map.Parent.IsBetaRelease)
                    MapNode.Text += " [Beta]";

                MapNode.Tag = map;
                // Status 0 goes at the top level; any other value goes under the group node.
                if (map.Parent.ThirdPartyStatus == 0) //no 3rd party stat
                    MapListView.Nodes.Add(MapNode);
                else
                    ThirdParty.Nodes.Add(MapNode);
            }
            if (ThirdParty.Nodes.Count != 0)
            {
                // The Name lets Nodes.Find locate this node on the next rebuild. MapIsSelected
                // tests the Text.
                ThirdParty.Name = "ThirdParty";
                MapListView.Nodes.Add(ThirdParty);
                if (thirdpartyExpanded)
                    ThirdParty.Expand();
            }
            // Setting SelectedNode raises AfterSelect, which fills the panel. An empty tree calls
            // AfterSelect directly instead, so the panel is cleared.
            if (MapListView.Nodes.Count > 0)
            {
                MapListView.SelectedNode = MapListView.Nodes[0];
                MapListView.Focus(); //this sets the displayed description
            }
            else
                MapListView_AfterSelect(null, null);

        }
        /// <summary>
        /// Each map node is tagged with its first version, and child nodes hold versions 1 and up.
        /// With v1, v2 and v3, the map node means v1 and has children "Version" v2 and v3.
        /// </summary>
        private void MapListShowAll() //Shows all maps
        {
            bool thirdpartyExpanded = false;
            //Find out if the thirdparty tree view is expanded
            TreeNode[] nodes = MapListView.Nodes.Find("ThirdParty", false);
            if (nodes.Length > 0)
                if (nodes[0].IsExpanded)
                    thirdpartyExpanded = true;

            ChangeMapListViewButton.Text = "Show new map versions";
            MapListView.Nodes.Clear();

            textBlockScrollingWPF1.description.Text = "";
            MapPicture.Image = null;

            
            TreeNode ThirdParty = new TreeNode("Featured Non-PELVETO Maps");
            foreach (MapInfo map in Maps)
            {
                if (map.IsBetaRelease && !IsBetaTester)
                    continue;
                if (map.Installing)
                    continue; //means its either about to get uninstalled or installed.
                TreeNode MapNode = new TreeNode(map.MapDisplayName);
                if (map.IsBetaRelease)
                    MapNode.Text += " [Beta]";

                for (int j = 1; j < map.Versions.Count; j++)
                {
                    TreeNode Version = new TreeNode("Version " + map.Versions[j].VisiVersion);
                    if (map.IsBetaRelease)
                        Version.Text += " [Beta]";

                    Version.Tag = map.Versions[j];
                    MapNode.Nodes.Add(Version);
                }
                MapNode.Tag = map.Versions[0];
                if (map.ThirdPartyStatus == 0)
                    MapListView.Nodes.Add(MapNode);
                else
                    ThirdParty.Nodes.Add(MapNode);
            }
            if (ThirdParty.Nodes.Count != 0)
            {
                ThirdParty.Name = "ThirdParty";
                MapListView.Nodes.Add(ThirdParty);
                if (thirdpartyExpanded)
                    ThirdParty.Expand();
            }
            if (MapListView.Nodes.Count > 0)
            {
                MapListView.SelectedNode = MapListView.Nodes[0];
                MapListView.Focus();
            }
        }
        #endregion

        /// <summary>
        /// Compares the public address with the trimmed IP attribute of each BetaTesters child. On
        /// the first match, it puts the listed name in the title and sets IsBetaTester. A missing
        /// address or list leaves the user as a non-tester.
        /// </summary>
        private void RunAsBetaTester(XmlDocument XMLFile)
        {
            string IP;
            try { IP = GetPublicIP(); }
            catch (Exception) { return; } //no address, as when the check is redirected
            if (IP == null) return;
            XmlNodeList BetaTestList;

            try
            {
                BetaTestList = XMLFile.GetElementsByTagName("BetaTesters")[0].ChildNodes;
            }
            catch (Exception)
            {
                return;
            }

            string Name = null;
            foreach (XmlElement Person in BetaTestList)
            {
                if (IP == Person.Attributes["IP"].InnerXml.Trim())
                {
                    Name = Person.Attributes["Name"].InnerXml;
                    break;
                }
            }
            if (Name == null) return;

            // The lambda converts to Action, so it goes through the form's own Invoke wrapper.
            Invoke(() =>
            {
                    this.Text = "PELVETO Map Manager [Beta Tester Identified As: " + Name + "]";
            });

            // Set on the startup thread before SortXml runs, so the list filter sees it.
            IsBetaTester = true;
        }

        #region Get Public IP

        /// <summary>
        /// Requests an address-check page and takes the text between "Address: " and
        /// "&lt;/body&gt;", trimmed. A body of "Current IP Address: &lt;ip&gt;&lt;/body&gt;" gives
        /// "&lt;ip&gt;".
        /// </summary>
        private string GetPublicIP()
        {
            string URI = "http://checkip.dyndns.org/";
            WebRequest req = WebRequest.Create(URI);
            req.Proxy = null;
            req.Timeout = 15000; //15sec timeout
            WebResponse resp = req.GetResponse();
            // A response from another URI than the one requested returns null, and RunAsBetaTester
            // then treats the user as a non-tester.
            if (resp.ResponseUri != new Uri(URI))
                return null;
            StreamReader sr = new StreamReader(resp.GetResponseStream());
            string response = sr.ReadToEnd();
            sr.Close();
            resp.Close();

            // If "Address: " is absent, IndexOf gives -1 and first becomes 8. If "</body>" is
            // absent, last is -1 and Substring throws, which RunAsBetaTester catches.
            int first = response.IndexOf("Address: ") + 9;
            int last = response.LastIndexOf("</body>");
            response = response.Substring(first, last - first);
            return response.Trim();
        }

        #endregion
        #endregion
    }
}
