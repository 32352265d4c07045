namespace IntunePlugin
{
    /// <summary>
    /// Result of a plug-in operation.
    /// </summary>
    public class Response
    {
        public bool Success { get; set; }

        public string ErrorMessage { get; set; }
    }
}
