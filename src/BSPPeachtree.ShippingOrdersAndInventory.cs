/*
 * Exports sales orders and inventory items from the Peachtree accounting application to XML files,
 * reads them back, filters and reshapes them, and returns framework response XML. Each entry point
 * follows the same sequence: assert file access, delete the previous export file, create an
 * exporter, configure its fields and target file, run the export, then load the file. An export
 * failure is stored in _sError instead of being thrown, so the method goes on to read the file.
 * The inventory and catalog paths pass the items through a chain of filters, each copying
 * survivors into a fresh PAW_Items element passed by ref, and then turn coded values into display
 * text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Security;
using System.Security.Permissions;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using PeachtreeAccounting;
using Obdalia.Int.Platform.BSPPlugin;
using Obdalia.Int.Pub.Log;
using Obdalia.Int.Pub.Utils;
using Application = PeachtreeAccounting.Application;

namespace Obdalia.Int.Platform.BSPPeachtree
{
	public partial class BSPPeachtree : BSPBasePlugin
	{

		#region tcBSP DOTNET Peachtree

		private XmlNode WriteSalesOrder(XmlNode xmlRequest)
		{
			string sMETHOD_NAME = "WriteSalesOrder()";
			LogMethodStarted(_sCLASS_NAME, sMETHOD_NAME);
			try
			{
				// The assertion lets the delete, export and read run with unrestricted file
				// access; the finally block reverts it, so it covers only this call.
				new FileIOPermission(PermissionState.Unrestricted).Assert();
				
				string spath = Obdalia.Int.Pub.Utils.Utils.GetHostedClientDataPath() + "SalesOrderSearch.xml";

				// Deleting first means the file read later can only have been written by this
				// call's export, not an earlier run.
				File.Delete(spath);

				Export
					oExporter =
						_oApplication.CreateExporter(
							PeachtreeAccounting.PeachwIEObj.peachwIEObjSalesOrders);

				ReadRequestParams(xmlRequest);
				SetupSearchSalesOrderFields(oExporter);
				SetupExporterFile(oExporter, spath);

				try
				{
					// Failure is recorded in _sError and processing continues to GetXmlFromFile on
					// whatever the file holds.
					oExporter.Export();
				}
				catch (Exception ex)
				{
					_sError = ex.Message;
				}

				XmlNode xAllSalesOrderList = GetXmlFromFile(spath);
				return WriteFrameworkResponseXml(GetTxnSOListXml(xAllSalesOrderList, DOCUMENTTYPE_WAREHOUSE_SHIPPING_ORDER_DISPLAY  ), false);
			}
			catch (Exception ex)
			{
				LogException(ex);
				// Callers receive a plain Exception carrying only the message; the full exception
				// was logged on the previous line.
				throw new Exception(ex.Message);
			}
			finally
			{
				LogMethodEnded(_sCLASS_NAME, sMETHOD_NAME);
				CodeAccessPermission.RevertAssert();
			}
		}

		/// <summary>
		/// Builds one INVENTORY_TRANCTIONS child per exported sales order whose amount is positive
		/// and which passes IsSOFilteredTxn. An order with amount "0.00" is skipped; one with
		/// "125.50" inside every configured range is kept. The outer and inner elements share the
		/// same name.
		/// </summary>
		private XmlNode GetTxnSOListXml(XmlNode xAllSalesOrderList, string sTxnType)
		{
			var lines = GetXElement(xAllSalesOrderList).Elements().ToList();
			DateTime dTxnDate = new DateTime();
			var ms = new MemoryStream();
			var xw = new XmlTextWriter(ms, Encoding.UTF8);
			xw.WriteStartElement(INVENTORY_TRANCTIONS);

			foreach (var item in lines)
			{
				// decimal.Parse throws if the amount element is missing or not numeric; because of
				// the short-circuit, the range filter only runs for positive amounts.
				if (decimal.Parse(item.Element(PT_XML_ACCOUNT_RECE_AMOUNT).Value) > 0 && IsSOFilteredTxn(item))
				{
					xw.WriteStartElement(INVENTORY_TRANCTIONS);
					WriteElement(xw, "CustomerName", item.Element(PT_XML_CUSTOMER_ID).Value);
					WriteElement(xw, INVENTORY_TRANSACTION_ID, item.Element(PT_XML_SO_NUM).Value);
					// If the date does not parse, TryParse sets dTxnDate to DateTime.MinValue, so
					// the key then carries "0001-01-01T00:00:00".
					DateTime.TryParse(item.Element(PT_XML_DATE).Value, out dTxnDate);
					// The key's date is written as yyyy-MM-ddTHH:mm:ss; a date-only value gets a
					// time part of 00:00:00.
					WriteElement(xw, INVENTORY_TRANSACTION_KEY, CreateTxnKey(DOCKEY_SO, item.Element(PT_XML_SO_NUM).Value, dTxnDate.ToString("yyyy-MM-dd'T'HH:mm:ss")));
					WriteElement(xw, "TransactionAmount", item.Element(PT_XML_ACCOUNT_RECE_AMOUNT).Value);
					WriteElement(xw, "TransactionDate", item.Element(PT_XML_DATE).Value);
					WriteElement(xw, "TransactionType", sTxnType);
					xw.WriteEndElement();
				}
			}
			xw.WriteEndElement();
			xw.Flush();
			// The stream must be rewound to the start before XmlDocument can load what was just
			// written.
			ms.Position = 0;

			var doc = new XmlDocument();
			doc.Load(ms);
			return doc.DocumentElement;
		}

		/// <summary>
		/// Returns true when the order lies within every configured range; an empty bound leaves
		/// that side open. Both bounds are inclusive: an order dated on the start date is kept.
		/// Customer IDs and order numbers are compared as strings with CompareTo, not numerically:
		/// with a start number of "9", order "10" is rejected because "9" sorts after "10".
		/// DateTime.Parse throws on an unparseable bound or order date.
		/// </summary>
		private bool IsSOFilteredTxn(XElement item)
		{
			if ((!string.IsNullOrEmpty(_sDocumentStartDate)) && DateTime.Parse(_sDocumentStartDate) >
				DateTime.Parse(item.Element(PT_XML_DATE).Value))
			{
				return false;
			}

			if ((!string.IsNullOrEmpty(_sDocumentEndDate)) && DateTime.Parse(_sDocumentEndDate) <
				DateTime.Parse(item.Element(PT_XML_DATE).Value))
			{
				return false;
			}

			if (!string.IsNullOrEmpty(_sIDRangeFromName) && _sIDRangeFromName.CompareTo(item.Element(PT_XML_CUSTOMER_ID).Value) > 0)
			{
				return false;
			}

			if (!string.IsNullOrEmpty(_sIDRangeToName) && _sIDRangeToName.CompareTo(item.Element(PT_XML_CUSTOMER_ID).Value) < 0)
			{
				return false;
			}

			if (!string.IsNullOrEmpty(_sDocumentStartNumber) && _sDocumentStartNumber.CompareTo(item.Element(PT_XML_SO_NUM).Value) > 0)
			{
				return false;
			}

			if (!string.IsNullOrEmpty(_sDocumentEndNumber) && _sDocumentEndNumber.CompareTo(item.Element(PT_XML_SO_NUM).Value) < 0)
			{
				return false;
			}

			return true;
		}

		#region Private Methods

		/// <summary>
		/// Exports the inventory item list but returns only a fixed summary. The response holds a
		/// data node in Xml mode containing one transaction row (type, a key for today, an empty
		/// ID, today's date, amount 0, customer INVENTORY_ALL). A status element with code 0 sits
		/// beside that data node.
		/// </summary>
		private XmlNode WriteInventoryReport(XmlNode xmlRequest)
		{
			string sMETHOD_NAME = "WriteInventoryReport()";
			LogMethodStarted(_sCLASS_NAME, sMETHOD_NAME);

			try
			{
				new FileIOPermission(PermissionState.Unrestricted).Assert();

				string spath = Obdalia.Int.Pub.Utils.Utils.GetHostedClientDataPath() + "InventorySearch.xml";

				File.Delete(spath);

				Export
					oExporter =
						_oApplication.CreateExporter(
		                                             PeachtreeAccounting.PeachwIEObj.peachwIEObjInventoryItemsList);

				ReadRequestParams(xmlRequest);
				SetupSearchFields(oExporter);
				SetupExporterFile(oExporter, spath);

				try
				{
					oExporter.Export();
				}
				catch (Exception ex)
				{
					_sError = ex.Message;
				}

				XmlNode xAllItemList = GetXmlFromFile(spath);
				CheckItemTypeExist(xAllItemList);
				CheckLocationIDExist(xAllItemList);

				var ms = new MemoryStream();
				var xw = new XmlTextWriter(ms, Encoding.UTF8);
				xw.WriteStartElement(FRAMEWORK_RESPONSE_NODE);
				xw.WriteStartElement(RESPONSE_DATA_NODE);
				xw.WriteAttributeString(RESPONSE_DATA_MODE_ATTRIBUTE, "Xml");

				//summarybox
				xw.WriteStartElement(INVENTORY_TRANCTIONS);

				xw.WriteStartElement(INVENTORY_TRANCTIONS);
				// _sInventoryType is upper-cased before the comparison, so a mixed-case value
				// still matches an upper-case constant; a null value throws here.
				WriteElement(xw, "TransactionType", _sInventoryType.ToUpper() == DOCUMENTTYPE_CATALOG ? "Catalog" : INVENTORY_TRANSACTION_TYPE_VALUE);
				// The key is built from "IR", "0" and today's date in M/d/yyyy form, so it changes
				// from day to day.
				WriteElement(xw, INVENTORY_TRANSACTION_KEY,
							 CreateTxnKey("IR", "0", DateTime.Now.ToString("M/d/yyyy")));
				WriteElement(xw, INVENTORY_TRANSACTION_ID, "");
				WriteElement(xw, "TransactionDate", DateTime.Now.ToString("M/d/yyyy"));
				WriteElement(xw, "TransactionAmount", "0");
				WriteElement(xw, "CustomerName", INVENTORY_ALL);
				xw.WriteEndElement();

				xw.WriteEndElement();

				// This closes the response data node; the status element is written next, inside
				// the framework node.
				xw.WriteEndElement();
				//end: summarybox


				xw.WriteStartElement(INVENTORY_STATUS);
				xw.WriteAttributeString(STATUSCODE_ATTRIBUTE, "0");
				xw.WriteAttributeString(STATUSSEVERITY_ATTRIBUTE, XML_FRAMEWORK_STATUS_SEVERITY_INFORMATION);
				xw.WriteAttributeString(STATUSMESSAGE_ATTRIBUTE, INVENTORY_TRANSACTION_SUCCESSFUL);
				xw.WriteAttributeString("TransactionType", _sInventoryType.ToUpper() == DOCUMENTTYPE_CATALOG ? "Catalog" : INVENTORY_TRANSACTION_TYPE_VALUE);
				xw.WriteEndElement();
				xw.WriteEndElement();

				xw.Flush();
				ms.Position = 0;

				var doc = new XmlDocument();
				doc.Load(ms);

				LogMethodEnded(_sCLASS_NAME, sMETHOD_NAME);
				LogTrace(doc.DocumentElement.OuterXml);

				return doc.DocumentElement;
			}
			catch (Exception ex)
			{
				LogException(ex);
				throw new Exception(ex.Message);
			}
			finally
			{
				LogMethodEnded(_sCLASS_NAME, sMETHOD_NAME);
				CodeAccessPermission.RevertAssert();
			}
		}

		/// <summary>
		/// Builds the inventory report from the exported item list. Its settings come from
		/// SetupInventoryVars rather than from the request node. Items pass through five filters in
		/// order: item type, class ID, active state, location and price level. They then get their
		/// custom fields changed and their values converted, and are tagged with AccountID and
		/// wrapped in an INVENTORY_TXN_NAME element.
		/// </summary>
		public XmlNode DoInventoryReport(XmlNode xmlRequest)
		{
			string sMETHOD_NAME = "DoInventoryReport()";
			LogMethodStarted(_sCLASS_NAME, sMETHOD_NAME);
			try
			{
				new FileIOPermission(PermissionState.Unrestricted).Assert();
				
				string spath = Obdalia.Int.Pub.Utils.Utils.GetHostedClientDataPath() + "InventoryReport.xml";

				File.Delete(spath);

				Export
					oExporter =
						_oApplication.CreateExporter(
		                                             PeachtreeAccounting.PeachwIEObj.peachwIEObjInventoryItemsList);

				SetupInventoryVars();
				SetupInventoryFields(oExporter);
				SetupExporterFile(oExporter, spath);

				try
				{
					oExporter.Export();
				}
				catch (Exception ex)
				{
					_sError = ex.Message;
				}

				XmlNode xAllItemList = GetXmlFromFile(spath);

				#region FilterSet

				// Items Type
				XElement xAllTypeLines = new XElement("PAW_Items");

				// Each stage reads the previous stage's output and fills a new empty PAW_Items
				// element, so every later filter sees only the items that survived the earlier
				// ones.
				CheckItemTypeFilter(xAllItemList, ref xAllTypeLines);

				XElement xAllClassIDLines = new XElement("PAW_Items");

				CheckClassIDFilter(xAllTypeLines, ref xAllClassIDLines);

				// Active
				XElement xAllActiveClassLines = new XElement("PAW_Items");

				CheckActiveFilter(xAllClassIDLines, ref xAllActiveClassLines);

				// Location
				XElement xAllLocationLines = new XElement("PAW_Items");

				CheckLocationFilter(xAllActiveClassLines, ref xAllLocationLines);

				XElement xAllPriceLevelLines = new XElement("PAW_Items");

				CheckPriceLevelFilter(xAllLocationLines, ref xAllPriceLevelLines);

				ChangeCustomField(ref xAllPriceLevelLines);

				var xTxnList = new XElement(INVENTORY_TXN_NAME);

				// The full unfiltered export is passed along so component descriptions can be
				// looked up even for items the filters removed.
				ConvertFields(ref xAllPriceLevelLines, xAllItemList);

				// The AccountID attribute is set to ALL on the container of the filtered items.
				var attrAccountID = new XAttribute(XName.Get("AccountID"), ALL);
				xAllPriceLevelLines.Add(attrAccountID);

				xTxnList.Add(xAllPriceLevelLines);

				#endregion

				return WriteFrameworkResponseXml(WriteTxnImportXml(null, GetXmlNode(xTxnList)), false);

			}
			catch (Exception ex)
			{
				LogException(ex);
				throw new Exception(ex.Message);
			}
			finally
			{
				LogMethodEnded(_sCLASS_NAME, sMETHOD_NAME);
				CodeAccessPermission.RevertAssert();
			}
		}

		/// <summary>
		/// Runs two exports: the item list goes to ItemCatalog.xml, and the item defaults go to
		/// ItemDefault.xml. The defaults are used by the catalog price-level filter and the
		/// custom-field step. Substock attributes are gathered before filtering, and the catalog
		/// conversions are then applied.
		/// </summary>
		public XmlNode DoCatalog(XmlNode xmlRequest)
		{
			string sMETHOD_NAME = "DoCatalog()";
			LogMethodStarted(_sCLASS_NAME, sMETHOD_NAME);
			try
			{
				new FileIOPermission(PermissionState.Unrestricted).Assert();
				string spath = Obdalia.Int.Pub.Utils.Utils.GetHostedClientDataPath() + "ItemCatalog.xml";

				File.Delete(spath);

				Export
					oExporter =
						_oApplication.CreateExporter(
		                                             PeachtreeAccounting.PeachwIEObj.peachwIEObjInventoryItemsList);

				SetupInventoryVars();

				SetupCatalogFields(oExporter);
				SetupExporterFile(oExporter, spath);

				try
				{
					oExporter.Export();
				}
				catch (Exception ex)
				{
					_sError = ex.Message;
				}

				string spath2 = Obdalia.Int.Pub.Utils.Utils.GetHostedClientDataPath() + "ItemDefault.xml";

				File.Delete(spath2);

				// The same variable is reused for a second exporter, which is only given an output
				// file and no field setup.
				oExporter =
					_oApplication.CreateExporter(
		                                             PeachtreeAccounting.PeachwIEObj.peachwIEObjInventoryItemDefaults);
				SetupExporterFile(oExporter, spath2);

				try
				{
					oExporter.Export();
				}
				catch (Exception ex)
				{
					_sError = ex.Message;
				}

				XmlNode aItemListXml = GetXmlFromFile(spath);
				// XElement.Parse needs a single root, so the node returned for the defaults file
				// must have exactly one child element.
				XElement xItemDefaults = XElement.Parse(GetXmlFromFile(spath2).InnerXml);

				#region FilterSet

				XElement xItemAttributes = new XElement("PAW_Items");
				// Attributes are collected from the complete export before any filter runs, so a
				// parent's sub-items are found even if they are filtered out later.
				AddItemAttributesForCatalog(aItemListXml, ref xItemAttributes);

				// Items Type
				XElement xAllTypeLines = new XElement("PAW_Items");
				CheckItemTypeFilterForCatalog(xItemAttributes, ref xAllTypeLines);

				XElement xAllClassIDLines = new XElement("PAW_Items");
				CheckClassIDFilter(xAllTypeLines, ref xAllClassIDLines);

				// Active
				XElement xAllActiveClassLines = new XElement("PAW_Items");
				CheckActiveFilter(xAllClassIDLines, ref xAllActiveClassLines);

				// Location
				XElement xAllLocationLines = new XElement("PAW_Items");
				CheckLocationFilter(xAllActiveClassLines, ref xAllLocationLines);

				XElement xAllPriceLevelLines = new XElement("PAW_Items");
				CheckPriceLevelFilterForCatalog(xAllLocationLines, xItemDefaults, ref xAllPriceLevelLines);

				ChangeCustomFieldForCatalog(xItemDefaults, ref xAllPriceLevelLines);

				var xCatalogList = new XElement("Catalog");

				// The catalog conversion shifts tax type codes and has no costing-method or
				// component step.
				ConvertFieldsForCatalog(ref xAllPriceLevelLines);

				var attrAccountID = new XAttribute(XName.Get("AccountID"), ALL);
				xAllPriceLevelLines.Add(attrAccountID);

				xCatalogList.Add(xAllPriceLevelLines);

				#endregion

				return WriteFrameworkResponseXml(WriteTxnImportXml(null, GetXmlNode(xCatalogList)), false);
			}
			catch (Exception ex)
			{
				LogException(ex);
				throw new Exception(ex.Message);
			}
			finally
			{
				LogMethodEnded(_sCLASS_NAME, sMETHOD_NAME);
				CodeAccessPermission.RevertAssert();
			}
		}

		#endregion

		#region Catalog Filters

		/// <summary>
		/// Copies every exported item into xAllTypeLines. For each item whose Class is "8", it adds
		/// an ItemAttributes element with one SubStockItem per item whose ParentStockItem equals
		/// that item's Base_Item_ID. It then strips both Substock attribute elements from every
		/// item. Each item must carry Class, ParentStockItem, Base_Item_ID and both Substock
		/// elements, or the .Value and Remove calls throw.
		/// </summary>
		private void AddItemAttributesForCatalog(XmlNode xAllItemList, ref XElement xAllTypeLines)
		{
			string sMETHOD_NAME = "AddItemAttributesForCatalog()";
			LogMethodStarted(_sCLASS_NAME, sMETHOD_NAME);
			var lines = GetXElement(xAllItemList).Elements().ToList();

			foreach (var item in lines)
			{
				// Adding an element that already has a parent makes LINQ to XML add a copy, so the
				// source document is left unchanged.
				xAllTypeLines.Add(item);
			}

			foreach (var ele in xAllTypeLines.Elements())
			{
				if (ele.Element("Class").Value == "8")
				{
					XElement attr = new XElement("ItemAttributes");
					// Each class-8 item scans the whole list; with 100 items, 10 of which are
					// class 8, that is 1,000 ParentStockItem comparisons.
					foreach (var substockitem in xAllTypeLines.Elements().Where(a => a.Element("ParentStockItem").Value == ele.Element("Base_Item_ID").Value).ToList())
					{
						XElement it = new XElement("SubStockItem");
						XElement itemid = new XElement("ItemID");
						itemid.Value = substockitem.Element("ID") !=null ? substockitem.Element("ID").Value : "";
						XElement primaryAttribute = new XElement("PrimaryAttributes");
						primaryAttribute.Value = substockitem.Element("Substock_Primary_Attributes").Element("Substock_Primary_Attribute_Description") != null ? substockitem.Element("Substock_Primary_Attributes").Element("Substock_Primary_Attribute_Description").Value : "";
						XElement seconrayAttribute = new XElement("SecondaryAttributes");
						seconrayAttribute.Value = substockitem.Element("Substock_Secondary_Attributes").Element("Substock_Secondary_Attribute_Description") != null ? substockitem.Element("Substock_Secondary_Attributes").Element("Substock_Secondary_Attribute_Description").Value : "";
						XElement qtyonHand = new XElement("QtyonHand");
						qtyonHand.Value = substockitem.Element(INVENTORY_QUANTITY_ON_HAND) != null ? substockitem.Element(INVENTORY_QUANTITY_ON_HAND).Value : "";
						XElement isActive = new XElement("isInactive");
						// An isInactive value equal to INVENORY_FALSE becomes
						// INVENTORY_ITEM_ACTIVE and any other value becomes
						// INVENTORY_ITEM_INACTIVE; a missing element gives "". This comparison is
						// case-sensitive, whereas ConvertActive upper-cases the value first.
						isActive.Value = substockitem.Element("isInactive") != null ? substockitem.Element("isInactive").Value == INVENORY_FALSE ? INVENTORY_ITEM_ACTIVE : INVENTORY_ITEM_INACTIVE : "";
						it.Add(itemid);
						it.Add(primaryAttribute);
						it.Add(seconrayAttribute);
						it.Add(qtyonHand);
						it.Add(isActive);
						attr.Add(it);
					}
					ele.Add(attr);
				}
				ele.Element("Substock_Primary_Attributes").Remove();
				ele.Element("Substock_Secondary_Attributes").Remove();
			}
			LogMethodEnded(_sCLASS_NAME, sMETHOD_NAME);
		}

		#endregion

		#region Private Methods

		/// <summary>
		/// Convert the field values
		/// </summary>
		private void ConvertFields(ref XElement xPriceLevelLines, XmlNode xAllItemList)
		{
			string sMETHOD_NAME = "ConvertFields()";
			LogMethodStarted(_sCLASS_NAME, sMETHOD_NAME);

			// Items are converted in place; the component step runs only when
			// INVENTORY_NUM_OF_COMPONENT parses above zero, and decimal.Parse throws if that
			// element is missing.
			foreach (var ele in xPriceLevelLines.Elements())
			{
				ConvertClass(ele);
				ConvertCostingMethod(ele);
				ConvertActive(ele);
				ConvertCommission(ele);
				if (decimal.Parse(ele.Element(INVENTORY_NUM_OF_COMPONENT).Value) > 0)
				{
					ConvertComponentDesc(ele, xPriceLevelLines, xAllItemList);
				}
			}
			LogMethodEnded(_sCLASS_NAME, sMETHOD_NAME);
		}

		private void ConvertFieldsForCatalog(ref XElement xPriceLevelLines)
		{
			string sMETHOD_NAME = "ConvertFields()";
			LogMethodStarted(_sCLASS_NAME, sMETHOD_NAME);

			foreach (var ele in xPriceLevelLines.Elements())
			{
				if (ele.Element(PT_XML_TAX_TYPE) != null)
				{
					// Tax type codes are shifted up by one, so "0" becomes "1"; int.Parse throws
					// on a non-integer value.
					ele.Element(PT_XML_TAX_TYPE).Value = (int.Parse(ele.Element(PT_XML_TAX_TYPE).Value) + 1).ToString();
				}
				ConvertClass(ele);
				ConvertActive(ele);
				ConvertCommission(ele);
			}
			LogMethodEnded(_sCLASS_NAME, sMETHOD_NAME);
		}


		/// <summary>
		/// Convert component descriptions
		/// </summary>
		private void ConvertComponentDesc(XElement ele, XElement xPriceLevelLines, XmlNode xAllItemList)
		{
			// Components are matched against the full export rather than against the filtered
			// lines.
			var item = GetXElement(xAllItemList);

			foreach (var comp in ele.Element(INVENTORY_COMPONENT_Components).Elements().ToList())
			{
				var description = new XElement(INVENTORY_COMPONENT_DESCRIPTION);
				// IDs are trimmed on both sides before comparing; if no item matches,
				// FirstOrDefault returns null and the next line throws.
				var lineItem = item.Elements().Where(line => line.Element("ID").Value.Trim() == comp.Element(INVENTORY_COMPONENT_ID).Value.Trim()).FirstOrDefault() ;
				description.Value = lineItem.Element("Description").Value;
				comp.Add(description);

			}
		}


		/// <summary>
		/// Convert commission values to Y/N
		/// </summary>
		private void ConvertCommission(XElement ele)
		{
			// The value is upper-cased before matching, so "true" and "TRUE" map alike; unmatched
			// values are left unchanged, and an item without the element is skipped.
			if (ele.Element(INVENTORY_COMMISSION) != null)
			{
				switch (ele.Element(INVENTORY_COMMISSION).Value.ToUpper())
				{
					case INVENORY_FALSE:
						ele.Element(INVENTORY_COMMISSION).Value = INVENTORY_COMMISSION_No;
						break;
					case INVENTORY_TRUE:
						ele.Element(INVENTORY_COMMISSION).Value = INVENTORY_COMMISSION_YES;
						break;
					default:
						break;
				}
			}
		}

		/// <summary>
		/// Convert active values to use Active/Inactive
		/// </summary>
		private void ConvertActive(XElement ele)
		{
			if (ele.Element("isInactive") != null)
			{
				// As with commission, matching is case-insensitive through ToUpper, and
				// unrecognised values keep their original text.
				switch (ele.Element("isInactive").Value.ToUpper())
				{
					case INVENORY_FALSE:
						ele.Element("isInactive").Value = INVENTORY_ITEM_ACTIVE;
						break;
					case INVENTORY_TRUE:
						ele.Element("isInactive").Value = INVENTORY_ITEM_INACTIVE;
						break;
					default:
						break;
				}
			}
		}

		/// <summary>
		/// Convert costing methods
		/// </summary>
		private void ConvertCostingMethod(XElement ele)
		{

			// Item classes listed here have no costing method, so the element is removed. Remove
			// is called on the result of Element, which throws if such an item has no
			// costing-method element.
			if (ele.Element(INVENTORY_CLASS).Value == INVENTORY_NON_STOCK_ITEM ||
				ele.Element(INVENTORY_CLASS).Value == INVENTORY_DESCRIPTION_ONLY ||
				ele.Element(INVENTORY_CLASS).Value == INVENTORY_SERVICE ||
				ele.Element(INVENTORY_CLASS).Value == INVENTORY_LABOR ||
				ele.Element(INVENTORY_CLASS).Value == INVENTORY_ACTIVE_ITEM ||
				ele.Element(INVENTORY_CLASS).Value == INVENTORY_CHARGE_ITEM)
			{
				ele.Element(INVENTORY_COSTING_METHOD).Remove();
			}

			// The numeric codes 0 to 3 are replaced with their names; for example, "1" becomes
			// INVENTORY_COSTING_METHOD_FIFO. Any other code stays as exported.
			if (ele.Element(INVENTORY_COSTING_METHOD) != null)
				switch (ele.Element(INVENTORY_COSTING_METHOD).Value)
				{
					case "0":
						ele.Element(INVENTORY_COSTING_METHOD).Value = INVENTORY_COSTING_METHOD_AVERAGE;
						break;
					case "1":
						ele.Element(INVENTORY_COSTING_METHOD).Value = INVENTORY_COSTING_METHOD_FIFO;
						break;
					case "2":
						ele.Element(INVENTORY_COSTING_METHOD).Value = INVENTORY_COSTING_METHOD_LIFO;
						break;
					case "3":
						ele.Element(INVENTORY_COSTING_METHOD).Value = INVENTORY_COSTING_METHOD_SPECIFIC_UNIT;
						break;
					default:
						break;
				}
		}

		#endregion
		#endregion
	}
}
