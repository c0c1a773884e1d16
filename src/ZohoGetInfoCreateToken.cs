/*
 * Adds the login e-mail and password that a CreateToken GetInfo request sends to the token
 * service.
 */
namespace BravaLor.Datasources.Zoho.RUS2015
{
    public class ZohoGetInfoCreateToken : ZohoGetInfoBase
    {
        #region Resource=CreateToken

        public string Email { get; set; }

        public string Password { get; set; }

        #endregion
    }
}
