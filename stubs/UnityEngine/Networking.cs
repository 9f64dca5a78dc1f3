// Stand-in for Unity's UnityEngine.Networking: a real form-urlencoded HTTP POST, sent in the background.
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class DownloadHandler
    {
        public string text { get; internal set; }
    }

    public class UnityWebRequest : IDisposable
    {
        private static readonly HttpClient _client = new HttpClient();
        private readonly string _url;
        private readonly WWWForm _form;
        public readonly DownloadHandler downloadHandler = new DownloadHandler();
        public bool isNetworkError { get; private set; }
        public bool isHttpError { get; private set; }
        public string error { get; private set; }

        private UnityWebRequest(string url, WWWForm form)
        {
            _url = url;
            _form = form;
        }

        public static UnityWebRequest Post(string url, WWWForm form) { return new UnityWebRequest(url, form); }

        public AsyncOperation SendWebRequest() { return new AsyncOperation { task = Task.Run(Send) }; }

        private async Task Send()
        {
            try
            {
                using (HttpResponseMessage response = await _client.PostAsync(_url, new FormUrlEncodedContent(_form.fields)))
                {
                    downloadHandler.text = await response.Content.ReadAsStringAsync();
                    isHttpError = (int)response.StatusCode >= 400;
                    if (isHttpError) error = "HTTP/1.1 " + (int)response.StatusCode + " " + response.ReasonPhrase;
                }
            }
            catch (Exception ex)
            {
                isNetworkError = true;
                error = ex.Message;
            }
        }

        /// <summary>
        /// Disposing frees nothing in this stub, while Unity's Dispose releases the request's
        /// resources.
        /// </summary>
        public void Dispose() { }
    }
}
