// Stand-in for what an Android phone gives Xamarin.Forms (Forms.Init on the phone sets this up):
// main-thread calls, a ticker, sizes, the app's assemblies, opening a web address (printed as
// "open ADDRESS"), and the system resources. There is no screen: nothing is drawn.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace AndroidDevice
{
    public class PlatformServices : IPlatformServices
    {
        static readonly BlockingCollection<Action> _mainQueue = new BlockingCollection<Action>();
        static Thread _mainThread;

        /// <summary>
        /// Makes the calling thread the main thread and hands Xamarin.Forms this device.
        /// </summary>
        public static void Init()
        {
            _mainThread = Thread.CurrentThread;
            SynchronizationContext.SetSynchronizationContext(new MainThreadContext());
            Device.PlatformServices = new PlatformServices();
            DependencyService.Register<ISystemResourcesProvider, SystemResourcesProvider>();
            DependencyService.Register<Spelfiches.Interfaces.ISoundService, SoundService>();
            DependencyService.Register<Spelfiches.Interfaces.IAnalytics, Analytics>();
        }

        /// <summary>
        /// Runs the next action queued for the main thread, waiting at most timeout for one.
        /// </summary>
        public static bool RunNext(TimeSpan timeout)
        {
            Action action;
            if (!_mainQueue.TryTake(out action, timeout))
            {
                return false;
            }
            action();
            return true;
        }

        public bool IsInvokeRequired
        {
            get { return Thread.CurrentThread != _mainThread; }
        }

        /// <summary>
        /// Always Light in this stub, whereas on a phone the theme follows the system setting.
        /// </summary>
        public OSAppTheme RequestedTheme
        {
            get { return OSAppTheme.Light; }
        }

        public string RuntimePlatform
        {
            get { return Device.Android; }
        }

        /// <summary>
        /// Actions only queue here and run when something calls RunNext, unlike Android, whose main
        /// looper runs posted work by itself.
        /// </summary>
        public void BeginInvokeOnMainThread(Action action)
        {
            _mainQueue.Add(action);
        }

        public Ticker CreateTicker()
        {
            return new StandInTicker();
        }

        public Assembly[] GetAssemblies()
        {
            return AppDomain.CurrentDomain.GetAssemblies();
        }

        public string GetHash(string input)
        {
            return GetMD5Hash(input);
        }

        public string GetMD5Hash(string input)
        {
            var hash = MD5.HashData(Encoding.UTF8.GetBytes(input));
            return BitConverter.ToString(hash).Replace("-", string.Empty).ToLowerInvariant();
        }

        /// <summary>
        /// Fixed sizes in this stub that ignore targetElementType and useOldSizes, which Android
        /// takes into account.
        /// </summary>
        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
        {
            switch (size)
            {
                case NamedSize.Micro:
                    return 10;
                case NamedSize.Small:
                    return 12;
                case NamedSize.Medium:
                    return 16;
                case NamedSize.Large:
                    return 20;
                default:
                    return 14;
            }
        }

        public Color GetNamedColor(string name)
        {
            return Color.Default;
        }

        public async Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken)
        {
            using (var client = new HttpClient())
            {
                return new MemoryStream(await client.GetByteArrayAsync(uri, cancellationToken));
            }
        }

        public IIsolatedStorageFile GetUserStoreForApplication()
        {
            return new IsolatedStorage();
        }

        /// <summary>
        /// Only prints the address in this stub; on a phone the address is handed to the system to
        /// open.
        /// </summary>
        public void OpenUriAction(Uri uri)
        {
            Console.WriteLine("open " + uri.OriginalString);
        }

        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            Timer timer = null;
            timer = new Timer(_ => BeginInvokeOnMainThread(() => {
                if (!callback())
                {
                    timer.Dispose();
                }
            }), null, interval, interval);
        }

        public void QuitApplication()
        {
        }

        /// <summary>
        /// Native views have no size of their own here: a line of text.
        /// </summary>
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint)
        {
            return new SizeRequest(new Size(Math.Min(widthConstraint, 100), 20));
        }

        class MainThreadContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state)
            {
                _mainQueue.Add(() => d(state));
            }

            public override SynchronizationContext CreateCopy()
            {
                return this;
            }
        }

        /// <summary>
        /// There is no display to pace animations: with SystemEnabled false they end at once.
        /// </summary>
        class StandInTicker : Ticker
        {
            public override bool SystemEnabled
            {
                get { return false; }
            }

            protected override void EnableTimer()
            {
            }

            protected override void DisableTimer()
            {
            }
        }

        /// <summary>
        /// The app's own storage (Forms keeps downloaded images there): a folder in the app's
        /// data folder.
        /// </summary>
        class IsolatedStorage : IIsolatedStorageFile
        {
            static string Root
            {
                get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "isolated"); }
            }

            public Task CreateDirectoryAsync(string path)
            {
                Directory.CreateDirectory(Path.Combine(Root, path));
                return Task.CompletedTask;
            }

            public Task<bool> GetDirectoryExistsAsync(string path)
            {
                return Task.FromResult(Directory.Exists(Path.Combine(Root, path)));
            }

            public Task<bool> GetFileExistsAsync(string path)
            {
                return Task.FromResult(File.Exists(Path.Combine(Root, path)));
            }

            public Task<DateTimeOffset> GetLastWriteTimeAsync(string path)
            {
                return Task.FromResult(new DateTimeOffset(File.GetLastWriteTimeUtc(Path.Combine(Root, path))));
            }

            public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access)
            {
                return Task.FromResult<Stream>(new FileStream(Path.Combine(Root, path), mode, access));
            }

            public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access, FileShare share)
            {
                return Task.FromResult<Stream>(new FileStream(Path.Combine(Root, path), mode, access, share));
            }
        }

        class SystemResourcesProvider : ISystemResourcesProvider
        {
            public IResourceDictionary GetSystemResources()
            {
                // Empty in this stub, so none of the system styles a phone provides are defined.
                return new ResourceDictionary();
            }
        }
    }
}
