/*
 * Drives the plugin's connect, list and single-read calls against the scratch sample company that
 * PluginTest copies for each test, and checks which IDs each request file returns and how added or
 * changed parameters narrow them. Every call goes through Run, so each one builds and connects a
 * new plugin from the same request. Keys read back from GetTransactionList are fed into
 * ImportTransactions, so the two calls must agree on the key's form.
 */
using System;
using System.Xml;
using Xunit;

namespace BSPPeachtree.Tests
{
    /// <summary>
    /// Connect, the partner, item and transaction lists, and reading one transaction.
    /// </summary>
    public class ListAndReadTests : PluginTest
    {
        /// <summary>
        /// Two failures are checked in turn: no company open at all, then a COMPANYPATH that
        /// differs from the company that is open.
        /// </summary>
        [Fact]
        public void Connect_FailsWithoutTheSelectedCompanyOpen()
        {
            // With PEACHTREE_COMPANY empty, the Connect call inside Run throws before
            // GetPartnerList is reached.
            Environment.SetEnvironmentVariable("PEACHTREE_COMPANY", "");
            var e = Assert.Throws<Exception>(() => Run(p => p.GetPartnerList, Request("GetPartnerList")));
            Assert.Equal("Error connecting to Peachtree: Unable to connect.  Please open a company in Peachtree.", e.Message);

            // The variable must be restored before the second case. COMPANYPATH then names the
            // client-data folder, which is not the open company's folder, and the message is
            // expected to quote the open company's path in upper case.
            Environment.SetEnvironmentVariable("PEACHTREE_COMPANY", _sCompany);
            XmlDocument other = Set(Request("GetPartnerList"), "COMPANYPATH", _sClientData);
            e = Assert.Throws<Exception>(() => Run(p => p.GetPartnerList, other));
            Assert.StartsWith("Error connecting to Peachtree: Error: The current opened Peachtree company (" + _sCompany.ToUpper() + ")", e.Message);
        }

        /// <summary>
        /// Assert.Equal on arrays compares element by element, so the IDs must also come back in
        /// this order, not just as this set.
        /// </summary>
        [Fact]
        public void GetPartnerList_ListsCustomersByDefaultAndVendorsOnRequest()
        {
            XmlNode customers = Run(p => p.GetPartnerList, Request("GetPartnerList"));
            Assert.Equal(new[] { "ALDRED", "BAKER", "CHAPMAN" }, Texts(customers, "ResponseData/PAW_Customers/PAW_Customer/ID"));
            Assert.Equal("Info: OK", Status(customers));

            XmlNode vendors = Run(p => p.GetPartnerList, Request("GetPartnerList-vendors"));
            Assert.Equal(new[] { "ACMEWOOD", "BRIGHTLAMP" }, Texts(vendors, "ResponseData/PAW_Vendors/PAW_Vendor/ID"));
        }

        [Fact]
        public void GetPartnerList_NarrowsByIdTypeAndStatus()
        {
            // Of the three customer IDs, only the one starting with B lies between B and C. The
            // one starting with CH sorts after the bare C and is left out, so the bounds are
            // compared as whole strings, not as prefixes.
            XmlDocument request = Set(Set(Request("GetPartnerList"), "ID.RANGEFROM", "B"), "ID.RANGETO", "C");
            Assert.Equal(new[] { "BAKER" }, Texts(Run(p => p.GetPartnerList, request), "//PAW_Customer/ID"));

            // The same value as both bounds selects one customer type exactly; two of the three
            // customers carry it.
            request = Set(Set(Request("GetPartnerList"), "TYPE.RANGEFROM", "RETAIL"), "TYPE.RANGETO", "RETAIL");
            Assert.Equal(new[] { "ALDRED", "CHAPMAN" }, Texts(Run(p => p.GetPartnerList, request), "//PAW_Customer/ID"));

            // Set adds STATUS, because the request file has no such parameter; it keeps only the
            // inactive customer.
            request = Set(Request("GetPartnerList"), "STATUS", "INACTIVE");
            Assert.Equal(new[] { "CHAPMAN" }, Texts(Run(p => p.GetPartnerList, request), "//PAW_Customer/ID"));
        }

        [Fact]
        public void GetItemList_ListsItemsNarrowedByIdAndClass()
        {
            XmlNode items = Run(p => p.GetItemList, Request("GetItemList"));
            // All eight sample items come back when no filter is set.
            Assert.Equal(8, items.SelectNodes("ResponseData/PAW_Items/PAW_Item").Count);

            XmlDocument request = Set(Set(Request("GetItemList"), "ID.RANGEFROM", "C"), "ID.RANGETO", "D");
            // CHAIR is the only item ID between C and D.
            Assert.Equal(new[] { "CHAIR" }, Texts(Run(p => p.GetItemList, request), "//PAW_Item/ID"));

            request = Set(Request("GetItemList"), "ITEMCLASS", "Service");
            Assert.Equal(new[] { "INSTALL" }, Texts(Run(p => p.GetItemList, request), "//PAW_Item/ID"));
        }

        [Fact]
        public void GetTransactionList_ListsOpenInvoicesWithKeys()
        {
            // INV-0900 fell due more than 180 days before the end date; INV-1003 is paid.
            XmlNode list = Run(p => p.GetTransactionList, Request("GetTransactionList-invoices"));
            Assert.Equal(new[] { "INV-1001", "INV-1002" }, Texts(list, "ResponseData/Transactions/Transactions/TransactionID"));
            // The key joins the type code, the document number and the document date in ISO
            // date-time form, separated by semicolons. ImportTransactions takes the same string
            // back as TRANSACTIONKEY.
            Assert.Equal("IN;INV-1001;2026-11-10T00:00:00", list.SelectSingleNode("//TransactionKey").InnerText);
            // Amounts are listed with two decimals.
            Assert.Equal(new[] { "150.00", "240.00" }, Texts(list, "//TransactionAmount"));
        }

        [Fact]
        public void GetTransactionList_NarrowsInvoicesByDateNumberAndCustomer()
        {
            // A start date of 2026-12-01 drops INV-1001, which is dated 2026-11-10.
            XmlDocument request = Set(Request("GetTransactionList-invoices"), "DOCUMENTDATE.STARTDATE", "2026-12-01");
            Assert.Equal(new[] { "INV-1002" }, Texts(Run(p => p.GetTransactionList, request), "//TransactionID"));

            // The upper number bound is inclusive: INV-1001 itself stays.
            request = Set(Request("GetTransactionList-invoices"), "DOCUMENTNUMBER.RANGETO", "INV-1001");
            Assert.Equal(new[] { "INV-1001" }, Texts(Run(p => p.GetTransactionList, request), "//TransactionID"));

            // A lower customer bound keeps only the invoice of a customer at or after that ID.
            request = Set(Request("GetTransactionList-invoices"), "ID.RANGEFROM", "BAKER");
            Assert.Equal(new[] { "INV-1001" }, Texts(Run(p => p.GetTransactionList, request), "//TransactionID"));
        }

        [Fact]
        public void GetTransactionList_ListsSalesOrdersNarrowedByFilters()
        {
            XmlNode list = Run(p => p.GetTransactionList, Request("GetTransactionList-salesorders"));
            Assert.Equal(new[] { "SO-0999", "SO-1001", "SO-1002" }, Texts(list, "ResponseData/Transactions/Transactions/TransactionID"));
            // Index 1 is the second listed order, SO-1001, dated 2026-12-01.
            Assert.Equal("SO;SO-1001;2026-12-01T00:00:00", list.SelectNodes("//TransactionKey")[1].InnerText);

            XmlDocument request = Set(Request("GetTransactionList-salesorders"), "ID.RANGEFROM", "BAKER");
            Assert.Equal(new[] { "SO-1002" }, Texts(Run(p => p.GetTransactionList, request), "//TransactionID"));

            request = Set(Request("GetTransactionList-salesorders"), "DOCUMENTDATE.ENDDATE", "2026-11-30");
            // An end date of 2026-11-30 leaves only the order dated before December.
            Assert.Equal(new[] { "SO-0999" }, Texts(Run(p => p.GetTransactionList, request), "//TransactionID"));
        }

        [Fact]
        public void ImportTransactions_ReadsTheDocumentOfAListedKey()
        {
            // The key is taken from the list rather than written out, so the test shows that a
            // listed key reads back the same document.
            string sKey = Run(p => p.GetTransactionList, Request("GetTransactionList-invoices")).SelectSingleNode("//TransactionKey").InnerText;
            XmlNode invoice = Run(p => p.ImportTransactions, Set(Request("ImportTransactions-invoice"), "TRANSACTIONKEY", sKey));
            Assert.Equal(sKey, invoice.SelectSingleNode("ResponseData/Transaction/@TransactionKey").Value);
            Assert.Equal(new[] { "INV-1001" }, Texts(invoice, "ResponseData/Transaction/PAW_Invoices/PAW_Invoice/Invoice_Number"));

            // Index 2 is the key of SO-1002, the third listed order.
            sKey = Run(p => p.GetTransactionList, Request("GetTransactionList-salesorders")).SelectNodes("//TransactionKey")[2].InnerText;
            XmlNode order = Run(p => p.ImportTransactions, Set(Request("ImportTransactions-salesorder"), "TRANSACTIONKEY", sKey));
            Assert.Equal("SO-1002", order.SelectSingleNode("ResponseData/Transaction/@TransactionID").Value);
            Assert.Equal(new[] { "SO-1002" }, Texts(order, "//PAW_SalesOrder/Sales_Order_Number"));

            // The purchase-order request needs no key set here.
            XmlNode purchase = Run(p => p.ImportTransactions, Request("ImportTransactions-purchaseorder"));
            Assert.Equal(new[] { "ACMEWOOD" }, Texts(purchase, "ResponseData/Transaction/PAW_PurchaseOrders/PAW_PurchaseOrder/Vendor_ID"));
        }

        [Fact]
        public void ImportTransactions_KeyOnAnotherDateFindsNothing()
        {
            // INV-1002 exists, but this key gives another date. The read returns a response with
            // no invoice rather than throwing, so the number and the date must both match.
            XmlNode invoice = Run(p => p.ImportTransactions, Set(Request("ImportTransactions-invoice"), "TRANSACTIONKEY", "IN;INV-1002;2026-12-03T00:00:00"));
            Assert.Empty(invoice.SelectNodes("//PAW_Invoice"));
        }

        [Fact]
        public void ParameterValuesAndAddressList_GiveNullAndAnError()
        {
            // GetParameterValues returns no node at all, and GetAddressList always refuses with a
            // fixed message.
            Assert.Null(Run(p => p.GetParameterValues, Request("GetParameterValues")));
            var e = Assert.Throws<Exception>(() => Run(p => p.GetAddressList, Request("GetAddressList")));
            Assert.Equal("Address List can not be exported from Peachtree", e.Message);
        }
    }
}
