// Part of the Apple framework stand-ins: runs the command-line tools they hand work to (pdfinfo, pdftoppm, tesseract).
using System.Diagnostics;

namespace Foundation
{
    internal static class Tools
    {
        /// <summary>Runs a tool to the end; returns its exit code, standard output and standard error.</summary>
        public static (int Code, string Out, string Err) Run(string file, params string[] args)
        {
            var info = new ProcessStartInfo(file) { RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var a in args)
                info.ArgumentList.Add(a);
            using var process = Process.Start(info)!;
            var err = process.StandardError.ReadToEndAsync();
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, output, err.Result);
        }
    }
}
