/*
 * Log levels ordered from Verbose up to Warning, and a listener that filters and writes messages.
 */
namespace APIUpdater.Framework.Log
{
    public enum LogLevel
    {
        Verbose,
        Info,
        Warning
    }

    public interface IAPIUpdaterListener
    {
        bool WillLog(LogLevel level);
        void Log(LogLevel level, string message);
    }
}
