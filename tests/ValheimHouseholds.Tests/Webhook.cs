/*
 * A loopback HTTP listener that the Discord webhook setting points to for as long as it lives.
 * NextBody answers each post, and Dispose clears the URL and stops listening.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace ValheimHouseholds.Tests
{
    /// <summary>An HTTP listener on 127.0.0.1, set as the Discord WebhookUrl while it lives.</summary>
    public sealed class Webhook : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();

        public Webhook()
        {
            int port;
            // Binding to port 0 makes the OS pick a free port. The probe then stops so the
            // HttpListener can take that port.
            using (var probe = new TcpListener(IPAddress.Loopback, 0))
            {
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            _listener.Start();
            // The "/hook" path falls under the "/" prefix registered above.
            ConfigValues.DiscordWebhookUrl.Value = $"http://127.0.0.1:{port}/hook";
        }

        /// <summary>The body of the next POST, answered 204.</summary>
        public string NextBody()
        {
            var context = _listener.GetContextAsync();
            // Fails if no request arrives within eight seconds.
            Assert.True(context.Wait(8000), "no webhook post arrived");
            Assert.Equal("POST", context.Result.Request.HttpMethod);
            using var reader = new StreamReader(context.Result.Request.InputStream);
            string body = reader.ReadToEnd();
            context.Result.Response.StatusCode = 204;
            context.Result.Response.Close();
            return body;
        }

        public void Dispose()
        {
            ConfigValues.DiscordWebhookUrl.Value = "";
            _listener.Close();
        }
    }
}
