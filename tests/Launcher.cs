using System.Diagnostics;
using System.IO;

namespace MuLauncher.Tests
{
    /// <summary>The launcher run as the README starts it: stubs/start, with extra environment.</summary>
    public static class Launcher
    {
        public static Process Start(string args, string exe = null, bool input = false)
        {
            var info = new ProcessStartInfo(Path.Combine(Repository.Top, "stubs", "start"), args)
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardInput = input,
            };
            if (exe != null) info.EnvironmentVariables["MULAUNCHER"] = exe;
            return Process.Start(info);
        }
    }
}
