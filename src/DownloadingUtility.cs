/*
 * Downloads one file per run on a background thread and publishes progress, speed and state flags
 * that other threads read, announcing changes through Connect. StartDownload resets the state
 * under StateLock, raises Run and Globals.ActiveDownloadCount, then starts Download with that
 * run's number. StopDownload also raises Run, so a worker whose number no longer matches returns
 * at its next check without touching state, raising Connect or running the after-code. Every path
 * that ends the current run goes through EndRun, which lowers the global count.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;

namespace QuanoFen
{
    /// <summary>
    /// Connect passes the utility whose state just changed.
    /// </summary>
    public delegate void DownloadingUtilityEventHandler(DownloadingUtility sender);

    //Downloads FileLink to SavePathAndName on a worker thread. One utility serves many downloads in turn.
    public class DownloadingUtility
    {
        /// <summary>
        /// Read once by StartDownload; changing it later does not affect a running download.
        /// </summary>
        public string FileLink;
        /// <summary>
        /// Copied into SavingTo at start, and StopDownload deletes SavingTo, not this field.
        /// </summary>
        public string SavePathAndName;
        /// <summary>
        /// Runs on the worker thread after the final Connect, only when the run finished; a stopped
        /// run runs neither action.
        /// </summary>
        public Action FinishCode;
        public Action FailureCode;
        /// <summary>
        /// Connect is raised only while this is true.
        /// </summary>
        public bool EnableEventHandlers;
        public event DownloadingUtilityEventHandler Connect;

        /// <summary>
        /// Percent from 0 to 100; stays 0 during transfer when the server sends no length, then
        /// jumps to 100 on finish.
        /// </summary>
        public int Progress { get; private set; }
        /// <summary>
        /// Kilobytes per second averaged since the file was created.
        /// </summary>
        public int Kbps { get; private set; }
        public bool DownloadGettingResponse { get; private set; }
        public bool DownloadIsActive { get; private set; }
        public bool DownloadHasFinished { get; private set; }
        public bool DownloadFailed { get; private set; }
        public bool DownloadIsForceStopped { get; private set; }

        /// <summary>
        /// Guards every field and flag shared between the worker and the caller's thread.
        /// </summary>
        private readonly object StateLock = new object();
        private WebRequest Request;
        private FileStream SaveFile;
        private string SavingTo;
        private int Run; //counts the downloads started, so a stopped one can tell it is no longer the current one

        public void StartDownload()
        {
            int ThisRun;
            lock (StateLock)
            {
                ThisRun = ++Run;
                SavingTo = SavePathAndName;
                Progress = 0;
                Kbps = 0;
                DownloadHasFinished = DownloadFailed = DownloadIsForceStopped = false;
                DownloadGettingResponse = true;
                // Counts this run as active until EndRun.
                Interlocked.Increment(ref Globals.ActiveDownloadCount);
            }
            string Link = FileLink;
            Thread Worker = new Thread(() => Download(ThisRun, Link));
            // A background thread does not keep the process alive at exit.
            Worker.IsBackground = true;
            Worker.Start();
        }

        //Stops the running download; DeleteFile removes what was saved of it. Does nothing when no download runs.
        public void StopDownload(bool DeleteFile)
        {
            lock (StateLock)
            {
                // Returning here before touching Run means a stop with nothing running never calls
                // EndRun a second time.
                if (!DownloadGettingResponse && !DownloadIsActive)
                    return;
                // Makes the worker's run number stale, so its next check returns.
                Run++;
                // Aborting makes a blocked GetResponse or Read throw; the worker's catch then sees
                // the stale run and returns.
                if (Request != null)
                    Request.Abort();
                // The file is closed before the delete below.
                CloseFile();
                if (DeleteFile && File.Exists(SavingTo))
                    File.Delete(SavingTo);
                Progress = 0;
                Kbps = 0;
                DownloadIsForceStopped = true;
                EndRun();
            }
            // Raised after the lock is released, so handlers run without holding StateLock.
            RaiseConnect();
        }

        private void Download(int ThisRun, string Link)
        {
            bool Finished = false;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(SavingTo));
                WebRequest NewRequest = WebRequest.Create(Link);
                NewRequest.Proxy = null;
                NewRequest.Timeout = 15000; //15sec timeout
                lock (StateLock)
                {
                    // A stop between StartDownload and here ends the worker before it stores the
                    // request.
                    if (ThisRun != Run) return;
                    Request = NewRequest;
                }
                using (WebResponse Response = NewRequest.GetResponse())
                using (Stream ResponseStream = Response.GetResponseStream())
                {
                    // ContentLength is -1 when the server sends no length.
                    long Total = Response.ContentLength;
                    long Done = 0;
                    lock (StateLock)
                    {
                        if (ThisRun != Run) return;
                        // File.Create truncates any file already at that path.
                        SaveFile = File.Create(SavingTo);
                        DownloadGettingResponse = false;
                        DownloadIsActive = true;
                    }
                    Stopwatch Timer = Stopwatch.StartNew();
                    byte[] Buffer = new byte[8192];
                    int Read;
                    while ((Read = ResponseStream.Read(Buffer, 0, Buffer.Length)) > 0)
                    {
                        lock (StateLock)
                        {
                            // Checked per buffer so a stopped worker never writes to the file
                            // StopDownload closed.
                            if (ThisRun != Run) return;
                            SaveFile.Write(Buffer, 0, Read);
                            Done += Read;
                            if (Total > 0)
                                Progress = (int)(Done * 100 / Total);
                            // Example: 2,097,152 bytes after 4 s is 2048 KB / 4 = 512; the floor
                            // avoids dividing by zero on the first buffer.
                            Kbps = (int)(Done / 1024 / Math.Max(Timer.Elapsed.TotalSeconds, 0.001));
                        }
                        RaiseConnect();
                    }
                }
                lock (StateLock)
                {
                    if (ThisRun != Run) return;
                    CloseFile();
                    Progress = 100;
                    DownloadHasFinished = Finished = true;
                    EndRun();
                }
            }
            catch (Exception)
            {
                lock (StateLock)
                {
                    if (ThisRun != Run) return; //stopped on purpose
                    CloseFile();
                    DownloadFailed = true;
                    EndRun();
                }
            }
            RaiseConnect();
            // Reached only when this worker itself ended the run, by finishing or failing.
            Action After = Finished ? FinishCode : FailureCode;
            if (After != null)
                After();
        }

        private void CloseFile()
        {
            if (SaveFile != null)
                SaveFile.Close();
            SaveFile = null;
        }

        /// <summary>
        /// Callers hold StateLock.
        /// </summary>
        private void EndRun()
        {
            Request = null;
            DownloadGettingResponse = false;
            DownloadIsActive = false;
            Interlocked.Decrement(ref Globals.ActiveDownloadCount);
        }

        private void RaiseConnect()
        {
            if (EnableEventHandlers && Connect != null)
                Connect(this);
        }
    }
}
