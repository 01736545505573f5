// Stand-in for the accounting package's SDK (a COM server that runs only inside the Windows
// accounting program): the application over the open company, which hands out exporters and
// importers and answers the journal queries from the company's data files.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace PeachtreeAccounting
{
    public class Application
    {
        private readonly string _sCompany;

        internal Application(string sCompany)
        {
            _sCompany = sCompany;
        }

        /// <summary>
        /// False when PEACHTREE_COMPANY is unset or empty.
        /// </summary>
        public bool CompanyIsOpen
        {
            get { return !string.IsNullOrEmpty(_sCompany); }
        }

        public string CompanyPath
        {
            get { return _sCompany; }
        }

        public Export CreateExporter(PeachwIEObj eObject)
        {
            return new Exporter(_sCompany, eObject);
        }

        public Import CreateImporter(PeachwIEObj eObject)
        {
            return new Import(_sCompany, eObject);
        }

        #region Journal queries

        public void GetOverdueInvoices(int iDays, out DateTime[] dtDueDate, out string[] sTxnNo, out string[] sPartnerName,
            out decimal[] dAmount, out string[] sPartnerID, out int[] iPostOrder, out decimal[] dAmountPaid,
            out DateTime[] dtTxnDate, out bool[] bIsBegBal)
        {
            GetOverdueInvoicesByDate(DateTime.Today, iDays, out dtDueDate, out sTxnNo, out sPartnerName, out dAmount,
                out sPartnerID, out iPostOrder, out dAmountPaid, out dtTxnDate, out bIsBegBal);
        }

        /// <summary>
        /// One entry per invoice whose Date_Due is on or after dtDate plus iDays.
        /// </summary>
        public void GetOverdueInvoicesByDate(DateTime dtDate, int iDays, out DateTime[] dtDueDate, out string[] sTxnNo,
            out string[] sPartnerName, out decimal[] dAmount, out string[] sPartnerID, out int[] iPostOrder,
            out decimal[] dAmountPaid, out DateTime[] dtTxnDate, out bool[] bIsBegBal)
        {
            bool[] bIsPrePay;
            GetOverdue(PeachwIEObj.peachwIEObjSalesJournal, "Invoice_Number", "Customer", dtDate, iDays, out dtDueDate,
                out sTxnNo, out sPartnerName, out dAmount, out sPartnerID, out iPostOrder, out dAmountPaid, out dtTxnDate,
                out bIsBegBal, out bIsPrePay);
        }

        public void GetOverduePurchases(int iDays, out DateTime[] dtDueDate, out string[] sTxnNo, out string[] sPartnerName,
            out decimal[] dAmount, out string[] sPartnerID, out int[] iPostOrder, out decimal[] dAmountPaid,
            out DateTime[] dtTxnDate, out bool[] bIsBegBal, out bool[] bIsPrePay)
        {
            GetOverduePurchasesByDate(DateTime.Today, iDays, out dtDueDate, out sTxnNo, out sPartnerName, out dAmount,
                out sPartnerID, out iPostOrder, out dAmountPaid, out dtTxnDate, out bIsBegBal, out bIsPrePay);
        }

        /// <summary>
        /// One entry per purchase order whose Date_Due is on or after dtDate plus iDays.
        /// </summary>
        public void GetOverduePurchasesByDate(DateTime dtDate, int iDays, out DateTime[] dtDueDate, out string[] sTxnNo,
            out string[] sPartnerName, out decimal[] dAmount, out string[] sPartnerID, out int[] iPostOrder,
            out decimal[] dAmountPaid, out DateTime[] dtTxnDate, out bool[] bIsBegBal, out bool[] bIsPrePay)
        {
            GetOverdue(PeachwIEObj.peachwIEObjPurchaseOrderJournal, "PO_Number", "Vendor", dtDate, iDays, out dtDueDate,
                out sTxnNo, out sPartnerName, out dAmount, out sPartnerID, out iPostOrder, out dAmountPaid, out dtTxnDate,
                out bIsBegBal, out bIsPrePay);
        }

        private void GetOverdue(PeachwIEObj eJournal, string sNumber, string sPartner, DateTime dtDate, int iDays,
            out DateTime[] dtDueDate, out string[] sTxnNo, out string[] sPartnerName, out decimal[] dAmount,
            out string[] sPartnerID, out int[] iPostOrder, out decimal[] dAmountPaid, out DateTime[] dtTxnDate,
            out bool[] bIsBegBal, out bool[] bIsPrePay)
        {
            DateTime dtCutoff = dtDate.Date.AddDays(iDays);
            List<XElement> records = CompanyData.Load(_sCompany, eJournal).Root.Elements().ToList();
            // A document imported without a due date is due on its date.
            DateTime[] dueDates = records.Select(r => DateTime.Parse((string)r.Element("Date_Due") ?? r.Element("Date").Value)).ToArray();
            List<int> positions = Enumerable.Range(0, records.Count).Where(i => dueDates[i] >= dtCutoff).ToList();

            dtDueDate = positions.Select(i => dueDates[i]).ToArray();
            sTxnNo = positions.Select(i => (string)records[i].Element(sNumber)).ToArray();
            sPartnerName = positions.Select(i => (string)records[i].Element(sPartner + "_Name")).ToArray();
            dAmount = positions.Select(i => Amount(records[i].Element("Accounts_Receivable_Amount"))).ToArray();
            sPartnerID = positions.Select(i => (string)records[i].Element(sPartner + "_ID")).ToArray();
            iPostOrder = positions.ToArray();
            dAmountPaid = positions.Select(i => Amount(records[i].Element("Amount_Paid"))).ToArray();
            dtTxnDate = positions.Select(i => DateTime.Parse(records[i].Element("Date").Value)).ToArray();
            bIsBegBal = new bool[positions.Count];
            bIsPrePay = new bool[positions.Count];
        }

        private static decimal Amount(XElement xAmount)
        {
            return xAmount == null ? 0 : decimal.Parse(xAmount.Value, NumberStyles.Float);
        }

        /// <summary>
        /// For the sales order with the GUID, one entry per line with an item, in order: its
        /// distribution number, the quantity shipped by the invoice lines applied to it (a
        /// serialised run counted once), and the quantity that remains.
        /// </summary>
        public void GetSOLineItemRemInfo(out int[] iDistNum, out double[] dRemaining, out double[] dShipped, string sGuid)
        {
            XElement xOrder = CompanyData.Load(_sCompany, PeachwIEObj.peachwIEObjSalesOrders).Root.Elements()
                .First(o => (string)o.Element("GUID") == sGuid);
            string sOrderNumber = (string)xOrder.Element("Sales_Order_Number");
            List<XElement> invoiceLines = CompanyData.Load(_sCompany, PeachwIEObj.peachwIEObjSalesJournal).Root
                .Elements().SelectMany(i => CompanyData.CountedLines(i.Elements("SalesLines").Elements("SalesLine")))
                .Where(l => (string)l.Element("Apply_To_Sales_Order") == "TRUE" && (string)l.Element("SalesOrderNumber") == sOrderNumber)
                .ToList();
            List<XElement> lines = xOrder.Elements("SOLines").Elements("SOLine")
                .Where(l => !string.IsNullOrEmpty((string)l.Element("Item_ID"))).ToList();

            iDistNum = lines.Select(l => int.Parse(l.Element("DistributionNumber").Value)).ToArray();
            double[] shipped = lines.Select(l => invoiceLines
                .Where(s => (string)s.Element("SalesOrderDistributionNumber") == l.Element("DistributionNumber").Value)
                .Sum(s => double.Parse(s.Element("Quantity").Value))).ToArray();
            dShipped = shipped;
            dRemaining = lines.Select((l, i) => double.Parse(l.Element("Quantity").Value) - shipped[i]).ToArray();
        }

        #endregion
    }
}
