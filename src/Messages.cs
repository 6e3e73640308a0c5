using System.Collections.Generic;

namespace ApiMsg
{
    public class Components
    {
        public string name { get; set; }
        public string value { get; set; }
    }

    public class GetComponentsResponse
    {
        public List<Components> component { get; set; } = new List<Components>();
    }
}

namespace CvEntitiesMsg
{
    public enum EntityType
    {
        CLIENT_GROUP
    }
}

namespace WebReportMsg
{
    /// <summary>
    /// A SKU, service provider or partner; groups are the commcell groups a service provider or
    /// partner holds.
    /// </summary>
    public class BillingGroup
    {
        public int id { get; set; }
        public string name { get; set; }
        public string description { get; set; }
        public List<int> groups { get; set; } = new List<int>();
    }

    /// <summary>
    /// A billing group.
    /// </summary>
    public class Contract
    {
        public int id { get; set; }
        public string name { get; set; }
        public string description { get; set; }
        public string currencyCode { get; set; }
    }
}
