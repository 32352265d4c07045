namespace IntunePlugin
{
    /// <summary>
    /// Reports Message with call back
    /// </summary>
    /// <param name="message">The message.</param>
    public delegate void ReportMessageCallBack(string message);
}
