using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Spelfiches.Tests
{
    /// <summary>
    /// A phone of its own for one test: a stand-in server and a data folder, and the example
    /// program started on them as a user would, fed commands on standard input.
    /// </summary>
    public class Phone : IDisposable
    {
        public Phone()
        {
            Server = new RenlelixServer.Server(Path.Combine(AppContext.BaseDirectory, "data.json"), FreePort());
            Server.Start();
            Endpoint = Server.Endpoint;
            DataFolder = Path.Combine(Path.GetTempPath(), "spelfiches-tests-" + Guid.NewGuid().ToString("N"));
        }

        public RenlelixServer.Server Server { get; private set; }

        /// <summary>
        /// The address the app is started against, the phone's server unless set otherwise.
        /// </summary>
        public string Endpoint { get; set; }

        /// <summary>
        /// An address on this machine where nothing listens, as for a phone without network.
        /// </summary>
        public static string Offline()
        {
            return string.Format("http://127.0.0.1:{0}/", FreePort());
        }

        static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public string DataFolder { get; private set; }

        /// <summary>
        /// Starts the app, gives it the commands and returns what it printed.
        /// </summary>
        public string Run(params string[] commands)
        {
            var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "Spelfiches.Example.dll"))
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false
            };
            start.Environment["XDG_DATA_HOME"] = DataFolder;
            start.Environment["RENLELIX_ENDPOINT"] = Endpoint;
            using (var process = Process.Start(start))
            {
                process.ErrorDataReceived += (sender, e) => { };
                process.BeginErrorReadLine();
                foreach (var command in commands)
                {
                    process.StandardInput.WriteLine(command);
                }
                process.StandardInput.Close();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        /// <summary>
        /// The screens printed, one text each, the start screen first.
        /// </summary>
        public static string[] Screens(string output)
        {
            return output.Split(new[] { "--\n" }, StringSplitOptions.None);
        }

        public JObject Setting()
        {
            return JObject.Parse(File.ReadAllText(Path.Combine(DataFolder, "settings.json")));
        }

        /// <summary>
        /// A value of a game as the app's local store holds it.
        /// </summary>
        public object Stored(string id, string field)
        {
            using (var connection = new SQLiteConnection("Data Source=" + Path.Combine(DataFolder, "renlelix.sqlite")))
            {
                connection.Open();
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = string.Format("SELECT [{0}] FROM [NKSpelfiches] WHERE [objectId] = @id", field);
                    command.Parameters.AddWithValue("@id", id);
                    return command.ExecuteScalar();
                }
            }
        }

        public void Send(HttpMethod method, string path, JObject body)
        {
            using (var client = new HttpClient())
            {
                var request = new HttpRequestMessage(method, Server.Endpoint + path);
                request.Headers.Add("X-Renlelix-Key", "test-token");
                request.Content = new StringContent(body.ToString(), Encoding.UTF8, "application/json");
                client.SendAsync(request).Result.EnsureSuccessStatusCode();
            }
        }

        public void Dispose()
        {
            Server.Dispose();
        }
    }
}
