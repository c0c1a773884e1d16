// Stand-in for the host program's datasource SDK: the field description and the enums a datasource uses.
namespace BravaLor.Datasources.RUS2015.Support
{
    public class DatasourceField
    {
        public string Identifier { get; set; }
        public string FieldLabel { get; set; }
        public DatasourceFieldType FieldType { get; set; }
    }

    public enum DatasourceFieldType { String, Number, LocalizableString, Phone, Uri }

    public enum DatasourceLogLevel { Trace, Debug, Info, Warn, Error, Fatal }
}
