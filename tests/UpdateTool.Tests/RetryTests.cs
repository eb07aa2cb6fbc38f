/*
 * Checks that the tool gives up with exit code 1 when it is pointed at a local listener that drops
 * every connection. The run must take a total time that only five attempts with growing waits can
 * produce, read from its "Crashed elapsed" line.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

namespace UpdateTool.Tests
{
    public class RetryTests
    {
        [Fact]
        public void LostConnectionsAreRetriedWithGrowingWaitsFiveAttemptsInAll()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // Accepting and closing each connection at once makes every attempt lose its
            // connection. The loop only ends when Stop makes the pending accept throw.
            Task.Run(async () =>
            {
                while (true)
                {
                    (await listener.AcceptTcpClientAsync()).Close();
                }
            });

            var run = new ToolRun("-s", $"Server=127.0.0.1,{((IPEndPoint)listener.LocalEndpoint).Port};User ID=sa;Password=x;Encrypt=False", "-c", "contacts");

            Assert.Equal(1, run.Exit());
            listener.Stop();
            // Waits of 1, 3, 7 and 15 seconds between five attempts; a sixth would add 31.
            var elapsed = TimeSpan.Parse(Regex.Match(run.Output, @"Crashed elapsed:\s+(\S+)").Groups[1].Value);
            Assert.InRange(elapsed.TotalSeconds, 26, 57);
        }
    }
}
