using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Data.Sqlite;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using Xunit;

namespace GALLANIX.WebServer.Tests
{
    /// <summary>
    /// The web server on a temporary database of its own.
    /// </summary>
    public sealed class Server : WebApplicationFactory<Program>
    {
        private readonly string database = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");

        protected override void ConfigureWebHost(IWebHostBuilder builder) =>
            builder.UseSetting("ConnectionStrings:CVCloud", $"Data Source={database};Foreign Keys=True");

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            SqliteConnection.ClearAllPools();
            File.Delete(database);
        }

        /// <summary>
        /// Sends the request with the user's Authtoken and the body as it is or as JSON, checks its status and returns its JSON body.
        /// </summary>
        public async Task<JsonElement> Call(string user, string method, string url, object body = null,
            HttpStatusCode status = HttpStatusCode.OK)
        {
            using var request = new HttpRequestMessage(new HttpMethod(method), url)
            {
                Content = body as HttpContent ?? (body == null ? null : JsonContent.Create(body))
            };
            request.Headers.Add("Authtoken", user);
            request.Headers.Add("Accept", "application/json");
            var response = await CreateClient().SendAsync(request);
            string text = await response.Content.ReadAsStringAsync();
            Assert.True(status == response.StatusCode, $"{method} {url}: {response.StatusCode} {text}");
            return text == "" ? default : JsonDocument.Parse(text).RootElement;
        }

        /// <summary>
        /// The values of one column of the rows, comma-separated.
        /// </summary>
        public static string Column(JsonElement rows, string name = "name") =>
            string.Join(",", rows.EnumerateArray().Select(row => row.GetProperty(name).ToString()));
    }
}
