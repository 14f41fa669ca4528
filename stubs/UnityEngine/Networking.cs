// Stands in for the engine's web requests (UnityEngine.Networking: UnityWebRequest and its
// handlers) and WWW.EscapeURL: real HTTP through one shared HttpClient.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Threading.Tasks;

namespace UnityEngine
{
    public class WWW
    {
        // Spaces become '+', as the engine encodes them.
        public static string EscapeURL(string s)
        {
            return WebUtility.UrlEncode(s);
        }
    }
}

namespace UnityEngine.Networking
{
    public class UploadHandler
    {
        internal byte[] data;
    }

    public class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data)
        {
            this.data = data;
        }
    }

    public class DownloadHandler
    {
        public byte[] data { get; internal set; }
        public string text { get { return data == null ? "" : System.Text.Encoding.UTF8.GetString(data); } }
    }

    public class DownloadHandlerBuffer : DownloadHandler
    {
    }

    public class CertificateHandler
    {
        // Asked for each https connection with the server's certificate; true accepts it.
        protected virtual bool ValidateCertificate(byte[] certificateData)
        {
            return false;
        }

        internal bool Validate(byte[] certificateData)
        {
            return ValidateCertificate(certificateData);
        }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
    }

    public class UnityWebRequest : IDisposable
    {
        static readonly HttpRequestOptionsKey<UnityWebRequest> requestKey = new HttpRequestOptionsKey<UnityWebRequest>("UnityWebRequest");
        static readonly HttpClient client = new HttpClient(new HttpClientHandler {
            // The request's certificateHandler decides; without one, the system's check does.
            ServerCertificateCustomValidationCallback = (message, cert, chain, errors) =>
                message.Options.TryGetValue(requestKey, out var r) && r.certificateHandler != null
                    ? r.certificateHandler.Validate(cert.GetRawCertData())
                    : errors == SslPolicyErrors.None
        });

        readonly List<KeyValuePair<string, string>> headers = new List<KeyValuePair<string, string>>();

        readonly string url;
        readonly string method;
        public UploadHandler uploadHandler { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public CertificateHandler certificateHandler { get; set; }
        public bool isNetworkError { get; private set; }
        public bool isHttpError { get { return responseCode >= 400; } }
        public string error { get; private set; }
        public long responseCode { get; private set; }

        public UnityWebRequest(string url, string method = "GET")
        {
            this.url = url;
            this.method = method;
        }

        public static UnityWebRequest Get(string url)
        {
            return new UnityWebRequest(url) { downloadHandler = new DownloadHandlerBuffer() };
        }

        public void SetRequestHeader(string name, string value)
        {
            headers.Add(new KeyValuePair<string, string>(name, value));
        }

        // Starts the request; the operation is done once the response (or the failure) is in.
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            // A second call builds and sends the request again here, while Unity throws
            // InvalidOperationException when a request that was already sent is sent again.
            var op = new UnityWebRequestAsyncOperation();
            var request = new HttpRequestMessage(new HttpMethod(method), url);
            request.Options.Set(requestKey, this);
            if (uploadHandler != null) {
                request.Content = new ByteArrayContent(uploadHandler.data ?? new byte[0]);
            }
            foreach (var h in headers) {
                if (!request.Headers.TryAddWithoutValidation(h.Key, h.Value) && request.Content != null) {
                    request.Content.Headers.Remove(h.Key);
                    request.Content.Headers.TryAddWithoutValidation(h.Key, h.Value);
                }
            }
            // The response is handled on a thread-pool thread, which sets responseCode, error, the
            // downloaded data and isDone from there, while Unity updates a request on its main
            // thread.
            Task.Run(async () => {
                try {
                    using (var response = await client.SendAsync(request)) {
                        var body = await response.Content.ReadAsByteArrayAsync();
                        responseCode = (long)response.StatusCode;
                        if (responseCode >= 400) {
                            error = "HTTP/1.1 " + responseCode + " " + response.ReasonPhrase;
                        }
                        if (downloadHandler != null) {
                            downloadHandler.data = body;
                        }
                    }
                } catch (Exception e) {
                    isNetworkError = true;
                    error = e.Message;
                } finally {
                    request.Dispose();
                    op.isDone = true;
                }
            });
            return op;
        }

        // Nothing native is held here: the HTTP message is released when its response is in.
        public void Dispose()
        {
        }
    }
}
