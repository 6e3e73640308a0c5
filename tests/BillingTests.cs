/*
 * Exercises the SKU, licence, agent, currency and billing-group endpoints over HTTP, with a fresh
 * Server in each test, acting as named users. It also checks how permission and parameter failures
 * are answered: refusals are expected as 401 with errorCode 38, and a missing parameter as 400
 * with a message naming it.
 */
using System.Net;
using System.Text.Json;
using System.Threading.Tasks;
using Xunit;
using static GALLANIX.WebServer.Tests.Server;

namespace GALLANIX.WebServer.Tests
{
    public class BillingTests
    {
        [Fact]
        public async Task SkuRoundTrip()
        {
            using var server = new Server();
            var backup = await server.Call("admin", "POST", "billing/sku", new { name = "Backup", description = "per TB" });
            // Archive has no description, so that column is stored as null.
            var archive = await server.Call("admin", "POST", "billing/sku", new { name = "Archive" });
            // SKUs are expected back in the order they were created.
            Assert.Equal("Backup,Archive", Column(await server.Call("admin", "GET", "billing/sku")));
            Assert.Equal("per TB", (await server.Call("admin", "GET", $"billing/sku/{backup.GetProperty("id")}"))
                .GetProperty("description").GetString());

            // The update sends no description, and UpdateSKU overwrites that column with null;
            // only the name is checked afterwards.
            await server.Call("admin", "POST", "billing/sku/update",
                new { id = backup.GetProperty("id").GetInt32(), name = "Backup+" });
            await server.Call("admin", "DELETE", "billing/sku", new { id = archive.GetProperty("id").GetInt32() });
            var skus = await server.Call("admin", "GET", "billing/sku/short");
            Assert.Equal("Backup+", Column(skus));
            // The short listing carries only id and name, so description is absent from each row.
            Assert.False(skus[0].TryGetProperty("description", out _));
            // The deleted id now finds no row, and the read is expected to answer 204 No Content.
            await server.Call("admin", "GET", $"billing/sku/{archive.GetProperty("id")}", status: HttpStatusCode.NoContent);
        }

        [Fact]
        public async Task LicencesAndAgentsAreThoseTheServersReport()
        {
            using var server = new Server();
            // Licences and agents are the rows loaded at startup, returned in stored order.
            Assert.Equal("Server,Virtual Machine,Capacity", Column(await server.Call("admin", "GET", "billing/license")));
            Assert.Equal("File System,Database,Mailbox", Column(await server.Call("admin", "GET", "billing/agent")));
        }

        [Fact]
        public async Task CurrenciesAndASymbol()
        {
            using var server = new Server();
            // This reads the code column rather than name; the five codes come back in stored
            // order.
            Assert.Equal("USD,EUR,GBP,JPY,INR", Column(await server.Call("admin", "GET", "billing/currency"), "code"));
            // The symbol comes back as a bare JSON string, not an object.
            Assert.Equal("€", (await server.Call("admin", "GET", "billing/currency/symbol?currencyCode=EUR")).GetString());
        }

        [Fact]
        public async Task BillingGroupRoundTrip()
        {
            using var server = new Server();
            // manager may create billing groups, though the refusal test below expects manager to
            // be refused SKUs.
            var gold = await server.Call("manager", "POST", "billing/group", new { name = "Gold", currencyCode = "EUR" });
            var silver = await server.Call("manager", "POST", "billing/group", new { name = "Silver", currencyCode = "USD" });
            int id = gold.GetProperty("id").GetInt32();
            // The update rewrites every column, so currencyCode changes from EUR to GBP.
            await server.Call("manager", "POST", "billing/group/update", new { id, name = "Gold+", currencyCode = "GBP" });
            Assert.Equal("GBP", (await server.Call("manager", "GET", $"billing/group/{id}")).GetProperty("currencyCode").GetString());

            await server.Call("manager", "DELETE", "billing/group", new { id = silver.GetProperty("id").GetInt32() });
            // With Silver deleted, Gold+ is alone in both the full and the short listing.
            Assert.Equal("Gold+", Column(await server.Call("manager", "GET", "billing/group")));
            Assert.Equal("Gold+", Column(await server.Call("manager", "GET", "billing/group/short")));
        }

        /// <summary>
        /// guest and nobody call currency/symbol without currencyCode, which on its own would
        /// answer 400. The expected 401 shows that the feature check runs before the parameter is
        /// read.
        /// </summary>
        [Theory]
        [InlineData("manager", "billing/sku")]
        [InlineData("guest", "billing/currency/symbol")]
        [InlineData("nobody", "billing/currency/symbol")]
        public async Task RefusedFeatureAnswers401BeforeAnyParameterIsRead(string user, string url)
        {
            using var server = new Server();
            var error = await server.Call(user, "GET", url, status: HttpStatusCode.Unauthorized);
            Assert.Equal(38, error.GetProperty("errorCode").GetInt32());
        }

        [Fact]
        public async Task ManageIsEnoughWhereAdminOrManageIsAccepted()
        {
            // manager's components come back Admin "0" before Manage "1".
            using var server = new Server();
            // Getting five currencies back means the request was allowed through.
            Assert.Equal(5, (await server.Call("manager", "GET", "billing/currency")).GetArrayLength());
        }

        [Fact]
        public async Task MissingParameterAnswers400NamingIt()
        {
            using var server = new Server();
            // Omitting currencyCode reaches GetConvertParameter, whose 400 message names the
            // parameter.
            var error = await server.Call("admin", "GET", "billing/currency/symbol", status: HttpStatusCode.BadRequest);
            Assert.Contains("currencyCode", error.GetProperty("errorMessage").GetString());
        }
    }
}
