using System.Net;
using System.Net.Http;
using System.Net.Security;
using Newtonsoft.Json;
using RestSharp;
using static Ralmeto.Updater;

namespace Ralmeto
{
    public class RequestsHandler
    {
        private string _serverUrl = "";
        RestClient client;
        /// <summary>
        /// The client is built once here and reused by every call. This means the base URL cannot
        /// change after construction.
        /// </summary>
        public RequestsHandler(string serverUrl = "https://updates.example:84/api/")
        {
            serverUrl = ServerDefs.Resolve(serverUrl);
            _serverUrl = serverUrl;
            if (serverUrl.StartsWith("https://localhost"))
            {
                // Vytvoření HttpClientHandler s přeskočením validace certifikátu (POUZE PRO VÝVOJ!)
                var handler = new HttpClientHandler
                {
                    ServerCertificateCustomValidationCallback = (message, certificate, chain, sslPolicyErrors) =>
                        sslPolicyErrors == SslPolicyErrors.None || (message.RequestUri != null && message.RequestUri.IsLoopback)
                };

                // Nastavení RestClientOptions s tímto handlerem
                var options = new RestClientOptions(_serverUrl)
                {
                    ConfigureMessageHandler = _ => handler
                };
                client = new RestClient(options);
            }
            else
            {
                client = new RestClient(_serverUrl);
            }
        }


        /// <summary>
        /// Sends the credentials as form parameters to login/ using POST.
        /// </summary>
        public Task<RestResponse> SendLoginAsync(Dictionary<string, string> credentials, CancellationToken cancellationToken) =>
            getRestData("login/", Method.Post, credentials, null, cancellationToken);

        /// <summary>
        /// Paths are relative to the base URL. Callers receive the response even on failure, so
        /// each caller must check StatusCode and Content itself.
        /// </summary>
        public async Task<RestResponse> getRestData(string path, Method method = Method.Get, Dictionary<string, string>? formData = null,Dictionary<string, string>? headers = null, CancellationToken cancellationToken = default)
        {
            // The HTTP method actually used is the one passed to ExecuteAsync below; the Get given
            // here is not the one that decides it.
            var request = new RestRequest(path, Method.Get);
            if (formData != null)
            {
                foreach (var kvp in formData)
                {
                    // GetOrPost parameters go into the query string for GET and into the form body
                    // for POST.
                    request.AddParameter(kvp.Key, kvp.Value, ParameterType.GetOrPost);
                }
            }

            if (headers != null)
            {
                request.AddHeaders(headers!);
            }

            var response = await client.ExecuteAsync(request,method, cancellationToken);
            // A non-200 status is only written to debug output and is not thrown, so a 201 or a
            // 204 is logged as an error too.
            if (!(response.StatusCode == HttpStatusCode.OK))
            {
                System.Diagnostics.Debug.WriteLine("Došlo k chybe" + response.Content);
            }
;
            return response;
        }

    }
}
