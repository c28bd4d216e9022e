/*
 * Tests DownloadingUtility, ZipHelperUI and MapVersions directly, without a form. Downloads fetch
 * from the shared MapServer over HTTP into a temp folder, and after each one
 * Globals.ActiveDownloadCount must be back to zero, which holds only while tests run one at a
 * time. Zip tests build small archives with MakeZip and check the extracted or merged result entry
 * by entry.
 */
using System;
using System.IO;
using System.Linq;
using ICSharpCode.SharpZipLib.Zip;
using SharpZipLib;
using Xunit;

namespace QuanoFen.Tests
{
    //The parts that the download, install and list jobs rest on
    public class PartsTests
    {
        /// <summary>
        /// Static, so every test in the class writes into the same folder for the run; files of the
        /// same name are overwritten.
        /// </summary>
        static readonly string Folder = Path.Combine(Path.GetTempPath(), "QuanoFenParts" + Guid.NewGuid().ToString("N")) + "/";

        static DownloadingUtility StartDownload(string Link, out bool Finished, out bool Failed)
        {
            bool Done = false, Broken = false;
            DownloadingUtility Downloader = new DownloadingUtility { FileLink = Link, SavePathAndName = Folder + "download/file" };
            // The callbacks only flip captured locals, which the wait below polls from the test
            // thread.
            Downloader.FinishCode = () => Done = true;
            Downloader.FailureCode = () => Broken = true;
            Downloader.StartDownload();
            // The result of the wait is ignored, so after a 5 s timeout both flags come back false
            // and the test's own asserts fail.
            FormHarness.WaitFor(() => Done || Broken, 5000);
            Finished = Done;
            Failed = Broken;
            return Downloader;
        }

        [Fact]
        public void Download_SavesTheFile_AndRunsFinishCode()
        {
            bool Finished, Failed;
            DownloadingUtility Downloader = StartDownload(MapServer.Fast.Address + "/downloads/manager/update.exe", out Finished, out Failed);
            Assert.True(Finished);
            Assert.True(Downloader.DownloadHasFinished && !Downloader.DownloadFailed && !Downloader.DownloadIsActive);
            Assert.Equal(100, Downloader.Progress);
            // The saved file must equal the file the server serves from its data folder.
            Assert.Equal(File.ReadAllText(MapServer.Root + "stubs/mapdata/downloads/manager/update.exe"), File.ReadAllText(Folder + "download/file"));
            Assert.Equal(0, Globals.ActiveDownloadCount);
        }

        [Fact]
        public void Download_OfAMissingFile_EndsInDownloadFailed_AndRunsFailureCode()
        {
            bool Finished, Failed;
            DownloadingUtility Downloader = StartDownload(MapServer.Fast.Address + "/downloads/maps/no_such_map.zip", out Finished, out Failed);
            Assert.True(Failed);
            Assert.True(Downloader.DownloadFailed && !Downloader.DownloadHasFinished);
            Assert.Equal(0, Globals.ActiveDownloadCount);
        }

        [Fact]
        public void StopDownload_EndsTheDownload_AndDeletesThePartialFile()
        {
            DownloadingUtility Downloader = new DownloadingUtility { FileLink = MapServer.Slow.Address + "/downloads/maps/pelveto_nacht_1.0.zip", SavePathAndName = Folder + "slow/map.zip" };
            int Connects = 0;
            Downloader.EnableEventHandlers = true;
            Downloader.Connect += sender => Connects++;
            // Calling StopDownload before any start must not throw.
            Downloader.StopDownload(true); //nothing runs yet
            Downloader.StartDownload();
            // The slow server keeps the transfer running long enough to stop it midway; Progress
            // above zero shows bytes arrived first.
            Assert.True(FormHarness.WaitFor(() => Downloader.Progress > 0));
            Assert.Equal(1, Globals.ActiveDownloadCount);
            int ConnectsWhileRunning = Connects;
            Downloader.StopDownload(true);
            Assert.True(Downloader.DownloadIsForceStopped && !Downloader.DownloadIsActive && !Downloader.DownloadFailed);
            Assert.False(File.Exists(Folder + "slow/map.zip"));
            Assert.Equal(0, Globals.ActiveDownloadCount);
            // Stopping a running download raises Connect exactly once more.
            Assert.Equal(ConnectsWhileRunning + 1, Connects);
        }

        static string MakeZip(string Name, params string[] NamesAndTexts)
        {
            Directory.CreateDirectory(Folder);
            // Arguments come in pairs of entry name and UTF-8 text, e.g. MakeZip("a.zip",
            // "x/y.txt", "hi") gives one entry x/y.txt holding "hi"; disposing the stream finishes
            // the archive.
            using (ZipOutputStream Zip = new ZipOutputStream(File.Create(Folder + Name)))
                for (int i = 0; i < NamesAndTexts.Length; i += 2)
                {
                    Zip.PutNextEntry(new ZipEntry(NamesAndTexts[i]));
                    byte[] Text = System.Text.Encoding.UTF8.GetBytes(NamesAndTexts[i + 1]);
                    Zip.Write(Text, 0, Text.Length);
                }
            return Folder + Name;
        }

        [Fact]
        public void ExtractToFolder_KeepsTheFoldersOfTheEntries()
        {
            string Zip = MakeZip("map.zip", "Mod/patch.ff", "patch", "User/PELVETO/map.cfg", "cfg");
            // Entry folders such as User/PELVETO are recreated under out/, and a missing zip gives
            // false rather than an exception.
            Assert.True(ZipHelperUI.ExtractToFolder(Zip, Folder + "out/", true, null));
            Assert.Equal("patch", File.ReadAllText(Folder + "out/Mod/patch.ff"));
            Assert.Equal("cfg", File.ReadAllText(Folder + "out/User/PELVETO/map.cfg"));
            Assert.False(ZipHelperUI.ExtractToFolder(Folder + "missing.zip", Folder + "out/", true, null));
        }

        [Fact]
        public void ExtractToZip_ReplacesEntriesOfTheSameName_AndKeepsTheRest()
        {
            string Installed = MakeZip("installed.iwd", "sound/intro.txt", "old", "maps/readme.txt", "kept");
            string Update = MakeZip("update.iwd", "sound/intro.txt", "new", "images/loading.txt", "added");
            Directory.CreateDirectory(Folder + "temp/");
            // The merge must keep the union of entries, replace the same-named entry, delete the
            // update file and leave the temp folder empty, as the asserts below check.
            Assert.True(ZipHelperUI.ExtractToZip(Update, Installed, true, true, Folder + "temp/", true, null));
            using (ZipFile Merged = new ZipFile(Installed))
            {
                // Names are sorted so the order of entries in the archive does not matter.
                Assert.Equal(new[] { "images/loading.txt", "maps/readme.txt", "sound/intro.txt" }, Merged.Cast<ZipEntry>().Select(e => e.Name).OrderBy(n => n));
                using (StreamReader Intro = new StreamReader(Merged.GetInputStream(Merged.GetEntry("sound/intro.txt"))))
                    Assert.Equal("new", Intro.ReadToEnd());
            }
            Assert.False(File.Exists(Update));
            Assert.Empty(Directory.GetFiles(Folder + "temp/"));
            Assert.False(ZipHelperUI.ExtractToZip(Folder + "missing.iwd", Installed, true, true, Folder + "temp/", true, null));
        }

        [Fact]
        public void VisiVersion_ShowsASecondDecimalDigitAsItsOwnPart()
        {
            // 1.41f shows as "1.4.1", with the second decimal digit as a third part, while 1.1f
            // stays "1.1".
            Assert.Equal("1.4.1", new MapVersions { Version = 1.41f }.VisiVersion);
            Assert.Equal("1.1", new MapVersions { Version = 1.1f }.VisiVersion);
        }
    }
}
