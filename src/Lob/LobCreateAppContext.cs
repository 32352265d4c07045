using IntunePlugin.Lob.Intunewin.Extractor;

namespace IntunePlugin.Lob
{
    /// <summary>
    /// What publishing the content of a created application needs.
    /// </summary>
    public class LobCreateAppContext
    {
        /// <summary>
        /// Supplies the .intunewin path, the extraction folder and the encryption info used by the
        /// upload and commit steps.
        /// </summary>
        public IntuneWinPackage IntuneWinPackageInfo { get; set; }

        /// <summary>
        /// Null or empty skips category handling.
        /// </summary>
        public string AppCategory { get; set; }

        /// <summary>
        /// Called with the content version id to build the app update body.
        /// </summary>
        public CreateAppCallBack CreateAppFunc { get; set; }
    }
}
