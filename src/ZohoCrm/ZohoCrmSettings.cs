/*
 * Holds the Zoho CRM auth token read from the datasource settings JSON.
 */
using BravaLor.Datasources.RUS2015.Support;
using System.Web;
using BravaLor.Datasources.RUS2015.Exceptions;

namespace BravaLor.Datasources.Zoho.RUS2015.ZohoCrm
{
    public class ZohoCrmSettings
    {
        public string Token { get; set; }
    }
}
