/*
 * Holds one map's listing data, its versions (each linking back to the map) and the
 * DownloadingUtility that map's downloads use, with its image and loading flag filled in
 * separately.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;

namespace QuanoFen
{
    public class MapInfo
    {
        public int Index;
        public string MapName;
        public string MapDisplayName;
        public string PatchFFName;
        public string TopicLink;
        public string MapImageLink;
        public int ThirdPartyStatus; //0: PELVETO map, 1: third-party map, 2: featured map (links to its topic)
        public bool IsBetaRelease;
        public bool Installing;

        public Image MapImage;
        public bool DoneLoadingImage;

        public List<MapVersions> Versions = new List<MapVersions>();
        public DownloadingUtility Downloader = new DownloadingUtility();
    }

    public class MapVersions
    {
        public MapInfo Parent;
        public string Description;
        public string DownloadLink;
        public string MD5;
        public float Version;
        public int VersionIndex;

        //The version as shown: a second digit after the decimal becomes its own part (1.41 shows as 1.4.1)
        public string VisiVersion
        {
            get
            {
                // Invariant culture keeps the separator a '.', whatever the user's locale.
                string Visi = Convert.ToString(Version, CultureInfo.InvariantCulture);
                int loc = Visi.IndexOf('.');
                // Example: 1.41 gives "1.41", dot at 1, two digits after it, so "." goes in at 3
                // giving "1.4.1"; 1.4 has one digit and 2 has no dot, so both stay as they are.
                if (loc != -1 && (Visi.Length - (loc + 1)) > 1)
                    Visi = Visi.Insert(loc + 2, ".");
                return Visi;
            }
        }
    }
}
