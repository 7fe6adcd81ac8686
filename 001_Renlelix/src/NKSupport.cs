/*
 * Gathers the kit's small support types: server field type names, the reference table layout, API
 * paths, cloud function calls, errors, logging, date parsing, increments, files, select values and
 * has-many relations. API paths are relative and are built from a slug or name. NKCloud posts
 * through NKManager.SharedManager.remote. Select values resolve between option ids and labels
 * through the channel that NKPersistence.SharedManager returns for a class name. Relations are
 * built by reflection as the generic NKRelation of the model type registered for a class name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Renlelix
{
    /// <summary>
    /// The field types in the kit's own vocabulary, by the name the server gives them.
    /// </summary>
    internal static class NKFieldType
    {
        public const string String = "string";
        public const string Multitext = "text";
        public const string Integer = "integer";
        public const string Float = "float";
        /// <summary>
        /// Multitext and Text carry the same name, as do Select and Radios, so a server type of
        /// "text" or "select" equals both constants of its pair.
        /// </summary>
        public const string Text = "text";
        public const string Date = "date";
        public const string Boolean = "boolean";
        public const string File = "file";
        public const string HasOne = "belongs_to";
        public const string HasMany = "belongs_to_many";
        public const string Select = "select";
        public const string Radios = "select";
        public const string Checkboxes = "multi_select";
    }

    internal class NKReference
    {
        public static string tableName = "RenlelixReferences";
        /// <summary>
        /// The third column argument marks a column indexed and the fourth marks it as primary key.
        /// NKDatabase.ConfigureTable skips a separate index for objectId, because the key already
        /// covers it, and creates one for parentId.
        /// </summary>
        public static NKDbTable schema = new NKDbTable () {
            { "objectId", new NKDbColumn ("objectId", "CHAR(24)", true, true)},
            { "className", new NKDbColumn ("className", "VARCHAR") },
            { "parentId", new NKDbColumn ("parentId", "CHAR(24)", true) },
            { "key", new NKDbColumn ("key", "VARCHAR") }
        };
    }

    /// <summary>
    /// The addresses of the Renlelix API. RENLELIX_ENDPOINT overrides the base address.
    /// </summary>
    internal static class NKHttpEndpoints
    {
        public static string kRenlelixEndpoint
        {
            get
            {
                // The environment is read on every access, so a change made while the program runs
                // takes effect on the next request path built from it.
                string endpoint = Environment.GetEnvironmentVariable("RENLELIX_ENDPOINT") ?? "http://localhost:5080/";
                // A base address without a trailing slash gets one, so the relative paths below
                // can follow it directly.
                return endpoint.EndsWith("/") ? endpoint : endpoint + "/";
            }
        }

        public static string Channels()
        {
            return "channels";
        }

        public static string CustomerCustomFields()
        {
            return "customers/custom_fields";
        }

        public static string ProductCustomFields()
        {
            return "products/custom_fields";
        }

        public static string EntriesForChannelWithSlug(string slug)
        {
            // A slug of "games" gives "channels/games/entries".
            return string.Format("channels/{0}/entries", slug);
        }

        public static string ObjectForChannelWithSlug(string slug, string objectId)
        {
            // A slug of "games" and an objectId of "x1" give "channels/games/entries/x1".
            return string.Format("channels/{0}/entries/{1}", slug, objectId);
        }

        public static string DeletedEntriesForChannelWithSlug(string slug)
        {
            return string.Format("channels/{0}/deleted_entries", slug);
        }

        public static string CloudFunction(string name)
        {
            return string.Format("functions/{0}", name);
        }
    }

    public static class NKCloud
    {
        /// <summary>
        /// Runs a cloud function on the server and gives its answer as T.
        /// </summary>
        public static async Task<T> InvokeFunctionAsync<T>(string name, IDictionary<string, object> parameters)
        {
            // The parameters go as the body of a POST to "functions/{name}", and the answer comes
            // back as a JToken.
            JToken result = await NKManager.SharedManager.remote.PostAsync(NKHttpEndpoints.CloudFunction(name), parameters);
            // Json.NET converts the token to T, and it throws when the token's shape does not fit
            // T.
            return result.ToObject<T>();
        }
    }

    public class NKException : Exception
    {
        public enum ErrorCode
        {
            ConnectionFailed,
            NotAuthorized,
            ValidationFailed,
            InternalServerError
        }

        public NKException(ErrorCode code, string message, Exception inner) : base(message, inner)
        {
            // The code travels with the message and the inner exception, so a caller can branch on
            // it without parsing text.
            Code = code;
        }

        public ErrorCode Code { get; private set; }
    }

    internal static class NKLogger
    {
        public static void Info(string format, params object[] args)
        {
            // Log lines go to standard error, which keeps them apart from the program's own
            // output.
            Console.Error.WriteLine("[Renlelix] " + Format(format, args));
        }

        public static void Error(string format, params object[] args)
        {
            Console.Error.WriteLine("[Renlelix] ERROR " + Format(format, args));
        }

        static string Format(string format, object[] args)
        {
            // With no arguments the text is printed as given, so braces in a plain message do not
            // reach string.Format and make it throw.
            return args.Length == 0 ? format : string.Format(format, args);
        }
    }

    internal static class DateTimeHelper
    {
        /// <summary>
        /// "2026-12-13T10:00:00Z" as local time.
        /// </summary>
        public static DateTime ParseISO8601(string value)
        {
            // Any offset in the string is honoured, and the moment is then converted to this
            // machine's local time.
            return DateTimeOffset.Parse(value, CultureInfo.InvariantCulture).LocalDateTime;
        }

        public static DateTime ParseDate(string value)
        {
            // Only the first ten characters are read, so a full timestamp keeps its calendar day
            // as written with no local-time conversion, unlike ParseISO8601. A string shorter than
            // ten characters throws.
            return DateTime.ParseExact(value.Substring(0, 10), "yyyy-MM-dd", CultureInfo.InvariantCulture);
        }
    }

    internal static class User
    {
        public static string Agent
        {
            // The runtime version is part of the agent, for example "RenlelixKit/1.0 (.NET
            // 8.0.1)".
            get { return "RenlelixKit/1.0 (.NET " + Environment.Version + ")"; }
        }
    }

    internal interface IConnectivity
    {
    }

    internal class Connectivity : IConnectivity
    {
        public static IConnectivity GetConnectivity()
        {
            // Each call gives a new instance.
            return new Connectivity();
        }
    }

    public class NKUploadProgressEventArgs : EventArgs
    {
    }

    /// <summary>
    /// An atomic change of a number field, sent to the server as an increment.
    /// </summary>
    internal class NKOperation
    {
        readonly int _amount;

        public NKOperation(int amount)
        {
            _amount = amount;
        }

        public NKOperation Combine(NKOperation other)
        {
            // Combining adds the amounts, so +3 and then -1 become one increment of +2.
            return new NKOperation(_amount + other._amount);
        }

        public object EncodeForRenlelix()
        {
            // The server receives a dictionary with "__op" set to "Increment" and the summed
            // amount.
            return new Dictionary<string, object> { { "__op", "Increment" }, { "amount", _amount } };
        }
    }

    public class NKFile
    {
        public NKFile(string name, Uri uri, string mimeType)
        {
            Name = name;
            Uri = uri;
            MimeType = mimeType;
        }

        public string Name { get; private set; }

        public Uri Uri { get; private set; }

        public string MimeType { get; private set; }

        internal object EncodeForRenlelix()
        {
            // Only the name and the absolute URL are sent; MimeType is not part of the encoding.
            return new Dictionary<string, object> { { "__type", "File" }, { "name", Name }, { "url", Uri.AbsoluteUri } };
        }
    }

    /// <summary>
    /// The chosen option or options of a select field: ids as the server knows them, values as
    /// the channel's options label them.
    /// </summary>
    internal class NKSelect
    {
        /// <summary>
        /// _ids and _values run in parallel, so the label of _ids[i] is _values[i].
        /// </summary>
        readonly string[] _ids;
        readonly string[] _values;
        readonly bool _single;

        /// <summary>
        /// Only the id is given here, so its label is looked up in the channel's options for
        /// fieldName.
        /// </summary>
        public NKSelect(string id, string className, string fieldName)
            : this(new[] { id }, new[] { OptionValue(className, fieldName, id) }, true)
        {
        }

        public NKSelect(string[] ids, string className, string fieldName)
            : this(ids, ids.Select(id => OptionValue(className, fieldName, id)).ToArray(), false)
        {
        }

        public NKSelect(string id, string value) : this(new[] { id }, new[] { value }, true)
        {
        }

        public NKSelect(string[] ids, string[] values) : this(ids, values, false)
        {
        }

        /// <summary>
        /// _single separates a single choice from a multi-select that happens to hold one id.
        /// </summary>
        NKSelect(string[] ids, string[] values, bool single)
        {
            _ids = ids;
            _values = values;
            _single = single;
        }

        public bool IsSingleSelect()
        {
            return _single;
        }

        public string GetId()
        {
            // FirstOrDefault gives null for an empty selection instead of throwing.
            return _ids.FirstOrDefault();
        }

        public string[] GetIds()
        {
            return _ids;
        }

        public string GetValue()
        {
            return _values.FirstOrDefault();
        }

        public string[] GetValues()
        {
            return _values;
        }

        /// <summary>
        /// Takes an option id as it is, or looks an option value up to its id.
        /// </summary>
        public static NKSelect FromIdOrValue(string className, string fieldName, string idOrValue)
        {
            // The input is first resolved to an id, and the called constructor then looks that
            // id's label up again.
            return new NKSelect(OptionId(className, fieldName, idOrValue), className, fieldName);
        }

        public static NKSelect FromIdsOrValues(string className, string fieldName, IEnumerable<string> idsOrValues)
        {
            return new NKSelect(idsOrValues.Select(s => OptionId(className, fieldName, s)).ToArray(), className, fieldName);
        }

        static string OptionValue(string className, string fieldName, string id)
        {
            return NKPersistence.SharedManager.GetChannelForClassName(className).GetFieldOptionValue(fieldName, id);
        }

        static string OptionId(string className, string fieldName, string idOrValue)
        {
            var channel = NKPersistence.SharedManager.GetChannelForClassName(className);
            // A string that already has an option label is taken as an id. For example, with
            // option "a1" labelled "Rood", "a1" stays "a1", while "Rood" has no label of its own
            // and is looked up to "a1".
            if (channel.GetFieldOptionValue(fieldName, idOrValue) != null)
            {
                return idOrValue;
            }
            return channel.GetFieldOptionId(fieldName, idOrValue);
        }
    }

    /// <summary>
    /// The objects that a has_many field of a parent object points to.
    /// </summary>
    public class NKRelation
    {
        /// <summary>
        /// Filled only by CreateRelation, since the constructor takes no objects.
        /// </summary>
        protected readonly List<NKObject> _objects = new List<NKObject>();

        internal NKRelation(string className, NKObject parent, string key)
        {
            ClassName = className;
            Parent = parent;
            Key = key;
        }

        public string ClassName { get; private set; }

        public NKObject Parent { get; private set; }

        public string Key { get; private set; }

        public IEnumerable<string> GetObjectIds()
        {
            // The ids follow the order in which the objects were added.
            return _objects.Select(o => o.objectId);
        }

        internal static NKRelation CreateRelation(string className, NKObject parent, string key)
        {
            return CreateRelation(className, parent, key, new List<NKObject>());
        }

        /// <summary>
        /// Builds the NKRelation&lt;T&gt; of the class registered for className, so that
        /// NKObject.GetRelation&lt;T&gt; can take it.
        /// </summary>
        internal static NKRelation CreateRelation(string className, NKObject parent, string key, IEnumerable<NKObject> objects)
        {
            // The relation's type argument is the class registered for className, so
            // NKObject.GetRelation<T> can cast the result to NKRelation<T>.
            var type = typeof(NKRelation<>).MakeGenericType(NKObject.GetType(className));
            var relation = (NKRelation)Activator.CreateInstance(type, className, parent, key);
            // The objects go straight into the protected list, because the constructor that
            // Activator calls takes none.
            relation._objects.AddRange(objects);
            return relation;
        }
    }

    public class NKRelation<T> : NKRelation where T : NKObject
    {
        /// <summary>
        /// This constructor is public so that Activator.CreateInstance, with its default binding,
        /// can find it by its three arguments.
        /// </summary>
        public NKRelation(string className, NKObject parent, string key) : base(className, parent, key)
        {
        }
    }
}
