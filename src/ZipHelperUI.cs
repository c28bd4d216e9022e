using System;
using System.IO;
using System.Windows.Forms;
using ICSharpCode.SharpZipLib.Core;
using ICSharpCode.SharpZipLib.Zip;

namespace SharpZipLib
{
    //Zip work for the map installs, over SharpZipLib. The owner form shows the wait cursor while it works.
    public static class ZipHelperUI
    {
        //Extracts every entry of the zip into the folder, keeping its folders; Overwrite replaces files already there
        public static bool ExtractToFolder(string ZipPath, string FolderPath, bool Overwrite, Form Owner)
        {
            SetWaitCursor(Owner, true);
            try
            {
                new FastZip().ExtractZip(ZipPath, FolderPath, Overwrite ? FastZip.Overwrite.Always : FastZip.Overwrite.Never, null, null, null, false);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                SetWaitCursor(Owner, false);
            }
        }

        //Merges the source archive's entries into the destination archive. The merged archive is written in TempFolder
        //and then copied over the destination. Overwrite replaces entries of the same name (else the destination's stay),
        //DeleteSource removes the source archive afterwards, DeleteTemp removes the merged copy from TempFolder.
        public static bool ExtractToZip(string SourceZip, string DestinationZip, bool Overwrite, bool DeleteSource, string TempFolder, bool DeleteTemp, Form Owner)
        {
            SetWaitCursor(Owner, true);
            string TempZip = Path.Combine(TempFolder, Path.GetFileName(DestinationZip) + ".merge");
            try
            {
                using (ZipFile Source = new ZipFile(SourceZip))
                using (ZipFile Destination = new ZipFile(DestinationZip))
                using (ZipOutputStream Merged = new ZipOutputStream(File.Create(TempZip)))
                {
                    foreach (ZipEntry Entry in Destination)
                        if (!Overwrite || Source.FindEntry(Entry.Name, true) == -1)
                            CopyEntry(Destination, Entry, Merged);
                    foreach (ZipEntry Entry in Source)
                        if (Overwrite || Destination.FindEntry(Entry.Name, true) == -1)
                            CopyEntry(Source, Entry, Merged);
                }
                File.Copy(TempZip, DestinationZip, true);
                if (DeleteSource)
                    File.Delete(SourceZip);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                if (DeleteTemp && File.Exists(TempZip))
                    File.Delete(TempZip);
                SetWaitCursor(Owner, false);
            }
        }

        private static void CopyEntry(ZipFile From, ZipEntry Entry, ZipOutputStream To)
        {
            To.PutNextEntry(new ZipEntry(Entry.Name) { DateTime = Entry.DateTime });
            if (Entry.IsFile)
                using (Stream EntryStream = From.GetInputStream(Entry))
                    StreamUtils.Copy(EntryStream, To, new byte[4096]);
            To.CloseEntry();
        }

        private static void SetWaitCursor(Form Owner, bool On)
        {
            if (Owner != null)
                Owner.Invoke(new MethodInvoker(() => Owner.UseWaitCursor = On));
        }
    }
}
