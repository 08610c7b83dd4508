/*
 * Runs a second game as a server process and checks that an item tag rule edited in either game
 * reaches the other. On the server side this is seen in its world file, and on the client side
 * through ResolveTags.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace StorageNetwork.Tests
{
    /// <summary>Item tags across two games: this test's game joins a server that another host process runs.</summary>
    public class SyncTests
    {
        [Fact]
        public void AClientsItemTagEditReachesTheServersFileAndTheServersEditReachesTheClient()
        {
            // Binding to port 0 lets the system pick a free port, which is released again for the
            // server to take.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            string folder = Path.Combine(Path.GetTempPath(), "sn-valheim-server-" + port);
            Directory.CreateDirectory(folder);
            // The server runs this same assembly with the port as its argument. Its working folder
            // holds its own BepInEx config, which is where the world file is looked for.
            var server = Process.Start(new ProcessStartInfo(System.Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
            {
                ArgumentList = { typeof(Program).Assembly.Location, port.ToString() },
                WorkingDirectory = folder,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            });
            try
            {
                // Waits for the ready line, then drains the rest of the output so a full pipe
                // cannot block the server.
                while (!server.StandardOutput.ReadLine().StartsWith("accepting clients")) { }
                server.StandardOutput.BaseStream.CopyToAsync(Stream.Null);
                Program.Start(StartupTests.ConfigPath, port);
                string file = Path.Combine(folder, "BepInEx", "config", "StorageNetwork", "worlds", "Midgard.itemtags.txt");
                Program.Run("frames 10");
                foreach (string l in new[] { "open c", "click Input", "click Item tags", "type Wood", "click Wood", "field 1", "type Special", "click Save" })
                    Program.Run(l);
                // Polls for up to 300 single frames until the client's rule shows up in the
                // server's file.
                for (int i = 0; i < 300 && !(File.Exists(file) && File.ReadAllText(file).Contains("Wood=Special")); i++) Program.Run("frames 1");
                Assert.Contains("Wood=Special", File.ReadAllLines(file));

                // The same editing steps are sent as the server's input, this time for Stone, and
                // the client polls until the rule arrives.
                server.StandardInput.WriteLine("open c\nclick Input\nclick Item tags\ntype Stone\nclick Stone\nfield 1\ntype Heavy\nclick Save");
                server.StandardInput.Flush();
                for (int i = 0; i < 300 && SortService.ResolveTags("Stone").User == null; i++) Program.Run("frames 1");
                Assert.Equal(new[] { "Heavy" }, SortService.ResolveTags("Stone").User);
                Assert.Equal(new[] { "Special" }, SortService.ResolveTags("Wood").User);
            }
            finally
            {
                // Restarts the local game without a server so the later tests run alone.
                server.Kill();
                server.WaitForExit();
                Program.Start(StartupTests.ConfigPath);
            }
        }
    }
}
