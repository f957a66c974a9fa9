// Part of the AWS stand-ins: runs a Debian command-line tool (tesseract, apertium) that does a
// stand-in client's work on this machine.
using System.Diagnostics;

namespace Amazon
{
    internal static class ExternalTool
    {
        internal static string Run(string fileName, string arguments, string input, out int exitCode, out string error)
        {
            var info = new ProcessStartInfo(fileName, arguments)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = System.Text.Encoding.UTF8,
            };
            using (var process = Process.Start(info))
            {
                var stdin = new System.IO.StreamWriter(process.StandardInput.BaseStream, new System.Text.UTF8Encoding(false));
                stdin.Write(input ?? "");
                stdin.Close();
                var errorTask = process.StandardError.ReadToEndAsync();
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                error = errorTask.Result;
                exitCode = process.ExitCode;
                return output;
            }
        }
    }
}
