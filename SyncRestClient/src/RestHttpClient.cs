/*
 * Base REST client. Each call joins the service URL with an operation path, serializes any body to
 * JSON, and sends it with a fresh HttpClient that carries Basic auth and culture headers. Calls
 * block on .Result. A 200 response is deserialized into T. A 404 surfaces as
 * ResourceNotFoundException, a 401 as a ServerError holding an AuthFailureModel, other statuses as
 * a ServerError holding E, and unreadable responses as a generic localized exception. The query
 * string helpers rebuild and escape query strings before GET requests are sent.
 */
using System;
using System.Net;
using System.Text;
using System.Net.Http;
using System.Reflection;
using System.Diagnostics;
using System.Net.Http.Headers;
using Newtonsoft.Json;
using log4net;
using System.Linq;
using System.Globalization;
using inReach.Sync.Resources;
using SyncRestClient.Models;
using System.Collections.Specialized;
using System.Net.Security;

namespace SyncRestClient
{
    public class RestHttpClient
    {
        /// <summary>
        /// Protected so subclasses log through the same logger; SyncRestClient.InsertTracks uses
        /// it.
        /// </summary>
        protected ILog _log = LogManager.GetLogger(typeof(RestHttpClient));

        /// <summary>
        /// Request header that tells the server which culture to localize responses for.
        /// </summary>
        private const string CULTURE_HEADER = "X-CultureCode";

        #region Constructor

        /// <summary>
        /// A static constructor runs once per process before first use. The change is made to the
        /// process-wide ServicePointManager setting, so it affects every other connection in the
        /// process too. The |= adds TLS 1.2 and keeps the protocols already enabled.
        /// </summary>
        static RestHttpClient()
        {
            //Turn on TLS 1.2 for framework 4.5 and 4.0. (http request was failing without this flag set)
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        }
        /// <summary>
        /// An empty or null username means requests are sent without an Authorization header.
        /// </summary>
        public RestHttpClient(string serviceURL, string username, string password)
        {
            _serviceURL = serviceURL;
            _username = username;
            _password = password;
        }

        #endregion

        #region Private Members

        /// <summary>
        /// Joined to each operation by plain concatenation with no separator added, so operations
        /// must start with "/" or "?".
        /// </summary>
        private string _serviceURL;
        private string _username;
        private string _password;

        private Encoding _encoding = Encoding.UTF8;

        #endregion

        protected NameValueCollection _getDictOfParams(params object[] args)
        {
            // Frame 1 is the method that called this one, so the args must be passed in that
            // caller's parameter order.
            var thisCallStack = new StackTrace();
            var thisFrame = thisCallStack.GetFrame(1);
            MethodBase method = thisFrame.GetMethod();

            return _getDictOfParams(method, args);
        }

        /// <summary>
        /// Pairs each parameter name of method with args[i].ToString(). If an argument is null or
        /// missing, the exception is logged and that parameter is left out. For example, Foo(long
        /// imei, string name) called with (5, null) gives only imei=5.
        /// </summary>
        protected NameValueCollection _getDictOfParams(MethodBase method, params object[] args)
        {
            NameValueCollection result = new NameValueCollection();

            ParameterInfo[] paramInfos = method.GetParameters();

            for (int i = 0; i < paramInfos.Length; i++)
            {
                string valueString = "";

                try
                {
                    valueString = args[i].ToString();
                }
                catch (Exception ex)
                {
                    _log.Error(@"Error getting param: " + paramInfos[i], ex);

                    continue;
                }

                result.Add(paramInfos[i].Name, valueString);
            }

            return result;
        }

        /// <summary>
        /// Every value of a key becomes its own pair, values are URL encoded, and every pair ends
        /// with "&amp;", so "a=1" becomes "?a=1&amp;".
        /// </summary>
        protected string _makeQueryString(NameValueCollection collection, bool prependQuestionMark = true)
        {
            // With prependQuestionMark false the result starts empty. An empty collection gives
            // just "?" or "".
            string result = prependQuestionMark ? @"?" : "";

            for (int i = 0; i < collection.Count; i++)
            {
                foreach (var value in collection.GetValues(i))
                {
                    // Only values are escaped; keys go in as given.
                    result += collection.Keys[i] + @"=" + Uri.EscapeDataString(value) + @"&";
                }
            }


            return result;
        }

        /// <summary>
        /// Builds the URI from the service URL plus the operation and sends a GET. If there is a
        /// query, the path part is kept as it is and the query is parsed again and escaped. For
        /// example, "/V1/Application?name=a b&amp;platform=x" becomes
        /// "/V1/Application?name=a%20b&amp;platform=x&amp;".
        /// </summary>
        public T GetRequest<T, E>(string operation)
        {
            if (!string.IsNullOrEmpty(operation) && operation.Contains("?"))
            {
                var operationComponents = operation.Split("?".ToCharArray());
                var url = operationComponents[0];
                var queryString = operationComponents[1];
                operation = url + makeUrlQueryStringSafe(queryString);
            }

            // Without a "?", the operation is appended unchanged.
            Uri uri = new Uri(_serviceURL + operation);

            return SendRequest<T, E>(uri, "GET", null);
        }

        /// <summary>
        /// Comma lists become repeated keys, so "ids=1,2" sends "ids=1&amp;ids=2". A pair is split at
        /// its first "=", so a value may hold more.
        /// </summary>
        private string makeUrlQueryStringSafe(string queryString )
        {
            // A trailing "?" with nothing after it gives an empty query, so the request path has
            // no "?".
            if (string.IsNullOrEmpty(queryString))
            {
                return "";
            }

            var collection = new NameValueCollection();

            foreach (var item in queryString.Split("&".ToArray()))
            {
                // The limit of two keeps any further "=" inside the value.
                var keyValuePair = item.Split("=".ToCharArray(), 2);

                if (keyValuePair.Length == 2)
                {
                    if (keyValuePair[1].Contains(","))
                    {
                        // An empty item between commas becomes an empty value, so "1,,2" sends
                        // three entries.
                        foreach (var arrayValueToBeEscaped in keyValuePair[1].Split(",".ToCharArray()))
                        {
                            collection.Add(keyValuePair[0], arrayValueToBeEscaped);
                        }
                    }
                    else
                    {
                        collection.Add(keyValuePair[0], keyValuePair[1]);
                    }
                }
                else if (keyValuePair.Length == 1)
                {
                    // An item with no "=" becomes a key with an empty value, so "flag" is sent as
                    // "flag=&".
                    collection.Add(keyValuePair[0], "");
                }
            }

            return _makeQueryString(collection);
        }


        /// <summary>
        /// The collection becomes the whole operation. Because it starts with "?", a "/" is always
        /// put in front. For example, {imei=5} requests the service URL plus "/?imei=5&amp;".
        /// </summary>
        public T GetRequest<T, E>(NameValueCollection query_params)
        {
            string operation = _makeQueryString(query_params);

            if (!operation.StartsWith("/"))
            {
                operation = "/" + operation;
            }

            Uri uri = new Uri(_serviceURL + operation);

            return SendRequest<T, E>(uri, "GET", null);
        }

        /// <summary>
        /// Any query string in operation is used exactly as given here, not escaped again as
        /// GetRequest does. A string content is serialized as a JSON string literal, so "{}" goes
        /// out as the quoted text "\"{}\"". Pass logRequest false to keep the body out of the info
        /// log.
        /// </summary>
        public T PostRequest<T, E>(string operation, object content, bool logRequest = true)
        {
            string json = null;

            if (content != null)
            {
                json = JsonConvert.SerializeObject(content);
            }

            Uri uri = new Uri(_serviceURL + operation);

            return SendRequest<T, E>(uri, "POST", json, logRequest);
        }

        /// <summary>
        /// Sends a PUT with an empty body.
        /// </summary>
        public T PutRequest<T, E>(string operation)
        {
            return PutRequest<T, E>(operation, null);
        }

        public T PutRequest<T, E>(string operation, object content)
        {
            string json = null;

            if (content != null)
            {
                json = JsonConvert.SerializeObject(content);
            }

            return SendRequest<T, E>(new Uri(_serviceURL + operation), "PUT", json);
        }

        /// <summary>
        /// Sends a DELETE with no body and deserializes the response into T.
        /// </summary>
        public T DeleteRequest<T, E>(string operation)
        {
            Uri uri = new Uri(_serviceURL + operation);

            return SendRequest<T, E>(uri, "DELETE", null);
        }

        /// <summary>
        /// GET, POST, PUT and DELETE are sent; for other methods the empty placeholder response,
        /// status OK, is deserialized.
        /// </summary>
        protected virtual T SendRequest<T, E>(Uri uri, string method, string content, bool logRequest = true)
        {
            if (logRequest)
            {
                // The log line includes the full body and the username, which is why callers can
                // turn logging off.
                _log.InfoFormat("Calling \"{0}\" by \"{1}\" with \"{2}\" for \"{3}\"", uri, method, content, _username);
            }

            // A new client is built for each call and disposed in the finally block, together with
            // its handler.
            HttpClient client = SetupClient(uri);
            ServerError serverError = null;
            ResourceNotFoundException resourceNotFoundError = null;

            try
            {
                HttpResponseMessage responseMessage = new HttpResponseMessage();

                if (method == "GET")
                {
                    // An empty relative URI resolves to BaseAddress, which SetupClient sets to the
                    // full request URI including the query.
                    responseMessage = client.GetAsync(string.Empty).Result;
                }

                if (method == "POST")
                {
                    // A null body is sent as an empty string, so FactoryReset posts Content-Length
                    // 0.
                    content = content ?? string.Empty;

                    //IMPORTANT: This needs to be a byte array (not an unmanaged string length) because of a .net bug that
                    //requires content-lengths to be enumerated as the byte length of encoded chars when they are over 127 bytes (see: http://stackoverflow.com/a/18335026)
                    string contentLength = Encoding.UTF8.GetByteCount(content).ToString();

                    var postContent = new StringContent(content, Encoding.UTF8,"application/json");
                    // The byte count is the UTF-8 length, so "é" counts as 2 even though it is one
                    // character.
                    postContent.Headers.Add("Content-Length", contentLength);
                    
                    responseMessage = client.PostAsync(string.Empty, postContent).Result;
                }

                if (method == "PUT")
                {
                    responseMessage = client.PutAsync(string.Empty, new StringContent(content ?? string.Empty, Encoding.UTF8, "application/json")).Result;
                }

                if (method == "DELETE")
                {
                    responseMessage = client.DeleteAsync(string.Empty).Result;
                }

                // Any status other than 200 is handled as a failure, including other success codes
                // such as 201 or 204.
                if (responseMessage.StatusCode != HttpStatusCode.OK)
                {
                    try
                    {
                        string message = string.Format("{0} failed {1}", method, responseMessage.StatusCode);
                        _log.Error(message);

                        if (responseMessage != null && responseMessage.StatusCode == HttpStatusCode.NotFound)
                        {
                            // This is only recorded here, and the body is still parsed below. Both
                            // catch blocks check it first, so a 404 always reaches the caller as
                            // ResourceNotFoundException, even when a ServerError was built.
                            resourceNotFoundError = new ResourceNotFoundException(uri.ToString());
                        }
                            //Read, Deserialize and log the error if possible
                        if (responseMessage != null && responseMessage.StatusCode == HttpStatusCode.Unauthorized)
                        {
                            //  {"DisplayMessage":"Please sign in again", "ReasonCode":4}
                            var unAuthResult = JsonConvert.DeserializeObject<AuthFailureModel>(responseMessage.Content.ReadAsStringAsync().Result);
                            // A 401 body is read as AuthFailureModel whatever E the caller gave.
                            serverError = new ServerError(unAuthResult, uri.ToString());
                        }
                        //This is a generic error
                        else if (responseMessage != null)
                        {
                            // An empty body deserializes to null, and the ServerError then carries
                            // a null Error.
                            var typedResult = JsonConvert.DeserializeObject<E>(responseMessage.Content.ReadAsStringAsync().Result);
                            serverError = new ServerError(typedResult, uri.ToString());
                        }
                    }
                    catch (Exception ex)
                    {
                        // If reading or parsing fails, a 404 still takes precedence. Otherwise the
                        // cause is logged and replaced by the localized generic message.
                        if (resourceNotFoundError != null)
                            throw resourceNotFoundError;
                        _log.Error(ex);

                        throw new Exception(RESOURCES_SYNCAPP.SYNCAPP_FAILED_TO_READ_SERVER_RESPONSE);
                    }

                    if (serverError != null)
                    {
                        // This throw is caught by the outer catch, which throws it again unless a
                        // 404 was recorded.
                        throw serverError;
                    }
                }

                // On 200 the body becomes T. An empty body gives null or the default value, and a
                // body that does not match T ends in the generic exception.
                return JsonConvert.DeserializeObject<T>(responseMessage.Content.ReadAsStringAsync().Result);
            }
            catch (Exception ex)
            {
                // Order of precedence: not-found, then server error, then the logged generic
                // exception. The generic exception also covers network failures raised through
                // .Result.
                if (resourceNotFoundError != null)
                    throw resourceNotFoundError;
                if (serverError != null)
                {
                    throw serverError;
                }
                _log.Error(ex);
                throw new Exception(RESOURCES_SYNCAPP.SYNCAPP_FAILED_TO_READ_SERVER_RESPONSE);
            }
            finally
            {
                client.Dispose();
            }
        }

        private HttpClient SetupClient(Uri uri)
        {

            // Redirects are followed, and PreAuthenticate sends credentials on the first request.
            HttpClientHandler handler = new HttpClientHandler()
            {
                AllowAutoRedirect = true,
                PreAuthenticate = true
            };

            HttpClient client = new HttpClient(handler);
            // The whole request URI becomes the base address, which is why every send uses an
            // empty relative path.
            client.BaseAddress = uri;
            client.DefaultRequestHeaders.Accept.Clear();
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            // create Authorization header
            SetBasicAuthHeader(client);

            //Activates localization of the Web API if the desired Culture is set on localizer
            SetCultureHeader(client);

            return client;
        }

        /// <summary>
        /// Adds X-CultureCode with the current culture name, for example "fr-FR". The header is
        /// skipped when there is no culture or when the name is empty, as it is for the invariant
        /// culture.
        /// </summary>
        private void SetCultureHeader(HttpClient client)
        {
            if (client.DefaultRequestHeaders == null)
            {
                return;
            }

            CultureInfo info = inReach.Sync.Resources.Localizer.GetCurrentCulture();

            if (info == null)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(info.Name))
            {
                return;
            }

            client.DefaultRequestHeaders.Add(CULTURE_HEADER, info.Name);
        }

        /// <summary>
        /// Sends the UTF-8 text username:password in Base64. For example, "a" and "b" give "Basic
        /// YTpi". A null password gives "a:".
        /// </summary>
        private void SetBasicAuthHeader(HttpClient client)
        {
            // Authorization not needed on all calls
            if (!string.IsNullOrEmpty(_username) )
            {
                byte[] bytes = Encoding.UTF8.GetBytes(_username + ":" + _password);
                client.DefaultRequestHeaders.Add("Authorization", "Basic " + Convert.ToBase64String(bytes));
            }
        }


        #region Exception

        /// <summary>
        /// Thrown for a 404; Uri holds the full request URI.
        /// </summary>
        public class ResourceNotFoundException : Exception
        {
            public ResourceNotFoundException(string uri) : base("An error occured finding the requested Web API")
            {
                this.Uri = uri;
            }

            public string Uri { get; set; }
        }

        #endregion

    }
}
