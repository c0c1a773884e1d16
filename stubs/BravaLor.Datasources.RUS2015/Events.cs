// Stand-in for the host program's datasource SDK: the arguments of an endpoint progress event.
using System;

namespace BravaLor.Datasources.RUS2015.Events
{
    public class DatasourceEndpointProgressInfoEventArgs : EventArgs
    {
        public DatasourceEndpointProgressInfoEventArgs(int Progress, int? TotalRecords)
        {
            this.Progress = Progress;
            this.TotalRecords = TotalRecords;
        }

        public int Progress { get; }
        public int? TotalRecords { get; }
    }
}
