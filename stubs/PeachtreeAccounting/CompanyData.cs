// Stand-in for the accounting package's SDK (a COM server that runs only inside the Windows
// accounting program): the company's books, one XML data file per object in the company folder.
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;

namespace PeachtreeAccounting
{
    internal static class CompanyData
    {
        public static string FilePath(string sCompany, PeachwIEObj eObject)
        {
            return Path.Combine(sCompany, eObject.ToString().Substring("peachwIEObj".Length) + ".xml");
        }

        /// <summary>
        /// Loads the object's data file; throws when the company has none.
        /// </summary>
        public static XDocument Load(string sCompany, PeachwIEObj eObject)
        {
            string sFile = FilePath(sCompany, eObject);
            if (!File.Exists(sFile))
                throw new FileNotFoundException("The company holds no data for " + eObject + ".", sFile);
            return XDocument.Load(sFile);
        }

        /// <summary>
        /// The lines as the package reads them: consecutive lines with the same distribution number
        /// (SalesOrderDistributionNumber, or DistributionNumber on an order) and item, one
        /// Serial_Number each, are one serialised line, so only the first of such a run is kept.
        /// </summary>
        public static IEnumerable<XElement> CountedLines(IEnumerable<XElement> lines)
        {
            XElement xPrevious = null;
            foreach (XElement xLine in lines)
            {
                bool bSameRun = xPrevious != null && xLine.Element("Serial_Number") != null
                    && xPrevious.Element("Serial_Number") != null
                    && DistributionNumber(xLine) == DistributionNumber(xPrevious)
                    && (string)xLine.Element("Item_ID") == (string)xPrevious.Element("Item_ID");
                if (!bSameRun)
                    yield return xLine;
                xPrevious = xLine;
            }
        }

        private static string DistributionNumber(XElement xLine)
        {
            return (string)xLine.Element("SalesOrderDistributionNumber") ?? (string)xLine.Element("DistributionNumber");
        }

        /// <summary>
        /// The element that identifies a record: its number for journals and orders, else its ID.
        /// </summary>
        public static string KeyField(PeachwIEObj eObject)
        {
            switch (eObject)
            {
                case PeachwIEObj.peachwIEObjSalesOrders:
                    return "Sales_Order_Number";
                case PeachwIEObj.peachwIEObjSalesJournal:
                    return "Invoice_Number";
                case PeachwIEObj.peachwIEObjPurchaseOrderJournal:
                    return "PO_Number";
                default:
                    return "ID";
            }
        }
    }
}
