/*
 * Holds the Resource value that decides which GetInfo request is handled.
 */
namespace BravaLor.Datasources.Zoho.RUS2015
{
    public class ZohoGetInfoBase
    {
        public ZohoGetInfoResource Resource { get; set; }
    }
}
