/*
 * Implements IProcessInfoProcessStarter by passing the start info directly to Process.Start and
 * returning its result.
 */
using System.Diagnostics;

namespace CloudlessCam.Update;

internal sealed class SystemProcessInfoProcessStarter : IProcessInfoProcessStarter
{
    public Process Start(ProcessStartInfo startInfo)
    {
        return Process.Start(startInfo);
    }
}
