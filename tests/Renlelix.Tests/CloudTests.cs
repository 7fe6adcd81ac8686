using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Renlelix;
using Xunit;

namespace Renlelix.Tests
{
    [Collection("Kit")]
    public class CloudTests
    {
        readonly KitFixture _kit;

        public CloudTests(KitFixture kit)
        {
            _kit = kit;
        }

        [Fact]
        public async Task LikeAndUnlikeGiveTheNewCount()
        {
            // Read through Server.Entry, past the kit, so the starting count is the server's
            // stored value.
            int likes = (int)_kit.Server.Entry("spelfiches", "f005")["likes"];
            var parameters = new Dictionary<string, object> { { "id", "f005" } };

            // The server adds one and returns the new count. The unlike that follows takes it off
            // again, so f005 ends where it began for other tests.
            Assert.Equal(likes + 1, await NKCloud.InvokeFunctionAsync<int>("like", parameters));
            Assert.Equal(likes, await NKCloud.InvokeFunctionAsync<int>("unlike", parameters));
        }

        [Fact]
        public async Task ServerErrorsBecomeNKExceptions()
        {
            // The server answers 401 to any request whose X-Renlelix-Key header is missing or
            // empty.
            var withoutKey = new NKHttpConnection(null, null);
            var unauthorized = await Assert.ThrowsAsync<NKException>(() => withoutKey.GetAsync(NKHttpEndpoints.Channels()));
            Assert.Equal(NKException.ErrorCode.NotAuthorized, unauthorized.Code);

            // The server answers 422 when a field marked required in the channel's customizations
            // is absent, null or empty.
            var invalid = await Assert.ThrowsAsync<NKException>(() => new Game().SaveAsync());
            Assert.Equal(NKException.ErrorCode.ValidationFailed, invalid.Code);

            // No channel with the slug nothing exists in the server's data.
            var missing = await Assert.ThrowsAsync<NKException>(() => new NKQuery<NKObject>("nothing").UseCloudDataStore().FindAsync());
            Assert.Equal(NKException.ErrorCode.InternalServerError, missing.Code);

            // A server that never answers: cancelling the request ends it at once.
            var silent = new TcpListener(IPAddress.Loopback, 0);
            // Port 0 lets the system pick a free port. Nothing accepts or answers the connection,
            // so only the token can end the request.
            silent.Start();
            try
            {
                var cancel = new CancellationTokenSource(TimeSpan.FromMilliseconds(200));
                var clock = Stopwatch.StartNew();
                string url = string.Format("http://127.0.0.1:{0}/channels", ((IPEndPoint)silent.LocalEndpoint).Port);
                await Assert.ThrowsAnyAsync<OperationCanceledException>(() => NKHttpConnection.SharedManager.GetAsync(url, cancel.Token));
                // The bound is far above the 200 ms token, so this fails only if the request
                // ignores the cancellation.
                Assert.True(clock.Elapsed < TimeSpan.FromSeconds(10));
            }
            finally
            {
                silent.Stop();
            }
        }
    }
}
