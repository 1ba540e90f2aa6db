using psacommon;

namespace psadumpschema
{
    /// <summary>
    /// Holds one Composer installation's root; path stays null until assigned.
    /// </summary>
    public class ComposerInstance
    {
        /// <summary>
        /// Path to the root of Composer
        /// </summary>
        [PSAXml]
        public string path = null;
    }
}
