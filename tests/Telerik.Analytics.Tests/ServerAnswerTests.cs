/*
 * Runs a Monitor against a TestServer that answers with a chosen status, then checks which packet
 * files are left in that app id's storage. Setup.Start returns only after the server has recorded
 * a request, so the Stop that follows runs after the answer has been given. Reusing an app id in a
 * later Monitor points it at the same storage, which is how the tests see what outlasts a session.
 */
using System.Linq;
using Telerik.Analytics.Logging;
using Telerik.Analytics.Storage;
using Xunit;

namespace Telerik.Analytics.Tests
{
    // How the monitor handles the server's answers and the packets it keeps in storage
    public class ServerAnswerTests
    {
        private static string[] StoredPackets(string appId)
        {
            var filesystem = new FileSystem();
            filesystem.Open(appId, new RichLogger(new NullLogger()));
            // Lock names are built from the packet's own name, so they also match "amp-*". They
            // are filtered out so that only packet files are counted.
            return filesystem.GetFiles("amp-*").Where(f => !LockFileNaming.IsLockName(f)).ToArray();
        }

        [Theory]
        [InlineData(202, "sent successfully")]
        [InlineData(400, "is invalid: test answer 400")]
        public void AcceptedOrBadRequest_RemovesTheStoredPacket(int status, string logged)
        {
            // The server's Warning header carries "test answer" and the status, and the logged
            // text is checked for it.
            using (var server = new TestServer { Status = status })
            {
                var logger = new TestLogger();
                var settings = Setup.Settings(server, logger);
                // Both a 202 and a 400 answer must leave no packet behind. A bad request is
                // dropped rather than kept for another try.
                Setup.Start(server, settings).Stop();

                Assert.Empty(StoredPackets(settings.AppId));
                Assert.Contains(logged, logger.All);
            }
        }

        [Fact]
        public void Forbidden_BlocksLaterSendsAndKeepsThePackets()
        {
            using (var server = new TestServer { Status = 403, RetryAfter = "3600" })
            {
                var logger = new TestLogger();
                var settings = Setup.Settings(server, logger);
                Setup.Start(server, settings).Stop();
                // Counts what the first session sent, so any later request would show up as a
                // difference.
                var count = server.Received.Length;
                Assert.Contains("rejected by server: test answer 403", logger.All);

                // the block outlasts the session
                var later = new Monitor();
                // This is not Setup.Start, because that waits for a request. During the block none
                // arrives, and the wait would time out after 15 seconds.
                later.Start(Setup.Settings(server, logger, settings.AppId));
                later.TrackException(new System.Exception("during the block"));
                later.Stop();

                // No new request reached the server, so the second session sent nothing while the
                // block lasted.
                Assert.Equal(count, server.Received.Length);
                Assert.NotEmpty(StoredPackets(settings.AppId));
            }
        }

        [Fact]
        public void PacketLeftByAnEarlierSession_IsSentAtTheNextStart()
        {
            using (var server = new TestServer { Status = 500 })
            {
                var logger = new TestLogger();
                var settings = Setup.Settings(server, logger);
                var earlier = Setup.Start(server, settings);
                earlier.TrackEvent("Earlier");
                earlier.Stop();
                Assert.Contains("could not be sent: 500", logger.All);
                Assert.NotEmpty(StoredPackets(settings.AppId));

                // Status is a field that Answer reads on each request, so the next answer becomes
                // 202.
                server.Status = 202;
                var later = new Monitor();
                later.Start(Setup.Settings(server, logger, settings.AppId));
                // Packets are parsed only when answered 202, so this waits for the stored
                // "Earlier" event to arrive in a recovered packet.
                server.WaitFor(p => p["events"].Any(e => (string)e["name"] == "Earlier"));
                later.Stop();

                Assert.Contains("Recovered session data sent successfully", logger.All);
                Assert.Empty(StoredPackets(settings.AppId));
            }
        }
    }
}
