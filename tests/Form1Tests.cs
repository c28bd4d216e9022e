/*
 * Drives a Form1 inside a FormHarness, feeding it sample map data from MapServer.Fast and reaching
 * its controls and private members by name, then checks tree nodes, control text, dialogs and
 * files written. Work that finishes on other threads, such as image loads, installs and the mods
 * folder watch, is polled with FormHarness.WaitFor rather than awaited. Some tests change
 * process-wide state: the current directory, which serves as the game root,
 * Globals.ActiveDownloadCount, the STUB_LOG variable and a file in the user profile. The current
 * directory is put back and the user file deleted in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml;
using ICSharpCode.SharpZipLib.Zip;
using Xunit;

namespace QuanoFen.Tests
{
    //One test a job of shared/JOBS.md, through Form1's own code, then the rules those jobs rest on
    public class Form1Tests
    {
        /// <summary>
        /// Holds one folder per map version, each with a Mod/patch.ff.
        /// </summary>
        static readonly string Maps = MapServer.Root + "stubs/mapdata/downloads/maps/";

        /// <summary>
        /// Copies a version's patch.ff into the mods folder so the map counts as having that
        /// version installed.
        /// </summary>
        static void InstallPatch(FormHarness App, string MapName, string Version)
        {
            Directory.CreateDirectory(App.ModsFolder + MapName);
            File.Copy(Maps + Version + "/Mod/patch.ff", App.ModsFolder + MapName + "/patch.ff");
        }

        [Fact]
        public void StartUp_CreatesTheMissingModsFolder_TellsWhenTheServerCanNotBeReached_AndWhenItsDataHasNoMaps()
        {
            // The Yes answer goes to the first dialog, the missing mods folder prompt, so the
            // folder gets created.
            using (FormHarness App = new FormHarness(CreateModsFolder: false, FirstAnswer: DialogResult.Yes))
            {
                App.SawDialog("Mods Folder Not Found");
                Assert.True(Directory.Exists(App.ModsFolder));
                App.SawDialog("Connection Error");
                Assert.Equal("Error: Could not reach the server.", App.Text("ProgressBarInfo"));

                //the start-up thread hands the data to SortXml through Form1's Invoke; what SortXml throws must reach its catch
                XmlDocument NoMaps = new XmlDocument();
                // A root element with no maps under it.
                NoMaps.LoadXml("<UMM />");
                Action SortNoMaps = () => typeof(Form1).GetMethod("SortXml", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(App.Form, new object[] { NoMaps });
                // Form1's own non-public Invoke(Action), the path the start-up thread uses.
                MethodInfo Invoke = typeof(Form1).GetMethod("Invoke", BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof(Action) }, null);
                Exception Thrown = Record.Exception(() => Invoke.Invoke(App.Form, new object[] { SortNoMaps }));
                // Reflection wraps the throw in a TargetInvocationException; GetBaseException
                // unwraps it, and no throw at all leaves null and fails the check.
                Assert.IsType<NullReferenceException>(Thrown?.GetBaseException());
            }
        }

        [Fact]
        public void StartUp_LoadsEachMapsImage_AndImageNotFoundForABrokenLink()
        {
            using (FormHarness App = new FormHarness())
            {
                App.SortSampleXml(MapServer.Fast);
                List<MapInfo> Loaded = App.Get<List<MapInfo>>("Maps");
                // Images load in the background, so this waits until each map reports done.
                Assert.True(FormHarness.WaitFor(() => Loaded.All(m => m.DoneLoadingImage)));
                Assert.Equal(ColorTranslator.FromHtml("#3a5f3a").ToArgb(), ((Bitmap)Loaded.First(m => m.MapName == "pelveto_nacht").MapImage).GetPixel(0, 0).ToArgb());
                // A broken image link gets the image_not_found resource, told apart by its first
                // pixel.
                Assert.Equal(ColorTranslator.FromHtml("#d0d0d0").ToArgb(), ((Bitmap)Loaded.First(m => m.MapName == "tp_asylum").MapImage).GetPixel(0, 0).ToArgb()); //image_not_found
            }
        }

        [Fact]
        public void UpdatesView_ListsTheNextVersionAfterTheInstalledOne_AndGroupsThirdPartyMaps()
        {
            using (FormHarness App = new FormHarness())
            {
                InstallPatch(App, "pelveto_nacht", "pelveto_nacht_1.0");
                InstallPatch(App, "tp_asylum", "tp_asylum_1.0"); //up to date
                App.SortSampleXml(MapServer.Fast);
                // With 1.0 installed the next version, 1.1, is listed; Asylum Remix is current and
                // left out; the featured map sits under the third-party heading.
                Assert.Equal(new[] { "Nacht der PELVETO v1.1", "Featured Non-PELVETO Maps", "Verruckt Featured v1.0" }, App.Nodes());
            }
        }

        [Fact]
        public void BetaMaps_AreShownInBothViews_OnlyToABetaTester()
        {
            using (FormHarness App = new FormHarness())
            {
                App.SortSampleXml(MapServer.Fast, BetaTester: true);
                Assert.Contains("PELVETO Beta v0.9 [Beta]", App.Nodes());
                // The first click switches to the all versions view, the second rebuilds the
                // updates view after beta testing is turned off.
                App.Click("ChangeMapListViewButton");
                Assert.Contains("PELVETO Beta [Beta]", App.Nodes());
                App.Set("IsBetaTester", false);
                App.Click("ChangeMapListViewButton");
                Assert.DoesNotContain(App.Nodes(), n => n.Contains("Beta"));
            }
        }

        [Fact]
        public void AllVersionsView_ListsEveryMapWithItsVersions_AndTogglesBack()
        {
            using (FormHarness App = new FormHarness())
            {
                App.SortSampleXml(MapServer.Fast);
                App.Click("ChangeMapListViewButton");
                // The button names the view the next click switches to.
                Assert.Equal("Show new map versions", App.Text("ChangeMapListViewButton"));
                Assert.Equal(new[] { "Nacht der PELVETO", "Version 1.1", "Featured Non-PELVETO Maps", "Asylum Remix", "Verruckt Featured" }, App.Nodes());
                App.Click("ChangeMapListViewButton");
                Assert.Equal("Show all map versions", App.Text("ChangeMapListViewButton"));
                Assert.Equal("Nacht der PELVETO v1.0", App.Nodes()[0]);
            }
        }

        [Fact]
        public void SelectingAMap_ShowsItsDescriptionPictureTopicLinkAndDownloadState()
        {
            using (FormHarness App = new FormHarness())
            {
                App.SortSampleXml(MapServer.Fast);
                App.Select("Nacht der PELVETO v1.0");
                Assert.Equal("The full map, version 1.0.", App.Ui(() => App.Get<TextBlockScrollingWPF>("textBlockScrollingWPF1").description.Text));
                // The picture box must show the very Image object the map loaded, not a copy.
                Assert.Same(App.Get<List<MapInfo>>("Maps")[0].MapImage, App.Ui(() => App.Get<PictureBox>("MapPicture").Image));
                Assert.Equal("Link To Nacht der PELVETO's Topic", App.Text("PELVETOWebsiteLink"));
                Assert.True(App.Ui(() => App.Get<Button>("DownloadSelectedMapButton").Enabled));
                Assert.Equal("No active downloads for this map.", App.Text("ProgressBarInfo"));
            }
        }

        [Fact]
        public void TopicLink_TellsWhenTheMapHasNone()
        {
            using (FormHarness App = new FormHarness())
            {
                App.SortSampleXml(MapServer.Fast);
                App.Select("Asylum Remix v1.0");
                App.Call("PELVETOWebsiteLink_LinkClicked", null, null);
                App.SawDialog("Could not link to this map's topic.");
            }
        }

        [Fact]
        public void DownloadAndInstall_PlacesModUserAndRootFiles_RemovesEmptiedFiles_AndMergesArchives()
        {
            // A fresh folder per run keeps installed files from earlier runs out of the checks.
            string GameRoot = Path.GetTempPath() + "QuanoFenGame" + Guid.NewGuid().ToString("N");
            // The install writes this file into the user profile, so finally removes it.
            string UserFile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + "/PELVETO/pelveto_nacht.cfg";
            string WorkingFolder = Directory.GetCurrentDirectory();
            Directory.CreateDirectory(GameRoot);
            Directory.SetCurrentDirectory(GameRoot); //the game root when the registry names none
            try
            {
                using (FormHarness App = new FormHarness())
                {
                    App.SortSampleXml(MapServer.Fast);
                    DownloadingUtility Downloader = App.Get<List<MapInfo>>("Maps")[0].Downloader;
                    // Installing 1.1 over 1.0 with the same Downloader covers removing emptied
                    // files and merging the archive.
                    foreach (string Version in new[] { "1.0", "1.1" })
                    {
                        App.Select("Nacht der PELVETO v" + Version);
                        App.Click("DownloadSelectedMapButton");
                        // Installed means the download finished, the install flag cleared and the
                        // temporary zip was removed.
                        Assert.True(FormHarness.WaitFor(() => Downloader.DownloadHasFinished && !App.Get<bool>("FilesBeingInstalled")
                            && !File.Exists(App.Form.TempSavePath + "pelveto_nacht_" + Version + ".zip")), Version + " was not installed");
                    }
                    Assert.DoesNotContain(App.Nodes(), n => n.StartsWith("Nacht"));
                    string Mod = App.ModsFolder + "pelveto_nacht/";
                    Assert.Equal("Nacht der PELVETO patch 1.1\n", File.ReadAllText(Mod + "patch.ff"));
                    // Present after 1.0, removed by the 1.1 install.
                    Assert.False(File.Exists(Mod + "old_sounds.txt"));
                    Assert.Equal("Nacht der PELVETO readme 1.1\n", File.ReadAllText(GameRoot + "/pelveto_nacht_readme.txt"));
                    Assert.Equal("seta pelveto_nacht_fov 90\n", File.ReadAllText(UserFile));
                    using (ZipFile Archive = new ZipFile(Mod + "pelveto_nacht.iwd"))
                    {
                        // The merged archive keeps entries from both versions.
                        Assert.Equal(new[] { "images/loading.txt", "maps/readme.txt", "sound/intro.txt" }, Archive.Cast<ZipEntry>().Select(e => e.Name).OrderBy(n => n));
                        using (StreamReader Intro = new StreamReader(Archive.GetInputStream(Archive.GetEntry("sound/intro.txt"))))
                            Assert.Equal("intro sound 1.1\n", Intro.ReadToEnd());
                    }
                }
            }
            finally
            {
                Directory.SetCurrentDirectory(WorkingFolder);
                Directory.Delete(GameRoot, true);
                File.Delete(UserFile);
            }
        }

        [Fact]
        public void Download_RefusesAThirdDownloadAndTheSameMapTwice_AndAsksForTheModsFolderInTheAllVersionsView()
        {
            using (FormHarness App = new FormHarness())
            {
                App.StartSlowDownload();
                App.Click("DownloadSelectedMapButton");
                App.SawDialog("This map is already being updated.");
                App.Click("CancelSelectedDownloadButton");

                // Fakes the limit of active downloads; it is reset before the dialog check so a
                // failing check cannot leave it at 2 for later tests.
                Globals.ActiveDownloadCount = 2;
                App.Click("DownloadSelectedMapButton");
                Globals.ActiveDownloadCount = 0;
                App.SawDialog("Only 2 downloads may be active at once.");

                App.Select("Verruckt Featured v1.0"); //a featured map opens its topic instead
                App.Click("DownloadSelectedMapButton");
                Assert.Equal(0, Globals.ActiveDownloadCount);

                App.Click("ChangeMapListViewButton");
                App.Select("Asylum Remix");
                // Cancels the folder prompt, so no download may start.
                App.Answer = DialogResult.Cancel;
                App.Click("DownloadSelectedMapButton");
                App.SawDialog("Browse For Folder"); //the mods folder is asked for first
                Assert.Equal(0, Globals.ActiveDownloadCount);
            }
        }

        [Fact]
        public void Cancel_StopsTheDownload_DeletesThePartialFile_AndResetsTheControls()
        {
            using (FormHarness App = new FormHarness())
            {
                App.StartSlowDownload();
                // The partial file exists while the slow download runs.
                Assert.True(File.Exists(App.Form.TempSavePath + "pelveto_nacht_1.0.zip"));
                App.Click("CancelSelectedDownloadButton");
                Assert.True(FormHarness.WaitFor(() => App.Text("ProgressBarInfo") == "No active downloads for this map."));
                Assert.False(File.Exists(App.Form.TempSavePath + "pelveto_nacht_1.0.zip"));
                Assert.True(App.Ui(() => App.Get<Button>("DownloadSelectedMapButton").Enabled && !App.Get<Button>("CancelSelectedDownloadButton").Enabled));
                Assert.Equal(0, App.Ui(() => App.Get<ProgressBar>("ProgressBar").Value));
                // Stopping must lower the global count back through EndRun.
                Assert.Equal(0, Globals.ActiveDownloadCount);
            }
        }

        [Fact]
        public void LaunchMenu_StartsTheGameOnTheMod_AndFollowsTheModsFolder()
        {
            string GameRoot = Path.GetTempPath() + "QuanoFenGame" + Guid.NewGuid().ToString("N") + "/";
            string WorkingFolder = Directory.GetCurrentDirectory();
            Directory.CreateDirectory(GameRoot);
            // The copied exe appends its name, arguments and working folder to the STUB_LOG file.
            File.Copy(MapServer.Root + "stubs/bin/CoDWaW.exe", GameRoot + "CoDWaW.exe");
            Environment.SetEnvironmentVariable("STUB_LOG", GameRoot + "stand-ins.log");
            Directory.SetCurrentDirectory(GameRoot);
            try
            {
                using (FormHarness App = new FormHarness())
                {
                    // Names of the maps listed under the first item of the second top-level menu.
                    Func<List<string>> Launchable = () => App.Ui(() => App.Form.Menu.MenuItems[1].MenuItems[0].MenuItems.Cast<MenuItem>().Select(m => m.Text).ToList());
                    Assert.Equal(new[] { "No maps to launch!" }, Launchable());
                    Directory.CreateDirectory(App.ModsFolder + "pelveto_nacht");
                    // The menu must follow a folder created after start-up.
                    Assert.True(FormHarness.WaitFor(() => Launchable().SequenceEqual(new[] { "pelveto_nacht" })), "the mods folder watch missed a new folder");

                    MenuItem Map = App.Ui(() => App.Form.Menu.MenuItems[1].MenuItems[0].MenuItems[0]);
                    for (int Item = 0; Item < 2; Item++) //Launch, Launch Into Solo
                    {
                        App.Ui(() => Map.MenuItems[Item].PerformClick());
                        // Waiting for Item + 1 lines confirms each launch before the next click.
                        Assert.True(FormHarness.WaitFor(() => File.Exists(GameRoot + "stand-ins.log") && File.ReadAllLines(GameRoot + "stand-ins.log").Length == Item + 1), "the game was not started");
                    }
                    // Both launches start in the game root on the mod; solo also loads the map.
                    Assert.Equal(new[] { "CoDWaW.exe +set fs_game mods/pelveto_nacht (in " + GameRoot.TrimEnd('/') + ")",
                        "CoDWaW.exe +set fs_game mods/pelveto_nacht +map pelveto_nacht (in " + GameRoot.TrimEnd('/') + ")" }, File.ReadAllLines(GameRoot + "stand-ins.log"));

                    // Without the exe a launch must show the not found dialog.
                    File.Delete(GameRoot + "CoDWaW.exe");
                    App.Ui(() => Map.MenuItems[0].PerformClick());
                    App.SawDialog("Could not find your CoDWaW.exe.");

                    Directory.Delete(App.ModsFolder + "pelveto_nacht");
                    Assert.True(FormHarness.WaitFor(() => Launchable().SequenceEqual(new[] { "No maps to launch!" })), "the mods folder watch missed a removed folder");
                }
            }
            finally
            {
                Directory.SetCurrentDirectory(WorkingFolder);
                Directory.Delete(GameRoot, true);
            }
        }

        [Fact]
        public void About_ShowsTheAboutMessageWithTheUpdateLog()
        {
            using (FormHarness App = new FormHarness())
            {
                App.Call("aboutToolStripMenuItem_Click", null, EventArgs.Empty);
                App.SawDialog("About PELVETO Map Manager");
                App.SawDialog("Log of program updates");
            }
        }

        [Fact]
        public void Exit_WarnsWhileADownloadRuns_AndRefusesWhileInstalling()
        {
            using (FormHarness App = new FormHarness())
            {
                App.StartSlowDownload();
                FormClosingEventArgs Closing = new FormClosingEventArgs(CloseReason.UserClosing, false);
                // No to the warning keeps the form open.
                App.Answer = DialogResult.No;
                App.Call("Form1_FormClosing", null, Closing);
                App.SawDialog("Download(s) are in progress.");
                Assert.True(Closing.Cancel);

                App.Click("CancelSelectedDownloadButton");
                // Set directly so closing is refused without a download running.
                App.Set("FilesBeingInstalled", true);
                Closing = new FormClosingEventArgs(CloseReason.UserClosing, false);
                App.Call("Form1_FormClosing", null, Closing);
                App.SawDialog("Maps are being installed right now");
                Assert.True(Closing.Cancel);
            }
        }

        /// <summary>
        /// {0} is the version number, {1} is 1 for mandatory, else 0, {2} is the download link.
        /// </summary>
        const string NewVersion = "<Version Number=\"{0}\" Mandatory=\"{1}\" Description=\"Newer.\" DownloadLink=\"{2}\" />";

        [Fact]
        public void SelfUpdate_IsFoundInANewerProgramVersion_AndAnUnreadableNumberWarns()
        {
            using (FormHarness App = new FormHarness())
            {
                // The sample data alone holds no newer version.
                Assert.False((bool)App.Call("CheckForUpdates", MapServer.Fast.SampleXml()));
                Assert.True((bool)App.Call("CheckForUpdates", MapServer.Fast.SampleXml(string.Format(NewVersion, "1.5", 0, ""))));
                // An unreadable number yields false and a warning dialog.
                Assert.False((bool)App.Call("CheckForUpdates", MapServer.Fast.SampleXml(string.Format(NewVersion, "one point five", 0, ""))));
                App.SawDialog("A problem occurred when checking for self updates.");
            }
        }

        [Fact]
        public void SelfUpdate_NoShowsTheList_AndAnyMandatoryNewerVersionMakesTheUpdateMandatory()
        {
            using (FormHarness App = new FormHarness())
            {
                App.Answer = DialogResult.No;
                App.Call("UpdateProgram", MapServer.Fast.SampleXml(string.Format(NewVersion, "1.5", 0, "")));
                App.SawDialog("An update is available for this program (Version: 1.5).");
                // Declining leaves the map list shown.
                Assert.Equal("Nacht der PELVETO v1.0", App.Nodes()[0]);

                string Link = MapServer.Slow.Address + "/downloads/maps/pelveto_nacht_1.0.zip"; //slow, so the download can be stopped before it swaps the exe
                App.Answer = DialogResult.Yes;
                // One mandatory newer version makes the update mandatory, and the highest version,
                // 1.61, is the one named, shown as 1.6.1.
                App.Call("UpdateProgram", MapServer.Fast.SampleXml(string.Format(NewVersion, "1.5", 1, Link) + string.Format(NewVersion, "1.61", 0, Link)));
                App.SawDialog("A mandatory update is available for this program (Version: 1.6.1).");
                // The progress text shows the program download under way.
                Assert.True(FormHarness.WaitFor(() => App.Text("ProgressBarInfo").Contains("% Done at ")));
                Assert.True(File.Exists(App.Form.TempSavePath + "Program Update.exe"));
            }
        }
    }
}
