/*
 * Holds the token, portal and department sent as query values with every Support request.
 */
namespace BravaLor.Datasources.Zoho.RUS2015.ZohoSupport
{
    public class ZohoSupportSettings
    {
        public string Token { get; set; }

        public string Portal { get; set; }

        public string Department { get; set; }
    }
}
