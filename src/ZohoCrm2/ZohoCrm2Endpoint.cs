/*
 * Pairs a module name, which is also its JSON result key, with its API path.
 */
namespace BravaLor.Datasources.Zoho.RUS2015.ZohoCrm2
{
    public class ZohoCrm2Endpoint
    {
        public string Name { get; set; }

        public string ApiRequest { get; set; }
    }
}
