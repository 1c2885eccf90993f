using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json;

namespace PrinoDor.Installer.Lib
{
    /// <summary>
    /// Calls to the product repository and the licence server. A null client means a new HttpClient.
    /// </summary>
    public static class Net
    {
        /// <summary>
        /// An answer that is not a success. The message names the server by its origin alone,
        /// because the token is part of the repository's urls.
        /// </summary>
        public class RepositoryException : Exception
        {
            public HttpStatusCode StatusCode { get; }

            public RepositoryException(HttpStatusCode statusCode, string message) : base(message)
            {
                StatusCode = statusCode;
            }
        }

        public class RegisterResponse
        {
            public string Token { get; set; }
        }

        public static Product GetPhpProducts(string url, HttpClient client = null)
        {
            return JsonConvert.DeserializeObject<Product>(Send(HttpMethod.Get, url, null, client));
        }

        public static Product GetDotNetProducts(string url, HttpClient client = null)
        {
            return JsonConvert.DeserializeObject<Product>(Send(HttpMethod.Get, url, null, client));
        }

        public static void DownloadFile(string url, string path, HttpClient client = null)
        {
            Send(HttpMethod.Get, url, null, client, response =>
            {
                using (var file = File.Create(path))
                    response.Content.CopyToAsync(file).Wait();
            });
        }

        public static RegisterResponse Register(string url, string licenceKey, HttpClient client = null)
        {
            var answer = Send(HttpMethod.Post, url, new { LicenceKey = licenceKey }, client);
            return JsonConvert.DeserializeObject<RegisterResponse>(answer);
        }

        public static void Unregister(string url, string token, HttpClient client = null)
        {
            Send(HttpMethod.Post, url, new { Token = token }, client);
        }

        /// <summary>
        /// Sends the request, with body as JSON, and returns the answer's text, or hands the answer
        /// to read when one is given.
        /// </summary>
        private static string Send(HttpMethod method, string url, object body, HttpClient client,
            Action<HttpResponseMessage> read = null)
        {
            using (var own = client == null ? new HttpClient() : null)
            using (var request = new HttpRequestMessage(method, url))
            {
                if (body != null)
                    request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
                using (var response = (client ?? own).SendAsync(request).Result)
                {
                    if (!response.IsSuccessStatusCode)
                        throw new RepositoryException(response.StatusCode,
                            $"{Utils.UrlOrigin(url)} answered {(int)response.StatusCode} {response.ReasonPhrase}");
                    if (read == null)
                        return response.Content.ReadAsStringAsync().Result;
                    read(response);
                    return null;
                }
            }
        }
    }
}
