/*
 * Runs the Shipment processing mode: GetTransactionList gives a one-row summary naming the
 * inventory report or the catalog, and ImportTransactions returns that report or catalog as
 * PAW_Items under the transaction. Request parameters filter by item type, class, activity and
 * location. The tests check which item IDs remain and how item fields are converted for output.
 * Several tests reuse one request document, so each Set there changes it for every later run.
 */
using System;
using System.Linq;
using System.Xml;
using Xunit;

namespace BSPPeachtree.Tests
{
    /// <summary>
    /// PROCESSINGMODE=Shipment: the inventory search summary, the inventory report and the catalog.
    /// </summary>
    public class ShipmentModeTests : PluginTest
    {
        [Fact]
        public void InventorySearch_SummarisesTheReportOrTheCatalog()
        {
            XmlNode summary = Run(p => p.GetTransactionList, Request("GetTransactionList-inventorysearch"));
            Assert.Equal("Inventory Report", summary.SelectSingleNode("ResponseData/Transactions/Transactions/TransactionType").InnerText);
            // This status sits in a lowercase status element directly under the response, not
            // under ResponseStatus, and carries its own message.
            Assert.Equal("Transaction Successful", summary.SelectSingleNode("status/@StatusMessage").Value);

            // INVENTORYTYPE switches the summary from the report to the catalog.
            summary = Run(p => p.GetTransactionList, Set(Request("GetTransactionList-inventorysearch"), "INVENTORYTYPE", "catalog"));
            Assert.Equal("Catalog", summary.SelectSingleNode("//TransactionType").InnerText);
        }

        [Fact]
        public void InventorySearch_FailsForAnUnknownItemTypeOrLocation()
        {
            // Item types are separated by semicolons, and a space after a separator is tolerated.
            // The message names the unknown entry, TOYS.
            XmlDocument request = Set(Request("GetTransactionList-inventorysearch"), "ITEMTYPES", "FURNITURE; TOYS");
            var e = Assert.Throws<Exception>(() => Run(p => p.GetTransactionList, request));
            Assert.Equal("Error: Item Type 'TOYS' does not exist in Sage 50.", e.Message);

            // Locations are also separated by semicolons; WH1 passes, and the error names WH9.
            request = Set(Request("GetTransactionList-inventorysearch"), "LOCATIONID", "WH1;WH9");
            e = Assert.Throws<Exception>(() => Run(p => p.GetTransactionList, request));
            Assert.Equal("Error: Location 'WH9' does not exist in Sage 50.", e.Message);
        }

        [Fact]
        public void InventoryReport_KeepsTheNamedTypesWithValuesConverted()
        {
            XmlNode report = Run(p => p.ImportTransactions, Request("ImportTransactions-inventoryreport"));
            XmlNode items = report.SelectSingleNode("ResponseData/Transaction/InventoryReport/PAW_Items");
            // The item list is labelled with the account value ALL.
            Assert.Equal("ALL", items.Attributes["AccountID"].Value);
            // Only items of the request's ITEMTYPES are kept.
            Assert.Equal(new[] { "ARMCHAIR", "CHAIR", "DESKSET", "INSTALL" }, Texts(items, "PAW_Item/ID"));

            XmlNode armchair = items.SelectSingleNode("PAW_Item[ID='ARMCHAIR']");
            // Coded fields come back as words: class, costing method, activity and commission
            // flag.
            Assert.Equal("Stock item", armchair["Class"].InnerText);
            Assert.Equal("FIFO", armchair["Costing_Method"].InnerText);
            Assert.Equal("Active", armchair["isInactive"].InnerText);
            Assert.Equal("Yes", armchair["Subject_to_Commission"].InnerText);
            Assert.Equal("120.00", armchair["PriceLevel1"].InnerText);
            Assert.Equal("Fragile", armchair["SpecialNote"].InnerText);
            Assert.Equal("CHAIR", armchair["Substitution"].InnerText);
            Assert.Equal("4", armchair["QuantityAvailable"].InnerText);
            // Sales prices and custom fields are left out of the report.
            Assert.Null(armchair["Sales_Prices"]);
            Assert.Null(armchair["CustomFields"]);

            // An assembly lists its components' descriptions in order.
            Assert.Equal(new[] { "Side chair", "Desk lamp" }, Texts(items, "PAW_Item[ID='DESKSET']/Components/Component/ComponentDescription"));
            // A service item has no costing method element at all.
            Assert.Null(items.SelectSingleNode("PAW_Item[ID='INSTALL']/Costing_Method"));
        }

        [Fact]
        public void InventoryReport_FiltersByClassActivityAndLocation()
        {
            // Classes in CLASSID are separated by a vertical bar.
            XmlDocument request = Set(Request("ImportTransactions-inventoryreport"), "CLASSID", "Stock item|Service");
            Assert.Equal(new[] { "ARMCHAIR", "CHAIR", "INSTALL" }, Texts(Run(p => p.ImportTransactions, request), "//PAW_Item/ID"));

            request = Request("ImportTransactions-inventoryreport");
            // Removing ITEMTYPES lifts the type filter, so all eight items return.
            request.SelectSingleNode("//Parameter[@Name='ITEMTYPES']").ParentNode.RemoveChild(request.SelectSingleNode("//Parameter[@Name='ITEMTYPES']"));
            Assert.Equal(8, Run(p => p.ImportTransactions, request).SelectNodes("//PAW_Item").Count);

            // From here on, request is changed in place, and each Set adds to the filters already
            // set.
            Set(request, "CLASSID", "Substock item");
            Assert.Equal(new[] { "SHIRT-S", "SHIRT-M" }, Texts(Run(p => p.ImportTransactions, request), "//PAW_Item/ID"));

            Set(request, "CLASSID", "Stock item");
            // The Stock item class takes in the master item SHIRT and its substock items as well
            // as plain stock items.
            Assert.Equal(new[] { "ARMCHAIR", "CHAIR", "LAMP", "SHIRT", "SHIRT-S", "SHIRT-M" }, Texts(Run(p => p.ImportTransactions, request), "//PAW_Item/ID"));

            // Inactive keeps only LAMP among stock items.
            Set(request, "ACTIVEORINACTIVE", "Inactive");
            Assert.Equal(new[] { "LAMP" }, Texts(Run(p => p.ImportTransactions, request), "//PAW_Item/ID"));

            // All lifts the activity filter; location WH1 then keeps two items.
            Set(Set(request, "ACTIVEORINACTIVE", "All"), "LOCATIONID", "WH1");
            Assert.Equal(new[] { "ARMCHAIR", "CHAIR" }, Texts(Run(p => p.ImportTransactions, request), "//PAW_Item/ID"));
        }

        [Fact]
        public void Catalog_ListsSubstockAttributesPriceLevelsAndCustomFields()
        {
            XmlNode catalog = Run(p => p.ImportTransactions, Request("ImportTransactions-catalog"));
            XmlNode items = catalog.SelectSingleNode("ResponseData/Transaction/Catalog/PAW_Items");
            // The inactive LAMP is left out of the catalog.
            Assert.DoesNotContain("LAMP", Texts(items, "PAW_Item/ID"));

            XmlNode shirt = items.SelectSingleNode("PAW_Item[ID='SHIRT']");
            Assert.Equal("Master Stock item", shirt["Class"].InnerText);
            // Substock items are listed under their master with their primary attributes. The flat
            // Substock_Primary_Attributes element is dropped.
            Assert.Equal(new[] { "SHIRT-S", "SHIRT-M" }, Texts(shirt, "ItemAttributes/SubStockItem/ItemID"));
            Assert.Equal(new[] { "Small", "Medium" }, Texts(shirt, "ItemAttributes/SubStockItem/PrimaryAttributes"));
            Assert.Null(shirt["Substock_Primary_Attributes"]);

            XmlNode chair = items.SelectSingleNode("PAW_Item[ID='CHAIR']");
            // The first five price levels carry names and the other five are numbered, all ten
            // grouped under a Retail element.
            Assert.Equal(new[] { "Retail", "Wholesale", "Dealer", "Distributor", "Employee", "PriceLevel6", "PriceLevel7", "PriceLevel8", "PriceLevel9", "PriceLevel10" },
                chair.SelectNodes("Retail/*").Cast<XmlNode>().Select(n => n.Name));
            Assert.Equal("45.00", chair.SelectSingleNode("Retail/Wholesale").InnerText);
            // A level with no price is an empty element, not a missing one.
            Assert.Equal("", chair.SelectSingleNode("Retail/Dealer").InnerText);
            Assert.Equal("Brown", chair["Color"].InnerText);
            Assert.Equal("ARMCHAIR", chair["Substitution"].InnerText);
            Assert.Equal("1", chair["Tax_Type"].InnerText);
        }

        [Fact]
        public void Catalog_KeepsOnlyTheNamedItemTypes()
        {
            // APPAREL keeps the master item and its two substock items.
            XmlNode catalog = Run(p => p.ImportTransactions, Set(Request("ImportTransactions-catalog"), "ITEMTYPES", "APPAREL"));
            Assert.Equal(new[] { "SHIRT", "SHIRT-S", "SHIRT-M" }, Texts(catalog, "//Catalog/PAW_Items/PAW_Item/ID"));
        }
    }
}
