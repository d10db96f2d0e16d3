// Stand-in for the maker's HTTP client library: real HTTP through System.Net.Http with JSON bodies
// (Newtonsoft.Json), with only the members that the plug-in and the SDK stand-in call.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Clients.General.HttpClient.Extensions;
using Clients.General.HttpClient.Interfaces;
using Clients.General.HttpClient.Models;
using Clients.General.HttpClient.Models.Configurations;
using Newtonsoft.Json;

namespace Clients.General.HttpClient
{
    public class GenericHttpClient : IGenericHttpClient
    {
        private readonly System.Net.Http.HttpClient _client;

        public GenericHttpClient(HttpClientOptions options)
        {
            _client = new System.Net.Http.HttpClient { Timeout = options.Timeout };
            if (Uri.TryCreate(options.BaseUrl, UriKind.Absolute, out var baseUrl))
                _client.BaseAddress = baseUrl;
        }

        /// <summary>
        /// Sends the request that <paramref name="configure"/> describes. A failure, a non-2xx answer
        /// included, comes back as IsSuccess == false with the exception; cancellation is thrown.
        /// </summary>
        public async Task<HttpResponse<T>> ExecuteAsync<T>(Action<HttpRequest> configure, CancellationToken token = default)
        {
            var request = new HttpRequest();
            configure(request);
            try
            {
                using var message = new HttpRequestMessage(request.Method, request.Path) { Content = request.ToContent() };
                foreach (var header in request.Headers ?? new Dictionary<string, object>())
                    message.Headers.TryAddWithoutValidation(header.Key, header.Value?.ToString());

                using var answer = await _client.SendAsync(message, token).ConfigureAwait(false);
                var text = await answer.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!answer.IsSuccessStatusCode)
                    throw new HttpRequestException($"{request.Method} {request.Path} answered {(int)answer.StatusCode} {answer.ReasonPhrase}: {text}");

                return new HttpResponse<T> { IsSuccess = true, Body = JsonConvert.DeserializeObject<T>(text) };
            }
            catch (Exception e) when (!token.IsCancellationRequested)
            {
                return new HttpResponse<T> { Exception = e };
            }
        }
    }
}

namespace Clients.General.HttpClient.Interfaces
{
    public interface IGenericHttpClient
    {
        delegate IGenericHttpClient Factory(HttpClientOptions options);

        Task<HttpResponse<T>> ExecuteAsync<T>(Action<HttpRequest> configure, CancellationToken token = default);
    }
}

namespace Clients.General.HttpClient.Models
{
    public enum ContentType { NoBody, Json }

    public class HttpRequest
    {
        public HttpMethod Method { get; set; } = HttpMethod.Get;
        /// <summary>An absolute address, or one relative to the client's base address.</summary>
        public string Path { get; set; }
        public ContentType ContentType { get; set; }
        public object Body { get; set; }
        public Dictionary<string, object> Headers { get; set; }
    }

    public class HttpResponse<T>
    {
        public bool IsSuccess { get; set; }
        public T Body { get; set; }
        public Exception Exception { get; set; }
    }
}

namespace Clients.General.HttpClient.Models.Configurations
{
    public class HttpClientOptions
    {
        public string BaseUrl { get; set; }
        public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(100);
    }
}

namespace Clients.General.HttpClient.Extensions
{
    public static class HttpRequestExtensions
    {
        /// <summary>The request's body as JSON content, or null when it has none.</summary>
        public static HttpContent ToContent(this HttpRequest request) =>
            request.ContentType == ContentType.Json
                ? new StringContent(JsonConvert.SerializeObject(request.Body), Encoding.UTF8, "application/json")
                : null;
    }
}
