/*
 * Runs the billing endpoints' SQL through IBillingCVCloudDbContext.Query and returns the rows as
 * they come back. Most methods are a single statement; those that return a single row go through
 * row, which takes the first row or null, so a write matching nothing returns null by way of
 * RETURNING. Service providers and partners share the Aggregator table and are told apart by the
 * type constants, and every method that takes a type filters on it. Listings that take
 * clientGroups are cut to the caller's scope with IN_SCOPE or AGGREGATOR_IN_SCOPE. Creating or
 * updating an aggregator takes two calls: the row write, then setAggregatorGroups, which replaces
 * its group links.
 */
using GALLANIX.WebServer.Services;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using WebReportMsg;

namespace GALLANIX.WebServer.Handlers
{
    /// <summary>
    /// The billing endpoints' work on the billing database. Rows go out as dictionaries of column to
    /// value; a create, update or delete returns the row it stored or removed, and a read of a
    /// missing row returns null. clientGroups is the comma-separated list of group ids that
    /// CVSecurity returned for the caller.
    /// </summary>
    public class CVWebHandlerBilling
    {
        /// <summary>
        /// These are the values stored in Aggregator.type. Each private aggregator method matches
        /// its type in SQL, so an id of one kind is not found through the other kind's methods.
        /// </summary>
        private const int SERVICE_PROVIDER = 1;
        private const int PARTNER = 2;

        /// <summary>
        /// The condition that the group id {0} is in @clientGroups.
        /// </summary>
        private const string IN_SCOPE = "instr(',' || @clientGroups || ',', ',' || {0} || ',') > 0";

        /// <summary>
        /// The condition that the aggregator a holds a group in @clientGroups.
        /// </summary>
        private static readonly string AGGREGATOR_IN_SCOPE =
            "EXISTS (SELECT 1 FROM AggregatorGroup ag WHERE ag.aggregatorId = a.id AND " +
            string.Format(IN_SCOPE, "ag.groupId") + ")";

        /// <summary>
        /// The handler keeps no other state; all data lives in the database reached through this.
        /// </summary>
        private readonly IBillingCVCloudDbContext dbCtx;

        public CVWebHandlerBilling(IBillingCVCloudDbContext dbCtx)
        {
            this.dbCtx = dbCtx;
        }

        /// <summary>
        /// Returns the first row of all the statements' rows, or null when the SQL yields none. An
        /// UPDATE or DELETE whose WHERE matches nothing yields none, so a null from the callers
        /// means not found.
        /// </summary>
        private Dictionary<string, object> row(string sql, object parameters) =>
            dbCtx.Query(sql, parameters).FirstOrDefault();

        public List<Dictionary<string, object>> GetSKUs() => dbCtx.Query("SELECT * FROM SKU");

        /// <summary>
        /// Only id and name come back, so the rows lack description and any other column.
        /// </summary>
        public List<Dictionary<string, object>> GetSKUsInShortFormat() =>
            dbCtx.Query("SELECT id, name FROM SKU");

        /// <summary>
        /// Null when no SKU has the id.
        /// </summary>
        public Dictionary<string, object> GetSKU(int id) =>
            row("SELECT * FROM SKU WHERE id = @id", new { id });

        public Dictionary<string, object> CreateSKU(BillingGroup request) =>
            row("INSERT INTO SKU(name, description) VALUES (@name, @description) RETURNING *", request);

        /// <summary>
        /// Matches by request.id and returns null when no SKU has it. Both columns are overwritten,
        /// so a null description in request clears the stored one.
        /// </summary>
        public Dictionary<string, object> UpdateSKU(BillingGroup request) =>
            row("UPDATE SKU SET name = @name, description = @description WHERE id = @id RETURNING *",
                request);

        /// <summary>
        /// Only request.id matters; the removed row is returned, or null if none existed.
        /// </summary>
        public Dictionary<string, object> DeleteSKU(BillingGroup request) =>
            row("DELETE FROM SKU WHERE id = @id RETURNING *", request);

        public List<Dictionary<string, object>> GetLicenses() => dbCtx.Query("SELECT * FROM License");

        public List<Dictionary<string, object>> GetAgents() => dbCtx.Query("SELECT * FROM Agent");

        public List<Dictionary<string, object>> GetCurrencies() => dbCtx.Query("SELECT * FROM Currency");

        /// <summary>
        /// Null when no currency has the code or its symbol is not a string; the ?. keeps the
        /// indexer from running on a missing row.
        /// </summary>
        public string GetCurrencySymbol(string currencyCode) =>
            row("SELECT symbol FROM Currency WHERE code = @currencyCode", new { currencyCode })?["symbol"]
                as string;

        #region Billing Group
        public List<Dictionary<string, object>> GetAllBillingGroups() =>
            dbCtx.Query("SELECT * FROM Contract");

        public List<Dictionary<string, object>> GetAllBillingGroupsInShortFormat() =>
            dbCtx.Query("SELECT id, name FROM Contract");

        public Dictionary<string, object> GetBillingGroup(int id) =>
            row("SELECT * FROM Contract WHERE id = @id", new { id });

        /// <summary>
        /// currencyCode is stored as given and no Currency row is checked here. For an unknown
        /// code, GetContractDetailsForCommcellGroup's LEFT JOIN later leaves symbol null.
        /// </summary>
        public Dictionary<string, object> CreateBillingGroup(Contract request) =>
            row("INSERT INTO Contract(name, description, currencyCode)" +
                " VALUES (@name, @description, @currencyCode) RETURNING *", request);

        /// <summary>
        /// All three columns are overwritten from request; null when no contract has request.id.
        /// </summary>
        public Dictionary<string, object> UpdateBillingGroup(Contract request) =>
            row("UPDATE Contract SET name = @name, description = @description," +
                " currencyCode = @currencyCode WHERE id = @id RETURNING *", request);

        public Dictionary<string, object> DeleteBillingGroup(Contract request) =>
            row("DELETE FROM Contract WHERE id = @id RETURNING *", request);
        #endregion

        #region Commcell Group
        /// <summary>
        /// With clientGroups "1,2", the test for id 2 asks whether ",1,2," contains ",2,", which it
        /// does. Id 12 looks for ",12," and fails, because the commas on both sides stop partial
        /// matches. An empty clientGroups gives ",," and matches no id.
        /// </summary>
        public List<Dictionary<string, object>> GetCommcellGroups(string clientGroups) =>
            dbCtx.Query("SELECT * FROM CommcellGroup WHERE " + string.Format(IN_SCOPE, "id"),
                new { clientGroups });

        /// <summary>
        /// Looks up by id alone, with no scope condition; null when the group is missing.
        /// </summary>
        public Dictionary<string, object> GetCommcellGroupDetail(string clientGroupId) =>
            row("SELECT * FROM CommcellGroup WHERE id = @clientGroupId", new { clientGroupId });

        /// <summary>
        /// Scope applies to the association's groupId. The LEFT JOIN keeps associations whose group
        /// row is missing, with groupName null, while the inner JOIN on Contract drops those whose
        /// contract row is missing.
        /// </summary>
        public List<Dictionary<string, object>> GetCommcellGroupAssociation(string clientGroups) =>
            dbCtx.Query("SELECT gc.*, g.name AS groupName, c.name AS contractName" +
                " FROM CommcellGroupContract gc LEFT JOIN CommcellGroup g ON g.id = gc.groupId" +
                " JOIN Contract c ON c.id = gc.contractId WHERE " + string.Format(IN_SCOPE, "gc.groupId"),
                new { clientGroups });

        /// <summary>
        /// RETURNING gives the inserted row; the update and delete below find it again by the pair
        /// groupId, contractId.
        /// </summary>
        public Dictionary<string, object> CreateCommcellGroupAssociation(int groupId, int contractId,
            float minimumFee, int billingType, int useAsPO) =>
            row("INSERT INTO CommcellGroupContract(groupId, contractId, minimumFee, billingType, useAsPO)" +
                " VALUES (@groupId, @contractId, @minimumFee, @billingType, @useAsPO) RETURNING *",
                new { groupId, contractId, minimumFee, billingType, useAsPO });

        /// <summary>
        /// Only the fee, billingType and useAsPO change; null when no association has the pair.
        /// </summary>
        public Dictionary<string, object> UpdateCommcellGroupAssociation(int groupId, int contractId,
            float minimumFee, int billingType, int useAsPO) =>
            row("UPDATE CommcellGroupContract SET minimumFee = @minimumFee, billingType = @billingType," +
                " useAsPO = @useAsPO WHERE groupId = @groupId AND contractId = @contractId RETURNING *",
                new { groupId, contractId, minimumFee, billingType, useAsPO });

        public Dictionary<string, object> DeleteCommcellGroupAssociation(int groupId, int contractId) =>
            row("DELETE FROM CommcellGroupContract WHERE groupId = @groupId AND contractId = @contractId" +
                " RETURNING *", new { groupId, contractId });

        /// <summary>
        /// Gives one row per contract linked to the group, carrying the link's fee, billingType and
        /// useAsPO and the currency symbol. symbol is null when the contract's currencyCode has no
        /// Currency row.
        /// </summary>
        public List<Dictionary<string, object>> GetContractDetailsForCommcellGroup(int groupId) =>
            dbCtx.Query("SELECT c.*, gc.minimumFee, gc.billingType, gc.useAsPO, cu.symbol" +
                " FROM CommcellGroupContract gc JOIN Contract c ON c.id = gc.contractId" +
                " LEFT JOIN Currency cu ON cu.code = c.currencyCode WHERE gc.groupId = @groupId",
                new { groupId });

        public List<Dictionary<string, object>> GetTenantsForCommcellGroup(int groupId) =>
            dbCtx.Query("SELECT * FROM Tenant WHERE groupId = @groupId", new { groupId });

        public List<Dictionary<string, object>> GetPlansForCommcellGroup(int groupId) =>
            dbCtx.Query("SELECT * FROM Plan WHERE groupId = @groupId", new { groupId });

        /// <summary>
        /// The isBasePlan = 1 condition narrows GetPlansForCommcellGroup's rows to the base plans.
        /// </summary>
        public List<Dictionary<string, object>> GetBasePlansForCommcellGroup(int groupId) =>
            dbCtx.Query("SELECT * FROM Plan WHERE groupId = @groupId AND isBasePlan = 1", new { groupId });

        /// <summary>
        /// Returns the groups the aggregator holds through AggregatorGroup, kept only where the
        /// caller's scope holds them too. For example, an aggregator holding groups 1 and 3, with
        /// clientGroups "1", yields group 1 only.
        /// </summary>
        public List<Dictionary<string, object>> GetCommCellGroupList(int aggregator, string clientGroups) =>
            dbCtx.Query("SELECT g.* FROM CommcellGroup g JOIN AggregatorGroup ag ON ag.groupId = g.id" +
                " WHERE ag.aggregatorId = @aggregator AND " + string.Format(IN_SCOPE, "g.id"),
                new { aggregator, clientGroups });
        #endregion

        #region Service Provider and Partner
        /// <summary>
        /// Each public aggregator method fixes the kind and forwards to a private method below.
        /// </summary>
        public List<Dictionary<string, object>> GetServiceProviders(string clientGroups) =>
            getAggregators(SERVICE_PROVIDER, clientGroups);

        public List<Dictionary<string, object>> GetParteners(string clientGroups) =>
            getAggregators(PARTNER, clientGroups);

        public Dictionary<string, object> CreateServiceProvider(BillingGroup request) =>
            createAggregator(SERVICE_PROVIDER, request);

        public Dictionary<string, object> CreatePartner(BillingGroup request) =>
            createAggregator(PARTNER, request);

        public Dictionary<string, object> UpdateServiceProvider(BillingGroup request) =>
            updateAggregator(SERVICE_PROVIDER, request);

        public Dictionary<string, object> UpdatePartner(BillingGroup request) =>
            updateAggregator(PARTNER, request);

        /// <summary>
        /// Only request.id is used from the request.
        /// </summary>
        public Dictionary<string, object> DeleteServiceProvider(BillingGroup request) =>
            deleteAggregator(SERVICE_PROVIDER, request.id);

        public Dictionary<string, object> DeletePartner(BillingGroup request) =>
            deleteAggregator(PARTNER, request.id);

        public Dictionary<string, object> GetServiceProviderDetail(int serviceProviderId) =>
            getAggregatorDetail(SERVICE_PROVIDER, serviceProviderId);

        public Dictionary<string, object> GetPartnerDetail(int partnerId) =>
            getAggregatorDetail(PARTNER, partnerId);

        public List<Dictionary<string, object>> GetServiceProviderDetailForGroup(int groupId) =>
            getAggregatorsForGroup(SERVICE_PROVIDER, groupId);

        public List<Dictionary<string, object>> GetPartnerDetailForGroup(int groupId) =>
            getAggregatorsForGroup(PARTNER, groupId);

        public List<Dictionary<string, object>> GetServiceProviderAssociations(string clientGroups) =>
            getAggregatorAssociations(SERVICE_PROVIDER, clientGroups);

        public List<Dictionary<string, object>> GetPartnerAssociations(string clientGroups) =>
            getAggregatorAssociations(PARTNER, clientGroups);

        public List<Dictionary<string, object>> GetAvailableServiceProviders(string clientGroups) =>
            getAvailableAggregators(SERVICE_PROVIDER, clientGroups);

        public List<Dictionary<string, object>> GetAvailablePartners(string clientGroups) =>
            getAvailableAggregators(PARTNER, clientGroups);

        public Dictionary<string, object> CreateServiceProviderAssociation(int serviceProviderId,
            int billingGroupId, float minimumFee, int billingType, int useAsPO) =>
            createAggregatorAssociation(SERVICE_PROVIDER, serviceProviderId, billingGroupId, minimumFee,
                billingType, useAsPO);

        public Dictionary<string, object> CreatePartnerAssociation(int partnerId,
            int billingGroupId, float minimumFee, int billingType, int useAsPO) =>
            createAggregatorAssociation(PARTNER, partnerId, billingGroupId, minimumFee, billingType, useAsPO);

        public Dictionary<string, object> UpdateServiceProviderAssociation(int serviceProviderId,
            int billingGroupId, float minimumFee, int billingType, int useAsPO) =>
            updateAggregatorAssociation(SERVICE_PROVIDER, serviceProviderId, billingGroupId, minimumFee,
                billingType, useAsPO);

        public Dictionary<string, object> UpdatePartnerAssociation(int partnerId,
            int billingGroupId, float minimumFee, int billingType, int useAsPO) =>
            updateAggregatorAssociation(PARTNER, partnerId, billingGroupId, minimumFee, billingType, useAsPO);

        public Dictionary<string, object> DeleteServiceProviderAssociation(int serviceProviderId) =>
            deleteAggregatorAssociation(SERVICE_PROVIDER, serviceProviderId);

        public Dictionary<string, object> DeletePartnerAssociation(int partnerId) =>
            deleteAggregatorAssociation(PARTNER, partnerId);

        /// <summary>
        /// AGGREGATOR_IN_SCOPE refers to the alias a, so Aggregator must carry that alias here. An
        /// aggregator is listed when any one of its groups is in scope; for example, one holding
        /// groups 1,2 is listed for clientGroups "2".
        /// </summary>
        private List<Dictionary<string, object>> getAggregators(int type, string clientGroups) =>
            dbCtx.Query("SELECT * FROM Aggregator a WHERE type = @type AND " + AGGREGATOR_IN_SCOPE,
                new { type, clientGroups });

        /// <summary>
        /// The inserted row, with its new id, goes to setAggregatorGroups, which links
        /// request.groups to that id. Because of RETURNING, no second lookup is needed to write the
        /// links.
        /// </summary>
        private Dictionary<string, object> createAggregator(int type, BillingGroup request) =>
            setAggregatorGroups(row("INSERT INTO Aggregator(type, name, description)" +
                " VALUES (@type, @name, @description) RETURNING *",
                new { type, request.name, request.description }), request.groups);

        /// <summary>
        /// The type condition makes an id of the other kind match nothing. The result is null, and
        /// setAggregatorGroups then leaves every group link alone.
        /// </summary>
        private Dictionary<string, object> updateAggregator(int type, BillingGroup request) =>
            setAggregatorGroups(row("UPDATE Aggregator SET name = @name, description = @description" +
                " WHERE id = @id AND type = @type RETURNING *",
                new { type, request.id, request.name, request.description }), request.groups);

        /// <summary>
        /// Replaces the groups of the stored aggregator, if there is one.
        /// </summary>
        private Dictionary<string, object> setAggregatorGroups(Dictionary<string, object> aggregator,
            List<int> groups)
        {
            // A null aggregator means the write matched nothing, so no links are touched.
            if (aggregator != null)
            {
                // Both statements run in one Query call. First the old links are deleted, then
                // json_each expands the serialized list; for example, [1,2] becomes the rows
                // (id,1) and (id,2). An empty list serializes to [] and leaves the aggregator with
                // no groups, so the list replaces the links rather than adding to them.
                dbCtx.Query("DELETE FROM AggregatorGroup WHERE aggregatorId = @id;" +
                    " INSERT INTO AggregatorGroup(aggregatorId, groupId) SELECT @id, value FROM json_each(@groups)",
                    new { id = aggregator["id"], groups = JsonSerializer.Serialize(groups) });
            }
            // The aggregator row is returned as written, without its groups.
            return aggregator;
        }

        /// <summary>
        /// This statement removes only the Aggregator row. getAggregatorsForGroup joins Aggregator,
        /// so the links of a removed aggregator do not appear there.
        /// </summary>
        private Dictionary<string, object> deleteAggregator(int type, int id) =>
            row("DELETE FROM Aggregator WHERE id = @id AND type = @type RETURNING *", new { type, id });

        /// <summary>
        /// The aggregator, its groups and its association.
        /// </summary>
        private Dictionary<string, object> getAggregatorDetail(int type, int id)
        {
            // The kind is checked before the extra queries run, so a partner id requested as a
            // service provider gives null.
            var aggregator = row("SELECT * FROM Aggregator WHERE id = @id AND type = @type", new { type, id });
            if (aggregator != null)
            {
                // Each group is given as {id, name}; the LEFT JOIN keeps a linked id whose
                // CommcellGroup row is missing, with name null.
                aggregator["groups"] = dbCtx.Query("SELECT ag.groupId AS id, g.name FROM AggregatorGroup ag" +
                    " LEFT JOIN CommcellGroup g ON g.id = ag.groupId WHERE ag.aggregatorId = @id", new { id });
                // Only the first AggregatorContract row is attached, or null when there is none;
                // an aggregator with no such row is what getAvailableAggregators lists.
                aggregator["association"] = row("SELECT * FROM AggregatorContract WHERE aggregatorId = @id",
                    new { id });
            }
            return aggregator;
        }

        /// <summary>
        /// There is no scope condition: this returns every aggregator of the kind linked to
        /// groupId.
        /// </summary>
        private List<Dictionary<string, object>> getAggregatorsForGroup(int type, int groupId) =>
            dbCtx.Query("SELECT a.* FROM Aggregator a JOIN AggregatorGroup ag ON ag.aggregatorId = a.id" +
                " WHERE a.type = @type AND ag.groupId = @groupId", new { type, groupId });

        /// <summary>
        /// Both joins are inner, so an association whose aggregator or contract row is gone is not
        /// listed. Scope follows the aggregator's groups.
        /// </summary>
        private List<Dictionary<string, object>> getAggregatorAssociations(int type, string clientGroups) =>
            dbCtx.Query("SELECT ac.*, a.name AS aggregatorName, c.name AS contractName" +
                " FROM AggregatorContract ac JOIN Aggregator a ON a.id = ac.aggregatorId" +
                " JOIN Contract c ON c.id = ac.contractId WHERE a.type = @type AND " + AGGREGATOR_IN_SCOPE,
                new { type, clientGroups });

        /// <summary>
        /// Available means in scope and with no AggregatorContract row. Creating an association
        /// removes the aggregator from this list, and deleting the association brings it back.
        /// </summary>
        private List<Dictionary<string, object>> getAvailableAggregators(int type, string clientGroups) =>
            dbCtx.Query("SELECT * FROM Aggregator a WHERE type = @type AND " + AGGREGATOR_IN_SCOPE +
                " AND id NOT IN (SELECT aggregatorId FROM AggregatorContract)", new { type, clientGroups });

        /// <summary>
        /// The INSERT ... SELECT from Aggregator inserts nothing when no aggregator has that id and
        /// type. A wrong kind or id therefore returns null instead of storing a link.
        /// </summary>
        private Dictionary<string, object> createAggregatorAssociation(int type, int id, int billingGroupId,
            float minimumFee, int billingType, int useAsPO) =>
            row("INSERT INTO AggregatorContract(aggregatorId, contractId, minimumFee, billingType, useAsPO)" +
                " SELECT id, @billingGroupId, @minimumFee, @billingType, @useAsPO FROM Aggregator" +
                " WHERE id = @id AND type = @type RETURNING *",
                new { type, id, billingGroupId, minimumFee, billingType, useAsPO });

        /// <summary>
        /// The subquery is NULL when no aggregator of the kind has the id, and aggregatorId = NULL
        /// is never true, so nothing changes and null comes back. contractId can change here as
        /// well. If the aggregator has several association rows, all of them are updated and the
        /// first is returned.
        /// </summary>
        private Dictionary<string, object> updateAggregatorAssociation(int type, int id, int billingGroupId,
            float minimumFee, int billingType, int useAsPO) =>
            row("UPDATE AggregatorContract SET contractId = @billingGroupId, minimumFee = @minimumFee," +
                " billingType = @billingType, useAsPO = @useAsPO" +
                " WHERE aggregatorId = (SELECT id FROM Aggregator WHERE id = @id AND type = @type) RETURNING *",
                new { type, id, billingGroupId, minimumFee, billingType, useAsPO });

        /// <summary>
        /// The same NULL-subquery rule as the update applies: a wrong kind or id deletes nothing
        /// and returns null.
        /// </summary>
        private Dictionary<string, object> deleteAggregatorAssociation(int type, int id) =>
            row("DELETE FROM AggregatorContract" +
                " WHERE aggregatorId = (SELECT id FROM Aggregator WHERE id = @id AND type = @type) RETURNING *",
                new { type, id });
        #endregion
    }
}
