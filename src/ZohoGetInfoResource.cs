/*
 * Kinds of GetInfo request; StringEnumConverter with the EnumMember values maps the JSON strings
 * info and createtoken onto them.
 */
namespace BravaLor.Datasources.Zoho.RUS2015
{
    [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    public enum ZohoGetInfoResource
    {
        [System.Runtime.Serialization.EnumMember(Value = "info")]
        Info,

        [System.Runtime.Serialization.EnumMember(Value = "createtoken")]
        CreateToken
    }
}
