/*
 * Runs GetUrl against a real HTTP listener on a free loopback port. The cases are a known origin,
 * an unknown origin answered with 404, a 200 answer without a url, and a missing ApiUrl setting.
 * Each test instance gets its own listener and a fresh data folder with empty settings, so a test
 * that needs the service must store ApiUrl first.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using jaltavex.Sources.Logic;
using jaltavex.Sources.Utils;
using Xunit;

namespace jaltavex.Tests
{
    /// <summary>
    /// A client-origin service on 127.0.0.1: PROD and DEV get a URL made from the origin, EMPTY an
    /// answer without a url, any other origin 404.
    /// </summary>
    public sealed class ApiCommunicationTests : IDisposable
    {
        private readonly HttpListener _listener = new();
        private readonly string _apiUrl;

        public ApiCommunicationTests()
        {
            // Binding to port 0 lets the system choose a free port, which the probe then releases
            // for the HttpListener.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            _apiUrl = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
            _listener.Prefixes.Add(_apiUrl);
            _listener.Start();
            // Serves in the background without being awaited. The loop ends when Dispose closes
            // the listener and GetContextAsync throws.
            _ = ServeAsync();

            TestFolders.UseNewDataFolder();
            MyUtils.InitLocalSettings();
        }

        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }

                var origin = context.Request.QueryString["clientOrigin"];
                string? body = context.Request.Url!.AbsolutePath != "/url" ? null
                    : origin is "PROD" or "DEV" ? $"{{\"url\": \"https://{origin.ToLowerInvariant()}.example/\"}}"
                    : origin == "EMPTY" ? "{}" : null;
                context.Response.StatusCode = body is null ? 404 : 200;
                if (body is not null)
                    await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(body));
                context.Response.Close();
            }
        }

        public void Dispose() => _listener.Close();

        [Fact]
        public async Task KnownOriginGivesItsUrl()
        {
            MyUtils.AddUpdateAppSettings("ApiUrl", _apiUrl);

            var result = await new ApiCommunication().GetUrl("DEV");

            Assert.True(result.Result);
            Assert.Equal("https://dev.example/", result.Url);
        }

        [Theory]
        [InlineData("UNKNOWN")]
        [InlineData("EMPTY")]
        public async Task UnknownOriginOrAnswerWithoutUrlFails(string origin)
        {
            MyUtils.AddUpdateAppSettings("ApiUrl", _apiUrl);

            Assert.False((await new ApiCommunication().GetUrl(origin)).Result);
        }

        [Fact]
        public async Task MissingApiUrlFails()
        {
            // The constructor's fresh settings hold no ApiUrl, so GetUrl fails before any request
            // is sent.
            Assert.False((await new ApiCommunication().GetUrl("PROD")).Result);
        }
    }
}
