// Stand-in for the management server, which signs users in and holds their billing features and
// security associations. That server commands other machines and is not rebuilt here: these
// classes answer from the tables that ManagementServer.sql creates and fills in the billing database.
using ApiMsg;
using CvEntitiesMsg;
using Microsoft.AspNetCore.Http;
using System;
using System.Linq;

namespace GALLANIX.WebServer.Services
{
    /// <summary>
    /// The session of the user whose token the request carries; an unknown or missing token is
    /// user 0, who holds nothing.
    /// </summary>
    public class WebSessionInfo
    {
        private readonly string userName;
        private readonly int userId;
        private readonly string authToken;

        public WebSessionInfo(IServiceProvider provider, string authToken)
        {
            this.authToken = authToken;
            var user = new CVCloudDBContext(provider)
                .Query("SELECT id, name FROM User WHERE token = @authToken", new { authToken })
                .FirstOrDefault();
            userId = user == null ? 0 : Convert.ToInt32(user["id"]);
            userName = user?["name"] as string;
        }

        public void GetLoggedInUserInfo(out string userName, out int userId, out string authToken)
        {
            userName = this.userName;
            userId = this.userId;
            authToken = this.authToken;
        }
    }

    public class CVUser
    {
        /// <summary>
        /// The user's components of the comma-separated names, in stored order.
        /// </summary>
        public GetComponentsResponse GetComponents(int userId, string names)
        {
            var rows = new CVCloudDBContext(new HttpContextAccessor().HttpContext.RequestServices).Query(
                "SELECT name, value FROM UserComponent WHERE userId = @userId" +
                " AND instr(',' || @names || ',', ',' || name || ',') > 0 ORDER BY rowid",
                new { userId, names });
            return new GetComponentsResponse
            {
                component = rows.Select(row => new Components
                {
                    name = (string)row["name"],
                    value = (string)row["value"]
                }).ToList()
            };
        }
    }

    public class CVSecurity
    {
        /// <summary>
        /// The comma-separated ids of the entities on which the current request's user holds the
        /// capability.
        /// </summary>
        public string GetEntitiesWithPermission(int capabilityId, EntityType entityType)
        {
            var context = new HttpContextAccessor().HttpContext;
            string authToken = context.Request.Headers["Authtoken"];
            return (string)new CVCloudDBContext(context.RequestServices).Query(
                "SELECT group_concat(groupId) AS groups FROM (SELECT s.groupId FROM SecurityAssociation s" +
                " JOIN User u ON u.id = s.userId WHERE u.token = @authToken AND s.capabilityId = @capabilityId" +
                " ORDER BY s.groupId)", new { authToken, capabilityId })[0]["groups"] ?? "";
        }
    }
}
