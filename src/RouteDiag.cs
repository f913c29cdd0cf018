using System.Diagnostics;

namespace NewDescents
{
    /// <summary>
    /// Without ROUTE_DIAG the callers' message arguments are not evaluated either.
    /// </summary>
    internal static class RouteDiag
    {
        // Compiled out entirely unless the define is set.
        [Conditional("ROUTE_DIAG")]
        internal static void Log(string message)
        {
            Plugin.Logger.LogInfo("[RouteDiag] " + message);
        }
    }
}
