using System.Diagnostics;

namespace CloudlessCam.Update;

internal interface IProcessInfoProcessStarter
{
    Process Start(ProcessStartInfo startInfo);
}
