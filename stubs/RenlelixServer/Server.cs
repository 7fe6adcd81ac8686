// Stand-in for the Renlelix API, which cannot be had here. It serves, on 127.0.0.1, the channels'
// configuration, their entries (paged, filtered, created, updated and deleted), the deleted
// entries and the cloud functions like and unlike, on data it loads from a JSON file and keeps in
// memory.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RenlelixServer
{
    public class Server : IDisposable
    {
        const int DefaultPerPage = 25;

        readonly HttpListener _listener = new HttpListener();
        readonly JArray _channels;
        readonly List<JObject> _deleted = new List<JObject>();
        readonly object _lock = new object();
        int _nextId;

        public Server(string dataFile, int port)
        {
            _channels = (JArray)Parse(File.ReadAllText(dataFile))["channels"];
            Endpoint = string.Format("http://127.0.0.1:{0}/", port);
            _listener.Prefixes.Add(Endpoint);
        }

        public string Endpoint { get; private set; }

        public void Start()
        {
            _listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        /// <summary>
        /// The stored form of an entry, as the data file holds it: option keys for selects, ids for
        /// references, file names for files.
        /// </summary>
        public JObject Entry(string slug, string id)
        {
            lock (_lock)
            {
                return (JObject)Entries(Channel(slug)).FirstOrDefault(e => (string)e["id"] == id)?.DeepClone();
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }

        void Listen()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                ThreadPool.QueueUserWorkItem(_ => Handle(context));
            }
        }

        void Handle(HttpListenerContext context)
        {
            int status = 200;
            JToken body;
            try
            {
                lock (_lock)
                {
                    body = Route(context.Request, context.Response, ref status);
                }
            }
            catch (Exception e)
            {
                status = 500;
                body = new JObject { { "error", e.Message } };
            }
            var response = context.Response;
            response.StatusCode = status;
            response.ContentType = "application/json";
            byte[] bytes = Encoding.UTF8.GetBytes(body == null ? string.Empty : body.ToString(Formatting.None));
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }

        JToken Route(HttpListenerRequest request, HttpListenerResponse response, ref int status)
        {
            if (string.IsNullOrEmpty(request.Headers["X-Renlelix-Key"]))
            {
                status = 401;
                return new JObject { { "error", "missing X-Renlelix-Key" } };
            }
            string[] path = request.Url.AbsolutePath.Trim('/').Split('/');
            string verb = request.HttpMethod;
            JObject data = ReadBody(request);

            if (verb == "GET" && path.Length == 1 && path[0] == "channels")
            {
                return GetChannels(request.QueryString["slug.in"]);
            }
            if (verb == "POST" && path.Length == 2 && path[0] == "functions")
            {
                return InvokeFunction(path[1], data, ref status);
            }
            if (path.Length < 3 || path[0] != "channels" || Channel(path[1]) == null)
            {
                status = 404;
                return new JObject { { "error", "not found" } };
            }
            JObject channel = Channel(path[1]);
            if (verb == "GET" && path.Length == 3 && path[2] == "deleted_entries")
            {
                DateTimeOffset since = ParseTime(request.QueryString["deleted_at.gte"] ?? "0001-01-01T00:00:00Z");
                return new JArray(_deleted.Where(d => (string)d["type"] == path[1] && ParseTime((string)d["deleted_at"]) >= since)
                    .Select(d => new JObject { { "type", d["type"] }, { "id", d["id"] } }));
            }
            if (path[2] != "entries")
            {
                status = 404;
                return new JObject { { "error", "not found" } };
            }
            if (verb == "GET" && path.Length == 3)
            {
                return GetEntries(channel, request, response);
            }
            if (verb == "POST" && path.Length == 3)
            {
                return CreateEntry(channel, data, ref status);
            }
            JObject entry = (JObject)Entries(channel).FirstOrDefault(e => path.Length == 4 && (string)e["id"] == path[3]);
            if (entry == null)
            {
                status = 404;
                return new JObject { { "error", "no such entry" } };
            }
            if (verb == "PUT")
            {
                Apply(channel, entry, data);
                return Render(channel, entry, request);
            }
            if (verb == "DELETE")
            {
                Entries(channel).Remove(entry);
                _deleted.Add(new JObject { { "type", channel["slug"] }, { "id", entry["id"] }, { "deleted_at", Now() } });
                status = 204;
                return null;
            }
            status = 405;
            return new JObject { { "error", "method not allowed" } };
        }

        JArray GetChannels(string slugs)
        {
            var wanted = slugs == null ? null : slugs.Split(',');
            return new JArray(_channels.Cast<JObject>()
                .Where(c => wanted == null || wanted.Contains((string)c["slug"]))
                .Select(c => new JObject { { "id", c["id"] }, { "slug", c["slug"] }, { "customizations", c["customizations"] } }));
        }

        JArray GetEntries(JObject channel, HttpListenerRequest request, HttpListenerResponse response)
        {
            var query = request.QueryString;
            IEnumerable<JObject> entries = Entries(channel).Cast<JObject>();
            foreach (string key in query.AllKeys.Where(k => k != null && k != "per_page" && k != "page"))
            {
                string value = query[key];
                int dot = key.LastIndexOf('.');
                string field = dot < 0 ? key : key.Substring(0, dot);
                string op = dot < 0 ? "eq" : key.Substring(dot + 1);
                entries = entries.Where(e => Matches(e[field], op, value)).ToList();
            }
            int perPage = query["per_page"] != null ? int.Parse(query["per_page"]) : DefaultPerPage;
            int page = query["page"] != null ? int.Parse(query["page"]) : 1;
            var all = entries.ToList();
            if (page * perPage < all.Count)
            {
                var next = System.Web.HttpUtility.ParseQueryString(request.Url.Query);
                next["page"] = (page + 1).ToString(CultureInfo.InvariantCulture);
                var link = new UriBuilder(request.Url) { Query = next.ToString() };
                response.AddHeader("Link", string.Format("<{0}>; rel=\"next\"", link.Uri.AbsoluteUri));
            }
            return new JArray(all.Skip((page - 1) * perPage).Take(perPage).Select(e => Render(channel, e, request)));
        }

        static bool Matches(JToken stored, string op, string value)
        {
            switch (op)
            {
                case "gte":
                    return stored != null && ParseTime((string)stored) >= ParseTime(value);
                case "in":
                    return stored != null && value.Split(',').Contains(Text(stored));
                case "contains":
                    if (stored is JArray)
                    {
                        return stored.Any(t => (string)t == value);
                    }
                    return stored != null && Text(stored).IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0;
                default:
                    return stored != null && string.Equals(Text(stored), value, StringComparison.OrdinalIgnoreCase);
            }
        }

        JToken CreateEntry(JObject channel, JObject data, ref int status)
        {
            foreach (JObject field in channel["customizations"])
            {
                JToken value = data[(string)field["name"]];
                if ((bool)field["required"] && (value == null || value.Type == JTokenType.Null || (string)value == string.Empty))
                {
                    status = 422;
                    return new JObject { { "error", string.Format("{0} is required", field["name"]) } };
                }
            }
            string now = Now();
            var entry = new JObject { { "id", string.Format("{0:x8}{1:x16}", Environment.TickCount, Interlocked.Increment(ref _nextId)) }, { "created_at", now } };
            Apply(channel, entry, data);
            Entries(channel).Add(entry);
            status = 201;
            return Render(channel, entry, null);
        }

        /// <summary>
        /// Writes the fields that a create or update sends into the stored entry: an increment
        /// adds to the number, a reference keeps its id, a file its name, a removed file nothing.
        /// </summary>
        void Apply(JObject channel, JObject entry, JObject data)
        {
            foreach (JObject field in channel["customizations"])
            {
                string name = (string)field["name"];
                JToken value = data[name];
                if (value == null)
                {
                    continue;
                }
                if (value is JObject && (string)value["__op"] == "Increment")
                {
                    entry[name] = ((int?)entry[name] ?? 0) + (int)value["amount"];
                }
                else if (value is JObject && (string)value["__type"] == "Reference")
                {
                    entry[name] = value["id"];
                }
                else if (value is JObject && (string)value["__type"] == "File")
                {
                    entry[name] = value["remove"] != null ? null : value["name"];
                }
                else
                {
                    entry[name] = value;
                }
            }
            entry["updated_at"] = Now();
        }

        JToken InvokeFunction(string name, JObject data, ref int status)
        {
            JObject channel = Channel("spelfiches");
            JObject entry = Entries(channel).Cast<JObject>().FirstOrDefault(e => (string)e["id"] == (string)data["id"]);
            if (entry == null || (name != "like" && name != "unlike"))
            {
                status = 404;
                return new JObject { { "error", "no such function or entry" } };
            }
            int likes = ((int?)entry["likes"] ?? 0) + (name == "like" ? 1 : -1);
            entry["likes"] = likes;
            entry["updated_at"] = Now();
            return new JValue(likes);
        }

        /// <summary>
        /// An entry in the JSON shapes that the kit reads: Select, MultiSelect, File, Reference
        /// and Relation objects for those fields.
        /// </summary>
        JObject Render(JObject channel, JObject entry, HttpListenerRequest request)
        {
            var json = new JObject { { "id", entry["id"] }, { "created_at", entry["created_at"] }, { "updated_at", entry["updated_at"] } };
            foreach (JObject field in channel["customizations"])
            {
                string name = (string)field["name"];
                JToken value = entry[name];
                if (value == null || value.Type == JTokenType.Null)
                {
                    json[name] = null;
                    continue;
                }
                switch ((string)field["type"])
                {
                    case "select":
                    case "radios":
                        json[name] = new JObject { { "__type", "Select" }, { "id", value }, { "value", Label(field, (string)value) } };
                        break;
                    case "checkboxes":
                        json[name] = new JObject {
                            { "__type", "MultiSelect" },
                            { "ids", value },
                            { "values", new JArray(value.Select(id => Label(field, (string)id))) } };
                        break;
                    case "file":
                        json[name] = new JObject { { "__type", "File" }, { "name", value }, { "url", Endpoint + "files/" + value } };
                        break;
                    case "has_one":
                        json[name] = new JObject { { "__type", "Reference" }, { "className", field["reference"] }, { "id", value } };
                        break;
                    case "has_many":
                        json[name] = new JObject {
                            { "__type", "Relation" },
                            { "className", field["reference"] },
                            { "objects", new JArray(value.Select(id => new JObject { { "id", id } })) } };
                        break;
                    default:
                        json[name] = value;
                        break;
                }
            }
            return json;
        }

        static string Label(JObject field, string key)
        {
            return (string)field["options"].FirstOrDefault(o => (string)o["key"] == key)?["label"];
        }

        JObject Channel(string slug)
        {
            return _channels.Cast<JObject>().FirstOrDefault(c => (string)c["slug"] == slug);
        }

        static JArray Entries(JObject channel)
        {
            return (JArray)channel["entries"];
        }

        static JObject ReadBody(HttpListenerRequest request)
        {
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
            {
                string text = reader.ReadToEnd();
                return string.IsNullOrWhiteSpace(text) ? new JObject() : Parse(text);
            }
        }

        /// <summary>
        /// Keeps dates as the text they were written in.
        /// </summary>
        static JObject Parse(string text)
        {
            using (var reader = new JsonTextReader(new StringReader(text)) { DateParseHandling = DateParseHandling.None })
            {
                return JObject.Load(reader);
            }
        }

        static string Text(JToken token)
        {
            return token.Type == JTokenType.String ? (string)token : token.ToString(Formatting.None);
        }

        static string Now()
        {
            return DateTimeOffset.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
        }

        static DateTimeOffset ParseTime(string value)
        {
            return DateTimeOffset.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal);
        }
    }
}
