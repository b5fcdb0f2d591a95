// Stand-in for SimHub (the host program): its log. SimHub can't be had here, so log lines go to
// System.Diagnostics.Trace.
namespace SimHub.Logging
{
    public static class Current
    {
        public static void Info(string message)
        {
            System.Diagnostics.Trace.WriteLine(message);
        }
    }
}
