namespace BravaLor.Datasources.Zoho.RUS2015.ZohoCrm
{
    /// <summary>
    /// Name of an endpoint and its API request path.
    /// Name must match the JSON result key and the switch cases in the derived datasource.
    /// </summary>
    public class ZohoCrmEndpoint
    {
        public string Name { get; set; }
        public string ApiRequest { get; set; }
    }
}
