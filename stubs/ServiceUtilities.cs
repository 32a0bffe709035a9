// Small replacement of the service utilities library (Brimerel.Xcalibur.Service.Utilities): the
// event subject, the critical section helpers, the install path and the REST client.
using System;
using System.IO;
using System.Net.Http;
using System.Reactive.Subjects;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Brimerel.Xcalibur.Common.Models.Exceptions;
using Newtonsoft.Json;

namespace Brimerel.Xcalibur.Service.Utilities
{
    /// <summary>
    /// Events of one type, raised by one party and observed by others.
    /// </summary>
    public interface ISubjectWrapper<T>
    {
        IObservable<T> Events { get; }
        void RaiseEvent(T eventArgs);
    }

    public static class AsyncUtilities
    {
        /// <summary>
        /// Runs the function while holding the semaphore.
        /// </summary>
        public static async Task<T> CriticalSection<T>(SemaphoreSlim semaphore, Func<T> function)
        {
            await semaphore.WaitAsync().ConfigureAwait(false);
            try
            {
                return function();
            }
            finally
            {
                semaphore.Release();
            }
        }

        /// <summary>
        /// Runs the action while holding the semaphore.
        /// </summary>
        public static Task CriticalSection(SemaphoreSlim semaphore, Action action)
        {
            return CriticalSection(semaphore, () =>
            {
                action();
                return true;
            });
        }

        /// <summary>
        /// Lets the task run on without waiting for it; a fault is handed to onError.
        /// </summary>
        public static void FireAndForget(Task task, Action<Exception> onError)
        {
            task.ContinueWith(faulted => onError(faulted.Exception?.GetBaseException()), TaskContinuationOptions.OnlyOnFaulted);
        }
    }

    /// <summary>
    /// Where the instrument software is installed; here, the program's base directory.
    /// </summary>
    public class RegistryProvider
    {
        public string GetXcaliburPath()
        {
            return AppContext.BaseDirectory;
        }
    }
}

namespace Brimerel.Xcalibur.Service.Utilities.Server
{
    public class SubjectWrapper<T> : ISubjectWrapper<T>
    {
        private readonly Subject<T> _subject = new Subject<T>();

        public IObservable<T> Events => _subject;

        public void RaiseEvent(T eventArgs)
        {
            _subject.OnNext(eventArgs);
        }
    }
}

namespace Brimerel.Xcalibur.Service.Utilities.Net
{
    public interface ISimpleApiRestClient
    {
        Task<T> GetAsyncMethod<T>(string route, string description);
        Task<T> PostAsyncMethod<T>(string route, string description, object body);
        Task<Stream> GetFileStream(string url);
    }

    /// <summary>
    /// JSON over HTTP to one base address; a failed call throws XcsWebClientException.
    /// </summary>
    public class SimpleApiRestClient : ISimpleApiRestClient
    {
        private readonly HttpClient _httpClient;

        public SimpleApiRestClient(string baseAddress)
        {
            _httpClient = new HttpClient { BaseAddress = new Uri(baseAddress) };
        }

        public Task<T> GetAsyncMethod<T>(string route, string description)
        {
            return SendAsync<T>(new HttpRequestMessage(HttpMethod.Get, route), description);
        }

        public Task<T> PostAsyncMethod<T>(string route, string description, object body)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, route)
            {
                Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json")
            };
            return SendAsync<T>(request, description);
        }

        /// <summary>
        /// The whole file in a seekable stream, or null when there is no URL.
        /// </summary>
        public async Task<Stream> GetFileStream(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                return null;
            }

            using var response = await CallAsync(new HttpRequestMessage(HttpMethod.Get, url), "Get file").ConfigureAwait(false);
            return new MemoryStream(await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false));
        }

        private async Task<T> SendAsync<T>(HttpRequestMessage request, string description)
        {
            using var response = await CallAsync(request, description).ConfigureAwait(false);
            var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            try
            {
                return JsonConvert.DeserializeObject<T>(text);
            }
            catch (JsonException e)
            {
                throw new XcsWebClientException($"{description} - invalid answer: {e.Message}");
            }
        }

        private async Task<HttpResponseMessage> CallAsync(HttpRequestMessage request, string description)
        {
            HttpResponseMessage response;
            try
            {
                response = await _httpClient.SendAsync(request).ConfigureAwait(false);
            }
            catch (HttpRequestException e)
            {
                throw new XcsWebClientException($"{description} - {e.Message}");
            }

            if (!response.IsSuccessStatusCode)
            {
                var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                response.Dispose();
                throw new XcsWebClientException($"{description} - {(int)response.StatusCode} {response.ReasonPhrase} {text}".TrimEnd());
            }

            return response;
        }
    }
}
