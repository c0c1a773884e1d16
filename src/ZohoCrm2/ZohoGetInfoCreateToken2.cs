/*
 * A token creation request that adds an accounts URL to the email and password.
 */
namespace BravaLor.Datasources.Zoho.RUS2015.ZohoCrm2
{
    public class ZohoGetInfoCreateToken2 : ZohoGetInfoBase
    {
        public string AccountUrl { get; set; }
        public string Email { get; set; }
        public string Password { get; set; }
    }
}
