/*
 * Exports purchase orders from the request files and then checks what the scratch company holds,
 * reading sales orders back through GetTransactionList and invoices through ImportTransactions.
 * Small helpers read status attributes and the returned next number, and edit a request before it
 * is run: the order's customer ID, or one line's unit price. Where a test wants the following
 * number, it copies NEXTNUM.NEXTDOCUMENTNUMBER from one response into the next request itself.
 */
using System.Xml;
using Xunit;

namespace BSPPeachtree.Tests
{
    /// <summary>
    /// ExportTransactions with a purchase order: numbering, price verification and customer
    /// verification.
    /// </summary>
    public class PurchaseOrderExportTests : PluginTest
    {
        private static string Attribute(XmlNode response, string sName)
        {
            // Returns null when the main status lacks the attribute, so an assertion then fails on
            // the value, not on an exception.
            return response.SelectSingleNode("ResponseStatus/Status/@" + sName)?.Value;
        }

        private static string NextNumber(XmlNode response)
        {
            // SelectSingleNode gives null when the response has no such parameter, so reading
            // InnerText then throws a NullReferenceException.
            return response.SelectSingleNode("ResponseData/Parameters/Parameter[@Name='NEXTNUM.NEXTDOCUMENTNUMBER']").InnerText;
        }

        private static XmlDocument ForCustomer(string sRequest, string sCustomerId)
        {
            XmlDocument request = Request(sRequest);
            // Only the first PAW_PurchaseOrder in the request gets the new customer ID.
            request.SelectSingleNode("//PAW_PurchaseOrder/Customer_ID").InnerText = sCustomerId;
            return request;
        }

        private static XmlDocument WithPrice(XmlDocument request, string sItemId, string sPrice)
        {
            // The XPath picks the POLine whose Item_ID equals the given ID. If no line has that
            // ID, the lookup yields null and the assignment throws.
            request.SelectSingleNode("//POLine[Item_ID='" + sItemId + "']/Unit_Price").InnerText = sPrice;
            return request;
        }

        private XmlNode SalesOrders()
        {
            // Lists every sales order in the company, including those just exported, so a test can
            // see what an export added.
            return Run(p => p.GetTransactionList, Request("GetTransactionList-salesorders"));
        }

        [Fact]
        public void Export_ImportsASalesOrderAndTheNextExportTakesTheNextNumber()
        {
            // The request's numbering gives WEB-1001 and returns 1002 as the next number.
            XmlNode first = Run(p => p.ExportTransactions, Request("ExportTransactions-purchaseorder"));
            Assert.Equal("Info: OK", Status(first));
            Assert.Equal("WEB-1001", Attribute(first, "TransactionID"));
            Assert.Equal("Sales Order", Attribute(first, "TransactionType"));
            Assert.Equal("1002", NextNumber(first));

            // Passing 1002 back in as the next number gives WEB-1002. Without it the second export
            // would ask for the request's number again.
            XmlNode second = Run(p => p.ExportTransactions, Set(Request("ExportTransactions-purchaseorder"), "NEXTNUM.NEXTDOCUMENTNUMBER", NextNumber(first)));
            Assert.Equal("WEB-1002", Attribute(second, "TransactionID"));

            XmlNode orders = SalesOrders();
            // The three sample orders are followed by the two exported ones.
            Assert.Equal(new[] { "SO-0999", "SO-1001", "SO-1002", "WEB-1001", "WEB-1002" }, Texts(orders, "//TransactionID"));
            // 270 is the order's two lines, 150 and 120, as the invoice read in the next test
            // shows.
            Assert.Equal("270", orders.SelectSingleNode("//Transactions[TransactionID='WEB-1001']/TransactionAmount").InnerText);
        }

        [Fact]
        public void Export_NumbersAnInvoiceEmptyOrAsTheOrderSays()
        {
            // With EXPPOTOINV set, the same purchase order becomes an invoice under the same
            // number instead of a sales order.
            XmlNode invoice = Run(p => p.ExportTransactions, Set(Request("ExportTransactions-purchaseorder"), "EXPPOTOINV", "true"));
            Assert.Equal("Invoice", Attribute(invoice, "TransactionType"));
            Assert.Equal("WEB-1001", Attribute(invoice, "TransactionID"));
            // The key date 2026-12-10 is the date the exported invoice is filed under.
            XmlNode read = Run(p => p.ImportTransactions, Set(Request("ImportTransactions-invoice"), "TRANSACTIONKEY", "IN;WEB-1001;2026-12-10T00:00:00"));
            // Invoice line amounts are stored as negatives; the distribution numbers follow the
            // order's line positions 1 and 2.
            Assert.Equal(new[] { "-150", "-120" }, Texts(read, "//PAW_Invoice/SalesLines/SalesLine/Amount"));
            Assert.Equal(new[] { "1", "2" }, Texts(read, "//PAW_Invoice/SalesLines/SalesLine/SalesOrderDistributionNumber"));
            Assert.Contains("WEB-1001", Texts(Run(p => p.GetTransactionList, Request("GetTransactionList-invoices")), "//TransactionID"));

            // With empty numbering and no prefix, the export still succeeds, and the returned next
            // number stays at the request's 1001 instead of advancing.
            XmlNode unnumbered = Run(p => p.ExportTransactions, Set(Set(Request("ExportTransactions-purchaseorder"), "NEXTNUM.NEXTDOCNUMEMPTY", "true"), "NEXTNUM.NEXTDOCNUMPREFIXFLAG", "false"));
            Assert.Equal("Info: OK", Status(unnumbered));
            Assert.Equal("1001", NextNumber(unnumbered));

            XmlDocument numbered = Request("ExportTransactions-purchaseorder");
            XmlNode order = numbered.SelectSingleNode("//PAW_PurchaseOrder");
            // A Sales_Order_Number inserted as the order's first child is used as the transaction
            // ID instead of the generated number.
            order.InsertBefore(numbered.CreateElement("Sales_Order_Number"), order.FirstChild).InnerText = "SO-7000";
            Assert.Equal("SO-7000", Attribute(Run(p => p.ExportTransactions, numbered), "TransactionID"));
        }

        [Fact]
        public void PriceVerification_FailsOnADifferenceUnlessOverridden()
        {
            // 48.00 differs from CHAIR's price, so the export fails with a price-difference
            // status.
            XmlNode failed = Run(p => p.ExportTransactions, WithPrice(Request("ExportTransactions-purchaseorder"), "CHAIR", "48.00"));
            Assert.StartsWith("Error: Price Difference for Item: CHAIR PO price: ", Status(failed));
            // Still three orders: the failed export added nothing.
            Assert.Equal(3, SalesOrders().SelectNodes("//TransactionID").Count);

            // With the override set, the same difference becomes a warning next to an OK status.
            XmlDocument request = WithPrice(Set(Request("ExportTransactions-purchaseorder"), "PRICEVERIFICATIONPT.PRICEVEROVERRIDE", "true"), "CHAIR", "48.00");
            XmlNode warned = Run(p => p.ExportTransactions, request);
            Assert.Equal("Info: OK", Status(warned));
            Assert.StartsWith("Price Difference for Item: CHAIR", warned.SelectSingleNode("ResponseStatus/Status[@StatusSeverity='Warning']/@StatusMessage").Value);
        }

        [Fact]
        public void PriceVerification_UsesTheConfiguredLevelAndWarnsForAnItemWithoutPrice()
        {
            // Level 2 is the price level at which CHAIR costs 45.00, the Wholesale price the
            // catalog shows. ARMCHAIR's line is renamed SHIRT, an item with no price at that
            // level.
            XmlDocument request = WithPrice(WithPrice(Set(Request("ExportTransactions-purchaseorder"), "PRICEVERIFICATIONPT.PRICELEVEL", "Level 2"), "CHAIR", "45.00"), "ARMCHAIR", "110.00");
            request.SelectSingleNode("//POLine[Item_ID='ARMCHAIR']/Item_ID").InnerText = "SHIRT";
            XmlNode response = Run(p => p.ExportTransactions, request);
            Assert.Equal("Info: OK", Status(response));
            // Exactly one warning: CHAIR's 45.00 matches the level, and SHIRT is skipped with a
            // warning instead of failing.
            Assert.Equal(new[] { "Price not found for Item: SHIRT" }, Texts(response, "ResponseStatus/Status[@StatusSeverity='Warning']/@StatusMessage"));
        }

        [Fact]
        public void CustomerVerification_FailsForAnUnknownCustomerOrMissingCriteria()
        {
            XmlNode failed = Run(p => p.ExportTransactions, ForCustomer("ExportTransactions-newcustomer", "NEWCO"));
            // The expected message carries two spaces after "Error:".
            Assert.Equal("Error:  Customer NEWCO does not exist in Sage 50", Status(failed));

            XmlDocument request = Set(ForCustomer("ExportTransactions-newcustomer", "NEWCO"), "ENABLECUSTOMERCREATIONONEXPORT", "true");
            // Enabling creation without CUSTOMERVERIFICATIONONEXPORT fails before any customer is
            // searched or created.
            Assert.Equal("Error: Please select an option of Customer Criteria.", Status(Run(p => p.ExportTransactions, request)));
        }

        [Theory]
        [InlineData("Email", "BAKER")]
        [InlineData("First Name, Last Name", "ALDRED")]
        [InlineData("Phone", "BAKER")]
        [InlineData("Customer Name", "ALDRED")]
        public void CustomerVerification_FindsAnExistingCustomerByCriteria(string sCriteria, string sExpectedId)
        {
            // Each criterion is expected to find a sample customer, so the export must neither
            // create one nor warn.
            XmlDocument request = Set(Set(ForCustomer("ExportTransactions-newcustomer", "NEWCO"), "ENABLECUSTOMERCREATIONONEXPORT", "true"), "CUSTOMERVERIFICATIONONEXPORT", sCriteria);
            XmlNode customer = request.SelectSingleNode("//PAW_Customers/PAW_Customer");
            // The fields are set so that the email and phone point at one sample customer, and the
            // names at another.
            customer["EMail_Address"].InnerText = "MARY@baker.example";
            customer["BillToFirstName"].InnerText = "john";
            customer["BillToLastName"].InnerText = "Aldred";
            customer.SelectSingleNode("PhoneNumbers/PhoneNumber").InnerText = "555-0202";
            customer["Name"].InnerText = "Aldred Builders";

            XmlNode response = Run(p => p.ExportTransactions, request);
            Assert.Equal("Info: OK", Status(response));
            Assert.Empty(response.SelectNodes("ResponseStatus/Status[@StatusSeverity='Warning']"));
            // The list's CustomerName column holds the customer ID the order was filed under.
            Assert.Equal(sExpectedId, SalesOrders().SelectSingleNode("//Transactions[TransactionID='WEB-1001']/CustomerName").InnerText);
        }

        [Fact]
        public void CustomerVerification_PartnerSettingsCreateACustomerOnceAndFindItByItsContact()
        {
            // WEBSHOP's partner settings enable creation with the Email criterion, although the
            // request's configuration does not; no contact has the order's email.
            XmlNode first = Run(p => p.ExportTransactions, Request("ExportTransactions-newcustomer"));
            // The created customer is reported as a warning while the status stays OK.
            Assert.Equal("Info: OK", Status(first));
            Assert.Equal("Customer NorthwindTraders0001 is created in Sage 50", first.SelectSingleNode("ResponseStatus/Status[@StatusSeverity='Warning']/@StatusMessage").Value);

            // The created customer's bill-to contact carries the email, so the next order finds it.
            XmlNode second = Run(p => p.ExportTransactions, Request("ExportTransactions-newcustomer"));
            Assert.Equal("Info: OK", Status(second));
            Assert.Empty(second.SelectNodes("ResponseStatus/Status[@StatusSeverity='Warning']"));
            // The created customer appears once in the customer list, after the three sample
            // customers.
            Assert.Equal(new[] { "ALDRED", "BAKER", "CHAPMAN", "NorthwindTraders0001" },
                Texts(Run(p => p.GetPartnerList, Request("GetPartnerList")), "//PAW_Customer/ID"));
            // Both exported orders carry the created customer, so the second export matched it
            // instead of creating another.
            Assert.Equal(new[] { "NorthwindTraders0001", "NorthwindTraders0001" },
                Texts(SalesOrders(), "//Transactions[starts-with(TransactionID, 'WEB-')]/CustomerName"));
        }
    }
}
