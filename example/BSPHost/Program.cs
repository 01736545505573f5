// The short host example: loads the plugin as the framework does, connects with a request file,
// runs one job with the same request and prints the response XML.
// Usage: dotnet run --project example/BSPHost -- <Method> <request.xml>
using System;
using System.IO;
using System.Xml;
using Obdalia.Int.Platform.BSPPeachtree;

namespace BSPHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            try
            {
                XmlDocument xmlRequest = new XmlDocument();
                // The file's text has its environment variables expanded before it is parsed, so
                // the request can refer to variables such as BSP_CLIENT_DATA. A missing second
                // argument throws here and ends in the catch below with exit code 1.
                xmlRequest.LoadXml(Environment.ExpandEnvironmentVariables(File.ReadAllText(args[1])));
                XmlNode request = xmlRequest.DocumentElement;

                BSPPeachtree plugin = new BSPPeachtree();
                // Connect gets the same request element that the job receives, and it must run
                // before the job. The XmlNode it returns is ignored.
                plugin.Connect(request);
                XmlNode response;
                // The method name must match one of these cases exactly, including case. Any other
                // name throws and exits with code 1.
                switch (args[0])
                {
                    case "GetPartnerList": response = plugin.GetPartnerList(request); break;
                    case "GetItemList": response = plugin.GetItemList(request); break;
                    case "GetTransactionList": response = plugin.GetTransactionList(request); break;
                    case "ImportTransactions": response = plugin.ImportTransactions(request); break;
                    case "ExportTransactions": response = plugin.ExportTransactions(request); break;
                    case "GetParameterValues": response = plugin.GetParameterValues(request); break;
                    case "GetAddressList": response = plugin.GetAddressList(request); break;
                    default: throw new ArgumentException("Unknown method: " + args[0]);
                }
                // A job that returns null prints nothing and still exits with code 0.
                if (response != null)
                    Console.WriteLine(response.OuterXml);
                // Disconnect is reached only when the job succeeds. An exception from Connect or
                // the job skips it.
                plugin.Disconnect();
                return 0;
            }
            catch (Exception e)
            {
                // Only the exception's message is written to standard error. No stack trace is
                // printed.
                Console.Error.WriteLine(e.Message);
                return 1;
            }
        }
    }
}
