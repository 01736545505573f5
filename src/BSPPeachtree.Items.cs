/*
 * Builds the inventory item list for the plugin: GetItemList asserts file access, runs an
 * inventory item export into a file in the hosted client data folder, and turns that file into the
 * framework response. The private helpers work on the exported item XML as a set of filter stages.
 * Each stage reads the child lines of one container and adds the matching lines to a ref output
 * container, or hands back its input unchanged when its setting (_ItemTypes, _ItemClassID,
 * _activeOrInactive, _LocationID) asks for no filtering, so one stage's output can feed the next.
 * Later helpers reshape each line: they flatten sales prices into named price elements, lift
 * chosen custom fields into plain elements and add a computed quantity available. The existence
 * checks throw when a requested item type or location ID never occurs in the exported list.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Linq;
using System.IO;
using System.Collections;
using System.Linq;
using System.Security;
using System.Security.Permissions;
using PeachtreeAccounting;

using Obdalia.Int.Pub.Log;
using Obdalia.Int.Pub.Utils;
using Obdalia.Int.Platform.BSPPlugin;

namespace Obdalia.Int.Platform.BSPPeachtree
{
    public partial class BSPPeachtree : BSPBasePlugin
    {
        #region private methods

        /// <summary>
        /// Does the reverse of ConvertClassID, replacing the numeric class code with its display
        /// name. Codes with no case, and items without a class element, are left unchanged.
        /// </summary>
        private void ConvertClass(XElement ele)
        {
            // Items without a class element are skipped entirely; the element is looked up again
            // in each case because its value is replaced in place.
            if (ele.Element(INVENTORY_CLASS) != null)
            {
                switch (ele.Element(INVENTORY_CLASS).Value)
                {
                    // Unlike ConvertClassID, where the stock item name expands to 1, 8 and 9, here
                    // each code maps back to exactly one name, so "8" becomes the master stock
                    // item name, not the stock item name.
                    case "1":
                        ele.Element(INVENTORY_CLASS).Value = INVENTORY_STOCK_ITEM;
                        break;
                    case "8":
                        ele.Element(INVENTORY_CLASS).Value = INVENTORY_MASTER_STOCK_ITEM;
                        break;
                    case "9":
                        ele.Element(INVENTORY_CLASS).Value = INVENTORY_SUB_STOCK_ITEM;
                        break;
                    case "0":
                        ele.Element(INVENTORY_CLASS).Value = INVENTORY_NON_STOCK_ITEM;
                        break;
                    case "2":
                        ele.Element(INVENTORY_CLASS).Value = INVENTORY_DESCRIPTION_ONLY;
                        break;
                    case "4":
                        ele.Element(INVENTORY_CLASS).Value = INVENTORY_SERVICE;
                        break;
                    case "5":
                        ele.Element(INVENTORY_CLASS).Value = INVENTORY_LABOR;
                        break;
                    case "3":
                        ele.Element(INVENTORY_CLASS).Value = INVENTORY_ASSEMBLY;
                        break;
                    case "6":
                        ele.Element(INVENTORY_CLASS).Value = INVENTORY_ACTIVE_ITEM;
                        break;
                    case "7":
                        ele.Element(INVENTORY_CLASS).Value = INVENTORY_CHARGE_ITEM;
                        break;
                    case "11":
                        ele.Element(INVENTORY_CLASS).Value = INVENTORY_SERIAL_ASSEMBLY;
                        break;
                    case "10":
                        ele.Element(INVENTORY_CLASS).Value = INVENTOR_SERIAL_STOCK_ITEM;
                        break;
                }
            }
        }

        /// <summary>
        /// Verifies that every requested item type occurs at least once in the exported list,
        /// throwing on the first one that does not, so a typo in the request fails loudly instead
        /// of filtering everything out.
        /// </summary>
        private void CheckItemTypeExist(XmlNode xAllItemList)
        {
            const string sMethodName = "CheckItemTypeExist()";
            LogMethodStarted(_sCLASS_NAME, sMethodName);

            IEnumerable<XmlNode> xType = xAllItemList.SelectNodes(INVENTORY_DESCENDANT_TYPE).Cast<XmlNode>();

            // Used as a set of the distinct trimmed type values; ContainsKey guards Add, which
            // would otherwise throw on the second item sharing a type.
            Dictionary<string, string> xTypes = new Dictionary<string, string>();
            foreach (XmlNode type in xType)
            {
                if (!xTypes.ContainsKey(type.InnerText.Trim()))
                {
                    xTypes.Add(type.InnerText.Trim(), type.InnerText.Trim());
                }
            }

            if (_ItemTypes != null)
            {
                // Null, empty and all-space entries are dropped and the rest trimmed, the same
                // cleaning CheckItemTypeFilter applies, so both methods judge the same values; the
                // match is case sensitive.
                foreach (string item in _ItemTypes.Where(e => !string.IsNullOrEmpty(e) && !string.IsNullOrEmpty(e.Replace(" ", ""))).Select(e => e.Trim()).ToList())
                {
                    LogTrace(string.Format("Item type : {0}.", item));
                    if (!xTypes.ContainsKey(item))
                    {
                        throw new Exception(string.Format(INVENTORY_ITEM_TYPE_DONT_EXIST, item));
                    }
                }
            }

            LogMethodEnded(_sCLASS_NAME, sMethodName);
        }

        /// <summary>
        /// For each line, copies the Substitution, special note and special order custom fields
        /// into elements of their own, adds the computed quantity available, then drops the
        /// CustomFields block.
        /// </summary>
        private void ChangeCustomField(ref XElement xPriceLevelLines)
        {
            const string sMethodName = "ChangeCustomField()";
            LogMethodStarted(_sCLASS_NAME, sMethodName);

            foreach (XElement item in xPriceLevelLines.Elements())
            {
                XElement xCustomField = item.Element(INVENTORY_CUSTOM_FIELDS);
                foreach (XElement field in xCustomField.Elements())
                {
                    // Spaces are stripped from the description before matching, so a description
                    // written with spaces between its words still matches a constant that has
                    // none.
                    switch (field.Element("Description").Value.Trim().Replace(" ", ""))
                    {
                        case INVENTORY_SUBSTITUTION:
                            GetCustomeField(item, field, INVENTORY_SUBSTITUTION);
                            break;
                        case INVENTORY_SPECILAL_NOTE:
                            GetCustomeField(item, field, INVENTORY_SPECILAL_NOTE);
                            break;
                        case INVENTORY_SPRCILA_ORDER:
                            GetCustomeField(item, field, INVENTORY_SPRCILA_ORDER);
                            break;
                    }
                }
                // Quantity available is on purchase order plus on hand minus on sales order; for
                // example 5 + 10 - 3 gives 12. decimal.Parse uses the current culture, so the
                // exported numbers must be in that format or the parse throws.
                XElement xCalculateQty = new XElement(INVENTORY_QUANTITY_AVALIABLE);
                xCalculateQty.Value = (decimal.Parse(item.Element(INVENTORY_QUANTITY_ON_PO).Value) +
                                        decimal.Parse(item.Element(INVENTORY_QUANTITY_ON_HAND).Value) -
                                        decimal.Parse(item.Element(INVENTORY_QUANTITY_ON_SO).Value)).ToString();
                item.Add(xCalculateQty);

                // Removed only after the loop over its children has finished, since removing it
                // while enumerating would cut the iteration short.
                xCustomField.Remove();
            }

            LogMethodEnded(_sCLASS_NAME, sMethodName);
        }

        /// <summary>
        /// Catalog variant of ChangeCustomField: instead of a fixed list, it lifts custom fields 1
        /// to 5 for which the item defaults carry a Custom_Field_n_Label element, naming each new
        /// element after the field's own description.
        /// </summary>
        private void ChangeCustomFieldForCatalog(XElement xItemDefault, ref XElement xPriceLevelLines)
        {
            const string sMethodName = "ChangeCustomFieldForCatalog()";
            LogMethodStarted(_sCLASS_NAME, sMethodName);

            string sCustomeFieldCode = string.Empty;            
            string sCustomeFiledValue = string.Empty;
            foreach (XElement item in xPriceLevelLines.Elements())
            {
                XElement xCustomField = item.Element(INVENTORY_CUSTOM_FIELDS);
                for (int i = 1; i <= 5; i++)
                {
                    sCustomeFieldCode = "Custom_Field_" + i.ToString() + "_Label";
                    if (xItemDefault.Element(sCustomeFieldCode) != null)
                    {
                        // The field is located by the Index attribute of its Value element, so the
                        // label number n in the defaults matches the field whose Value has Index
                        // n.
                        XElement xCustomeField = xCustomField.Elements().Where(CustomField => CustomField.Element(INVENTORY_VALUE).Attribute("Index").Value == i.ToString()).FirstOrDefault();                        
                        // The description with its spaces removed becomes the element name, so it
                        // must form a valid XML name or XElement's constructor throws.
                        sCustomeFiledValue = xCustomeField.Element("Description").Value.Trim().Replace(" ", "");
                        GetCustomeField(item, xCustomeField, sCustomeFiledValue);
                    }
                }
                XElement xCalculateQty = new XElement(INVENTORY_QUANTITY_AVALIABLE);
                xCalculateQty.Value = (decimal.Parse(item.Element(INVENTORY_QUANTITY_ON_PO).Value) +
                                        decimal.Parse(item.Element(INVENTORY_QUANTITY_ON_HAND).Value) -
                                        decimal.Parse(item.Element(INVENTORY_QUANTITY_ON_SO).Value)).ToString();
                item.Add(xCalculateQty);

                xCustomField.Remove();
            }

            LogMethodEnded(_sCLASS_NAME, sMethodName);
        }

        /// <summary>
        /// Appends to ele a new element named sFieldName whose text is the Value child of the
        /// custom field; the custom field itself is left in place.
        /// </summary>
        private void GetCustomeField(XElement ele, XElement field, string sFieldName)
        {
            XElement xCustomeField = new XElement(sFieldName);
            xCustomeField.Value = field.Element(INVENTORY_VALUE).Value;
            ele.Add(xCustomeField);
        }

        /// <summary>
        /// Moves each location line into xPriceLevelLines after replacing its Sales_Prices block
        /// with a single price level element.
        /// </summary>
        private void CheckPriceLevelFilter(XElement xLocationLines, ref XElement xPriceLevelLines)
        {
            const string sMethodName = "CheckPriceLevelFilter()";
            LogMethodStarted(_sCLASS_NAME, sMethodName);
            // ToList takes a snapshot so the loop is not disturbed by changes to the lines; Add
            // copies each line because it still has a parent, so the source container keeps its
            // own children.
            foreach (XElement line in xLocationLines.Elements().ToList())
            {
                // Sales_Prices is removed only after GetPriceLevelElement has read from it; the
                // reverse order would leave nothing to read.
                XElement priceLevel = line.Element("Sales_Prices");
                GetPriceLevelElement(line, INVENTORY_PRICE_LEVEL_1, priceLevel);
                priceLevel.Remove();

                xPriceLevelLines.Add(line);
            }

            LogMethodEnded(_sCLASS_NAME, sMethodName);
        }

        /// <summary>
        /// Same as CheckPriceLevelFilter but keeps all ten price levels, named from the item
        /// defaults, inside a Retail element.
        /// </summary>
        private void CheckPriceLevelFilterForCatalog(XElement xLocationLines, XElement xItemDefault, ref XElement xPriceLevelLines)
        {
            const string sMethodName = "CheckPriceLevelFilter()";
            LogMethodStarted(_sCLASS_NAME, sMethodName);
            foreach (XElement line in xLocationLines.Elements().ToList())
            {
                XElement priceLevel = line.Element("Sales_Prices");
                GetPriceLevelElementForCatalog(line, xItemDefault, priceLevel);
                priceLevel.Remove();

                xPriceLevelLines.Add(line);
            }

            LogMethodEnded(_sCLASS_NAME, sMethodName);
        }

        /// <summary>
        /// Finds the sales price whose Key attribute equals the level name with "PriceLevel"
        /// removed, so a name such as PriceLevel1 looks up key 1; when no price has that key the
        /// new element is added with empty text.
        /// </summary>
        private void GetPriceLevelElement(XElement ele, string sPriceLevelName, XElement xSalesPrice)
        {
            XElement xElement = new XElement(sPriceLevelName);
            XElement xPrice = xSalesPrice.Elements().Where(price => price.Attribute("Key").Value == sPriceLevelName.Replace("PriceLevel", "")).FirstOrDefault();
            string sPrice = string.Empty;
            if (xPrice != null)
            {
                sPrice = xPrice.Element("Sales_Price").Value;
            }
            xElement.Value = sPrice;
            ele.Add(xElement);
        }

        /// <summary>
        /// Builds a Retail element holding one child per price level 1 to 10, each named after the
        /// matching Price_Level_n_Name value in the item defaults and holding that level's sales
        /// price.
        /// </summary>
        private void GetPriceLevelElementForCatalog(XElement ele, XElement xItemDefault, XElement xSalesPrice)
        {
            XElement xPriceLevel = new XElement("Retail");
            string sPriceValue = string.Empty;
            string sPrice = string.Empty;

            for (int i = 1; i <= 10; i++)
            {
                XElement xElement = xSalesPrice.Elements().Where(price => price.Attribute("Key").Value == i.ToString()).FirstOrDefault();                
                sPriceValue = "Price_Level_" + i.ToString() + "_Name";
                // Every one of the ten name elements must be present in the defaults, and after
                // its spaces are removed each must be a valid XML name; for example a name "Level
                // A" becomes element LevelA.
                XElement xPriceValue = new XElement(xItemDefault.Element(sPriceValue).Value.Replace(" ", "").Trim());
                // Reset for each level so a level with no matching key gets empty text rather than
                // the previous level's price.
                sPrice = string.Empty;
                if (xElement != null)
                {
                    sPrice = xElement.Element("Sales_Price").Value;
                }                
                xPriceValue.Value = sPrice;
                xPriceLevel.Add(xPriceValue);
            }

            ele.Add(xPriceLevel);
        }

        /// <summary>
        /// Loads the element into a new XmlDocument and returns that document as the node.
        /// </summary>
        private XmlNode GetXmlNode(XElement element)
        {
            using (XmlReader xmlReader = element.CreateReader())
            {
                XmlDocument xmlDocument = new XmlDocument();
                xmlDocument.Load(xmlReader);
                return xmlDocument;
            }
        }

        /// <summary>
        /// Writes the node into a new XDocument and returns its root; the writer is disposed first
        /// so the written content is complete before Root is read.
        /// </summary>
        private XElement GetXElement(XmlNode xmlNode)
        {
            XDocument xDoc = new XDocument();
            using (XmlWriter xmlWriter = xDoc.CreateWriter())
            {
                xmlNode.WriteTo(xmlWriter);
            }
            return xDoc.Root;
        }

        /// <summary>
        /// Keeps the lines whose CustomFields include a field described as Location whose trimmed
        /// value equals one of the requested location IDs.
        /// </summary>
        private void CheckLocationFilter(XElement xActiveLines, ref XElement xLocationLines)
        {
            const string sMethodName = "CheckLocationFilter()";
            LogMethodStarted(_sCLASS_NAME, sMethodName);
            List<XElement> xPTActiveLines = xActiveLines.Elements().ToList();
            if (_LocationID != null)
            {
                foreach (string locationID in _LocationID.Where(e => !string.IsNullOrEmpty(e) &&
                                                            !string.IsNullOrEmpty(e.Replace(" ", "")))
                                                            .Select(e => e.Trim()).ToList())
                {
                    // The Select and FirstOrDefault only test whether such a field exists; a
                    // listed ID repeated in _LocationID adds the same line a second time.
                    foreach (XElement line in xPTActiveLines.Where(e => e.Element("CustomFields")
                                                                .Elements()
                                                                .Where(field => (field.Element("Description").Value.Replace(" ", "") == "Location" &&
                                                                field.Element("Value").Value.Trim() == locationID))
                                                                .Select(field => field.Element("Description")
                                                                    .Value.Replace(" ", ""))
                                                                .FirstOrDefault() != null).ToList())
                    {
                        xLocationLines.Add(line);
                    }
                }
            }
            else
            {
                // With no location setting the input container itself becomes the output, so later
                // stages edit the same tree.
                xLocationLines = xActiveLines;
            }

            LogMethodEnded(_sCLASS_NAME, sMethodName);
        }

        /// <summary>
        /// Converts the exported list to LINQ to XML and copies in the lines whose trimmed type
        /// equals one of the requested item types, or every line when no types are requested.
        /// </summary>
        private void CheckItemTypeFilter(XmlNode xAllItemList, ref XElement xAllTypeLines)
        {
            const string sMethodName = "CheckItemTypeFilter()";
            LogMethodStarted(_sCLASS_NAME, sMethodName);

            // Lines without a type element never match a requested type but are still included
            // when no types are requested.
            List<XElement> xPTItemLines = GetXElement(xAllItemList).Elements().ToList();

            if (_ItemTypes != null)
            {
                foreach (string itemtype in _ItemTypes.Where(e => !string.IsNullOrEmpty(e) && !string.IsNullOrEmpty(e.Replace(" ", ""))).Select(e => e.Trim()).ToList())
                {
                    foreach (XElement line in xPTItemLines.Where(e => e.Element(INVENTORY_TYPE) != null &&
                                                                e.Element(INVENTORY_TYPE)
                                                                .Value.Trim() == itemtype).ToList())
                    {
                        xAllTypeLines.Add(line);
                    }
                }
            }
            else
            {
                foreach (XElement line in xPTItemLines)
                {
                    xAllTypeLines.Add(line);
                }
            }

            LogMethodEnded(_sCLASS_NAME, sMethodName);
        }

        /// <summary>
        /// Catalog variant that filters an element already in LINQ to XML form; when no types are
        /// requested it returns the input container rather than copies of its lines.
        /// </summary>
        private void CheckItemTypeFilterForCatalog(XElement xAllTypeLines, ref XElement xTypeLines)
        {
            const string sMethodName = "CheckItemTypeFilter()";
            LogMethodStarted(_sCLASS_NAME, sMethodName);

            List<XElement> xPTItemLines = xAllTypeLines.Elements().ToList();

            if (_ItemTypes != null)
            {
                foreach (string itemtype in _ItemTypes.Where(e => !string.IsNullOrEmpty(e) && !string.IsNullOrEmpty(e.Replace(" ", ""))).Select(e => e.Trim()).ToList())
                {
                    foreach (XElement line in xPTItemLines.Where(e => e.Element(INVENTORY_TYPE) != null &&
                                                                e.Element(INVENTORY_TYPE)
                                                                .Value.Trim() == itemtype).ToList())
                    {
                        xTypeLines.Add(line);
                    }
                }
            }
            else
            {
                xTypeLines = xAllTypeLines;
            }

            LogMethodEnded(_sCLASS_NAME, sMethodName);
        }

        /// <summary>
        /// Keeps the lines whose class code is in the list built from _ItemClassID, unless its
        /// first entry is the all-classes value, in which case the input is returned unchanged.
        /// </summary>
        private void CheckClassIDFilter(XElement xTypeLines, ref XElement xClassLines)
        {
            const string sMethodName = "CheckClassIDFilter()";
            LogMethodStarted(_sCLASS_NAME, sMethodName);
            List<XElement> xPTItemLines = xTypeLines.Elements().ToList();
            // Only the first entry is checked for the all value, so _ItemClassID must hold at
            // least one entry or indexing throws.
            if (_ItemClassID[0] != INVENTORY_ALL_CLASS_IDS)
            {
                foreach (string item in ConvertClassID(_ItemClassID))
                {
                    // Class codes are compared as exact strings, without trimming, against the
                    // codes ConvertClassID produces.
                    foreach (XElement line in xPTItemLines.Where(e => e.Element(INVENTORY_CLASS) != null && e.Element(INVENTORY_CLASS).Value == item).ToList())
                    {
                        xClassLines.Add(line);
                    }
                }
            }
            else
            {
                xClassLines = xTypeLines;
            }

            LogMethodEnded(_sCLASS_NAME, sMethodName);
        }

        /// <summary>
        /// Turns class names into the numeric codes found in the export; unknown names add nothing,
        /// so a list of only unknown names yields an empty list and the class filter passes no
        /// lines.
        /// </summary>
        private List<string> ConvertClassID(string[] ClassId)
        {
            const string sMethodName = "ConvertClassID()";
            LogMethodStarted(_sCLASS_NAME, sMethodName);
            List<string> classIDs = new List<string>();
            for (int i = 0; i < ClassId.Length; i++)
            {
                switch (ClassId[i])
                {
                    case INVENTORY_STOCK_ITEM:
                        classIDs.Add("1");
                        classIDs.Add("8");
                        classIDs.Add("9");
                        break;
                    case INVENTORY_MASTER_STOCK_ITEM:
                        classIDs.Add("8");
                        break;
                    case INVENTORY_NON_STOCK_ITEM:
                        classIDs.Add("0");
                        break;
                    case INVENTORY_DESCRIPTION_ONLY:
                        classIDs.Add("2");
                        break;
                    case INVENTORY_SERVICE:
                        classIDs.Add("4");
                        break;
                    case INVENTORY_LABOR:
                        classIDs.Add("5");
                        break;
                    case INVENTORY_ASSEMBLY:
                        classIDs.Add("3");
                        break;
                    case INVENTORY_ACTIVE_ITEM:
                        classIDs.Add("6");
                        break;
                    case INVENTORY_CHARGE_ITEM:
                        classIDs.Add("7");
                        break;
                    case INVENTORY_SUB_STOCK_ITEM:
                        classIDs.Add("9");
                        break;
                    case INVENTOR_SERIAL_STOCK_ITEM:
                        classIDs.Add("10");
                        break;
                    case INVENTORY_SERIAL_ASSEMBLY:
                        classIDs.Add("11");
                        break;
                }
            }
            LogMethodEnded(_sCLASS_NAME, sMethodName);
            // Distinct stops a line from being added twice when names overlap; for example the
            // stock item and master stock item names give 1, 8, 9, 8, which becomes 1, 8, 9.
            return classIDs.Distinct().ToList();
        }

        /// <summary>
        /// Keeps active lines (isInactive is false) or inactive lines (isInactive is true),
        /// comparing the upper-cased value; the all setting returns the input unchanged.
        /// </summary>
        private void CheckActiveFilter(XElement xClassLines, ref XElement xActiveLines)
        {
            const string sMethodName = "CheckActiveFilter()";
            LogMethodStarted(_sCLASS_NAME, sMethodName);

            List<XElement> xPTClassLines = xClassLines.Elements().ToList();
            // A setting that is neither the all value nor one of the two switch cases adds no
            // lines to the output.
            if (_activeOrInactive != INVENTORY_ALL)
            {
                switch (_activeOrInactive)
                {
                    case INVENTORY_ITEM_ACTIVE:
                        foreach (XElement line in xPTClassLines.Where(e => e.Element("isInactive") != null && e.Element("isInactive").Value.ToUpper() == INVENORY_FALSE).ToList())
                        {
                            xActiveLines.Add(line);
                        }
                        break;
                    case INVENTORY_ITEM_INACTIVE:
                        foreach (XElement line in xPTClassLines.Where(e => e.Element("isInactive") != null && e.Element("isInactive").Value.ToUpper() == INVENTORY_TRUE).ToList())
                        {
                            xActiveLines.Add(line);
                        }
                        break;
                }
            }
            else
            {
                xActiveLines = xClassLines;
            }

            LogMethodEnded(_sCLASS_NAME, sMethodName);
        }

        /// <summary>
        /// Same check as CheckItemTypeExist but for location IDs, found with the
        /// INVENTORY_DESCENDANT_LOCATION XPath; throws on the first requested ID absent from the
        /// list.
        /// </summary>
        private void CheckLocationIDExist(XmlNode xAllItemList)
        {
            const string sMethodName = "CheckLocationIDExist()";
            LogMethodStarted(_sCLASS_NAME, sMethodName);

            IEnumerable<XmlNode> xLocation = xAllItemList.SelectNodes(INVENTORY_DESCENDANT_LOCATION).Cast<XmlNode>();

            Dictionary<string, string> xLocations = new Dictionary<string, string>();
            foreach (XmlNode location in xLocation)
            {
                if (!xLocations.ContainsKey(location.InnerText.Trim()))
                {
                    xLocations.Add(location.InnerText.Trim(), location.InnerText.Trim());
                }
            }

            if (_LocationID != null)
            {
                foreach (string item in _LocationID.Where(e => !string.IsNullOrEmpty(e) && !string.IsNullOrEmpty(e.Replace(" ", ""))).Select(e => e.Trim()).ToList())
                {
                    LogTrace(string.Format("Location ID : {0}.", item));
                    if (!xLocations.ContainsKey(item))
                    {
                        throw new Exception(string.Format(INVENTORY_LOCATION_ID_DONT_EXIST, item));
                    }
                }
            }

            LogMethodEnded(_sCLASS_NAME, sMethodName);
        }

        #endregion

        #region public methods

        /// <summary>
        /// Address lists are not served by this plugin: the method always throws, logging the
        /// exception before rethrowing it to the caller.
        /// </summary>
        public override XmlNode GetAddressList(XmlNode xmlRequest)
        {
            try
            {
                throw new Exception(MSG_ERROR_ADDR_LIST);
            }
            catch (Exception ex)
            {
                LogException(ex);
                throw ex;
            }
        }

        /// <summary>
        /// Exports the inventory item list to a file and returns the framework response built from
        /// that file.
        /// </summary>
        public override XmlNode GetItemList(XmlNode xmlRequest)
        {
            try
            {
                // The assert lets the export and file calls run without a demand for file
                // permission reaching the caller; it is undone in the finally block on every path.
                new FileIOPermission(PermissionState.Unrestricted).Assert();

                string sExporterFile = Obdalia.Int.Pub.Utils.Utils.GetHostedClientDataPath() + "PT-items.xml";
                // Any earlier export is deleted first so the response never reads a previous run's
                // items; File.Delete does not throw when the file is absent.
                File.Delete(sExporterFile);

                Export oExporter = _oApplication.CreateExporter(PeachwIEObj.peachwIEObjInventoryItemsList);

                // Item export setup
                SetupItemFields(oExporter);
                // Filters are set from the request before the file is set up and before Export
                // runs.
                SetupItemFilters(oExporter, xmlRequest);

                // File setup
                SetupExporterFile(oExporter, sExporterFile);

                try
                {
                    // An export failure is kept in _sError rather than thrown, and the response is
                    // still built from whatever file exists.
                    oExporter.Export();
                }
                catch (Exception ex)
                {
                    _sError = ex.Message;
                }
                return WriteFrameworkResponseXml(sExporterFile);
            }
            catch (Exception ex)
            {
                LogException(ex);
                // Only the message is carried into the new exception; the original exception is
                // logged just above.
                throw new Exception(ex.Message);
            }
            finally
            {
                // Revert runs whether the method returns or throws, so the assert never outlives
                // this call.
                CodeAccessPermission.RevertAssert();
            }
        }

        #endregion


        /// <summary>
        /// Passes the message to the shared log manager.
        /// </summary>
        void LogTrace(string sMessage)
        {
            _LogMgr.LogMessage(sMessage);
        }

        /// <summary>
        /// Passes the exception to the shared log manager.
        /// </summary>
        void LogException(Exception ex)
        {
            _LogMgr.LogException(ex);
        }
    }
}
