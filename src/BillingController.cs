/*
 * Serves the billing HTTP API for SKUs, licenses, agents, currencies, billing groups, commcell
 * groups, service providers, partners and their associations. Each action fetches the caller's
 * three billing feature components through CVUser.GetComponents and tests them with
 * userHasBillingFeatureAccess. If the required feature is missing it throws a 401
 * HandlerException; otherwise it reads request parameters and calls the shared
 * CVWebHandlerBilling. Listing actions for groups, providers, partners and associations also pass
 * the handler getClientGroups' result, so the output is limited to client groups on which the
 * caller holds the matching capability. The user id, database context and handler are fixed in the
 * constructor.
 */
using ApiMsg;
using GALLANIX.WebServer.Handlers;
using GALLANIX.WebServer.Services;
using CvEntitiesMsg;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.Net;
using WebReportMsg;

namespace GALLANIX.WebServer.Controllers
{
    /// <summary>
    /// Three access tiers recur below: Admin only; Admin or Manage; and Admin, Manage or View. Only
    /// the three association listing GETs accept View. The base class supplies WebSessionInfo and
    /// GetConvertParameter, both used here.
    /// </summary>
    public class BillingController : CVControllerBase
    {
        private readonly IServiceProvider provider;
        /// <summary>
        /// Captured once at construction from the session. Every GetComponents call in the actions
        /// uses this id, so each feature check reflects the user whose session built the
        /// controller.
        /// </summary>
        private readonly int LoggedInUserId;
        /// <summary>
        /// Built per controller instance from the service provider and handed to the handler, its
        /// only consumer in this class.
        /// </summary>
        private readonly IBillingCVCloudDbContext dbCtx;
        /// <summary>
        /// Every action delegates its real work to this one instance, so all handler calls made
        /// during one controller's life share the same database context.
        /// </summary>
        private readonly CVWebHandlerBilling handler;

        /// <summary>
        /// Feature names as the user service reports them. userHasBillingFeatureAccess compares
        /// them to component names ignoring case. Every action requests all three in one
        /// comma-separated list, whatever tier it needs.
        /// </summary>
        private const string FEATURE_ADMIN_BILLING = "Billing.Admin";
        private const string FEATURE_MANAGE_BILLING = "Billing.Manage";
        private const string FEATURE_VIEW_BILLING = "Billing.View";

        /// <summary>
        /// getClientGroups maps Admin, Manage and View to these ids in that order and passes the
        /// chosen one to CVSecurity.GetEntitiesWithPermission.
        /// </summary>
        private const int BILLING_ADMIN_CAPABILITY_ID = 172;
        private const int BILLING_MANAGE_CAPABILITY_ID = 173;
        private const int BILLING_VIEW_CAPABILITY_ID = 182;

        public BillingController(IServiceProvider provider) : base(provider)
        {
            this.provider = provider;
            // Only the user id is kept; the other two outputs are discarded.
            base.WebSessionInfo.GetLoggedInUserInfo(out _, out int loggedInUserId, out _);
            LoggedInUserId = loggedInUserId;
            // The context must exist before the handler, which receives it in its constructor.
            dbCtx = new CVCloudDBContext(provider);
            handler = new CVWebHandlerBilling(dbCtx);
        }

        /// <summary>
        /// Always throws and never returns. The actions call it inside an if with no else or
        /// return, so the handler call after it is skipped only because this throws. The status
        /// sent is 401.
        /// </summary>
        private void throwUnauthorizedException()
        {
            throw new HandlerException(HttpStatusCode.Unauthorized, "User is not authorized", 38);
        }

        /// <summary>
        /// Walks the components in the order they were returned and, for each one, checks every
        /// requested name against it case-insensitively. Any component whose name matches a
        /// requested name grants access when its value is exactly "1"; a matching component with
        /// another value does not end the walk. So if Billing.Admin holds "0" and a later
        /// Billing.Manage component holds "1", a request for either gives true. An empty
        /// component list or an empty names array gives false.
        /// </summary>
        private bool userHasBillingFeatureAccess(List<Components> components, params string[] names)
        {
            // The outer loop runs over components. Their order decides which match is found first
            // but never changes the boolean result.
            foreach (Components component in components)
            {
                foreach (string name in names)
                {
                    // The name test uses OrdinalIgnoreCase, so billing.admin matches
                    // Billing.Admin. The value test is an exact ordinal match: "1" passes, while
                    // "01", " 1" or "true" do not.
                    if (name.Equals(component.name, StringComparison.OrdinalIgnoreCase)
                        && component.value.Equals("1"))
                    {
                        // Returns on the first hit, so later components are not examined.
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Maps the user's strongest billing feature to a capability id and returns the client
        /// groups the user holds that capability on. Admin is tried before Manage, and Manage
        /// before View, so a user with several features gets the broadest one. Each probe goes
        /// through userHasBillingFeatureAccess, so a feature counts only where it holds "1".
        /// </summary>
        private string getClientGroups(List<Components> components)
        {
            // Stays 0 only when none of the three features holds "1". Every caller in this class
            // runs getClientGroups after a check that requires at least one of them, so a nonzero
            // id always reaches GetEntitiesWithPermission from here.
            int capabilityId = 0;
            if (userHasBillingFeatureAccess(components, FEATURE_ADMIN_BILLING))
            {
                capabilityId = BILLING_ADMIN_CAPABILITY_ID;
            }
            else if (userHasBillingFeatureAccess(components, FEATURE_MANAGE_BILLING))
            {
                capabilityId = BILLING_MANAGE_CAPABILITY_ID;
            }
            else if (userHasBillingFeatureAccess(components, FEATURE_VIEW_BILLING))
            {
                capabilityId = BILLING_VIEW_CAPABILITY_ID;
            }
            // A new CVSecurity is created per call, and the returned string goes unchanged to the
            // handler. Example: an Admin-or-Manage action reached by a user with Billing.Admin "0"
            // and Billing.Manage "1" passes 173 here.
            return new CVSecurity().GetEntitiesWithPermission(
                capabilityId,
                EntityType.CLIENT_GROUP);
        }

        /// <summary>
        /// Admin only. The fetched list names all three features, but only Billing.Admin holding
        /// "1" passes.
        /// </summary>
        [HttpGet("billing/sku")]
        public IActionResult GetSKUs()
        {
            // A fresh CVUser per request; the components it returns are the only input to the
            // access check.
            var cvUser = new CVUser();
            var response = cvUser.GetComponents(LoggedInUserId,
                    $"{FEATURE_ADMIN_BILLING},{FEATURE_MANAGE_BILLING},{FEATURE_VIEW_BILLING}");
            // Billing.Manage or Billing.View alone is rejected here, even though both were
            // fetched.
            if (!userHasBillingFeatureAccess(response.component, FEATURE_ADMIN_BILLING))
            {
                // Throws, so handler.GetSKUs is never reached for an unauthorized caller.
                throwUnauthorizedException();
            }
            return Ok(handler.GetSKUs());
        }

        /// <summary>
        /// ASP.NET Core routing ranks literal segments above parameter segments, so
        /// billing/sku/short reaches this action rather than GetSKU. Admin or Manage may call it, a
        /// wider tier than the full SKU list.
        /// </summary>
        [HttpGet("billing/sku/short")]
        public IActionResult GetSKUsInShortFormat()
        {
            var cvUser = new CVUser();
            var response = cvUser.GetComponents(LoggedInUserId,
                    $"{FEATURE_ADMIN_BILLING},{FEATURE_MANAGE_BILLING},{FEATURE_VIEW_BILLING}");
            if (!userHasBillingFeatureAccess(response.component, FEATURE_ADMIN_BILLING
                , FEATURE_MANAGE_BILLING))
            {
                throwUnauthorizedException();
            }
            return Ok(handler.GetSKUsInShortFormat());
        }

        /// <summary>
        /// Admin only, with no parameters; the handler call takes nothing from the request.
        /// </summary>
        [HttpGet("billing/license")]
        public IActionResult GetLicenses()
        {
            var cvUser = new CVUser();
            var response = cvUser.GetComponents(LoggedInUserId,
                    $"{FEATURE_ADMIN_BILLING},{FEATURE_MANAGE_BILLING},{FEATURE_VIEW_BILLING}");
            if (!userHasBillingFeatureAccess(response.component, FEATURE_ADMIN_BILLING))
            {
                throwUnauthorizedException();
            }
            return Ok(handler.GetLicenses());
        }

        /// <summary>
        /// Same Admin-only gate as GetLicenses. Returns the handler's agent list without any client
        /// group scoping.
        /// </summary>
        [HttpGet("billing/agent")]
        public IActionResult GetAgents()
        {
            var cvUser = new CVUser();
            var response = cvUser.GetComponents(LoggedInUserId,
                    $"{FEATURE_ADMIN_BILLING},{FEATURE_MANAGE_BILLING},{FEATURE_VIEW_BILLING}");
            if (!userHasBillingFeatureAccess(response.component, FEATURE_ADMIN_BILLING))
            {
                throwUnauthorizedException();
            }
            return Ok(handler.GetAgents());
        }

        /// <summary>
        /// Admin or Manage; a user with only Billing.View gets 401.
        /// </summary>
        [HttpGet("billing/currency")]
        public IActionResult GetCurrencies()
        {
            var cvUser = new CVUser();
            var response = cvUser.GetComponents(LoggedInUserId,
                    $"{FEATURE_ADMIN_BILLING},{FEATURE_MANAGE_BILLING},{FEATURE_VIEW_BILLING}");
            if (!userHasBillingFeatureAccess(response.component, FEATURE_ADMIN_BILLING,
                FEATURE_MANAGE_BILLING))
            {
                throwUnauthorizedException();
            }
            return Ok(handler.GetCurrencies());
        }

        /// <summary>
        /// Admin or Manage. currencyCode is read only after the check passes, so an unauthorized
        /// caller is rejected before any parameter is looked at.
        /// </summary>
        [HttpGet("billing/currency/symbol")]
        public IActionResult GetCurrencySymbol()
        {
            var cvUser = new CVUser();
            var response = cvUser.GetComponents(LoggedInUserId,
                    $"{FEATURE_ADMIN_BILLING},{FEATURE_MANAGE_BILLING},{FEATURE_VIEW_BILLING}");
            if (!userHasBillingFeatureAccess(response.component, FEATURE_ADMIN_BILLING,
                FEATURE_MANAGE_BILLING))
            {
                throwUnauthorizedException();
            }
            // Not validated here; whatever GetConvertParameter yields goes straight to the
            // handler.
            string currencyCode = GetConvertParameter<string>("currencyCode",
                nameof(GetCurrencySymbol));
            return Ok(handler.GetCurrencySymbol(currencyCode));
        }

        /// <summary>
        /// id comes from the route segment, not from GetConvertParameter. Admin only.
        /// </summary>
        [HttpGet("billing/sku/{id}")]
        public IActionResult GetSKU(int id)
        {
            var cvUser = new CVUser();
            var response = cvUser.GetComponents(LoggedInUserId,
                    $"{FEATURE_ADMIN_BILLING},{FEATURE_MANAGE_BILLING},{FEATURE_VIEW_BILLING}");
            if (!userHasBillingFeatureAccess(response.component, FEATURE_ADMIN_BILLING))
            {
                throwUnauthorizedException();
            }
            return Ok(handler.GetSKU(id));
        }

        /// <summary>
        /// Admin only. The SKU arrives as a BillingGroup bound from the JSON body and is passed
        /// unchanged to the handler.
        /// </summary>
        [HttpPost("billing/sku")]
        public IActionResult CreateSKU([FromBody] BillingGroup request)
        {
            var cvUser = new CVUser();
            var response = cvUser.GetComponents(LoggedInUserId,
                    $"{FEATURE_ADMIN_BILLING},{FEATURE_MANAGE_BILLING},{FEATURE_VIEW_BILLING}");
            if (!userHasBillingFeatureAccess(response.component, FEATURE_ADMIN_BILLING))
            {
                throwUnauthorizedException();
            }
            return Ok(handler.CreateSKU(request));
        }

        /// <summary>
        /// Updates use POST on a separate /update route rather than another verb on billing/sku.
        /// Admin only.
        /// </summary>
        [HttpPost("billing/sku/update")]
        public IActionResult UpdateSKU([FromBody] BillingGroup request)
        {
            var cvUser = new CVUser();
            var response = cvUser.GetComponents(LoggedInUserId,
                    $"{FEATURE_ADMIN_BILLING},{FEATURE_MANAGE_BILLING},{FEATURE_VIEW_BILLING}");
            if (!userHasBillingFeatureAccess(response.component, FEATURE_ADMIN_BILLING))
            {
                throwUnauthorizedException();
            }
            return Ok(handler.UpdateSKU(request));
        }

        /// <summary>
        /// DELETE on the same path as the POST create. The target is again read from the request
        /// body as a BillingGroup.
        /// </summary>
        [HttpDelete("billing/sku")]
        public IActionResult DeleteSKU([FromBody] BillingGroup request)
        {
            var cvUser = new CVUser();
            var response = cvUser.GetComponents(LoggedInUserId,
                    $"{FEATURE_ADMIN_BILLING},{FEATURE_MANAGE_BILLING},{FEATURE_VIEW_BILLING}");
            if (!userHasBillingFeatureAccess(response.component, FEATURE_ADMIN_BILLING))
            {
                throwUnauthorizedException();
            }
            return Ok(handler.DeleteSKU(request));
        }

        #region Billing Group
        /// <summary>
        /// Admin or Manage for every billing group action in this region, reads and writes alike.
        /// </summary>
        [HttpGet("billing/group")]
        public IActionResult GetAllBillingGroups()
        {
            var cvUser = new CVUser();
            var response = cvUser.GetComponents(LoggedInUserId,
                    $"{FEATURE_ADMIN_BILLING},{FEATURE_MANAGE_BILLING},{FEATURE_VIEW_BILLING}");
            if (!userHasBillingFeatureAccess(response.component, FEATURE_ADMIN_BILLING,
                FEATURE_MANAGE_BILLING))
            {
                throwUnauthorizedException();
            }
            return Ok(handler.GetAllBillingGroups());
        }

        /// <summary>
        /// As with SKUs, the literal short segment is matched ahead of billing/group/{id}.
        /// </summary>
        [HttpGet("billing/group/short")]
        public IActionResult GetAllBillingGroupsInShortFormat()
        {
            var cvUser = new CVUser();
            var response = cvUser.GetComponents(LoggedInUserId,
                    $"{FEATURE_ADMIN_BILLING},{FEATURE_MANAGE_BILLING},{FEATURE_VIEW_BILLING}");
            if (!userHasBillingFeatureAccess(response.component, FEATURE_ADMIN_BILLING,
                FEATURE_MANAGE_BILLING))
            {
                throwUnauthorizedException();
            }
            return Ok(handler.GetAllBillingGroupsInShortFormat());
        }

        /// <summary>
        /// id is the route value. The handler call is not scoped by client groups.
        /// </summary>
        [HttpGet("billing/group/{id}")]
        public IActionResult GetBillingGroup(int id)
        {
            var cvUser = new CVUser();
            var response = cvUser.GetComponents(LoggedInUserId,
                    $"{FEATURE_ADMIN_BILLING},{FEATURE_MANAGE_BILLING},{FEATURE_VIEW_BILLING}");
            if (!userHasBillingFeatureAccess(response.component, FEATURE_ADMIN_BILLING,
                FEATURE_MANAGE_BILLING))
            {
                throwUnauthorizedException();
            }
            return Ok(handler.GetBillingGroup(id));
        }

        /// <summary>
        /// Billing groups are bound from the body as Contract, while SKUs, service providers and
        /// partners use BillingGroup.
        /// </summary>
        [HttpPost("billing/group")]
        public IActionResult CreateBillingGroup([FromBody] Contract request)
        {
            var cvUser = new CVUser();
            var response = cvUser.GetComponents(LoggedInUserId,
                    $"{FEATURE_ADMIN_BILLING},{FEATURE_MANAGE_BILLING},{FEATURE_VIEW_BILLING}");
            if (!userHasBillingFeatureAccess(response.component, FEATURE_ADMIN_BILLING,
                FEATURE_MANAGE_BILLING))
            {
                throwUnauthorizedException();
            }
            return Ok(handler.CreateBillingGroup(request));
        }

        /// <summary>
        /// Same Admin-or-Manage gate as creation; the full Contract body is forwarded.
        /// </summary>
        [HttpPost("billing/group/update")]
        public IActionResult UpdateBillingGroup([FromBody] Contract request)
        {
            var cvUser = new CVUser();
            var response = cvUser.GetComponents(LoggedInUserId,
                    $"{FEATURE_ADMIN_BILLING},{FEATURE_MANAGE_BILLING},{FEATURE_VIEW_BILLING}");
            if (!userHasBillingFeatureAccess(response.component, FEATURE_ADMIN_BILLING,
                FEATURE_MANAGE_BILLING))
            {
                throwUnauthorizedException();
            }
            return Ok(handler.UpdateBillingGroup(request));
        }

        /// <summary>
        /// DELETE that reads a Contract from the body. Manage suffices, unlike SKU deletion, which
        /// needs Admin.
        /// </summary>
        [HttpDelete("billing/group")]
        public IActionResult DeleteBillingGroup([FromBody] Contract request)
        {
            var cvUser = new CVUser();
            var response = cvUser.GetComponents(LoggedInUserId,
                    $"{FEATURE_ADMIN_BILLING},{FEATURE_MANAGE_BILLING},{FEATURE_VIEW_BILLING}");
            if (!userHasBillingFeatureAccess(response.component, FEATURE_ADMIN_BILLING,
                FEATURE_MANAGE_BILLING))
            {
                throwUnauthorizedException();
            }
            return Ok(handler.DeleteBillingGroup(request));
        }
        #endregion

        /// <summary>
        /// Admin or Manage. The handler lists commcell groups only within the client groups that
        /// getClientGroups returns.
        /// </summary>
        [HttpGet("billing/commcellgroup")]
        public IActionResult GetCommcellGroups()
        {
            var cvUser = new CVUser();
            var response = cvUser.GetComponents(LoggedInUserId,
                    $"{FEATURE_ADMIN_BILLING},{FEATURE_MANAGE_BILLING},{FEATURE_VIEW_BILLING}");
            if (!userHasBillingFeatureAccess(response.component, FEATURE_ADMIN_BILLING,
                FEATURE_MANAGE_BILLING))
            {
                throwUnauthorizedException();
            }
            // Runs only after the check passes, so at least one feature holds "1" and the
            // capability id is Admin's or, failing that, Manage's.
            string clientGroups = getClientGroups(response.component);
            return Ok(handler.GetCommcellGroups(clientGroups));
        }

        /// <summary>
        /// One of the three endpoints open to Billing.View. For a View-only user both higher
        /// features fail in getClientGroups, so capability 182 scopes the result.
        /// </summary>
        [HttpGet("billing/commcellgroup/association")]
        public IActionResult GetCommcellGroupAssociation()
        {
            var cvUser = new CVUser();
            var response = cvUser.GetComponents(LoggedInUserId,
                    $"{FEATURE_ADMIN_BILLING},{FEATURE_MANAGE_BILLING},{FEATURE_VIEW_BILLING}");
            if (!userHasBillingFeatureAccess(response.component, FEATURE_ADMIN_BILLING,
                FEATURE_MANAGE_BILLING, FEATURE_VIEW_BILLING))
            {
                throwUnauthorizedException();
            }
            string clientGroups = getClientGroups(response.component);
            return Ok(handler.GetCommcellGroupAssociation(clientGroups));
        }

        /// <summary>
        /// Admin only. clientGroupId is read as a string, and the result is not scoped by
        /// getClientGroups.
        /// </summary>
        [HttpGet("billing/commcellgroup/detail")]
        public IActionResult GetCommcellGroupDetail()
        {
            var cvUser = new CVUser();
            var response = cvUser.GetComponents(LoggedInUserId,
                    $"{FEATURE_ADMIN_BILLING},{FEATURE_MANAGE_BILLING},{FEATURE_VIEW_BILLING}");
            if (!userHasBillingFeatureAccess(response.component, FEATURE_ADMIN_BILLING))
            {
                throwUnauthorizedException();
            }
            string clientGroupId = GetConvertParameter<string>("clientGroupId",
                nameof(GetCommcellGroupDetail));
            return Ok(handler.GetCommcellGroupDetail(clientGroupId));
        }

        /// <summary>
        /// No body is bound. All five inputs come from GetConvertParameter in this order: groupId,
        /// contractId, minimumFee, billingType, useAsPO.
        /// </summary>
        [HttpPost("billing/commcellgroup/association/create")]
        public IActionResult CreateCommcellGroupAssociation()
        {
            var cvUser = new CVUser();
            var response = cvUser.GetComponents(LoggedInUserId,
                    $"{FEATURE_ADMIN_BILLING},{FEATURE_MANAGE_BILLING},{FEATURE_VIEW_BILLING}");
            if (!userHasBillingFeatureAccess(response.component, FEATURE_ADMIN_BILLING,
                FEATURE_MANAGE_BILLING))
            {
                throwUnauthorizedException();
            }
            int groupId = GetConvertParameter<int>("groupId", nameof(CreateCommcellGroupAssociation));
            int contractId = GetConvertParameter<int>("contractId",
                nameof(CreateCommcellGroupAssociation));
            // minimumFee is a float and useAsPO an int; both are forwarded as read.
            float minimumFee = GetConvertParameter<float>("minimumFee",
                nameof(CreateCommcellGroupAssociation));
            int billingType = GetConvertParameter<int>("billingType",
                nameof(CreateCommcellGroupAssociation));
            int useAsPO = GetConvertParameter<int>("useAsPO",
                nameof(CreateCommcellGroupAssociation));

            return Ok(handler.CreateCommcellGroupAssociation(groupId,
                contractId, minimumFee, billingType, useAsPO));
        }

        /// <summary>
        /// Same five parameters and gate as creation, forwarded in the same order to the handler's
        /// update call.
        /// </summary>
        [HttpPost("billing/commcellgroup/association/update")]
        public IActionResult UpdateCommcellGroupAssociation()
        {
            var cvUser = new CVUser();
            var response = cvUser.GetComponents(LoggedInUserId,
                    $"{FEATURE_ADMIN_BILLING},{FEATURE_MANAGE_BILLING},{FEATURE_VIEW_BILLING}");
            if (!userHasBillingFeatureAccess(response.component, FEATURE_ADMIN_BILLING,
                FEATURE_MANAGE_BILLING))
            {
                throwUnauthorizedException();
            }
            int groupId = GetConvertParameter<int>("groupId", nameof(UpdateCommcellGroupAssociation));
            int contractId = GetConvertParameter<int>("contractId",
                nameof(UpdateCommcellGroupAssociation));
            float minimumFee = GetConvertParameter<float>("minimumFee",
                nameof(UpdateCommcellGroupAssociation));
            int billingType = GetConvertParameter<int>("billingType",
                nameof(UpdateCommcellGroupAssociation));
            int useAsPO = GetConvertParameter<int>("useAsPO",
                nameof(UpdateCommcellGroupAssociation));

            return Ok(handler.UpdateCommcellGroupAssociation(groupId,
                contractId, minimumFee, billingType, useAsPO));
        }

        /// <summary>
        /// Only the group and contract ids are read; the fee and billing settings used on creation
        /// are not needed to delete.
        /// </summary>
        [HttpDelete("billing/commcellgroup/association")]
        public IActionResult DeleteCommcellGroupAssociation()
        {
            var cvUser = new CVUser();
            var response = cvUser.GetComponents(LoggedInUserId,
                    $"{FEATURE_ADMIN_BILLING},{FEATURE_MANAGE_BILLING},{FEATURE_VIEW_BILLING}");
            if (!userHasBillingFeatureAccess(response.component, FEATURE_ADMIN_BILLING,
                FEATURE_MANAGE_BILLING))
            {
                throwUnauthorizedException();
            }
            int groupId = GetConvertParameter<int>("groupId", nameof(DeleteCommcellGroupAssociation));
            int contractId = GetConvertParameter<int>("contractId",
                nameof(DeleteCommcellGroupAssociation));
            return Ok(handler.DeleteCommcellGroupAssociation(groupId, contractId));
        }

        /// <summary>
        /// groupid comes from the route. Admin or Manage.
        /// </summary>
        [HttpGet("billing/contract/detail/{groupid}")]
        public IActionResult GetContractDetailsForCommcellGroup(int groupid)
        {
            var cvUser = new CVUser();
            var response = cvUser.GetComponents(LoggedInUserId,
                    $"{FEATURE_ADMIN_BILLING},{FEATURE_MANAGE_BILLING},{FEATURE_VIEW_BILLING}");
            if (!userHasBillingFeatureAccess(response.component, FEATURE_ADMIN_BILLING,
                FEATURE_MANAGE_BILLING))
            {
                throwUnauthorizedException();
            }
            return Ok(handler.GetContractDetailsForCommcellGroup(groupid));
        }

        /// <summary>
        /// Same gate and route shape as the contract details action, but asks the handler for the
        /// group's tenants.
        /// </summary>
        [HttpGet("billing/tenant/{groupid}")]
        public IActionResult GetTenantsForCommcellGroup(int groupid)
        {
            var cvUser = new CVUser();
            var response = cvUser.GetComponents(LoggedInUserId,
                    $"{FEATURE_ADMIN_BILLING},{FEATURE_MANAGE_BILLING},{FEATURE_VIEW_BILLING}");
            if (!userHasBillingFeatureAccess(response.component, FEATURE_ADMIN_BILLING,
                FEATURE_MANAGE_BILLING))
            {
                throwUnauthorizedException();
            }
            return Ok(handler.GetTenantsForCommcellGroup(groupid));
        }

        /// <summary>
        /// aggregator comes from the route and is passed along with the client group scope from
        /// getClientGroups.
        /// </summary>
        [HttpGet("billing/commcellgrouplist/{aggregator}")]
        public IActionResult GetCommCellGroupList(int aggregator)
        {
            var cvUser = new CVUser();
            var response = cvUser.GetComponents(LoggedInUserId,
                    $"{FEATURE_ADMIN_BILLING},{FEATURE_MANAGE_BILLING},{FEATURE_VIEW_BILLING}");
            if (!userHasBillingFeatureAccess(response.component, FEATURE_ADMIN_BILLING,
                FEATURE_MANAGE_BILLING))
            {
                throwUnauthorizedException();
            }
            string clientGroups = getClientGroups(response.component);
            return Ok(handler.GetCommCellGroupList(aggregator, clientGroups));
        }

        /// <summary>
        /// Admin only, unlike the contract and tenant lookups for the same groupid route value,
        /// which also admit Manage.
        /// </summary>
        [HttpGet("billing/plan/{groupid}")]
        public IActionResult GetPlansForCommcellGroup(int groupid)
        {
            var cvUser = new CVUser();
            var response = cvUser.GetComponents(LoggedInUserId,
                    $"{FEATURE_ADMIN_BILLING},{FEATURE_MANAGE_BILLING},{FEATURE_VIEW_BILLING}");
            if (!userHasBillingFeatureAccess(response.component, FEATURE_ADMIN_BILLING))
            {
                throwUnauthorizedException();
            }
            return Ok(handler.GetPlansForCommcellGroup(groupid));
        }

        /// <summary>
        /// Admin only, mirroring GetPlansForCommcellGroup.
        /// </summary>
        [HttpGet("billing/baseplan/{groupid}")]
        public IActionResult GetBasePlansForCommcellGroup(int groupid)
        {
            var cvUser = new CVUser();
            var response = cvUser.GetComponents(LoggedInUserId,
                    $"{FEATURE_ADMIN_BILLING},{FEATURE_MANAGE_BILLING},{FEATURE_VIEW_BILLING}");
            if (!userHasBillingFeatureAccess(response.component, FEATURE_ADMIN_BILLING))
            {
                throwUnauthorizedException();
            }
            return Ok(handler.GetBasePlansForCommcellGroup(groupid));
        }

        #region Service Provider
        /// <summary>
        /// Admin only, yet still scoped by getClientGroups. The check has just proved that
        /// Billing.Admin holds "1", so the capability chosen is always 172.
        /// </summary>
        [HttpGet("billing/serviceprovider")]
        public IActionResult GetServiceProviders()
        {
            var cvUser = new CVUser();
            var response = cvUser.GetComponents(LoggedInUserId,
                    $"{FEATURE_ADMIN_BILLING},{FEATURE_MANAGE_BILLING},{FEATURE_VIEW_BILLING}");
            if (!userHasBillingFeatureAccess(response.component, FEATURE_ADMIN_BILLING))
            {
                throwUnauthorizedException();
            }
            string clientGroups = getClientGroups(response.component);
            return Ok(handler.GetServiceProviders(clientGroups));
        }

        /// <summary>
        /// Same as GetServiceProviders: Admin only, and getClientGroups always resolves to the
        /// Admin capability here.
        /// </summary>
        [HttpGet("billing/partener")]
        public IActionResult GetParteners()
        {
            var cvUser = new CVUser();
            var response = cvUser.GetComponents(LoggedInUserId,
                    $"{FEATURE_ADMIN_BILLING},{FEATURE_MANAGE_BILLING},{FEATURE_VIEW_BILLING}");
            if (!userHasBillingFeatureAccess(response.component, FEATURE_ADMIN_BILLING))
            {
                throwUnauthorizedException();
            }
            string clientGroups = getClientGroups(response.component);
            return Ok(handler.GetParteners(clientGroups));
        }

        /// <summary>
        /// Service provider create, update and delete all require Admin and take a BillingGroup
        /// body.
        /// </summary>
        [HttpPost("billing/serviceprovider")]
        public IActionResult CreateServiceProvider([FromBody] BillingGroup request)
        {
            var cvUser = new CVUser();
            var response = cvUser.GetComponents(LoggedInUserId,
                    $"{FEATURE_ADMIN_BILLING},{FEATURE_MANAGE_BILLING},{FEATURE_VIEW_BILLING}");
            if (!userHasBillingFeatureAccess(response.component, FEATURE_ADMIN_BILLING))
            {
                throwUnauthorizedException();
            }
            return Ok(handler.CreateServiceProvider(request));
        }

        /// <summary>
        /// POST on an /update route, following the SKU update convention.
        /// </summary>
        [HttpPost("billing/serviceprovider/update")]
        public IActionResult UpdateServiceProvider([FromBody] BillingGroup request)
        {
            var cvUser = new CVUser();
            var response = cvUser.GetComponents(LoggedInUserId,
                    $"{FEATURE_ADMIN_BILLING},{FEATURE_MANAGE_BILLING},{FEATURE_VIEW_BILLING}");
            if (!userHasBillingFeatureAccess(response.component, FEATURE_ADMIN_BILLING))
            {
                throwUnauthorizedException();
            }
            return Ok(handler.UpdateServiceProvider(request));
        }

        /// <summary>
        /// DELETE shares its path with the create and list routes; the verb alone selects this
        /// action.
        /// </summary>
        [HttpDelete("billing/serviceprovider")]
        public IActionResult DeleteServiceProvider([FromBody] BillingGroup request)
        {
            var cvUser = new CVUser();
            var response = cvUser.GetComponents(LoggedInUserId,
                    $"{FEATURE_ADMIN_BILLING},{FEATURE_MANAGE_BILLING},{FEATURE_VIEW_BILLING}");
            if (!userHasBillingFeatureAccess(response.component, FEATURE_ADMIN_BILLING))
            {
                throwUnauthorizedException();
            }
            return Ok(handler.DeleteServiceProvider(request));
        }

        /// <summary>
        /// Partner writes mirror the service provider ones: Admin only, with the BillingGroup body
        /// forwarded unchanged.
        /// </summary>
        [HttpPost("billing/partner")]
        public IActionResult CreatePartner([FromBody] BillingGroup request)
        {
            var cvUser = new CVUser();
            var response = cvUser.GetComponents(LoggedInUserId,
                    $"{FEATURE_ADMIN_BILLING},{FEATURE_MANAGE_BILLING},{FEATURE_VIEW_BILLING}");
            if (!userHasBillingFeatureAccess(response.component, FEATURE_ADMIN_BILLING))
            {
                throwUnauthorizedException();
            }
            return Ok(handler.CreatePartner(request));
        }

        /// <summary>
        /// Admin only; the body is UpdatePartner's only input.
        /// </summary>
        [HttpPost("billing/partner/update")]
        public IActionResult UpdatePartner([FromBody] BillingGroup request)
        {
            var cvUser = new CVUser();
            var response = cvUser.GetComponents(LoggedInUserId,
                    $"{FEATURE_ADMIN_BILLING},{FEATURE_MANAGE_BILLING},{FEATURE_VIEW_BILLING}");
            if (!userHasBillingFeatureAccess(response.component, FEATURE_ADMIN_BILLING))
            {
                throwUnauthorizedException();
            }
            return Ok(handler.UpdatePartner(request));
        }

        /// <summary>
        /// DELETE with a body. Admin only.
        /// </summary>
        [HttpDelete("billing/partner")]
        public IActionResult DeletePartner([FromBody] BillingGroup request)
        {
            var cvUser = new CVUser();
            var response = cvUser.GetComponents(LoggedInUserId,
                    $"{FEATURE_ADMIN_BILLING},{FEATURE_MANAGE_BILLING},{FEATURE_VIEW_BILLING}");
            if (!userHasBillingFeatureAccess(response.component, FEATURE_ADMIN_BILLING))
            {
                throwUnauthorizedException();
            }
            return Ok(handler.DeletePartner(request));
        }

        /// <summary>
        /// Admin only. groupId comes from GetConvertParameter after the check, not from the route.
        /// </summary>
        [HttpGet("billing/serviceprovider/detail/group")]
        public IActionResult GetServiceProviderDetailForGroup()
        {
            var cvUser = new CVUser();
            var response = cvUser.GetComponents(LoggedInUserId,
                    $"{FEATURE_ADMIN_BILLING},{FEATURE_MANAGE_BILLING},{FEATURE_VIEW_BILLING}");
            if (!userHasBillingFeatureAccess(response.component, FEATURE_ADMIN_BILLING))
            {
                throwUnauthorizedException();
            }
            int groupId = GetConvertParameter<int>("groupId",
                nameof(GetServiceProviderDetailForGroup));
            return Ok(handler.GetServiceProviderDetailForGroup(groupId));
        }

        /// <summary>
        /// Partner counterpart of GetServiceProviderDetailForGroup, with the same gate and groupId
        /// parameter.
        /// </summary>
        [HttpGet("billing/partner/detail/group")]
        public IActionResult GetPartnerDetailForGroup()
        {
            var cvUser = new CVUser();
            var response = cvUser.GetComponents(LoggedInUserId,
                            $"{FEATURE_ADMIN_BILLING},{FEATURE_MANAGE_BILLING},{FEATURE_VIEW_BILLING}");
            if (!userHasBillingFeatureAccess(response.component, FEATURE_ADMIN_BILLING))
            {
                throwUnauthorizedException();
            }
            int groupId = GetConvertParameter<int>("groupId",
                nameof(GetPartnerDetailForGroup));
            return Ok(handler.GetPartnerDetailForGroup(groupId));
        }

        /// <summary>
        /// Admin or Manage, unlike the per-group detail above, which needs Admin. serviceProviderId
        /// is read as an int.
        /// </summary>
        [HttpGet("billing/serviceprovider/detail")]
        public IActionResult GetServiceProviderDetail()
        {
            var cvUser = new CVUser();
            var response = cvUser.GetComponents(LoggedInUserId,
                    $"{FEATURE_ADMIN_BILLING},{FEATURE_MANAGE_BILLING},{FEATURE_VIEW_BILLING}");
            if (!userHasBillingFeatureAccess(response.component, FEATURE_ADMIN_BILLING,
                FEATURE_MANAGE_BILLING))
            {
                throwUnauthorizedException();
            }
            int serviceProviderId = GetConvertParameter<int>("serviceProviderId",
                                        nameof(GetServiceProviderDetail));
            return Ok(handler.GetServiceProviderDetail(serviceProviderId));
        }

        /// <summary>
        /// Open to View as well. The returned associations are scoped by whichever capability
        /// getClientGroups picks, so a View-only user sees those for capability 182.
        /// </summary>
        [HttpGet("billing/serviceprovider/associations")]
        public IActionResult GetServiceProviderAssociations()
        {
            var cvUser = new CVUser();
            var response = cvUser.GetComponents(LoggedInUserId,
                    $"{FEATURE_ADMIN_BILLING},{FEATURE_MANAGE_BILLING},{FEATURE_VIEW_BILLING}");
            if (!userHasBillingFeatureAccess(response.component, FEATURE_ADMIN_BILLING,
                FEATURE_MANAGE_BILLING, FEATURE_VIEW_BILLING))
            {
                throwUnauthorizedException();
            }
            string clientGroups = getClientGroups(response.component);
            return Ok(handler.GetServiceProviderAssociations(clientGroups));
        }

        /// <summary>
        /// Same five-parameter shape as the commcell association actions, with serviceProviderId
        /// and billingGroupId in place of groupId and contractId.
        /// </summary>
        [HttpPost("billing/serviceprovider/associations/create")]
        public IActionResult CreateServiceProviderAssociation()
        {
            var cvUser = new CVUser();
            var response = cvUser.GetComponents(LoggedInUserId,
                    $"{FEATURE_ADMIN_BILLING},{FEATURE_MANAGE_BILLING},{FEATURE_VIEW_BILLING}");
            if (!userHasBillingFeatureAccess(response.component, FEATURE_ADMIN_BILLING,
                FEATURE_MANAGE_BILLING))
            {
                throwUnauthorizedException();
            }
            int serviceProviderId = GetConvertParameter<int>("serviceProviderId",
                nameof(CreateServiceProviderAssociation));
            int billingGroupId = GetConvertParameter<int>("billingGroupId",
                nameof(CreateServiceProviderAssociation));
            float minimumFee = GetConvertParameter<float>("minimumFee",
                nameof(CreateServiceProviderAssociation));
            int billingType = GetConvertParameter<int>("billingType",
                nameof(CreateServiceProviderAssociation));
            int useAsPO = GetConvertParameter<int>("useAsPO",
                nameof(CreateServiceProviderAssociation));

            return Ok(handler.CreateServiceProviderAssociation(serviceProviderId,
                billingGroupId, minimumFee, billingType, useAsPO));
        }

        /// <summary>
        /// Admin or Manage; the five values are forwarded in the same order as on creation.
        /// </summary>
        [HttpPost("billing/serviceprovider/associations/update")]
        public IActionResult UpdateServiceProviderAssociation()
        {
            var cvUser = new CVUser();
            var response = cvUser.GetComponents(LoggedInUserId,
                    $"{FEATURE_ADMIN_BILLING},{FEATURE_MANAGE_BILLING},{FEATURE_VIEW_BILLING}");
            if (!userHasBillingFeatureAccess(response.component, FEATURE_ADMIN_BILLING,
                FEATURE_MANAGE_BILLING))
            {
                throwUnauthorizedException();
            }
            int serviceProviderId = GetConvertParameter<int>("serviceProviderId",
                nameof(UpdateServiceProviderAssociation));
            int billingGroupId = GetConvertParameter<int>("billingGroupId",
                nameof(UpdateServiceProviderAssociation));
            float minimumFee = GetConvertParameter<float>("minimumFee",
                nameof(UpdateServiceProviderAssociation));
            int billingType = GetConvertParameter<int>("billingType",
                nameof(UpdateServiceProviderAssociation));
            int useAsPO = GetConvertParameter<int>("useAsPO",
                nameof(UpdateServiceProviderAssociation));

            return Ok(handler.UpdateServiceProviderAssociation(serviceProviderId,
                billingGroupId, minimumFee, billingType, useAsPO));
        }

        /// <summary>
        /// Admin or Manage; only serviceProviderId is read through GetConvertParameter and passed
        /// to the handler.
        /// </summary>
        [HttpDelete("billing/serviceprovider/associations")]
        public IActionResult DeleteServiceProviderAssociation(int aggregator)
        {
            var cvUser = new CVUser();
            var response = cvUser.GetComponents(LoggedInUserId,
                    $"{FEATURE_ADMIN_BILLING},{FEATURE_MANAGE_BILLING},{FEATURE_VIEW_BILLING}");
            if (!userHasBillingFeatureAccess(response.component, FEATURE_ADMIN_BILLING,
                FEATURE_MANAGE_BILLING))
            {
                throwUnauthorizedException();
            }
            int serviceProviderId = GetConvertParameter<int>("serviceProviderId",
                nameof(DeleteServiceProviderAssociation));
            return Ok(handler.DeleteServiceProviderAssociation(serviceProviderId));
        }

        /// <summary>
        /// Partner counterpart of GetServiceProviderAssociations, also open to View and scoped by
        /// getClientGroups.
        /// </summary>
        [HttpGet("billing/partner/associations")]
        public IActionResult GetPartnerAssociations()
        {
            var cvUser = new CVUser();
            var response = cvUser.GetComponents(LoggedInUserId,
                    $"{FEATURE_ADMIN_BILLING},{FEATURE_MANAGE_BILLING},{FEATURE_VIEW_BILLING}");
            if (!userHasBillingFeatureAccess(response.component, FEATURE_ADMIN_BILLING,
                FEATURE_MANAGE_BILLING, FEATURE_VIEW_BILLING))
            {
                throwUnauthorizedException();
            }
            string clientGroups = getClientGroups(response.component);
            return Ok(handler.GetPartnerAssociations(clientGroups));
        }

        /// <summary>
        /// Admin or Manage, with results scoped by getClientGroups. View alone fails the check, so
        /// the capability resolves to 172 or 173.
        /// </summary>
        [HttpGet("billing/serviceprovider/available")]
        public IActionResult GetAvailableServiceProviders()
        {
            var cvUser = new CVUser();
            var response = cvUser.GetComponents(LoggedInUserId,
                    $"{FEATURE_ADMIN_BILLING},{FEATURE_MANAGE_BILLING},{FEATURE_VIEW_BILLING}");
            if (!userHasBillingFeatureAccess(response.component, FEATURE_ADMIN_BILLING,
                FEATURE_MANAGE_BILLING))
            {
                throwUnauthorizedException();
            }
            string clientGroups = getClientGroups(response.component);
            return Ok(handler.GetAvailableServiceProviders(clientGroups));
        }

        /// <summary>
        /// Same gate and scoping as the service provider variant.
        /// </summary>
        [HttpGet("billing/partner/available")]
        public IActionResult GetAvailablePartners()
        {
            var cvUser = new CVUser();
            var response = cvUser.GetComponents(LoggedInUserId,
                    $"{FEATURE_ADMIN_BILLING},{FEATURE_MANAGE_BILLING},{FEATURE_VIEW_BILLING}");
            if (!userHasBillingFeatureAccess(response.component, FEATURE_ADMIN_BILLING,
                FEATURE_MANAGE_BILLING))
            {
                throwUnauthorizedException();
            }
            string clientGroups = getClientGroups(response.component);
            return Ok(handler.GetAvailablePartners(clientGroups));
        }

        /// <summary>
        /// Admin or Manage. The id forwarded is the partnerId request parameter, read through
        /// GetConvertParameter.
        /// </summary>
        [HttpGet("billing/partner/detail")]
        public IActionResult GetPartnerDetail(int partner)
        {
            var cvUser = new CVUser();
            var response = cvUser.GetComponents(LoggedInUserId,
                    $"{FEATURE_ADMIN_BILLING},{FEATURE_MANAGE_BILLING},{FEATURE_VIEW_BILLING}");
            if (!userHasBillingFeatureAccess(response.component, FEATURE_ADMIN_BILLING,
                FEATURE_MANAGE_BILLING))
            {
                throwUnauthorizedException();
            }
            int partnerId = GetConvertParameter<int>("partnerId", nameof(GetPartnerDetail));
            return Ok(handler.GetPartnerDetail(partnerId));
        }

        /// <summary>
        /// Creates a partner association from five request parameters: partnerId, billingGroupId,
        /// minimumFee, billingType and useAsPO.
        /// </summary>
        [HttpPost("billing/partner/associations/create")]
        public IActionResult CreatePartnerAssociation()
        {
            var cvUser = new CVUser();
            var response = cvUser.GetComponents(LoggedInUserId,
                    $"{FEATURE_ADMIN_BILLING},{FEATURE_MANAGE_BILLING},{FEATURE_VIEW_BILLING}");
            if (!userHasBillingFeatureAccess(response.component, FEATURE_ADMIN_BILLING,
                FEATURE_MANAGE_BILLING))
            {
                throwUnauthorizedException();
            }
            int partnerId = GetConvertParameter<int>("partnerId",
                nameof(CreatePartnerAssociation));
            int billingGroupId = GetConvertParameter<int>("billingGroupId",
                nameof(CreatePartnerAssociation));
            float minimumFee = GetConvertParameter<float>("minimumFee",
                nameof(CreatePartnerAssociation));
            int billingType = GetConvertParameter<int>("billingType",
                nameof(CreatePartnerAssociation));
            int useAsPO = GetConvertParameter<int>("useAsPO",
                nameof(CreatePartnerAssociation));

            return Ok(handler.CreatePartnerAssociation(partnerId,
                billingGroupId, minimumFee, billingType, useAsPO));
        }

        /// <summary>
        /// Admin or Manage; forwards the same five values in the same order as creation.
        /// </summary>
        [HttpPost("billing/partner/associations/update")]
        public IActionResult UpdatePartnerAssociation()
        {
            var cvUser = new CVUser();
            var response = cvUser.GetComponents(LoggedInUserId,
                    $"{FEATURE_ADMIN_BILLING},{FEATURE_MANAGE_BILLING},{FEATURE_VIEW_BILLING}");
            if (!userHasBillingFeatureAccess(response.component, FEATURE_ADMIN_BILLING,
                FEATURE_MANAGE_BILLING))
            {
                throwUnauthorizedException();
            }
            int partnerId = GetConvertParameter<int>("partnerId",
                nameof(UpdatePartnerAssociation));
            int billingGroupId = GetConvertParameter<int>("billingGroupId",
                nameof(UpdatePartnerAssociation));
            float minimumFee = GetConvertParameter<float>("minimumFee",
                nameof(UpdatePartnerAssociation));
            int billingType = GetConvertParameter<int>("billingType",
                nameof(UpdatePartnerAssociation));
            int useAsPO = GetConvertParameter<int>("useAsPO",
                nameof(UpdatePartnerAssociation));

            return Ok(handler.UpdatePartnerAssociation(partnerId,
                billingGroupId, minimumFee, billingType, useAsPO));
        }

        /// <summary>
        /// Admin or Manage; only partnerId is read and forwarded to the handler.
        /// </summary>
        [HttpDelete("billing/partner/associations")]
        public IActionResult DeletePartnerAssociation(int partner)
        {
            var cvUser = new CVUser();
            var response = cvUser.GetComponents(LoggedInUserId,
                    $"{FEATURE_ADMIN_BILLING},{FEATURE_MANAGE_BILLING},{FEATURE_VIEW_BILLING}");
            if (!userHasBillingFeatureAccess(response.component, FEATURE_ADMIN_BILLING,
                FEATURE_MANAGE_BILLING))
            {
                throwUnauthorizedException();
            }
            int partnerId = GetConvertParameter<int>("partnerId",
                nameof(DeletePartnerAssociation));
            return Ok(handler.DeletePartnerAssociation(partnerId));
        }
        #endregion
    }
}
