namespace QuanoFen.Properties
{
    /// <summary>
    /// A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    internal class Resources
    {
        private static global::System.Resources.ResourceManager resourceMan;

        /// <summary>
        /// Returns the cached ResourceManager instance used by this class.
        /// </summary>
        internal static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                    resourceMan = new global::System.Resources.ResourceManager("QuanoFen.Properties.Resources", typeof(Resources).Assembly);
                return resourceMan;
            }
        }

        /// <summary>
        /// The background of the map picture frame.
        /// </summary>
        internal static global::System.Drawing.Bitmap black
        {
            get { return (global::System.Drawing.Bitmap)ResourceManager.GetObject("black"); }
        }

        /// <summary>
        /// Shown when a map's image can't be downloaded.
        /// </summary>
        internal static global::System.Drawing.Bitmap image_not_found
        {
            get { return (global::System.Drawing.Bitmap)ResourceManager.GetObject("image_not_found"); }
        }
    }
}
