// Stand-in for the host program's datasource SDK: the base class that hands each public call on to
// the datasource's protected method and raises its events.
using System;
using System.Collections.Generic;
using BravaLor.Datasources.RUS2015.Events;
using BravaLor.Datasources.RUS2015.Interface;
using BravaLor.Datasources.RUS2015.Support;

namespace BravaLor.Datasources.RUS2015
{
    public abstract class DatasourceBase : IDatasource
    {
        public event Action<DatasourceLogLevel, string> OnLog;
        public event Action<string, int, int?> OnProgressInfo;
        public event EventHandler<DatasourceEndpointProgressInfoEventArgs> OnEndpointProgressInfo;

        public bool FinishedReading { get; protected set; }

        public object GetInfo(string JsonDatasourceGetInfoRequest)
        {
            return DatasourceGetInfo(JsonDatasourceGetInfoRequest);
        }

        public string Initialize(string JsonDatasourceSettings, bool FullImport)
        {
            return DatasourceInitialize(JsonDatasourceSettings, FullImport);
        }

        public IEnumerable<DatasourceField> AutoCreateFields()
        {
            return DatasourceAutoCreateFields();
        }

        public int GetTotalRecords()
        {
            return DatasourceGetTotalRecords();
        }

        public void PrepareForRead()
        {
            FinishedReading = false;
            DatasourcePrepareForRead();
        }

        public IEnumerable<object> ReadNextData(int Portion)
        {
            return DatasourceReadNextData(Portion);
        }

        public void Close()
        {
            DatasourceFinalize();
        }

        protected abstract object DatasourceGetInfo(string JsonDatasourceGetInfoRequest);
        protected abstract string DatasourceInitialize(string JsonDatasourceSettings, bool FullImport);
        protected abstract IEnumerable<DatasourceField> DatasourceAutoCreateFields();
        protected abstract int DatasourceGetTotalRecords();
        protected abstract void DatasourcePrepareForRead();
        protected abstract IEnumerable<object> DatasourceReadNextData(int Portion);
        protected abstract void DatasourceFinalize();

        protected virtual void DatasourcePrepareForPreview(int PreviewSize)
        {
        }

        protected void fireLog(DatasourceLogLevel Level, string Message)
        {
            OnLog?.Invoke(Level, Message);
        }

        protected void fireProgressInfo(string Message, int Progress, int? TotalRecords)
        {
            OnProgressInfo?.Invoke(Message, Progress, TotalRecords);
        }

        protected void fireDatasourceEndpointProgressInfo(int Progress, int? TotalRecords = null)
        {
            OnEndpointProgressInfo?.Invoke(this, new DatasourceEndpointProgressInfoEventArgs(Progress, TotalRecords));
        }
    }
}
