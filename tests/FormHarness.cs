/*
 * Drives the real Form1 from xUnit tests. A harness starts the form on its own STA thread with a
 * message loop, points its mods and temp paths into a fresh temp folder, and closes each dialog it
 * finds with a preset answer. Tests reach the form's private fields and methods by reflection, run
 * that work on the UI thread through Ui, and poll with WaitFor until asynchronous work shows up.
 * MapServer runs a python script on a free loopback port with the sample map data, so downloads go
 * over real HTTP. Test parallelization is off for the assembly, so tests run one at a time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuanoFen.Tests
{
    //Runs a Form1 on a UI thread of its own, as Program.Main does, with its mods and temp folders in a fresh
    //folder, and answers every dialog it shows with Answer, keeping each dialog's caption and text in Dialogs.
    sealed class FormHarness : IDisposable
    {
        public Form1 Form;
        /// <summary>
        /// The GUID keeps each harness's folder apart, and the trailing slash is needed because
        /// ModsFolder and the temp path are built by plain string concatenation.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "QuanoFenTest" + Guid.NewGuid().ToString("N")) + "/";
        public string ModsFolder { get { return Folder + "mods/"; } }
        /// <summary>
        /// Read on the UI thread at every timer tick, so a test can change it between dialogs;
        /// FirstAnswer covers dialogs that appear while the form loads.
        /// </summary>
        public DialogResult Answer = DialogResult.OK;
        /// <summary>
        /// Each entry is the caption, ": ", then the dialog's non-public string fields joined by
        /// spaces; the UI thread adds entries while test threads read, hence the locks.
        /// </summary>
        public readonly List<string> Dialogs = new List<string>();

        public FormHarness(bool CreateModsFolder = true, DialogResult FirstAnswer = DialogResult.OK)
        {
            Answer = FirstAnswer;
            if (CreateModsFolder)
                Directory.CreateDirectory(ModsFolder);
            ManualResetEvent Loaded = new ManualResetEvent(false);
            Thread UiThread = new Thread(() =>
            {
                Form = new Form1();
                // Both paths are set before Application.Run raises Load, so the form starts with
                // the test folders.
                Set("ModsFolder", ModsFolder);
                Form.TempSavePath = Folder + "temp/";
                // A WinForms timer ticks on this thread's message loop, which keeps pumping inside
                // a modal ShowDialog, so open dialogs are answered within about 50 ms.
                System.Windows.Forms.Timer DialogTimer = new System.Windows.Forms.Timer { Interval = 50 };
                DialogTimer.Tick += (s, e) => AnswerDialogs();
                DialogTimer.Start();
                Form.Load += (s, e) => Loaded.Set();
                // Application.Run blocks until the form closes, which keeps this thread alive for
                // every later Ui call.
                Application.Run(Form);
            });
            // As a background thread it cannot keep the test process running if a harness is never
            // disposed.
            UiThread.IsBackground = true;
            // WinForms needs a single-threaded apartment on the thread that owns its forms.
            UiThread.SetApartmentState(ApartmentState.STA);
            UiThread.Start();
            Assert.True(Loaded.WaitOne(20000), "Form1 did not load");
        }

        private void AnswerDialogs()
        {
            // The list is copied with ToList because setting DialogResult closes a modal dialog
            // and changes OpenForms during the loop; the main form and hidden forms are skipped.
            foreach (Form Dialog in Application.OpenForms.Cast<Form>().Where(f => f != Form && f.Visible).ToList())
            {
                // The message is gathered from every non-public string field of the dialog, so
                // SawDialog can match on text as well as on the caption.
                string Text = Dialog.Text + ": " + string.Join(" ", Dialog.GetType().GetFields(BindingFlags.NonPublic | BindingFlags.Instance)
                    .Where(f => f.FieldType == typeof(string)).Select(f => f.GetValue(Dialog)));
                lock (Dialogs)
                    Dialogs.Add(Text);
                // Setting DialogResult to a value other than None closes a modal dialog and makes
                // its ShowDialog call return that value.
                Dialog.DialogResult = Answer;
            }
        }

        public void SawDialog(string Part)
        {
            // Dialogs is never cleared, so a matching dialog from earlier in the same harness also
            // passes; the failure message lists every dialog seen.
            Assert.True(WaitFor(() => { lock (Dialogs) return Dialogs.Any(d => d.Contains(Part)); }), "no dialog said: " + Part + "\nDialogs: " + string.Join("\n", Dialogs));
        }

        public T Ui<T>(Func<T> Work)
        {
            // BeginInvoke queues Work on the form's thread and, unlike Invoke, allows a timed
            // wait, so a UI thread stuck in an unanswered dialog fails the test after 20 s instead
            // of hanging it.
            IAsyncResult Result = Form.BeginInvoke(Work);
            Assert.True(Result.AsyncWaitHandle.WaitOne(20000), "the UI thread did not answer\nDialogs: " + string.Join("\n", Dialogs));
            // EndInvoke hands back Work's result, and an exception thrown by Work is raised here
            // on the test thread.
            return (T)Form.EndInvoke(Result);
        }
        public void Ui(Action Work)
        {
            Ui(() => { Work(); return true; });
        }

        public T Get<T>(string Name)
        {
            // Only non-public instance fields are found, and this runs on the caller's thread, so
            // controls must be read inside Ui.
            return (T)typeof(Form1).GetField(Name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form);
        }
        public void Set(string Name, object Value)
        {
            typeof(Form1).GetField(Name, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(Form, Value);
        }
        //Calls a private method of Form1 on the UI thread
        public object Call(string Name, params object[] Args)
        {
            // MethodInfo.Invoke wraps an exception thrown inside Form1 in a
            // TargetInvocationException.
            return Ui(() => typeof(Form1).GetMethod(Name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Form, Args));
        }
        public void Click(string Button)
        {
            // Handlers are found by the control name plus "_Click" and get a null sender.
            Call(Button + "_Click", null, EventArgs.Empty);
        }
        public string Text(string Control)
        {
            return Ui(() => Get<Control>(Control).Text);
        }

        //The sample map data, its links pointed at Server; SortXml reads it as DownloadXml hands it on
        public void SortSampleXml(MapServer Server, bool BetaTester = false)
        {
            Set("IsBetaTester", BetaTester);
            Call("SortXml", Server.SampleXml());
        }
        //Starts downloading the first map from the slow server, as a click on Download does
        public DownloadingUtility StartSlowDownload()
        {
            SortSampleXml(MapServer.Slow);
            Select("Nacht der PELVETO v1.0");
            Click("DownloadSelectedMapButton");
            // Maps[0] is taken to be the map selected above.
            DownloadingUtility Downloader = Get<List<MapInfo>>("Maps")[0].Downloader;
            // Waiting for the progress text as well as the flag makes sure bytes are actually
            // flowing, not only that the download was started.
            Assert.True(WaitFor(() => Downloader.DownloadIsActive && Text("ProgressBarInfo").Contains("% Done at ")));
            return Downloader;
        }
        //The list's nodes and their children, on the UI thread
        private IEnumerable<TreeNode> AllNodes()
        {
            // Only two levels: each top node followed by its direct children. It touches the
            // TreeView, so it is called only inside Ui.
            return Get<TreeView>("MapListView").Nodes.Cast<TreeNode>().SelectMany(n => new[] { n }.Concat(n.Nodes.Cast<TreeNode>()));
        }
        public List<string> Nodes()
        {
            return Ui(() => AllNodes().Select(n => n.Text).ToList());
        }
        public void Select(string NodeText)
        {
            // First throws if no node has exactly this text, and the exception reaches the test
            // through EndInvoke.
            Ui(() => Get<TreeView>("MapListView").SelectedNode = AllNodes().First(n => n.Text == NodeText));
        }

        /// <summary>
        /// Polls every 50 ms on the caller's thread; with the default it returns false at the first
        /// failed check after 20 s, without checking again.
        /// </summary>
        public static bool WaitFor(Func<bool> Condition, int Milliseconds = 20000)
        {
            Stopwatch Timer = Stopwatch.StartNew();
            while (!Condition())
            {
                if (Timer.ElapsedMilliseconds > Milliseconds)
                    return false;
                Thread.Sleep(50);
            }
            return true;
        }

        public void Dispose()
        {
            Get<Thread>("StartupThread").Join(20000); //it shows its messages on the form
            Ui(() =>
            {
                foreach (MapInfo Map in Get<List<MapInfo>>("Maps"))
                    Map.Downloader.StopDownload(true);
                Get<DownloadingUtility>("UpdateDownloader").StopDownload(true);
                // CreateDelegate builds a delegate equal to the one Form1 subscribed, since
                // delegate equality compares target and method, so Form1's own closing handler is
                // removed and cannot hold up Close, which ends Application.Run.
                Form.FormClosing -= (FormClosingEventHandler)Delegate.CreateDelegate(typeof(FormClosingEventHandler), Form, "Form1_FormClosing");
                Form.Close();
            });
            // Errors such as a file still in use are ignored, leaving the folder behind.
            try { Directory.Delete(Folder, true); }
            catch (Exception) { }
        }
    }

    //The map server stand-in (stubs/mapserver.py) on a free port of 127.0.0.1, serving the sample data
    sealed class MapServer
    {
        /// <summary>
        /// Four levels up from the test output folder, expected to be the folder that holds stubs/.
        /// </summary>
        public static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../"));
        private static MapServer FastServer, SlowServer;
        /// <summary>
        /// Each server is started on first use and shared by all later tests in the process.
        /// </summary>
        public static MapServer Fast { get { return FastServer ?? (FastServer = new MapServer("")); } }
        public static MapServer Slow { get { return SlowServer ?? (SlowServer = new MapServer("--rate 40")); } } //a zip takes half a minute

        public readonly string Address;

        private MapServer(string Options)
        {
            // Port 0 lets the OS choose a free port, and the listener is stopped at once so the
            // script can bind that port.
            TcpListener Free = new TcpListener(IPAddress.Loopback, 0);
            Free.Start();
            int Port = ((IPEndPoint)Free.LocalEndpoint).Port;
            Free.Stop();
            // UseShellExecute false starts python3 directly, found on PATH.
            Process Server = Process.Start(new ProcessStartInfo("python3", "\"" + Root + "stubs/mapserver.py\" --port " + Port + " " + Options) { UseShellExecute = false });
            // Killing the server at process exit keeps it from outliving the test run.
            AppDomain.CurrentDomain.ProcessExit += (s, e) => Server.Kill();
            Address = "http://127.0.0.1:" + Port;
            Assert.True(FormHarness.WaitFor(() =>
            {
                // Each refused connect throws SocketException, counted as not started yet; the
                // first connect that succeeds ends the wait.
                try { new TcpClient("127.0.0.1", Port).Close(); return true; }
                catch (SocketException) { return false; }
            }), "the map server did not start");
        }

        public XmlDocument SampleXml(string NewProgramVersion = null)
        {
            string Xml = File.ReadAllText(Root + "stubs/mapdata/downloads/manager/UMM.xml").Replace("http://mapmanager.example", Address);
            // NewProgramVersion is raw XML inserted as the last child of ProgramVersions.
            if (NewProgramVersion != null)
                Xml = Xml.Replace("</ProgramVersions>", NewProgramVersion + "</ProgramVersions>");
            XmlDocument Doc = new XmlDocument();
            Doc.LoadXml(Xml);
            return Doc;
        }
    }
}
