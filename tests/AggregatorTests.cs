/*
 * Drives the service-provider and partner endpoints over HTTP, using a fresh Server in each test
 * and acting as different users. The tests check that listings are cut to the caller's group scope
 * and that the two kinds stay apart. They also check that an update replaces an aggregator's
 * groups and that associations move aggregators in and out of the available list.
 */
using System.Threading.Tasks;
using Xunit;
using static GALLANIX.WebServer.Tests.Server;

namespace GALLANIX.WebServer.Tests
{
    public class AggregatorTests
    {
        [Theory]
        [InlineData("serviceprovider", "billing/serviceprovider", "serviceProviderId", "billing/partener")]
        [InlineData("partner", "billing/partener", "partnerId", "billing/serviceprovider")]
        public async Task RoundTripSeenPerUsersScope(string route, string listing, string idName, string otherListing)
        {
            using var server = new Server();
            // North holds groups 1 and 2; West holds group 3.
            var north = await server.Call("admin", "POST", $"billing/{route}", new { name = "North", groups = new[] { 1, 2 } });
            var west = await server.Call("admin", "POST", $"billing/{route}", new { name = "West", groups = new[] { 3 } });
            int id = north.GetProperty("id").GetInt32();
            Assert.Equal("North,West", Column(await server.Call("admin", "GET", listing)));
            // The other kind's listing is empty, because every aggregator query filters on type.
            Assert.Equal("", Column(await server.Call("admin", "GET", otherListing)));
            // The expected result needs manager's scope to reach group 1 or 2 but not group 3.
            Assert.Equal("North", Column(await server.Call("manager", "GET", $"billing/{route}/available")));
            Assert.Equal("West", Column(await server.Call("admin", "GET", $"billing/{route}/detail/group?groupId=3")));
            var detail = await server.Call("manager", "GET", $"billing/{route}/detail?{idName}={id}");
            // These are the names of commcell groups 1 and 2, not aggregator names.
            Assert.Equal("North,South", Column(detail.GetProperty("groups")));

            // The update replaces groups 1,2 with group 3, which takes North+ out of manager's
            // scope, so manager's available list turns empty.
            await server.Call("admin", "POST", $"billing/{route}/update", new { id, name = "North+", groups = new[] { 3 } });
            Assert.Equal("", Column(await server.Call("manager", "GET", $"billing/{route}/available")));
            await server.Call("admin", "DELETE", $"billing/{route}", new { id = west.GetProperty("id").GetInt32() });
            // With West deleted, North+ is the only aggregator linked to group 3.
            Assert.Equal("North+", Column(await server.Call("admin", "GET", $"billing/{route}/detail/group?groupId=3")));
        }

        [Fact]
        public async Task AssociationRoundTrip()
        {
            using var server = new Server();
            // Gold is expected to receive id 1, which the association calls below use as
            // billingGroupId.
            await server.Call("admin", "POST", "billing/group", new { name = "Gold" });
            await server.Call("admin", "POST", "billing/serviceprovider", new { name = "North", groups = new[] { 1 } });
            await server.Call("admin", "POST", "billing/serviceprovider", new { name = "West", groups = new[] { 3 } });
            const string ASSOCIATION = "billing/serviceprovider/associations";
            await server.Call("manager", "POST", $"{ASSOCIATION}/create?serviceProviderId=1&billingGroupId=1&minimumFee=10&billingType=1&useAsPO=0");
            // Now that North has an association, only West is left available.
            Assert.Equal("West", Column(await server.Call("admin", "GET", "billing/serviceprovider/available")));
            var viewed = await server.Call("viewer", "GET", ASSOCIATION);
            Assert.Equal("North", Column(viewed, "aggregatorName"));
            Assert.Equal("Gold", Column(viewed, "contractName"));

            await server.Call("manager", "POST", $"{ASSOCIATION}/update?serviceProviderId=1&billingGroupId=1&minimumFee=12.5&billingType=2&useAsPO=1");
            var detail = await server.Call("manager", "GET", "billing/serviceprovider/detail?serviceProviderId=1");
            // The update's minimumFee of 12.5 is read back through the detail's attached
            // association.
            Assert.Equal(12.5, detail.GetProperty("association").GetProperty("minimumFee").GetDouble());
            await server.Call("manager", "DELETE", $"{ASSOCIATION}?serviceProviderId=1");
            // Deleting the association makes North available again beside West.
            Assert.Equal("North,West", Column(await server.Call("admin", "GET", "billing/serviceprovider/available")));
        }

        [Fact]
        public async Task CommcellGroupListIsTheHeldGroupsInScope()
        {
            using var server = new Server();
            await server.Call("admin", "POST", "billing/partner", new { name = "North", groups = new[] { 1, 3 } });
            // Groups 1 and 3 are named North and West; admin sees both, while manager's scope
            // keeps group 1 only.
            Assert.Equal("North,West", Column(await server.Call("admin", "GET", "billing/commcellgrouplist/1")));
            Assert.Equal("North", Column(await server.Call("manager", "GET", "billing/commcellgrouplist/1")));
        }
    }
}
