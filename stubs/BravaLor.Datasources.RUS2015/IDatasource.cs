// Stand-in for the host program's datasource SDK: the interface through which the host drives a datasource.
using System;
using System.Collections.Generic;
using BravaLor.Datasources.RUS2015.Events;
using BravaLor.Datasources.RUS2015.Support;

namespace BravaLor.Datasources.RUS2015.Interface
{
    public interface IDatasource
    {
        event Action<DatasourceLogLevel, string> OnLog;
        event Action<string, int, int?> OnProgressInfo;
        event EventHandler<DatasourceEndpointProgressInfoEventArgs> OnEndpointProgressInfo;

        bool FinishedReading { get; }

        object GetInfo(string JsonDatasourceGetInfoRequest);
        string Initialize(string JsonDatasourceSettings, bool FullImport);
        IEnumerable<DatasourceField> AutoCreateFields();
        int GetTotalRecords();
        void PrepareForRead();
        IEnumerable<object> ReadNextData(int Portion);
        void Close();
    }
}
