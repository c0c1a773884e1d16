using BravaLor.Datasources.RUS2015.Support;
using System.Web;
using Newtonsoft.Json.Linq;
using BravaLor.Datasources.RUS2015.Datasource;

namespace BravaLor.Datasources.Zoho.RUS2015.ZohoCrm
{
    /// <summary>
    /// Name must match the JSON result key and the switch cases in the derived datasource.
    /// </summary>
    public class ZohoCrmEndpoint
    {
        public string Name { get; set; }
        public string ApiRequest { get; set; }        
    }
}
