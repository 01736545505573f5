// Stand-in for the accounting package's SDK (a COM server that runs only inside the Windows
// accounting program): the importer, which appends the records of a file to the company's books.
using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace PeachtreeAccounting
{
    public class Import
    {
        private readonly string _sCompany;
        private readonly PeachwIEObj _eObject;
        private string _sFile = null;

        internal Import(string sCompany, PeachwIEObj eObject)
        {
            _sCompany = sCompany;
            _eObject = eObject;
        }

        public void ClearImportFieldList()
        {
        }

        public void SetFilename(string sFile)
        {
            _sFile = sFile;
        }

        public void SetFileType(PeachwIEFileType eType)
        {
        }

        /// <summary>
        /// Appends each record of the file under the data file's root and returns one GUID a
        /// record. The package derives a sales order's or invoice's receivable amount from its
        /// lines, and opens a new sales order. A customer's bill-to contact becomes one of its
        /// contacts.
        /// </summary>
        public void ImportAndReturnGUIDs(out string[] guids)
        {
            XElement xImport = XDocument.Load(_sFile).Root;
            XDocument xData = Open(_eObject, xImport.Name);
            XDocument xContacts = null;
            List<string> lstGuids = new List<string>();

            foreach (XElement xRecord in xImport.Elements().ToList())
            {
                if (xRecord.Element("GUID") == null)
                    xRecord.AddFirst(new XElement("GUID", Guid.NewGuid().ToString("B")));
                if (_eObject == PeachwIEObj.peachwIEObjSalesOrders && xRecord.Element("Closed") == null)
                    xRecord.Add(new XElement("Closed", "FALSE"));
                if (_eObject == PeachwIEObj.peachwIEObjSalesOrders || _eObject == PeachwIEObj.peachwIEObjSalesJournal)
                {
                    decimal dTotal = CompanyData.CountedLines(xRecord.Elements().Where(e => e.Name == "SOLines" || e.Name == "SalesLines").Elements())
                        .Elements("Amount").Sum(a => decimal.Parse(a.Value, NumberStyles.Float));
                    xRecord.SetElementValue("Accounts_Receivable_Amount", (-dTotal).ToString());
                }
                if (_eObject == PeachwIEObj.peachwIEObjCustomerList
                    && new[] { "BillToFirstName", "BillToLastName", "EMail_Address", "PhoneNumbers" }.Any(n => xRecord.Element(n) != null))
                {
                    xContacts = xContacts ?? Open(PeachwIEObj.peachwIEObjContactsList, "PAW_Contacts");
                    xContacts.Root.Add(new XElement("PAW_Contact", new XElement("ID", (string)xRecord.Element("ID")),
                        new XElement("ContactFName", (string)xRecord.Element("BillToFirstName") ?? ""),
                        new XElement("ContactLName", (string)xRecord.Element("BillToLastName") ?? ""),
                        new XElement("Email", (string)xRecord.Element("EMail_Address") ?? ""),
                        xRecord.Element("PhoneNumbers")));
                }
                xData.Root.Add(xRecord);
                lstGuids.Add(xRecord.Element("GUID").Value);
            }

            xData.Save(CompanyData.FilePath(_sCompany, _eObject));
            xContacts?.Save(CompanyData.FilePath(_sCompany, PeachwIEObj.peachwIEObjContactsList));
            guids = lstGuids.ToArray();
        }

        /// <summary>
        /// The object's data file, or a new one with the given root when the company has none.
        /// </summary>
        private XDocument Open(PeachwIEObj eObject, XName xRoot)
        {
            string sDataFile = CompanyData.FilePath(_sCompany, eObject);
            return File.Exists(sDataFile) ? XDocument.Load(sDataFile) : new XDocument(new XElement(xRoot));
        }
    }
}
