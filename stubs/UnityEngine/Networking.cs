// Plain stand-in for the Unity engine's UnityWebRequest: real HTTP through .NET's HttpClient, with
// the cookies kept for the whole run. SendWebRequest's operation is awaited with `yield return`.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public sealed class UploadHandlerRaw
    {
        internal readonly byte[] data;

        public UploadHandlerRaw(byte[] data)
        {
            this.data = data;
        }

        public string contentType { get; set; }
    }

    public sealed class DownloadHandlerBuffer
    {
        public byte[] data { get; internal set; } = new byte[0];
        public string text => Encoding.UTF8.GetString(data);
    }

    public sealed class UnityWebRequestAsyncOperation : AsyncOperation
    {
    }

    public sealed class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        private static readonly HttpClient Client = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer(), UseCookies = true });
        private readonly Dictionary<string, string> headers = new Dictionary<string, string>();

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public string url { get; }
        public string method { get; }
        public UploadHandlerRaw uploadHandler { get; set; }
        public DownloadHandlerBuffer downloadHandler { get; set; }
        public int timeout { get; set; }
        public Result result { get; private set; }
        public long responseCode { get; private set; }
        public string error { get; private set; }

        public void SetRequestHeader(string name, string value)
        {
            headers[name] = value;
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            UnityWebRequestAsyncOperation operation = new UnityWebRequestAsyncOperation();
            Task.Run(async () =>
            {
                try
                {
                    HttpRequestMessage request = new HttpRequestMessage(new HttpMethod(method), url);
                    if (uploadHandler != null)
                    {
                        // The upload handler's contentType is ignored in this stub, whereas Unity
                        // sends it as the Content-Type header when no such header was set.
                        request.Content = new ByteArrayContent(uploadHandler.data);
                    }
                    foreach (KeyValuePair<string, string> header in headers)
                    {
                        if (header.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase) && request.Content != null)
                        {
                            request.Content.Headers.Remove("Content-Type");
                            request.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
                        }
                        else
                        {
                            request.Headers.TryAddWithoutValidation(header.Key, header.Value);
                        }
                    }

                    using System.Threading.CancellationTokenSource cancel = new System.Threading.CancellationTokenSource(timeout > 0 ? timeout * 1000 : 100000);
                    // A timeout of 0 or less means a 100-second limit in this stub; in Unity a
                    // timeout of 0 applies no limit at all.
                    HttpResponseMessage response = await Client.SendAsync(request, cancel.Token);
                    byte[] body = await response.Content.ReadAsByteArrayAsync();
                    if (downloadHandler != null)
                    {
                        downloadHandler.data = body;
                    }
                    responseCode = (long)response.StatusCode;
                    if (response.IsSuccessStatusCode)
                    {
                        result = Result.Success;
                    }
                    else
                    {
                        result = Result.ProtocolError;
                        error = "HTTP/1.1 " + responseCode + " " + response.ReasonPhrase;
                    }
                }
                catch (Exception exception)
                {
                    result = Result.ConnectionError;
                    error = exception is TaskCanceledException ? "Request timeout" : "Cannot connect to destination host";
                }
                operation.isDone = true;
            });
            return operation;
        }

        /// <summary>
        /// Does nothing in this stub, whereas Unity's Dispose frees the request together with its
        /// upload and download handlers.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
