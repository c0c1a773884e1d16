// The example host: does the host program's part, creating a datasource and driving it through
// IDatasource.
//   dotnet run --project example -- NAME getinfo 'REQUEST'
//   dotnet run --project example -- NAME read 'SETTINGS' [PORTION]
using System;
using BravaLor.Datasources.RUS2015.Interface;
using BravaLor.Datasources.Zoho.RUS2015.ZohoCrm;
using BravaLor.Datasources.Zoho.RUS2015.ZohoCrm2;
using BravaLor.Datasources.Zoho.RUS2015.ZohoSupport;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using ZohoServer;

namespace Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            try
            {
                // When ZOHO_SERVER is set, every https WebRequest in this process is sent to that
                // server, keeping only the path and query. Registration has to happen before the
                // datasource sends its first request.
                string server = Environment.GetEnvironmentVariable("ZOHO_SERVER");
                if (!string.IsNullOrEmpty(server))
                {
                    ZohoServerRedirect.Register(new Uri(server));
                }

                IDatasource datasource;
                // The first argument picks the datasource. A missing argument throws
                // IndexOutOfRangeException, which the catch below turns into exit code 1.
                switch (args[0])
                {
                    case "ZohoCrm": datasource = new ZohoCrmSimpleDatasource(); break;
                    case "ZohoCrm2": datasource = new ZohoCrm2SimpleDatasource(); break;
                    case "ZohoSupport": datasource = new ZohoSupportSimpleDatasource(); break;
                    default: throw new ArgumentException("Unknown datasource: " + args[0]);
                }
                // Log and progress lines go to stderr, so stdout carries only the JSON results.
                datasource.OnLog += (level, message) => Console.Error.WriteLine($"{level}: {message}");
                datasource.OnProgressInfo += (message, progress, total) => Console.Error.WriteLine($"Progress: {message} {progress}/{total}");

                switch (args[1])
                {
                    case "getinfo":
                        Console.WriteLine(JsonConvert.SerializeObject(datasource.GetInfo(args[2])));
                        break;
                    case "read":
                        // Prints the settings string that Initialize returns, then the field list
                        // with enum values written as names by StringEnumConverter.
                        Console.WriteLine(datasource.Initialize(args[2], true));
                        Console.WriteLine(JsonConvert.SerializeObject(datasource.AutoCreateFields(), new StringEnumConverter()));
                        // The portion defaults to 100 records. A non-numeric fourth argument
                        // throws FormatException and ends with exit code 1.
                        int portion = args.Length > 3 ? int.Parse(args[3]) : 100;
                        datasource.PrepareForRead();
                        // The loop stops only when the datasource reports FinishedReading. Each
                        // ReadNextData call may give fewer records than the portion, or none.
                        while (!datasource.FinishedReading)
                        {
                            foreach (object record in datasource.ReadNextData(portion))
                            {
                                Console.WriteLine(JsonConvert.SerializeObject(record));
                            }
                        }
                        datasource.Close();
                        break;
                    default:
                        throw new ArgumentException("Unknown command: " + args[1]);
                }
                return 0;
            }
            catch (Exception e)
            {
                // Any failure, including a bad command or datasource name, prints the exception
                // type and message to stderr and returns 1.
                Console.Error.WriteLine($"{e.GetType().FullName}: {e.Message}");
                return 1;
            }
        }
    }
}
