namespace IntunePlugin
{
    /// <summary>
    /// Result of publishing an application: the id of the application in Intune, or the error.
    /// </summary>
    public class PublishAppResponse : Response
    {
        public string AppId { get; private set; }

        public static PublishAppResponse SuccessResponse(string appId)
        {
            return new PublishAppResponse { Success = true, AppId = appId };
        }

        public static PublishAppResponse ErrorResponse(string errorMessage)
        {
            return new PublishAppResponse { Success = false, ErrorMessage = errorMessage };
        }
    }
}
