// Unity 网络模块替身（UnityEngine.Networking）：经 System.Net.Http 做真实的 HTTP 请求。
// 请求发不出去（无服务器、URL 无效或相对、超时）时和 Unity 一样以 ConnectionError 结束，不向脚本抛异常。
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;

namespace UnityEngine.Networking
{
    public interface IMultipartFormSection { }

    public class MultipartFormFileSection : IMultipartFormSection
    {
        internal readonly string Name, FileName, ContentType;
        internal readonly byte[] Data;

        public MultipartFormFileSection(string name, byte[] data, string fileName, string contentType)
        {
            Name = name;
            Data = data;
            FileName = fileName;
            ContentType = contentType;
        }
    }

    public class DownloadHandler
    {
        public byte[] data { get; internal set; }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation { }

    public class UnityWebRequest : IDisposable
    {
        /// <summary>
        /// This stub lacks Unity's DataProcessingError result.
        /// </summary>
        public enum Result { InProgress, Success, ConnectionError, ProtocolError }

        static readonly HttpClient Http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        readonly string _url;
        readonly HttpMethod _method;
        readonly HttpContent _content;

        /// <summary>
        /// 超时秒数，0 为不限
        /// </summary>
        public int timeout { get; set; }
        public Result result { get; private set; }
        public string error { get; private set; }
        public DownloadHandler downloadHandler { get; } = new DownloadHandler();

        UnityWebRequest(string url, HttpMethod method, HttpContent content)
        {
            _url = url;
            _method = method;
            _content = content;
        }

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, HttpMethod.Get, null);

        public static UnityWebRequest Post(string uri, List<IMultipartFormSection> multipartFormSections)
        {
            var form = new MultipartFormDataContent();
            // Only file sections are sent, and any other section type is dropped here, whereas
            // Unity encodes every section it is given.
            foreach (var section in multipartFormSections.OfType<MultipartFormFileSection>())
            {
                var part = new ByteArrayContent(section.Data);
                part.Headers.ContentType = new MediaTypeHeaderValue(section.ContentType);
                form.Add(part, section.Name, section.FileName);
            }
            return new UnityWebRequest(uri, HttpMethod.Post, form);
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var operation = new UnityWebRequestAsyncOperation();
            Send(operation);
            return operation;
        }

        async void Send(UnityWebRequestAsyncOperation operation)
        {
            try
            {
                using var cts = new CancellationTokenSource(timeout > 0 ? TimeSpan.FromSeconds(timeout) : Timeout.InfiniteTimeSpan);
                using var response = await Http.SendAsync(new HttpRequestMessage(_method, _url) { Content = _content }, cts.Token);
                downloadHandler.data = await response.Content.ReadAsByteArrayAsync(cts.Token);
                result = response.IsSuccessStatusCode ? Result.Success : Result.ProtocolError;
                if (result == Result.ProtocolError)
                    error = $"HTTP/1.1 {(int)response.StatusCode} {response.ReasonPhrase}";
            }
            catch (Exception ex)
            {
                result = Result.ConnectionError;
                error = ex.Message;
            }
            operation.isDone = true;
        }

        public void Dispose() => _content?.Dispose();
    }
}
