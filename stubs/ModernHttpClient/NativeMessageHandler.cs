// Stand-in for ModernHttpClient's NativeMessageHandler, which is not served here: on the phone it
// hands requests to the platform's own HTTP stack; here .NET's HttpClientHandler does the work.
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace ModernHttpClient
{
    public class NativeMessageHandler : HttpClientHandler
    {
        static int _pending;

        /// <summary>
        /// How many requests are under way in this process (the example waits for none).
        /// </summary>
        public static int Pending
        {
            get { return Volatile.Read(ref _pending); }
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Interlocked.Increment(ref _pending);
            try
            {
                return await base.SendAsync(request, cancellationToken);
            }
            finally
            {
                Interlocked.Decrement(ref _pending);
            }
        }
    }
}
