// Stand-in for BralaNex.Diagnostics.ExTrace, a tracing library that no package registry serves:
// only the member the program calls, writing through System.Diagnostics.Trace.
using System.Diagnostics;

namespace BralaNex.Diagnostics
{
    public static class ExTrace
    {
        public static void WriteLineIf(bool condition, string message)
        {
            Trace.WriteLineIf(condition, message);
        }
    }
}
