/*
 * Tests the commcell group billing endpoints end to end. Each test starts its own Server, so each
 * runs on a fresh temporary database, and it acts as admin, manager or viewer by passing that name
 * in the Authtoken header. Lists are compared as comma-joined columns through Column.
 * AssociationRoundTrip depends on call order: the group posted first becomes contract 1, and the
 * later create, update and delete calls all refer to it.
 */
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;
using static GALLANIX.WebServer.Tests.Server;

namespace GALLANIX.WebServer.Tests
{
    public class CommcellGroupTests
    {
        private const string ASSOCIATION = "billing/commcellgroup/association";

        [Fact]
        public async Task GroupsAreThoseInTheUsersScope()
        {
            using var server = new Server();
            // The admin sees all three groups but the manager only North and South, so the list is
            // limited by the caller's scope.
            Assert.Equal("North,South,West", Column(await server.Call("admin", "GET", "billing/commcellgroup")));
            Assert.Equal("North,South", Column(await server.Call("manager", "GET", "billing/commcellgroup")));
        }

        [Fact]
        public async Task AssociationRoundTrip()
        {
            using var server = new Server();
            await server.Call("admin", "POST", "billing/group", new { name = "Gold", currencyCode = "EUR" });
            // The same create endpoint reads its values from the query string here and from a form
            // body on the next call.
            await server.Call("admin", "POST", $"{ASSOCIATION}/create?groupId=1&contractId=1&minimumFee=100.5&billingType=1&useAsPO=0");
            await server.Call("manager", "POST", $"{ASSOCIATION}/create", new StringContent(
                "groupId=3&contractId=1&minimumFee=50&billingType=2&useAsPO=1", null, "application/x-www-form-urlencoded"));
            // GroupIds 1 and 3 show as North and West.
            Assert.Equal("North,West", Column(await server.Call("admin", "GET", ASSOCIATION), "groupName"));
            var viewed = await server.Call("viewer", "GET", ASSOCIATION);
            Assert.Equal("North", Column(viewed, "groupName"));
            Assert.Equal("Gold", Column(viewed, "contractName"));

            // The update writes to the contract itself, so the detail read next shows minimumFee
            // 75.25, billingType 3 and the € symbol of the EUR currency posted first.
            await server.Call("manager", "POST", $"{ASSOCIATION}/update?groupId=1&contractId=1&minimumFee=75.25&billingType=3&useAsPO=1");
            var contract = (await server.Call("manager", "GET", "billing/contract/detail/1"))[0];
            Assert.Equal(75.25, contract.GetProperty("minimumFee").GetDouble());
            Assert.Equal(3, contract.GetProperty("billingType").GetInt32());
            Assert.Equal("€", contract.GetProperty("symbol").GetString());

            // Deleting by the groupId and contractId pair removes only West, leaving North.
            await server.Call("manager", "DELETE", $"{ASSOCIATION}?groupId=3&contractId=1");
            Assert.Equal("North", Column(await server.Call("admin", "GET", ASSOCIATION), "groupName"));
        }

        [Fact]
        public async Task GroupLookups()
        {
            using var server = new Server();
            // The detail call returns one object rather than an array, so the name is read
            // directly.
            Assert.Equal("South", (await server.Call("admin", "GET", "billing/commcellgroup/detail?clientGroupId=2"))
                .GetProperty("name").GetString());
            Assert.Equal("South Tenant", Column(await server.Call("manager", "GET", "billing/tenant/2")));
            Assert.Equal("South Plan,South Base Plan", Column(await server.Call("admin", "GET", "billing/plan/2")));
            Assert.Equal("South Base Plan", Column(await server.Call("admin", "GET", "billing/baseplan/2")));
        }

        [Fact]
        public async Task UnconvertibleValueAnswers400AndWritesNothing()
        {
            using var server = new Server();
            await server.Call("admin", "POST", "billing/group", new { name = "Gold" });
            // The status argument makes Call assert a 400 instead of a 200.
            var error = await server.Call("admin", "POST",
                $"{ASSOCIATION}/create?groupId=1&contractId=1&minimumFee=abc&billingType=1&useAsPO=0",
                status: HttpStatusCode.BadRequest);
            Assert.Contains("minimumFee", error.GetProperty("errorMessage").GetString());
            // An empty list shows the failed conversion stored no association.
            Assert.Equal(0, (await server.Call("admin", "GET", ASSOCIATION)).GetArrayLength());
        }
    }
}
