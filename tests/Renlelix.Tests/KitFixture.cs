/*
 * Declares the record types Game and NewsItem and builds the state that every class in the Kit
 * collection shares. The constructor starts the server on a free loopback port and sets
 * RENLELIX_ENDPOINT and XDG_DATA_HOME before configuring the kit. It writes a preload database,
 * registers both subclasses, sets up the kit and blocks on one synchronisation, so tests start
 * from synchronised data. StartServer, UseEndpoint and Send let tests start other servers,
 * re-point the kit or reach the server without going through the kit.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json.Linq;
using Renlelix;
using Xunit;

namespace Renlelix.Tests
{
    /// <summary>
    /// Each attribute ties a property to a field of the channel, and GetProperty reads it by the C#
    /// name. QueryTests checks that Naam and game["naam"] give the same value.
    /// </summary>
    [NKClassName("spelfiches")]
    public class Game : NKObject
    {
        [NKFieldName("naam")]
        public string Naam
        {
            get { return GetProperty<string>("Naam"); }
        }

        [NKFieldName("type")]
        public string Type
        {
            get { return GetProperty<string>("Type"); }
        }

        [NKFieldName("leeftijd")]
        public string[] Leeftijd
        {
            get { return GetProperty<string[]>("Leeftijd"); }
        }

        [NKFieldName("tekening")]
        public NKFile Tekening
        {
            get { return GetProperty<NKFile>("Tekening"); }
        }
    }

    /// <summary>
    /// Has no properties of its own; the tests read its fields through Get and GetRelation.
    /// </summary>
    [NKClassName("nieuws")]
    public class NewsItem : NKObject
    {
    }

    /// <summary>
    /// One stand-in server and one kit for the whole run, configured as Spelfiches' App does,
    /// with a preload database beside the program and a fresh data folder.
    /// </summary>
    public class KitFixture : IDisposable
    {
        public const string PreloadName = "preload-test.sqlite";

        public KitFixture()
        {
            Server = StartServer(Path.Combine(AppContext.BaseDirectory, "data.json"));
            // Set before InitializeWithToken, which reads the endpoint.
            Environment.SetEnvironmentVariable("RENLELIX_ENDPOINT", Server.Endpoint);
            DataFolder = Path.Combine(Path.GetTempPath(), "renlelix-tests-" + Guid.NewGuid().ToString("N"));
            // On systems where LocalApplicationData follows XDG_DATA_HOME, this gives each run its
            // own empty folder under the temp path.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataFolder);

            string preload = Path.Combine(AppContext.BaseDirectory, PreloadName);
            // Deleting first means this run's file holds only the table created below; opening the
            // connection creates the file again.
            File.Delete(preload);
            using (var connection = new SQLiteConnection("Data Source=" + preload))
            {
                connection.Open();
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = "CREATE TABLE [PreloadMarker] ([note] VARCHAR)";
                    command.ExecuteNonQuery();
                }
            }

            RenlelixKit.RegisterSubclass<Game>();
            RenlelixKit.RegisterSubclass<NewsItem>();
            RenlelixKit.PreloadDatabaseWith(PreloadName);
            RenlelixKit.InitializeWithToken("test-token");
            RenlelixKit.ApplicationWithChannels(true);
            RenlelixKit.SynchronizeConfigurationFor("spelfiches", "nieuws");
            RenlelixKit.ApplicationWithOfflineAccessTo("spelfiches", "nieuws");

            // A constructor cannot await, so this blocks until the first sync ends and keeps its
            // result.
            FirstSyncChanged = RenlelixKit.SynchronizeAsync().GetAwaiter().GetResult();
        }

        public RenlelixServer.Server Server { get; private set; }

        public string DataFolder { get; private set; }

        public bool FirstSyncChanged { get; private set; }

        public static RenlelixServer.Server StartServer(string dataFile)
        {
            var server = new RenlelixServer.Server(dataFile, FreePort());
            server.Start();
            return server;
        }

        public static int FreePort()
        {
            // Binding to port 0 makes the system choose a free port. Stopping the probe releases
            // that port for the server to bind.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>
        /// Points the kit at another server, as InitializeWithToken reads the endpoint.
        /// </summary>
        public static void UseEndpoint(string endpoint)
        {
            Environment.SetEnvironmentVariable("RENLELIX_ENDPOINT", endpoint);
            RenlelixKit.InitializeWithToken("test-token");
        }

        /// <summary>
        /// Sends a request straight to the server, past the kit, as another client would.
        /// </summary>
        public JToken Send(HttpMethod method, string path, JObject body = null)
        {
            using (var client = new HttpClient())
            {
                var request = new HttpRequestMessage(method, Server.Endpoint + path);
                // Without this header the server answers 401.
                request.Headers.Add("X-Renlelix-Key", "test-token");
                if (body != null)
                {
                    request.Content = new StringContent(body.ToString(), Encoding.UTF8, "application/json");
                }
                // Blocks on the results. An empty body, such as the 204 the server sends for a
                // DELETE, gives null instead of a parse error.
                string text = client.SendAsync(request).Result.Content.ReadAsStringAsync().Result;
                return string.IsNullOrEmpty(text) ? null : JToken.Parse(text);
            }
        }

        public void Dispose()
        {
            // Closing the listener makes the server's pending GetContext throw, which ends its
            // listening thread.
            Server.Dispose();
        }
    }

    /// <summary>
    /// xUnit builds one KitFixture for all classes marked Collection("Kit") and runs those classes
    /// one after another, not in parallel.
    /// </summary>
    [CollectionDefinition("Kit")]
    public class KitCollection : ICollectionFixture<KitFixture>
    {
    }
}
