using Microsoft.Graph;

namespace IntunePlugin.Lob
{
    /// <summary>
    /// Creates Application call back
    /// </summary>
    /// <param name="contentVersionId">The content version identifier.</param>
    /// <returns>The mobile LOB app.</returns>
    public delegate MobileLobApp CreateAppCallBack(string contentVersionId);
}
