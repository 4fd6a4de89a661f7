namespace MixCommon
{
    /// <summary>
    /// Receives the text and bytes that the instruments send and receive, for logging.
    /// </summary>
    public interface IConsole
    {
        void Log(string text);
        void Log(byte b);
    }
}
