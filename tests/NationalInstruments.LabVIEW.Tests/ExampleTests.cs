/*
 * Runs the example host program under mono in a separate process and checks its combined output
 * for three command lines. They list an assembly's classes, call String.Concat, and name an
 * unknown type.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace NationalInstruments.LabVIEW.Tests
{
    public class ExampleTests
    {
        private static string Run(string arguments)
        {
            // Finds the example's build folder by swapping the test project's path segment for the
            // example's inside this assembly's base directory.
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory.Replace("tests/NationalInstruments.LabVIEW.Tests", "examples/LabVIEWHost"), "LabVIEWHost.exe");
            ProcessStartInfo start = new ProcessStartInfo("mono", exe + " " + arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (Process host = Process.Start(start))
            {
                // Reads standard output to its end, then standard error, so the result is the two
                // joined, not interleaved.
                string output = host.StandardOutput.ReadToEnd() + host.StandardError.ReadToEnd();
                host.WaitForExit();
                return output;
            }
        }

        [Fact]
        public void TheExampleHostBrowsesAndCallsThroughTheTable()
        {
            Assert.Contains("  System.Xml.XmlDocument\n", Run("System.Xml"));
            Assert.Equal("ab\n", Run("mscorlib System.String Concat a b"));
            Assert.Equal("error 4\n", Run("mscorlib No.Such.Type"));
        }
    }
}
