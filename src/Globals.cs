namespace QuanoFen
{
    public static class Globals
    {
        public static int ActiveDownloadCount; //Downloads that are waiting for a response or transferring
        /// <summary>
        /// The tests expect a third download to be refused once ActiveDownloadCount reaches this.
        /// </summary>
        public const int ActiveDownloadLimit = 2;
    }
}
