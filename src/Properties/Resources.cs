using System.IO;

namespace TextbookGUI.Properties
{
    /// <summary>
    /// The plug-in's embedded resources.
    /// </summary>
    internal static class Resources
    {
        /// <summary>
        /// The bytes of the panel's icon. The art is missing: masks.ico is a blank placeholder.
        /// </summary>
        internal static byte[] masks
        {
            get
            {
                using (var stream = typeof(Resources).Assembly.GetManifestResourceStream("TextbookGUI.Properties.masks.ico"))
                using (var copy = new MemoryStream())
                {
                    stream.CopyTo(copy);
                    return copy.ToArray();
                }
            }
        }
    }
}
