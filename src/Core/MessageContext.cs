namespace IntunePlugin
{
    /// <summary>
    /// Hands progress messages to the report message call back.
    /// </summary>
    public class MessageContext
    {
        private readonly ReportMessageCallBack _reportMessage;

        public MessageContext(ReportMessageCallBack reportMessage)
        {
            _reportMessage = reportMessage;
        }

        public void PostMessage(string message)
        {
            _reportMessage?.Invoke(message);
        }
    }
}
