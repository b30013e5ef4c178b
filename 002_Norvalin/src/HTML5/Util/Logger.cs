namespace Norvalin.HTML5.Util
{
    /// <summary>
    /// Writes to System.Diagnostics.Trace, so a program sees the log by adding a trace listener.
    /// </summary>
    public class Logger
    {
        public static void log(string message)
        {
            System.Diagnostics.Trace.WriteLine(message);
        }
    }
}
