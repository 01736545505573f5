// Stand-in for the accounting package's SDK (a COM server that runs only inside the Windows
// accounting program): the exporter, which writes the company's records that pass its filters to
// a file, in code page 1252 and with no XML declaration.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace PeachtreeAccounting
{
    public interface Export
    {
        void Export();
        void SetFilename(string sFile);
        void SetFileType(PeachwIEFileType eType);
        void SetFileExistsOption(peachwExpFileExistsOpt eOption);
        void SetSortField(short iField);
        void ClearExportFieldList();
        void AddToExportFieldList(short iField);
        void SetFilterValue(short iField, PeachwIEFilterOperation eOperation, string sFrom, string sTo);
        void SetDateFilterValue(PeachwIEDateFilterOperation eOperation, DateTime dtFrom, DateTime dtTo);
    }

    internal class Exporter : Export
    {
        private readonly string _sCompany;
        private readonly PeachwIEObj _eObject;
        private string _sFile = null;
        private List<short> _Fields = new List<short>();
        private List<Func<XElement, bool>> _Filters = new List<Func<XElement, bool>>();
        private Func<XElement, bool> _DateFilter = null;

        public Exporter(string sCompany, PeachwIEObj eObject)
        {
            _sCompany = sCompany;
            _eObject = eObject;
        }

        public void Export()
        {
            XElement xRoot = CompanyData.Load(_sCompany, _eObject).Root;
            List<XElement> records = xRoot.Elements()
                .Where(r => _Filters.All(f => f(r)) && (_DateFilter == null || _DateFilter(r)))
                .Select(r => new XElement(r)).ToList();

            // Price level n is field n + 6; naming any of them keeps only those levels' prices.
            List<string> levels = _Fields.Where(f => f >= 7 && f <= 16).Select(f => (f - 6).ToString()).ToList();
            if (levels.Count > 0)
            {
                foreach (XElement xPrice in records.SelectMany(r => r.Elements("Sales_Prices").Elements("Sales_Price_Info")).ToList())
                {
                    if (!levels.Contains((string)xPrice.Attribute("Key")))
                        xPrice.Remove();
                }
            }

            File.WriteAllText(_sFile, new XElement(xRoot.Name, records).ToString(SaveOptions.DisableFormatting), Encoding.GetEncoding(1252));
        }

        public void SetFilename(string sFile)
        {
            _sFile = sFile;
        }

        public void SetFileType(PeachwIEFileType eType)
        {
        }

        public void SetFileExistsOption(peachwExpFileExistsOpt eOption)
        {
        }

        public void SetSortField(short iField)
        {
        }

        public void ClearExportFieldList()
        {
            _Fields.Clear();
        }

        public void AddToExportFieldList(short iField)
        {
            _Fields.Add(iField);
        }

        /// <summary>
        /// Range keeps from &lt;= value &lt;= to, ordinal ignoring case, an empty bound open; EqualTo
        /// keeps an equal value ignoring case, and ALL keeps every record. A field with no meaning
        /// for the object is ignored.
        /// </summary>
        public void SetFilterValue(short iField, PeachwIEFilterOperation eOperation, string sFrom, string sTo)
        {
            string sElement = FilterField(iField);
            if (sElement == null)
                return;
            if (eOperation == PeachwIEFilterOperation.peachwIEFilterOperationEqualTo)
            {
                _Filters.Add(r => string.Equals(sFrom, "ALL", StringComparison.OrdinalIgnoreCase) ||
                                  string.Equals((string)r.Element(sElement) ?? "", sFrom, StringComparison.OrdinalIgnoreCase));
            }
            else
            {
                _Filters.Add(r =>
                {
                    string sValue = (string)r.Element(sElement) ?? "";
                    return (string.IsNullOrEmpty(sFrom) || string.Compare(sFrom, sValue, StringComparison.OrdinalIgnoreCase) <= 0) &&
                           (string.IsNullOrEmpty(sTo) || string.Compare(sValue, sTo, StringComparison.OrdinalIgnoreCase) <= 0);
                });
            }
        }

        /// <summary>
        /// Range keeps the records whose Date falls on a day from dtFrom to dtTo; All keeps every
        /// record.
        /// </summary>
        public void SetDateFilterValue(PeachwIEDateFilterOperation eOperation, DateTime dtFrom, DateTime dtTo)
        {
            if (eOperation == PeachwIEDateFilterOperation.peachwIEDateFilterOperationAll)
            {
                _DateFilter = null;
                return;
            }
            _DateFilter = r =>
            {
                DateTime dtDate;
                return DateTime.TryParse((string)r.Element("Date"), out dtDate) && dtDate.Date >= dtFrom.Date && dtDate.Date <= dtTo.Date;
            };
        }

        private string FilterField(short iField)
        {
            if (iField == 0)
                return CompanyData.KeyField(_eObject);
            bool bPartner = _eObject == PeachwIEObj.peachwIEObjCustomerList || _eObject == PeachwIEObj.peachwIEObjVendorList;
            if (bPartner && iField == 2)
                return "Type";
            if (bPartner && iField == 3)
                return "Status";
            if (_eObject == PeachwIEObj.peachwIEObjInventoryItemsList && iField == 3)
                return "Class_Description";
            return null;
        }
    }
}
