using MelsaVel.Source.Windows;

namespace MelsaVel.Source.MCP
{
    /// <summary>
    /// The app's log, called as <c>MelsaVel.Notice/Info/Event</c>. Every line goes to the app's log
    /// file through <see cref="AppDelegate.LogFile"/>; an event is also reported as one.
    /// The class stands in namespace MelsaVel.Source.MCP, where its callers are (files of other
    /// namespaces name it by an alias), because the simple name MelsaVel otherwise binds the root
    /// namespace.
    /// </summary>
    public static class MelsaVel
    {
        public static void Notice(string message)
        {
            AppDelegate.LogFile("[Notice] " + message);
        }

        public static void Info(string message)
        {
            AppDelegate.LogFile("[Info] " + message);
        }

        public static void Event(string message)
        {
            AppDelegate.LogEvent(message, "mcp", "info");
        }
    }
}
