using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;

namespace SOLNOTEC.Support {
    /// <summary>
    /// Blocking HTTP calls over one HttpClient. After each call Answered tells whether a reply
    /// came back at all, NoAnswerReason why not, Status its HTTP status and Succeeded whether
    /// that was 2xx. With trace the requests and replies go to onConsole.
    /// </summary>
    public class SOLNOTECHttp : IDisposable {
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public bool Answered { get; private set; }
        public string NoAnswerReason { get; private set; } = string.Empty;
        public int Status { get; private set; }
        public bool Succeeded => Answered && Status >= 200 && Status < 300;

        private readonly bool trace;
        private readonly bool decompress;
        private readonly Dictionary<string, string> defaultHeaders = new Dictionary<string, string>();
        private HttpClient client;

        public SOLNOTECHttp(bool trace, bool decompress) {
            this.trace = trace;
            this.decompress = decompress;
        }

        /// <summary>
        /// Prepares a fresh client with the timeout. Callers pass full URLs, so host and scheme
        /// are only reported.
        /// </summary>
        public void Link(string host, int timeoutSeconds, string scheme) {
            onConsole?.Invoke(string.Format("Http.Link {0}://{1} timeout {2} s", scheme, host, timeoutSeconds));
            client?.Dispose();
            HttpClientHandler handler = new HttpClientHandler();
            if (decompress) {
                handler.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            }

            client = new HttpClient(handler) {
                Timeout = TimeSpan.FromSeconds(timeoutSeconds)
            };
        }

        /// <summary>
        /// Sent with every later request.
        /// </summary>
        public void AddDefaultHeader(string name, string value) {
            defaultHeaders[name] = value;
        }

        public string postString(string url, string body, Dictionary<string, string> headers, string contentType) {
            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, url) {
                Content = new StringContent(body ?? string.Empty, Encoding.UTF8)
            };
            if (headers != null) {
                foreach (KeyValuePair<string, string> header in headers) {
                    add(request, header.Key, header.Value);
                }
            }

            // Set without validation so any given type is sent as it is.
            if (!string.IsNullOrEmpty(contentType)) {
                request.Content.Headers.Remove("Content-Type");
                request.Content.Headers.TryAddWithoutValidation("Content-Type", contentType);
            }

            if (trace) {
                onConsole?.Invoke("Http POST " + url + " " + body);
            }

            return send(request);
        }

        /// <summary>
        /// Tries up to tries times while no reply comes back.
        /// </summary>
        public string getString(string url, int tries) {
            string reply = null;
            for (int i = 0; i < Math.Max(1, tries); i++) {
                if (trace) {
                    onConsole?.Invoke("Http GET " + url);
                }

                reply = send(new HttpRequestMessage(HttpMethod.Get, url));
                if (Answered) {
                    break;
                }
            }

            return reply;
        }

        private static void add(HttpRequestMessage request, string name, string value) {
            // Content headers such as Content-Type are refused on the request and belong on the
            // content.
            if (!request.Headers.TryAddWithoutValidation(name, value)) {
                request.Content?.Headers.TryAddWithoutValidation(name, value);
            }
        }

        private string send(HttpRequestMessage request) {
            Answered = false;
            Status = 0;
            NoAnswerReason = string.Empty;
            try {
                using (request) {
                    foreach (KeyValuePair<string, string> header in defaultHeaders) {
                        add(request, header.Key, header.Value);
                    }

                    using (HttpResponseMessage response = client.Send(request)) {
                        Answered = true;
                        Status = (int)response.StatusCode;
                        string reply = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                        if (trace) {
                            onConsole?.Invoke(string.Format("Http reply {0}: {1}", Status, reply));
                        }

                        return reply;
                    }
                }
            } catch (Exception ex) when (!Answered && (ex is HttpRequestException || ex is OperationCanceledException)) {
                NoAnswerReason = ex is OperationCanceledException ? "timed out" : ex.Message;
                onConsole?.Invoke("Http no answer from " + request.RequestUri + ": " + NoAnswerReason);
            } catch (Exception ex) {
                NoAnswerReason = Answered ? NoAnswerReason : ex.Message;
                onException?.Invoke("Http " + request.RequestUri, ex);
            }

            return null;
        }

        public void Dispose() {
            client?.Dispose();
            client = null;
        }
    }
}
