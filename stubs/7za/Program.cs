/*
 * Stand-in for the 7-Zip console (7za.exe / 7za32.exe) that ships beside BVE Navi.exe. It hands
 * its arguments on to the system's 7za (Debian's p7zip-full) and returns its exit code; standard
 * input, output and error pass straight through, so Package.Run works unchanged.
 */
using System.Diagnostics;
using System.Linq;

static class Program
{
    static int Main(string[] args)
    {
        // Each argument is quoted again, with backslashes and quotes escaped, so names such as
        // "-i!Train\vehicle.txt" reach 7za as they were given.
        string line = string.Join(" ", args.Select(a => "\"" + a.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\""));
        using (var process = Process.Start(new ProcessStartInfo("7za", line) { UseShellExecute = false }))
        {
            process.WaitForExit();
            return process.ExitCode;
        }
    }
}
