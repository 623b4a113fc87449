using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Report_Tool.Properties;

namespace Report_Tool
{
    /// <summary>
    /// One session with the game server: the login's cookie goes with every later request. At most
    /// MaximumConcurrentTasks requests are sent at once, and all of them stop when TokenSource is
    /// cancelled. Its awaits do not come back to the caller's context: after the file dialog of
    /// menus 5 and 6 the main thread has a Windows Forms context, and it waits for the requests.
    /// </summary>
    public class RequestHandler
    {
        public enum RequestOptions
        {
            KEEP_ALIVE,
        }

        private readonly string _serverURL;
        private readonly HttpClient _client;
        private readonly SemaphoreSlim _slots;

        public string Response { get; private set; }

        public string LastURL { get; private set; }

        public bool IsSync { get; }

        public CancellationTokenSource TokenSource { get; } = new CancellationTokenSource();

        public RequestHandler(string serverURL, ToolSetting setting)
        {
            _serverURL = serverURL;
            var clientHandler = new HttpClientHandler
            {
                CookieContainer = new CookieContainer(),
                AllowAutoRedirect = true,
            };
            _client = new HttpClient(clientHandler) { Timeout = TimeSpan.FromSeconds(setting.TaskTimeout) };
            IsSync = setting.MaximumConcurrentTasks <= 1;
            _slots = new SemaphoreSlim(Math.Max(1, setting.MaximumConcurrentTasks));
        }

        public void GETRequest(string path, RequestOptions options)
        {
            Send(new HttpRequestMessage(HttpMethod.Get, _serverURL + path), options);
        }

        public void POSTRequest(string path, string formData, RequestOptions options)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, _serverURL + path)
            {
                Content = new StringContent(formData, Encoding.UTF8, "application/x-www-form-urlencoded"),
            };
            Send(request, options);
        }

        /// <summary>
        /// Returns the body of serverURL + path and leaves Response and LastURL as they are, so
        /// that many of these can run at once.
        /// </summary>
        public async Task<string> GetPageAsync(string path, RequestOptions options)
        {
            return (await SendAsync(new HttpRequestMessage(HttpMethod.Get, _serverURL + path), options).ConfigureAwait(false)).Body;
        }

        private void Send(HttpRequestMessage request, RequestOptions options)
        {
            (Response, LastURL) = SendAsync(request, options).GetAwaiter().GetResult();
        }

        private async Task<(string Body, string URL)> SendAsync(HttpRequestMessage request, RequestOptions options)
        {
            string url = request.RequestUri.ToString();
            request.Headers.ConnectionClose = options != RequestOptions.KEEP_ALIVE;
            try
            {
                await _slots.WaitAsync(TokenSource.Token).ConfigureAwait(false);
                try
                {
                    Console.WriteLine(string.Format(Resources.SendingRequest, url));
                    using (HttpResponseMessage response = await _client.SendAsync(request, TokenSource.Token).ConfigureAwait(false))
                    {
                        Console.WriteLine(string.Format(Resources.ReceiveResponse, url, (int)response.StatusCode));
                        response.EnsureSuccessStatusCode();
                        string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        if (string.IsNullOrEmpty(body))
                        {
                            throw new InvalidDataException(string.Format(Resources.ErrorResponseNull, url));
                        }
                        return (body, response.RequestMessage.RequestUri.ToString());
                    }
                }
                finally
                {
                    _slots.Release();
                }
            }
            catch (HttpRequestException e)
            {
                throw new HttpRequestException(string.Format(Resources.ErrorReceiveResponse, url, e.Message), e);
            }
            catch (OperationCanceledException) when (TokenSource.IsCancellationRequested)
            {
                throw new OperationCanceledException(string.Format(Resources.ErrorOperationAborted, url));
            }
            catch (OperationCanceledException)
            {
                throw new TimeoutException(string.Format(Resources.ErrorOperationTimeout, url));
            }
        }
    }
}
