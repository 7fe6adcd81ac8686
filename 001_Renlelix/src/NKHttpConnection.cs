/*
 * Sends GET, POST, PUT and DELETE calls to the Renlelix API and turns each response body into a
 * Json.NET token. Every public verb method goes through RequestAsync. RequestAsync builds a
 * client, adds the JSON accept, user-agent, session and key headers, and resolves relative paths
 * against the fixed endpoint. It also serialises any data dictionary into the JSON body and checks
 * the status code, throwing NKException on failure. GET follows the Link header's rel="next" URL
 * page by page and joins the pages into one array. Query dictionaries are encoded with some key
 * renames and date and list formatting before being appended to the URL.
 */
namespace Renlelix
{

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.RegularExpressions;
using ModernHttpClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Interprets objects into JSON and communicates with the Renlelix API.
/// </summary>
internal class NKHttpConnection
{
    /// <summary>
    /// Sent as the X-Renlelix-Session header on every request, but only when it is not null.
    /// </summary>
    private string _sessionToken;
    /// <summary>
    /// Sent as the X-Renlelix-Key header on every request.
    /// </summary>
    private string _accessToken;

    private DateTime? _lastConnectivityCheck;
    private IConnectivity _connectivity;


    /// <summary>
    /// Base URI that relative request paths are resolved against in RequestAsync.
    /// </summary>
    Uri _endpoint;

    bool _isConnected = true;

    public NKHttpConnection(string accessToken, string sessionToken)
    {
        _sessionToken = sessionToken;
        _accessToken = accessToken;

        // The single-argument Uri constructor needs an absolute URI, so the endpoint constant must
        // be absolute or construction throws.
        _endpoint = new Uri(NKHttpEndpoints.kRenlelixEndpoint);
        _connectivity = Connectivity.GetConnectivity();
    }

    /// <summary>
    /// Returns a shared <see cref="NKHttpConnection"/> instance.
    /// </summary>
    /// <returns>A <see cref="NKHttpConnection"/> instance.</returns>
    public static NKHttpConnection SharedManager
    {
        // Hands back the remote instance held by NKManager.SharedManager instead of creating one,
        // so every user of this property shares its tokens.
        get { return NKManager.SharedManager.remote; }
    }

    public async Task<JToken> GetAsync(string url, Dictionary<string, object> query)
    {
        if (query != null)
        {
            // With a query of {"limit": 10}, the URL becomes "url?limit=10"; a null query leaves
            // the URL as given.
            url = string.Format("{0}?{1}", url, EncodeQueryParams(query));
        }
        return await GetAsync(url);
    }

    public async Task<JToken> GetAsync(string url)
    {
        return await GetAsync(url, CancellationToken.None);
    }

    public async Task<JToken> GetAsync(string url, CancellationToken cancellationToken)
    {
            
        // Non-2xx statuses throw inside RequestAsync, so the code below runs only for successful
        // responses.
        var response = await RequestAsync("GET", url, cancellationToken);
        var content = response.Content;

        // The Link header is read before the body so the method knows whether more pages follow.
        var nextUrl = GetNextPage(response);
        string text = content.ReadAsStringAsync().Result;

        if (!String.IsNullOrEmpty(nextUrl))
        {
            // Need to fetch all the resources.
            var resultObjects = ParseJSON(text).ToObject<JArray>();

            // The recursive call passes the caller's token on, so every page can be cancelled.
            var ret = await GetAsync(nextUrl, cancellationToken);
            // The recursive result already holds all later pages merged. It is appended after this
            // page's items, so pages of 2, 2 and 1 items give one 5-item array in page order.
            var jArray = ret.Children();
            foreach (var item in jArray)
            {
                resultObjects.Add(item);
            }

            return JToken.FromObject(resultObjects);
        }
        else
        {
            // The last or only page is returned as parsed, whether it is an array or an object.
            return ParseJSON(text);
        }
    }


    public async Task<JToken> PostAsync(string url, IDictionary<string, object> data = null, IProgress<NKUploadProgressEventArgs> progress = null)
    {
        // A null data dictionary sends an empty body; data, when given, is serialised to JSON by
        // RequestAsync.
        return await PostAsync(url, CancellationToken.None, data, progress);
    }

    public async Task<JToken> PostAsync(string url, CancellationToken cancellationToken, IDictionary<string, object> data = null, IProgress<NKUploadProgressEventArgs> progress = null)
    {

        var response = await RequestAsync("POST", url, cancellationToken, data, progress);
        var content = response.Content;
        string text = content.ReadAsStringAsync().Result;
        return ParseJSON(text);
    }

    public async Task<JToken> PutAsync(string url, IDictionary<string, object> data = null,IProgress<NKUploadProgressEventArgs> progress = null)
    {
        return await PutAsync(url, CancellationToken.None, data, progress);
    }

    public async Task<JToken> PutAsync(string url,  CancellationToken cancellationToken, IDictionary<string, object> data = null, IProgress<NKUploadProgressEventArgs> progress = null)
    {
        var response = await RequestAsync("PUT", url, cancellationToken, data, progress);
        var content = response.Content;
        string text = content.ReadAsStringAsync().Result;
        return ParseJSON(text);
    }

    public async Task<JToken> DeleteAsync(string url)
    {
        return await DeleteAsync(url, CancellationToken.None);
    }

    public async Task<JToken> DeleteAsync(string url, CancellationToken cancellationToken)
    {
        var response = await RequestAsync("DELETE", url, cancellationToken);
        var content = response.Content;
        string text = content.ReadAsStringAsync().Result;
        // An empty body, as DELETE often returns, gives an empty JSON object instead of being
        // parsed.
        if (!String.IsNullOrEmpty(text))
        {
            return ParseJSON(text);
        }
        else
        {
            return JToken.FromObject(new JObject());
        }
    }

    async Task<HttpResponseMessage> RequestAsync(string verb, string url, IDictionary<string, object> data = null, IProgress<NKUploadProgressEventArgs> progress = null)
    {
        return await RequestAsync(verb, url, CancellationToken.None, data, progress);
    }

    /// <summary>
    /// Each call builds its own client and request, so the 60-second timeout and the default
    /// headers apply to that call only.
    /// </summary>
    async Task<HttpResponseMessage> RequestAsync(string verb, string url, CancellationToken cancellationToken, IDictionary<string, object> data = null, IProgress<NKUploadProgressEventArgs> progress = null)
    {
        ShowNetworkActivityIndicator();

        var handler = new NativeMessageHandler();

        var client = new HttpClient(handler);
        HttpRequestHeaders headers = client.DefaultRequestHeaders;
        client.Timeout = new TimeSpan(0, 0, 60);

        var isConnected = true;
        if (!isConnected)
        {
            ThrowNotConnectedException();
        }
        headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        headers.TryAddWithoutValidation("X-Renlelix-User-Agent", User.Agent);
        if (_sessionToken != null)
        {
            headers.TryAddWithoutValidation("X-Renlelix-Session", _sessionToken);
        }

        // Relative paths such as "users/me" are joined to _endpoint by Uri rules: a base without a
        // trailing slash has its last segment replaced. Absolute URLs, such as next-page links
        // from the server, are used as given.
        var absoluteUrl = new Uri(url, UriKind.RelativeOrAbsolute);
        if (!absoluteUrl.IsAbsoluteUri)
        {
            url = new Uri(_endpoint, url).AbsoluteUri;
        }
        headers.TryAddWithoutValidation("X-Renlelix-Key", _accessToken);
        // Without data the body is an empty string that is still labelled application/json, so GET
        // and DELETE also carry a content object.
        string dataString = "";
        if (data != null)
        {
            dataString = ConvertToJson(data);
        }
        var request = new HttpRequestMessage(new HttpMethod(verb), url);

        var content = new StringContent(dataString);
        content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        request.Content = content;

        NKLogger.Info("HTTP {0} {1}", verb, url);
        if (data != null)
        {
            // Only the field names are traced; the values may hold credentials or personal data.
            NKLogger.Info("Data {0}", String.Join(", ", data.Keys));
        }

        // The caller's token can cancel the send; the 60-second client timeout also applies.
        var response = await client.SendAsync(request, cancellationToken);
        // Throws for 401, 422 and any other status outside 200–299, so callers only receive
        // successful responses.
        CheckValidResponse(response, verb, url);

        HideNetworkActivityIndicator();

        return response;
    }

    void ShowNetworkActivityIndicator()
    {
    }

    void HideNetworkActivityIndicator()
    {
    }

    /// <summary>
    /// Logs the failure and always throws ConnectionFailed; it never returns normally.
    /// </summary>
    void ThrowNotConnectedException()
    {
        NKLogger.Error("Could not reach the Renlelix API.");
        throw new NKException(NKException.ErrorCode.ConnectionFailed, 
            "Renlelix API is not reachable. Do you have an active internet connection?", null);
    }

    void CheckValidResponse(HttpResponseMessage response, string verb, string url)
    {
        System.Net.HttpStatusCode status = response.StatusCode;
        // The order of checks matters: 401 and 422 get their own error codes before the general
        // range test. A 404 falls through to the range test and becomes InternalServerError with
        // "Server return http status code 404", while a 204 passes.
        if (status == System.Net.HttpStatusCode.Unauthorized)
        {
            string message = String.Format("Access denied. You are not authorized to {0} {1}", verb, url);
            NKLogger.Error("Renlelix", message);
            throw new NKException(NKException.ErrorCode.NotAuthorized, message, null);
        }
        else if ((int)status == 422)
        {
            throw new NKException(NKException.ErrorCode.ValidationFailed, "Validation failed", null);
        }
        if ((int)status < 200 || (int)status > 299)
        {
            // Internal Error
            string message = String.Format("Server return http status code {0}", (int)status);
            throw new NKException(NKException.ErrorCode.InternalServerError, message, null);
        }
    }

    /// <summary>
    /// Convert a collection down to the appropriate JSON.
    /// </summary>
    /// <returns>The JSON string.</returns>
    /// <param name="collection">Collection.</param>
    private string ConvertToJson(IDictionary<string, object> collection) 
    {
        // Type names are left out of the output, so the body is plain JSON; indentation only adds
        // whitespace.
        return JsonConvert.SerializeObject(collection, Formatting.Indented,
            new JsonSerializerSettings
        {
            TypeNameHandling = TypeNameHandling.None,
            TypeNameAssemblyFormat = System.Runtime.Serialization.Formatters.FormatterAssemblyStyle.Simple
        });
    }

    /// <summary>
    /// Retrieves the "next" link from the Link header.
    /// </summary>
    /// <param name="response">The HttpResponseMessage to parse.</param>
    /// <returns>The value of the "next" link, or null.</returns>
    string GetNextPage(HttpResponseMessage response) {
        // Link: <...?page=2>; rel="next", <...?page=14>; rel="last"
        string pattern = "<(.*)>; rel=\"next\"";
        string linkInfo = null;

        // Only the first Link value is examined. It is split on commas and each part is tested,
        // and the URL inside the angle brackets of the first rel="next" part is returned. For the
        // example above, that is "...?page=2".
        Regex regex = new Regex(pattern, RegexOptions.IgnoreCase);
        IEnumerable<string> values;
        if (response.Headers.TryGetValues("Link", out values))
        {
            linkInfo = values.First();
        }
        if (!string.IsNullOrEmpty(linkInfo))
        {
            string[] parts = linkInfo.Split(',');
            foreach (string part in parts)
            {
                Match match = regex.Match(part);
                if (match.Success)
                {
                    return match.Groups[1].Value;
                }
            }
            // A Link header without a next entry marks the last page.
            return null;
        }
        return null;
    }


    /// <summary>
    /// Converts a dictionary of query parameters to properly URL-encoded parameters.
    /// </summary>
    /// <param name="queryParams">The parameters to encode.</param>
    /// <returns>An encoded query string.</returns>
    string EncodeQueryParams(Dictionary<string, object> queryParams)
    {
        // ParseQueryString on an empty string gives a collection whose ToString URL-encodes keys
        // and values and joins the pairs with '&'.
        System.Collections.Specialized.NameValueCollection urlParams = System.Web.HttpUtility.ParseQueryString(string.Empty);
        foreach (var entry in queryParams)
        {
            object value = entry.Value;
            string key = entry.Key;

            // Keys are renamed only when they start with the name. "objectId" becomes "id" and
            // "createdAt.gte" becomes "created_at.gte", while "myobjectId" stays unchanged.
            key = ReplaceKey(key, "objectId", "id");
            key = ReplaceKey(key, "createdAt", "created_at");
            key = ReplaceKey(key, "updatedAt", "updated_at");


            // Null values are skipped, so that parameter is left out of the query entirely.
            if (value != null)
            {
                if (value is DateTime)
                {
                    // A DateTime is converted to UTC and written with a literal Z, e.g. local
                    // 10:00 at UTC+2 becomes "…T08:00:00Z". A DateTime of unspecified kind is
                    // treated as local by ToUniversalTime. The invariant culture keeps the colons
                    // whatever the device's time separator.
                    value = ((DateTime)value).ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture);
                }
                else if (value is IEnumerable<string>)
                {
                    // A string list becomes one comma-joined value, so ["a","b"] gives "a,b",
                    // which is sent encoded as "a%2cb".
                    value = String.Join(",", ((IEnumerable<string>)value).ToArray());
                }

                // Any other value uses its ToString. If two keys end up the same after renaming,
                // such as "objectId" and "id", the later one overwrites the earlier.
                urlParams[key] = value.ToString();
            }
        }
        return urlParams.ToString();
    }

    string ReplaceKey(string key, string name, string replacement)
    {
        // The optional dot lets both the bare name and dotted forms like "updatedAt.lt" match.
        // Because of the start anchor, the name must begin the key.
        string pattern = String.Format("^{0}\\.?", name);
        Regex regex = new Regex(pattern);
        Match match = regex.Match(key);
        if (match.Success)
        {
            return key.ReplaceFirst(name, replacement);
        }
        return key;
    }

    /// <summary>
    /// Parses a JSON string into a token, leaving dates as strings.
    /// </summary>
    /// <param name="content">The JSON text.</param>
    /// <returns>The parsed token.</returns>
    private JToken ParseJSON(string content)
    {
        // Turning off date parsing gives callers the exact text the server sent, with no time-zone
        // conversion.
        var reader = new JsonTextReader(new StringReader(content)) { DateParseHandling = DateParseHandling.None };

        // JToken.Load throws a JsonReaderException for malformed or empty text.
        return JToken.Load(reader);
    }
}
}
