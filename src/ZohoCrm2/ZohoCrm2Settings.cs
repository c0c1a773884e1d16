/*
 * Base URL and auth token, read from and written back as settings JSON.
 */
namespace BravaLor.Datasources.Zoho.RUS2015.ZohoCrm2
{
    public class ZohoCrm2Settings
    {
        public string Url { get; set; }

        public string Token { get; set; }
    }
}
