namespace BravaLor.Datasources.Zoho.RUS2015.ZohoCrm
{
    /// <summary>
    /// Name of an endpoint and its API request path.
    /// </summary>
    public class ZohoCrmEndpoint
    {
        public string Name { get; set; }
        public string ApiRequest { get; set; }
    }
}
