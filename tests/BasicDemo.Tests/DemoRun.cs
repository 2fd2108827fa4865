using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace BasicDemo.Tests
{
    /// <summary>
    /// Runs the built BasicDemo as a user does: a child process whose working directory holds the
    /// configuration, the stand-in's scene and Waybill/, with a key on its standard input. Its last
    /// Console.ReadKey throws there, since the input is not a console.
    /// </summary>
    public class DemoRun : IDisposable
    {
        public const string Config = @"<MvLogisticsSDK>
  <Camera Type=""AreaScan"" SerialNumber=""CAM-PRESENT"" />
  <Camera Type=""LineScan"" SerialNumber=""CAM-ABSENT"" />
</MvLogisticsSDK>";

        public readonly string Folder = Directory.CreateTempSubdirectory("BasicDemo.Tests").FullName;
        public string Output { get; private set; }

        public DemoRun Run(string input, string config, string scene)
        {
            Directory.CreateDirectory(Path.Combine(Folder, "Waybill"));
            if (config != null) File.WriteAllText(Path.Combine(Folder, "MvLogisticsSDK.xml"), config);
            File.WriteAllText(Path.Combine(Folder, "MvLogisticsScene.xml"), scene);
            ProcessStartInfo start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "BasicDemo.dll"))
            {
                WorkingDirectory = Folder,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using (Process process = Process.Start(start))
            {
                process.StandardInput.Write(input);
                process.StandardInput.Close();
                process.StandardError.ReadToEndAsync();
                Output = process.StandardOutput.ReadToEnd();
                Assert.True(process.WaitForExit(60000), "BasicDemo did not exit");
            }
            return this;
        }

        /// <summary>Asserts that the lines stand in the output in this order.</summary>
        public void AssertLines(params string[] lines)
        {
            int at = 0;
            foreach (string line in lines)
            {
                int found = Output.IndexOf(line, at, StringComparison.Ordinal);
                Assert.True(found >= 0, "Missing, or out of order: " + line + Environment.NewLine + Output);
                at = found + line.Length;
            }
        }

        public void Dispose()
        {
            Directory.Delete(Folder, true);
        }
    }
}
