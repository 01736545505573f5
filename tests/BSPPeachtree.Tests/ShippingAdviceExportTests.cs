/*
 * Exports warehouse shipping advices, each of which turns the shipped items of an open sales order
 * into an invoice. Each test then reads the invoice back by its key to check lines, quantities,
 * tax and totals. Shipment rewrites the example request for another order, customer, item list and
 * transaction type; Item builds one item's XML; and Invoice rebuilds the IN key from a number and
 * a date. Several tests export twice against the same scratch company, so the second export sees
 * the quantities invoiced by the first.
 */
using System;
using System.Globalization;
using System.IO;
using System.Xml;
using System.Xml.Linq;
using Xunit;

namespace BSPPeachtree.Tests
{
    /// <summary>
    /// ExportTransactions with a warehouse shipping advice: an invoice against the sales order.
    /// </summary>
    public class ShippingAdviceExportTests : PluginTest
    {
        /// <summary>
        /// The example shipping advice for another order and items.
        /// </summary>
        private static XmlDocument Shipment(string sOrder, string sCustomer, string sItems, string sType = "Warehouse Shipping Advice")
        {
            XmlDocument request = Request("ExportTransactions-shippingadvice");
            // Changing the type attribute selects variants of the advice, as the SOI and SOIP
            // tests do.
            request.SelectSingleNode("//Transaction/@TransactionType").Value = sType;
            XmlNode order = request.SelectSingleNode("//Order");
            order["SalesOrderNumber"].InnerText = sOrder;
            order["Customer_ID"].InnerText = sCustomer;
            foreach (XmlNode item in order.SelectNodes("Item"))
                order.RemoveChild(item);
            // The fragment may hold several Item elements and other order children, such as
            // Freight_Amount. It is appended after the order's remaining children.
            XmlDocumentFragment fragment = request.CreateDocumentFragment();
            fragment.InnerXml = sItems;
            order.AppendChild(fragment);
            return request;
        }

        private static string Item(string sItemId, string sQuantity, params string[] serials)
        {
            string sSerials = "";
            // Serial numbers follow Quantity inside the item, one element each; none are written
            // when no serials are given.
            foreach (string sSerial in serials)
                sSerials += "<Serial_Number>" + sSerial + "</Serial_Number>";
            return "<Item><Item_ID>" + sItemId + "</Item_ID><Quantity>" + sQuantity + "</Quantity>" + sSerials + "</Item>";
        }

        private static XmlNode Invoice(string sNumber, string sDate)
        {
            // The key must carry the invoice's own date, or the read returns no invoice.
            XmlDocument request = Set(Request("ImportTransactions-invoice"), "TRANSACTIONKEY", "IN;" + sNumber + ";" + sDate);
            return Run(p => p.ImportTransactions, request).SelectSingleNode("//PAW_Invoice");
        }

        private static string[] Warnings(XmlNode response)
        {
            return Texts(response, "ResponseStatus/Status[@StatusSeverity='Warning']/@StatusMessage").ToArray();
        }

        [Fact]
        public void Export_InvoicesTheShippedLinesWithTheirShareOfTax()
        {
            XmlNode response = Run(p => p.ExportTransactions, Request("ExportTransactions-shippingadvice"));
            Assert.Equal("Info: OK", Status(response));
            // The invoice number comes from the request's numbering, which returns 2002 as the
            // next number.
            Assert.Equal("INV-2001", response.SelectSingleNode("ResponseStatus/Status/@TransactionID").Value);
            Assert.Equal("Sales Invoice", response.SelectSingleNode("ResponseStatus/Status/@TransactionType").Value);
            Assert.Equal("2002", response.SelectSingleNode("//Parameter[@Name='NEXTINNUM.NEXTDOCUMENTNUMBER']").InnerText);
            // Items of the order remain unshipped, so a partial-invoice warning is returned next
            // to the OK status.
            Assert.Equal(new[] { "Warning: A partial invoice was created for SalesOrder SO-1001." }, Warnings(response));

            // CHAIR is shipped on the CHAIR line, not on line 1, ARMCHAIR; tax is 26.40 * 320 / 440.
            XmlNode invoice = Invoice("INV-2001", "2026-12-11");
            Assert.Equal(new[] { "ARMCHAIR", "CHAIR" }, Texts(invoice, "SalesLines/SalesLine[Apply_To_Sales_Order='TRUE']/Item_ID"));
            // The lines are ARMCHAIR 1, CHAIR 4 and a third line, the tax share, with quantity 0.
            Assert.Equal(new[] { "1", "4", "0" }, Texts(invoice, "SalesLines/SalesLine/Quantity"));
            Assert.Equal(new[] { "-120", "-200", "-19.2" }, Texts(invoice, "SalesLines/SalesLine/Amount"));
            // The receivable total is 120 + 200 + 19.2 = 339.2, a positive number while the line
            // amounts are negative.
            Assert.Equal("339.2", invoice["Accounts_Receivable_Amount"].InnerText);
        }

        [Fact]
        public void SecondShipment_SeesTheFirstAsShippedAndRefusesMoreUnlessOverShipmentIsAllowed()
        {
            // The first export ships ARMCHAIR 1 and CHAIR 4 of SO-1001.
            Run(p => p.ExportTransactions, Request("ExportTransactions-shippingadvice"));
            // The rest of the order is one more ARMCHAIR and INSTALL. No warning means nothing is
            // left open.
            XmlNode rest = Run(p => p.ExportTransactions, Shipment("SO-1001", "ALDRED", Item("ARMCHAIR", "1") + Item("INSTALL", "1")));
            Assert.Equal("Info: OK", Status(rest));
            Assert.Empty(Warnings(rest));

            // All four CHAIRs are already invoiced, so one more is refused.
            XmlNode refused = Run(p => p.ExportTransactions, Shipment("SO-1001", "ALDRED", Item("CHAIR", "1")));
            Assert.Equal("Error: There is not enough quantity to ship for item CHAIR.", Status(refused));

            // With ALLOWOVERSHIPMENT, the same shipment passes with an over-shipment warning.
            XmlNode over = Run(p => p.ExportTransactions, Set(Shipment("SO-1001", "ALDRED", Item("CHAIR", "1")), "ALLOWOVERSHIPMENT", "true"));
            Assert.Equal("Info: OK", Status(over));
            Assert.Equal(new[] { "Warning: Sales Order SO-1001 has shipped more quantity than what was ordered." }, Warnings(over));
        }

        [Fact]
        public void ItemNotOnTheOrder_FailsOrBecomesAnExtraLinePricedAtTheLevel()
        {
            // DESKSET is not on SO-1001, so without over-shipment the export fails.
            XmlNode refused = Run(p => p.ExportTransactions, Shipment("SO-1001", "ALDRED", Item("CHAIR", "4") + Item("DESKSET", "2")));
            Assert.Equal("Error: Item_ID can not be found in SalesOrder.", Status(refused));

            // A tax type the company does not know fails even when the extra item is allowed.
            XmlDocument request = Set(Shipment("SO-1001", "ALDRED", Item("DESKSET", "2").Replace("</Item>", "<Tax_Type>7</Tax_Type></Item>")), "ALLOWOVERSHIPMENT", "true");
            Assert.Equal("Error: Item Tax 7 is not existed in Sage 50.", Status(Run(p => p.ExportTransactions, request)));

            // Price level 2 sets the extra line's price: 2 × 90 gives amount -180. The line is not
            // applied to the order and takes tax type 1.
            request = Set(Set(Shipment("SO-1001", "ALDRED", Item("CHAIR", "4") + Item("DESKSET", "2")), "ALLOWOVERSHIPMENT", "true"), "PRICEVERIFICATIONPT.PRICELEVEL", "2");
            Assert.Equal("Info: OK", Status(Run(p => p.ExportTransactions, request)));
            XmlNode extra = Invoice("INV-2001", "2026-12-11").SelectSingleNode("SalesLines/SalesLine[Item_ID='DESKSET']");
            Assert.Equal("FALSE", extra["Apply_To_Sales_Order"].InnerText);
            Assert.Equal("-90", extra["Unit_Price"].InnerText);
            Assert.Equal("-180", extra["Amount"].InnerText);
            Assert.Equal("1", extra["Tax_Type"].InnerText);

            // The same extra item on two shipment items gives one line with both quantities.
            request = Set(Set(Shipment("SO-1001", "ALDRED", Item("DESKSET", "2") + Item("DESKSET", "1")), "ALLOWOVERSHIPMENT", "true"), "NEXTINNUM.NEXTDOCUMENTNUMBER", "3001");
            Assert.Equal("Info: OK", Status(Run(p => p.ExportTransactions, request)));
            Assert.Equal(new[] { "3" }, Texts(Invoice("INV-3001", "2026-12-11"), "SalesLines/SalesLine[Item_ID='DESKSET']/Quantity"));
        }

        [Fact]
        public void Export_WithNoTaxableLineGivesNoTax()
        {
            string sTaxTypes = Path.Combine(_sCompany, "ItemTaxTypes.xml");
            // Replacing every TRUE in the company's ItemTaxTypes.xml with FALSE is meant to leave
            // no taxable tax type.
            File.WriteAllText(sTaxTypes, File.ReadAllText(sTaxTypes).Replace("TRUE", "FALSE"));
            Assert.Equal("Info: OK", Status(Run(p => p.ExportTransactions, Request("ExportTransactions-shippingadvice"))));
            // The tax line is still written, with amount 0.
            Assert.Equal(new[] { "0" }, Texts(Invoice("INV-2001", "2026-12-11"), "SalesLines/SalesLine[Description='Sales tax']/Amount"));
        }

        [Fact]
        public void ItemOnTwoLines_FillsThemInOrder()
        {
            // SO-1002 holds CHAIR on two lines. The SOI variant of the type is also accepted.
            XmlNode response = Run(p => p.ExportTransactions, Shipment("SO-1002", "BAKER", Item("CHAIR", "4"), "Warehouse Shipping Advice SOI"));
            Assert.Equal("Info: OK", Status(response));
            Assert.Contains("Warning: A partial invoice was created for SalesOrder SO-1002.", Warnings(response));
            XmlNode invoice = Invoice("INV-2001", "2026-12-11");
            // The four chairs fill the first line before the second, 2 and 2, by distribution
            // number.
            Assert.Equal(new[] { "2", "2" }, Texts(invoice, "SalesLines/SalesLine[Item_ID='CHAIR']/Quantity"));
            Assert.Equal(new[] { "1", "2" }, Texts(invoice, "SalesLines/SalesLine[Item_ID='CHAIR']/SalesOrderDistributionNumber"));
        }

        [Fact]
        public void SerialNumbers_GiveOneLineEachAndMustMatchTheQuantityOnce()
        {
            // Two serial numbers on a quantity of 2 give two CHAIR lines, one per serial.
            XmlDocument request = Shipment("SO-1001", "ALDRED", Item("ARMCHAIR", "1") + Item("CHAIR", "2", "S1", "S2"));
            Assert.Equal("Info: OK", Status(Run(p => p.ExportTransactions, request)));
            XmlNode invoice = Invoice("INV-2001", "2026-12-11");
            Assert.Equal(new[] { "S1", "S2" }, Texts(invoice, "SalesLines/SalesLine[Item_ID='CHAIR']/Serial_Number"));
            // An item sent without serials gets no Serial_Number element.
            Assert.Empty(invoice.SelectNodes("SalesLines/SalesLine[Item_ID='ARMCHAIR']/Serial_Number"));

            XmlNode miscounted = Run(p => p.ExportTransactions, Shipment("SO-1001", "ALDRED", Item("ARMCHAIR", "1", "S3", "S5")));
            // One chair with two serials fails. The expected text repeats "Error:".
            Assert.Equal("Error: Error: This happened for Field Name: Serial Number The quantity imported does not match the number of serial numbers being imported.", Status(miscounted));

            XmlNode repeated = Run(p => p.ExportTransactions, Shipment("SO-1001", "ALDRED", Item("ARMCHAIR", "1", "S4", "S4")));
            // A serial number given twice in one shipment is refused by name.
            Assert.Equal("Error: Serial number S4 for item ARMCHAIR has already been entered in this shipment.", Status(repeated));
        }

        [Fact]
        public void SerialisedLine_CountsOnceInTheTotalAndTheShippedQuantity()
        {
            // The two serial lines of ARMCHAIR each carry the line's 240; tax is 26.40 * 240 / 440.
            Assert.Equal("Info: OK", Status(Run(p => p.ExportTransactions, Shipment("SO-1001", "ALDRED", Item("ARMCHAIR", "2", "A-1", "A-2")))));
            // The total is 240 + 26.40 × 240 / 440 = 240 + 14.4 = 254.40. It is rounded to two
            // places before comparing.
            Assert.Equal(254.40m, Math.Round(decimal.Parse(Invoice("INV-2001", "2026-12-11")["Accounts_Receivable_Amount"].InnerText, CultureInfo.InvariantCulture), 2));

            // Shipping the rest gives no warnings, so ARMCHAIR counted as 2 shipped, not once per
            // serial line.
            XmlNode rest = Run(p => p.ExportTransactions, Shipment("SO-1001", "ALDRED", Item("CHAIR", "4") + Item("INSTALL", "1")));
            Assert.Equal("Info: OK", Status(rest));
            Assert.Empty(Warnings(rest));
        }

        [Fact]
        public void AutoFulfil_ShipsServiceLinesInFull()
        {
            // INSTALL is not in the shipment, but with AUTOFULFILLNONINVENTORYITEMS its full
            // quantity is invoiced.
            XmlDocument request = Set(Shipment("SO-1001", "ALDRED", Item("ARMCHAIR", "2") + Item("CHAIR", "4")), "AUTOFULFILLNONINVENTORYITEMS", "true");
            XmlNode response = Run(p => p.ExportTransactions, request);
            // With every line shipped in full, there is no partial-invoice warning.
            Assert.Empty(Warnings(response));
            Assert.Equal(new[] { "1" }, Texts(Invoice("INV-2001", "2026-12-11"), "SalesLines/SalesLine[Item_ID='INSTALL']/Quantity"));
        }

        [Fact]
        public void ShipToTaxCode_ReplacesTheTaxLineByOneLinePerAuthority()
        {
            XmlDocument request = Request("ExportTransactions-shippingadvice");
            XmlNode order = request.SelectSingleNode("//Order");
            XmlDocumentFragment shipTo = request.CreateDocumentFragment();
            shipTo.InnerXml = "<ShipToAddress><Name>Aldred Site</Name><Sales_Tax_Code>COUNTY</Sales_Tax_Code></ShipToAddress>";
            order.AppendChild(shipTo);
            // The ship-to tax code must exist in the company.
            Assert.Equal("Error: Sales Tax COUNTY is not existed in Sage 50.", Status(Run(p => p.ExportTransactions, request)));

            order.SelectSingleNode("ShipToAddress/Sales_Tax_Code").InnerText = "CITY";
            Assert.Equal("Info: OK", Status(Run(p => p.ExportTransactions, request)));

            XmlNode invoice = Invoice("INV-2001", "2026-12-11");
            Assert.Equal(new[] { "ST", "CT" }, Texts(invoice, "SalesLines/SalesLine/Sales_Tax_Authority"));
            // The single 19.2 tax line from the base case is replaced by one line per authority:
            // 19.2 and 4.8.
            Assert.Equal(new[] { "-19.2", "-4.8" }, Texts(invoice, "SalesLines/SalesLine[Sales_Tax_Authority]/Amount"));
            Assert.Equal("Aldred Site", invoice.SelectSingleNode("ShipToAddress/Name").InnerText);
            // City is not in the request's ShipToAddress, so it is filled in from elsewhere.
            Assert.Equal("Springfield", invoice.SelectSingleNode("ShipToAddress/City").InnerText);
        }

        [Fact]
        public void FreightAmount_ReplacesTheFreightLineOrAddsOne()
        {
            // On SO-1002, the SOIP variant's Freight_Amount of 20 gives a single freight line of
            // -20.
            XmlDocument request = Shipment("SO-1002", "BAKER", Item("CHAIR", "2") + "<Freight_Amount>20</Freight_Amount>", "Warehouse Shipping Advice SOIP");
            Assert.Equal("Info: OK", Status(Run(p => p.ExportTransactions, request)));
            Assert.Equal(new[] { "-20" }, Texts(Invoice("INV-2001", "2026-12-11"), "SalesLines/SalesLine[Description='Freight Amount']/Amount"));

            request = Set(Shipment("SO-1001", "ALDRED", Item("CHAIR", "1") + "<Freight_Amount>15</Freight_Amount>"), "NEXTINNUM.NEXTDOCUMENTNUMBER", "3001");
            Assert.Equal("Info: OK", Status(Run(p => p.ExportTransactions, request)));
            XmlNode freight = Invoice("INV-3001", "2026-12-11").SelectSingleNode("SalesLines/SalesLine[Description='Freight Amount']");
            // SO-1001 gets a freight line added, with this GL account.
            Assert.Equal("-15", freight["Amount"].InnerText);
            Assert.Equal("57500-00", freight["GL_Account"].InnerText);
        }

        [Fact]
        public void Export_FailsWithoutAnOpenOrder()
        {
            XmlDocument request = Request("ExportTransactions-shippingadvice");
            XmlNode order = request.SelectSingleNode("//Order");
            // An order without SalesOrderNumber fails before any order is looked up.
            order.RemoveChild(order["SalesOrderNumber"]);
            Assert.Equal("Error: SalesOrderNumber could not be empty.", Status(Run(p => p.ExportTransactions, request)));

            XmlNode missing = Run(p => p.ExportTransactions, Shipment("SO-4040", "ALDRED", Item("CHAIR", "1")));
            Assert.Equal("Error: SalesOrder SO-4040 does not exist in Sage 50.", Status(missing));

            // SO-0999 exists but is closed, and that gives its own message.
            XmlNode closed = Run(p => p.ExportTransactions, Shipment("SO-0999", "ALDRED", Item("LAMP", "1")));
            Assert.Equal("Error: SalesOrder SO-0999 has been closed in Sage 50.", Status(closed));
        }

        [Fact]
        public void PartnerSettings_RuleOverShipmentAndNumberingAndAdvanceTheStoredNumber()
        {
            // BAKER's settings allow over-shipment and number its invoices BK-500 on.
            XmlNode first = Run(p => p.ExportTransactions, Shipment("SO-1002", "BAKER", Item("CHAIR", "6")));
            // The first export ships six chairs, more than the order holds; it succeeds because
            // the customer's partner settings allow it.
            Assert.Equal("Info: OK", Status(first));
            Assert.Equal("BK-500", first.SelectSingleNode("ResponseStatus/Status/@TransactionID").Value);
            Assert.Contains("Warning: Sales Order SO-1002 has shipped more quantity than what was ordered.", Warnings(first));
            // Numbering from partner settings returns no NEXTINNUM parameter in the response.
            Assert.Null(first.SelectSingleNode("//Parameter[@Name='NEXTINNUM.NEXTDOCUMENTNUMBER']"));

            XmlNode second = Run(p => p.ExportTransactions, Shipment("SO-1002", "BAKER", Item("CHAIR", "1")));
            // The second export continues from the stored number without it being passed in.
            Assert.Equal("BK-501", second.SelectSingleNode("ResponseStatus/Status/@TransactionID").Value);
            XDocument settings = XDocument.Load(Path.Combine(_sClientData, "PartnerSettings.xml"));
            // After two invoices from 500, PartnerSettings.xml on disk holds 502.
            Assert.Contains(settings.Descendants("Parameter"), p => (string)p.Attribute("Name") == "NEXTINNUM.NEXTDOCUMENTNUMBER" && p.Value == "502");
        }
    }
}
