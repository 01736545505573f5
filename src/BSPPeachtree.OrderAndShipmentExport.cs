/*
 * Builds Peachtree XML import files and reads data back through the application's exporter. A
 * purchase order becomes either a sales order or an invoice, depending on _bExpPOtoInv. Header
 * elements are copied, a document number is taken from a running counter, and each line passes a
 * price check before its negated unit price and amount are written. For shipments, GetSOInfo must
 * run first: it maps each sales order line, keyed "distNum|itemId", to its remaining quantity, and
 * it rebuilds _duplicateItems. GetShipmentInfo then allocates the shipped quantities and fills
 * dAdditionalItem, and GetSerialNum reads both to assign serial numbers to lines before
 * WriteShipmentExportTxn writes the invoice.
 */
using System;
using System.IO;
using System.Xml.Linq;
using System.Xml.Serialization;
using System.Xml;
using System.Collections.Generic;
using System.Linq;
using Obdalia.Int.Pub.Log;
using System.Text;
using Obdalia.Int.Pub.Utils;

namespace Obdalia.Int.Platform.BSPPeachtree
{

    public partial class BSPPeachtree : BSPPlugin.BSPBasePlugin
    {

        #region [Methods]

        #region [XML]

        #region [Export]

        /// <summary>
        /// Creates sFile in Windows-1252 and writes a two-level root (invoices/invoice or sales
        /// orders/sales order), then the header, then the lines. Returns false when a line fails
        /// price verification. The finally block still ends the document, and WriteEndDocument
        /// closes every element left open, so the file is well-formed XML even on that path.
        /// </summary>
        private bool WriteExportTxn(string sFile, XmlNode xmlTxn)
        {
            string _sEND_POINT =
                "WriteExportTxn()";
            LogMethodStarted(_sCLASS_NAME, _sEND_POINT);

            XmlTextWriter writer = new XmlTextWriter(sFile, Encoding.GetEncoding(1252));
            writer.WriteStartDocument();

            try
            {
                // The same flag drives the element names in WriteExportHeader and
                // WriteExportLines, so the wrapper chosen here matches the inner elements.
                if (_bExpPOtoInv)
                {
                    writer.WriteStartElement(PT_XML_INVOICES);
                    writer.WriteStartElement(PT_XML_INVOICE);
                }
                else
                {
                    writer.WriteStartElement(PT_XML_SALES_ORDERS);
                    writer.WriteStartElement(PT_XML_SALES_ORDER);
                }

                // The header is written first so its elements precede the line list. It also
                // advances the document number counter and sets _sTxnId.
                WriteExportHeader(writer, xmlTxn);

                if (!WriteExportLines(writer, xmlTxn))
                {
                    // The open elements are not closed here; the finally block closes them through
                    // WriteEndDocument.
                    return false;
                }

                writer.WriteEndElement();
                writer.WriteEndElement();
                return true;

            }

            finally
            {
                writer.WriteEndDocument();
                writer.Flush();
                writer.Close();
            }
        }

        /// <summary>
        /// Copies each child of the first purchase order node to the writer. The ship-to block, the
        /// distribution count and the line container are special cases, and a transaction number
        /// element is appended at the end. The "//" XPath searches from the document root, so it
        /// reads the first purchase order in the whole document, whichever node xmlTxn is.
        /// </summary>
        private void WriteExportHeader(XmlTextWriter writer, XmlNode xmlTxn)
        {
            XmlNode xmlDetail = xmlTxn.SelectSingleNode(string.Format("//{0}/{1}",
                                                        PT_XML_PURCHASE_ORDERS, PT_XML_PURCHASE_ORDER));

            foreach (XmlNode n in xmlDetail.ChildNodes)
            {
                // The ship-to element is always written; it is left empty when the source ship-to
                // has no text.
                if (n.Name == PT_XML_SHIP_TO)
                {
                    writer.WriteStartElement(PT_XML_SHIP_TO);
                    if (!string.IsNullOrEmpty(n.InnerText))
                    {
                        // The "//" path again starts at the document root, so the children copied
                        // come from the first ship-to element in the document.
                        foreach (XmlNode sn in n.SelectSingleNode("//" + PT_XML_SHIP_TO).ChildNodes)
                        {
                            writer.WriteElementString(sn.Name, sn.InnerXml);
                        }
                    }
                    writer.WriteEndElement();
                }
                else if (n.Name == PT_XML_NUM_OF_DIST)
                {
                    // The source value is replaced by the number of purchase order line elements
                    // in the whole document. For example, three lines are written as "3".
                    writer.WriteElementString(
                            PT_XML_NUM_OF_DIST, xmlTxn.SelectNodes("//" + PT_XML_PO_LINE).Count.ToString());
                }
                else if (n.Name != PT_XML_PO_LINES)
                {
                    // If the source already carries the target number element (SO number for sales
                    // orders, invoice number for invoices), its value is kept in _sAltDocNum and
                    // flagged. The element is still copied below.
                    if ((!_bExpPOtoInv && n.Name == PT_XML_SO_NUM) || (_bExpPOtoInv && n.Name == PT_XML_INV_NUM))
                    {
                        _sAltDocNum = n.InnerXml;
                        _bAltDocNumSet = true;
                    }
                    writer.WriteElementString(n.Name, n.InnerXml);
                }
            }
            string _sTxnNum;
            if (_bExpPOtoInv)
            {
                _sTxnNum = PT_XML_INV_NUM;
            }
            else
            {
                _sTxnNum = PT_XML_SO_NUM;
            }
            // A number element is always appended after the copied ones. It is left empty when
            // _bNextDocNumEmpty is set; otherwise it takes the next counter value, which is also
            // stored in _sTxnId.
            if (_bNextDocNumEmpty)
            {
                writer.WriteElementString(_sTxnNum, "");
            }
            else
            {
                _sTxnId = GetNextDocNum();
                writer.WriteElementString(_sTxnNum, _sTxnId);
            }

        }

        /// <summary>
        /// Writes one output line per child of the first purchase order lines node. Quantity and
        /// item ID are copied and also captured. Unit price and amount are captured but not copied,
        /// because DoPriceVerification writes them at the end of each line. The distribution number
        /// is renamed for invoices, Description is renamed for sales orders, and every other child
        /// is copied unchanged.
        /// </summary>
        private bool WriteExportLines(XmlTextWriter writer, XmlNode xmlTxn)
        {
            string _sEND_POINT =
                "WriteExportLines()";
            LogMethodStarted(_sCLASS_NAME, _sEND_POINT);

            if (_bExpPOtoInv)
            {
                writer.WriteStartElement(PT_XML_INV_LINES);
            }
            else
            {
                writer.WriteStartElement(PT_XML_SO_LINES);
            }

            double dQty;
            string sItemId;
            double dPrice;
            double dAmt;

            XmlNode xmlList = xmlTxn.SelectSingleNode("//" + PT_XML_PO_LINES);
            foreach (XmlNode n in xmlList.ChildNodes)
            {
                // Reset for each line so a line missing an element does not inherit the previous
                // line's value. A missing or unparsable number stays 0, because TryParse outputs 0
                // on failure.
                dQty = 0;
                sItemId = "";
                dPrice = 0;
                dAmt = 0;

                if (_bExpPOtoInv)
                {
                    writer.WriteStartElement(PT_XML_INV_LINE);
                }
                else
                {
                    writer.WriteStartElement(PT_XML_SO_LINE);
                }

                foreach (XmlNode sn in n.ChildNodes)
                {
                    if (sn.Name == PT_XML_UNIT_PRICE)
                    {
                        Double.TryParse(sn.InnerText, out dPrice);
                    }
                    else if (sn.Name == PT_XML_QUANTITY)
                    {
                        Double.TryParse(sn.InnerText, out dQty);
                        writer.WriteElementString(sn.Name, sn.InnerXml);
                    }
                    else if (sn.Name == PT_XML_ITEM_ID)
                    {
                        sItemId = sn.InnerText;
                        writer.WriteElementString(sn.Name, sn.InnerXml);
                    }
                    else if (sn.Name == PT_XML_AMOUNT)
                    {
                        // A captured amount of 0 makes DoPriceVerification derive the amount from
                        // quantity times price.
                        Double.TryParse(sn.InnerText, out dAmt);
                    }
                    else if (sn.Name == PT_XML_DIST_NUM)
                    {
                        if (_bExpPOtoInv)
                        {
                            writer.WriteElementString(PT_XML_DIST_NUM_INV, sn.InnerXml);
                        }
                        else
                        {
                            writer.WriteElementString(sn.Name, sn.InnerXml);
                        }
                    }
                    else if (sn.Name == "Description")
                    {
                        if (_bExpPOtoInv)
                        {
                            writer.WriteElementString(sn.Name, sn.InnerXml);
                        }
                        else
                        {
                            writer.WriteElementString(PT_XML_SO_DESC, sn.InnerXml);
                        }
                    }
                    else
                    {
                        writer.WriteElementString(sn.Name, sn.InnerXml);
                    }
                }

                //Start Price Checking
                if (!DoPriceVerification(writer, dQty, sItemId, dPrice, dAmt))
                {
                    // Ends the whole export at the first line that fails. The line has already
                    // been partly written, and _sError holds the reason.
                    return false;
                }
                //End Price Checking

                writer.WriteEndElement();
            }

            // Closes the line list; WriteExportTxn closes the transaction and root elements.
            writer.WriteEndElement();
            LogMethodEnded(_sCLASS_NAME, _sEND_POINT);
            return true;
        }

        /// <summary>
        /// Returns the current counter, prefixed when _bNextDocNumPrefixFlag is set, and then
        /// advances the counter. For example, prefix "SO" and counter 41 return "SO41" and leave 42
        /// for the next call.
        /// </summary>
        private string GetNextDocNum()
        {
            string _sDocNum;

            if (_bNextDocNumPrefixFlag)
            {
                _sDocNum = _sNextDocNumPrefix + _dNextDocumentNumber.ToString();
            }
            else
            {
                _sDocNum = _dNextDocumentNumber.ToString();
            }

            // The value 1e17 is still returned by this call; the counter then restarts at 1.
            if (_dNextDocumentNumber == 1e17)
            {
                _dNextDocumentNumber = 1;
            }
            else
            {
                _dNextDocumentNumber = _dNextDocumentNumber + 1;

            }

            return _sDocNum;
        }

        /// <summary>
        /// Same scheme as GetNextDocNum but with the invoice counter and prefix, which
        /// CheckPartnerWarehouseSetting can set per customer.
        /// </summary>
        private string GetNextInvoiceNum()
        {
            string _sDocNum;

            if (_bNextInNumPrefixFlag)
            {
                _sDocNum = _sNextInNumPrefix + _dNextInvoiceNumber.ToString();
            }
            else
            {
                _sDocNum = _dNextInvoiceNumber.ToString();
            }

            if (_dNextInvoiceNumber == 1e17)
            {
                _dNextInvoiceNumber = 1;
            }
            else
            {
                _dNextInvoiceNumber = _dNextInvoiceNumber + 1;
            }

            return _sDocNum;
        }

        /// <summary>
        /// When _bPriceVerification is on, the line's PO price is compared with the item's price at
        /// the configured price level. With _bPriceVerificationOverride, a mismatch becomes a
        /// warning; without it, _sError is set and false is returned before anything is written. An
        /// item absent from the price list only adds a warning. Both values are written negated.
        /// For example, quantity 3, price 2.5 and amount 0 write unit price -2.5 and amount -7.5.
        /// </summary>
        private bool DoPriceVerification(XmlTextWriter writer, double dQuantity, string sItemID, double dPOPrice, double dAmount)
        {

            LogTrace("_bPriceVerification: " + _bPriceVerification.ToString());
            LogTrace("_bPriceVerificationOverride: " + _bPriceVerificationOverride.ToString());
            if (_bPriceVerification)
            {
                double dGLPrice;
                // Loads the price lists only when the price level has changed since the last load.
                GetItemPrices();
                // ItemSearch is static and reads this field, so the field must be set before
                // FindIndex runs.
                _sItemID = sItemID;
                

                int iIndex = _ItemIDs.FindIndex(ItemSearch);
                if (iIndex >= 0)
                {
                    // _ItemIDs and _ItemPrices are filled together in GetItemPrices, so the same
                    // index addresses the same item in both.
                    dGLPrice = _ItemPrices[iIndex];
                    // The doubles are compared exactly. "C2" formats both prices in the current
                    // culture's currency format.
                    if (dGLPrice != dPOPrice)
                    {
                        string sError = String.Format(MSG_PRICE_DIFFERENCE, sItemID, dPOPrice.ToString("C2"), dGLPrice.ToString("C2"));
                        if (_bPriceVerificationOverride)
                        {
                            _Warnings.Add(sError);
                        }
                        else
                        {
                            _sError = sError;
                            return false;
                        }
                    }
                }
                else
                {
                    _Warnings.Add(String.Format(MSG_PRICE_NOT_FOUND, sItemID));
                }
            }
            writer.WriteElementString(PT_XML_UNIT_PRICE, (dPOPrice * -1).ToString());

            // Only a zero amount is recomputed; any non-zero amount from the source is kept even
            // if it differs from quantity times price.
            if (dAmount == 0)
            {
                dAmount = dQuantity * dPOPrice;
            }
            writer.WriteElementString(PT_XML_AMOUNT, (dAmount * -1).ToString());

            return true;
        }

        /// <summary>
        /// Predicate for List.FindIndex. It takes only the list element, so the item being searched
        /// for comes from the static _sItemID.
        /// </summary>
        static bool ItemSearch(String s)
        {
            if (s == _sItemID)
                return true;

            return false;
        }

        /// <summary>
        /// Exports every inventory item's ID and its price at _iPriceLevel to a fixed file, then
        /// rebuilds the parallel ID and price lists from its PAW_Items children. Items with no ID
        /// or no price node are skipped, and an unparsable price is stored as 0. Nothing is
        /// exported when _iCurrentLevel already equals _iPriceLevel.
        /// </summary>
        private void GetItemPrices()
        {
            LogTrace("_iPriceLevel" + _iPriceLevel.ToString());
            LogTrace("_iCurrentLevel" + _iCurrentLevel.ToString());
            if (_iPriceLevel != _iCurrentLevel)
            {
                string sFile = Utils.GetHostedClientDataPath() + "PT-itemprices.xml";
                // Removes the previous export so an earlier run's data is never read in place of
                // this one.
                File.Delete(sFile);

                PeachtreeAccounting.Export oExporter = _oApplication.CreateExporter(PeachtreeAccounting.PeachwIEObj.peachwIEObjInventoryItemsList);

                oExporter.ClearExportFieldList();

                AddToFieldList(oExporter, 0); //item ID
                // The second field index depends on the price level; see GetPriceLevelField.
                AddToFieldList(oExporter, GetPriceLevelField()); //item price at the price level

                oExporter.SetFileExistsOption(PeachtreeAccounting.peachwExpFileExistsOpt.peachwExpFileExistsOpt_OverwriteWithoutAsking);
                oExporter.SetFileType(PeachtreeAccounting.PeachwIEFileType.peachwIEFileTypeXML);
                oExporter.SetFilename(sFile);

                oExporter.Export();

                XmlNode xmlDetail = GetXmlFromFile(sFile);

                _ItemIDs = new List<string>();
                _ItemPrices = new List<double>();
                string sItemId;
                foreach (XmlNode xn in xmlDetail.SelectSingleNode("//" + "PAW_Items").ChildNodes)
                {
                    sItemId = "";

                    XmlNode xc = xn.SelectSingleNode("ID");
                    if (xc != null)
                    {
                        sItemId = xc.InnerText;
                        xc = xn.SelectSingleNode("Sales_Prices" + '/' + PT_XML_SALES_PRICE_INFO + '/' + "Sales_Price");
                        if (xc != null)
                        {
                            double n;
                            Double.TryParse(xc.InnerText, out n);
                            _ItemIDs.Add(sItemId);
                            _ItemPrices.Add(n);
                        }
                    }
                }
                // Set only after the lists are rebuilt. If the export throws, the level stays
                // unmatched and the next call tries again.
                _iCurrentLevel = _iPriceLevel;
            }
        }

        /// <summary>
        /// Maps price levels 1 to 10 onto exporter field indexes 7 to 16, so each index is the
        /// level plus 6; level 3 gives 9. Any other level falls back to 1.
        /// </summary>
        private short GetPriceLevelField()
        {
            LogMethodStarted("BSPPeachtree",
                            "GetPriceLevelField");

            short _iField = 1;

            switch (_iPriceLevel)
            {
                case 1:
                    _iField = 7;
                    break;
                case 2:
                    _iField = 8;
                    break;
                case 3:
                    _iField = 9;
                    break;
                case 4:
                    _iField = 10;
                    break;
                case 5:
                    _iField = 11;
                    break;
                case 6:
                    _iField = 12;
                    break;
                case 7:
                    _iField = 13;
                    break;
                case 8:
                    _iField = 14;
                    break;
                case 9:
                    _iField = 15;
                    break;
                case 10:
                    _iField = 16;
                    break;
            }

            LogMethodEnded("BSPPeachtree",
                            "GetPriceLevelField");
            return _iField;
        }

        /// <summary>
        /// Loads the customer's partner-level configuration for this transaction name. Only when
        /// UsePartnerLevelSettings is true does it replace the over-ship, auto-fulfil and
        /// invoice-number settings; otherwise the earlier values remain. Double.Parse throws if the
        /// stored next invoice number is not numeric.
        /// </summary>
        private void CheckPartnerWarehouseSetting(string custID, string sTxnName)
        {
            string _sEND_POINT =
                "CheckPartnerWarehouseSetting()";
            LogMethodStarted(_sCLASS_NAME, _sEND_POINT);
            LogTrace("Customer_ID: " + custID);
            GetPartnerLevelConfigSettings(custID, sTxnName);

            bool bUsePartnerLevelSettings =
                _oConfigSettings.GetBoolValue("UsePartnerLevelSettings", false);

            if (bUsePartnerLevelSettings)
            {
                _bAllowOverShip = _oConfigSettings.GetBoolValue("AllowOverShip", false, bUsePartnerLevelSettings);
                _bAutoFulfillNonInventoryItems =
                    _oConfigSettings.GetBoolValue("AutoFulfillNonInventoryItems", false, bUsePartnerLevelSettings);
                _bNextInNumEmpty = _oConfigSettings.
                                        GetBoolValue(FRAMEWORK_PARAM_NEXT_IN_NUM_EMPTY, false, bUsePartnerLevelSettings);
                _bNextInNumPrefixFlag = _oConfigSettings.
                                        GetBoolValue(FRAMEWORK_PARAM_NEXT_IN_NUM_PREFIX_FLAG, false, bUsePartnerLevelSettings);
                _sNextInNumPrefix = _oConfigSettings.
                                        GetValue(FRAMEWORK_PARAM_NEXT_IN_NUM_PREFIX, "", bUsePartnerLevelSettings);
                // A missing next invoice number setting starts at 1, as SetupExportVars does.
                _dNextInvoiceNumber =
                        Double.Parse(_oConfigSettings.GetValue(FRAMEWORK_PARAM_NEXT_IN_NUM, "1", bUsePartnerLevelSettings));
            }
        }

        /// <summary>
        /// dSODetail comes from GetSOInfo and maps "distNum|itemId" to the remaining quantity. The
        /// result has the same keys, holding shipped quantities, with zero entries removed. The
        /// method resets and then sets _bOverShip, _bPartialShip and dAdditionalItem. It throws for
        /// a missing item ID or quantity, for an over-shipment when _bAllowOverShip is off, and for
        /// an item not on the order when _bAllowOverShip is off.
        /// </summary>
        private Dictionary<string, double> GetShipmentInfo(XElement xle, Dictionary<string, double> dSODetail, string _sSONum)
        {
            string _sEND_POINT = "GetShipmentInfo()";
            LogMethodStarted(_sCLASS_NAME, _sEND_POINT);

            Dictionary<string, double> dShipDetail = new Dictionary<string, double>();
            dAdditionalItem = new Dictionary<string, double>();
            string sItemID;
            double dQty;
            bool bItemIDChecker = true;

            _bOverShip = false;
            _bPartialShip = false;

            foreach (string n in dSODetail.Keys)
            {
                dShipDetail.Add(n, 0);
            }

            foreach (XElement n in xle.Descendants(PT_XML_ITEM))
            {
                sItemID = "";
                dQty = 0;

                sItemID = n.Element(PT_XML_ITEM_ID) != null ? n.Element(PT_XML_ITEM_ID).Value : null;
                string sDistNum = n.Element(PT_XML_DIST_NUM) != null ? n.Element(PT_XML_DIST_NUM).Value : null;
               
                if (string.IsNullOrEmpty(sItemID))
                {
                    throw new Exception(string.Format("{0} could not be empty.", PT_XML_ITEM_ID));
                }

                if (n.Element(PT_XML_QUANTITY) == null)
                {
                    throw new Exception(string.Format("{0} could not be empty.", PT_XML_QUANTITY));
                }

                // double.Parse throws a FormatException for non-numeric quantity text.
                dQty = double.Parse(n.Element(PT_XML_QUANTITY).Value);

                // Keys are compared by their item part, after the first '|'. An item not in
                // _duplicateItems has a single matching key.
                foreach (string s in dShipDetail.Keys)
                {
                    // The item part of the composite key must equal the shipped item ID.
                    if (s.Substring(s.IndexOf('|') + 1) == sItemID)
                    {
                        bItemIDChecker = false;
                        if (!_duplicateItems.ContainsKey(sItemID))
                        {
                            // The quantity fits when the running total stays within the line's
                            // remaining quantity. With 5 remaining and 3 already allocated,
                            // shipping 2 fits; shipping 3 is an over-shipment.
                            if ((dShipDetail[s] + dQty) <= dSODetail[s])
                            {
                                dShipDetail[s] = dShipDetail[s] + dQty;
                                break;
                            }
                            else
                            {
                                if (!_bAllowOverShip)
                                {
                                    throw new Exception(string.Format("There is not enough quantity to ship for item {0}.",
                                                                       sItemID));
                                }
                                else
                                {
                                    dShipDetail[s] = dShipDetail[s] + dQty;
                                    _bOverShip = true;
                                    break;
                                }
                            }
                        }
                        else
                        {
                            // For an item on several lines, the lines are filled in sales order
                            // order. A line with room takes all of the rest. A full line that is
                            // not the last is topped up to its remaining quantity and the surplus
                            // carries on. The last line takes any excess as an over-shipment or
                            // throws. Example: lines A (2 remaining) and B (3 remaining), shipping
                            // 4, gives A 2 and B 2.
                            int iDupCount = 0; 
                            foreach (string sLineKey in _duplicateItems[sItemID])
                            {
                                if ((dShipDetail[sLineKey] + dQty) <= dSODetail[sLineKey])
                                {
                                    dShipDetail[sLineKey] = dShipDetail[sLineKey] + dQty;
                                    break;
                                }
                                else
                                {
                                    if (iDupCount == _duplicateItems[sItemID].Count() - 1)
                                    {
                                        if (!_bAllowOverShip)
                                        {
                                            throw new Exception(string.Format(
                                                                    "There is not enough quantity to ship for item {0}.",
                                                                     sItemID));
                                        }
                                        else
                                        {
                                            dShipDetail[sLineKey] = dShipDetail[sLineKey] + dQty;
                                            _bOverShip = true;
                                        }
                                    }
                                    else
                                    {
                                        if (dShipDetail[sLineKey] != dSODetail[sLineKey])
                                        {
                                            dQty = dQty - (dSODetail[sLineKey] - dShipDetail[sLineKey]);
                                            dShipDetail[sLineKey] = dSODetail[sLineKey];
                                        }
                                    }
                                }
                                iDupCount++;
                            }
                        }

                        // Stops the key scan after the first matching key, because the duplicate
                        // branch has already handled every line of that item.
                        break;
                    }
                    else
                    {
                        // The loop breaks on a match after clearing the flag, so it ends true only
                        // when no key matched this item.
                        bItemIDChecker = true;
                    }
                }
                // An item not on the order is either rejected or recorded in dAdditionalItem,
                // keyed by item ID alone, and counted as an over-shipment.
                if (bItemIDChecker)
                {
                    if (!_bAllowOverShip)
                    {
                        throw new Exception(string.Format("{0} can not be found in SalesOrder.", PT_XML_ITEM_ID));
                    }
                    else
                    {
                        if (dAdditionalItem.ContainsKey(sItemID))
                        {
                            dAdditionalItem[sItemID] = dAdditionalItem[sItemID] + dQty;
                        }
                        else
                        {
                            dAdditionalItem.Add(sItemID, dQty);
                        }
                        _bOverShip = true;
                    }
                }
            }

            // Non-inventory classes can be raised to their full remaining quantity here, before
            // the partial checks below.
            if (_bAutoFulfillNonInventoryItems)
            {
                dShipDetail = GetItemClass(dSODetail, dShipDetail);
            }

            // A line with quantity remaining but nothing shipped makes the shipment partial. This
            // runs before zero entries are removed, because that removal would hide such lines.
            foreach (string s in dShipDetail.Keys)
            {
                if (dShipDetail[s] == 0 && dSODetail[s] != 0)
                {
                    _bPartialShip = true;
                }
            }
            

            // Iterates over a copy because removing keys while enumerating the dictionary itself
            // throws.
            foreach (KeyValuePair<string, double> n in dShipDetail.ToList())
            {
                if (n.Value == 0)
                {
                    dShipDetail.Remove(n.Key);
                }
            }

            // A line shipped below its remaining quantity also marks the shipment partial;
            // over-shipped lines do not.
            foreach (string s in dShipDetail.Keys)
            {
                if (dShipDetail[s] < dSODetail[s])
                {
                    _bPartialShip = true;
                }
            }

            return dShipDetail;
        }

        /// <summary>
        /// Asks the application for remaining, shipped and distribution data for the order's lines
        /// using the order GUID; this fills QtyRemaining and the related fields. Each sales order
        /// line with an item ID is then keyed "distNum|itemId" to its remaining quantity. Lines
        /// without an item ID are skipped and do not advance i, so QtyRemaining is indexed by item
        /// lines only. Add throws if two lines share both distribution number and item ID.
        /// </summary>
        private Dictionary<string, double> GetSOInfo(XElement xleSo)
        {
            string _sEND_POINT = "GetSOInfo()";
            LogMethodStarted(_sCLASS_NAME, _sEND_POINT);

            Dictionary<string, double> dSODetail = new Dictionary<string, double>();
            _duplicateItems = new Dictionary<string, List<string>>();
            string sItemID;
            double dRem;
            string sPODistNum;
            int i = 0;

            string _sGUID = xleSo.Element(PT_XML_GUID).Value;
            _oApplication.GetSOLineItemRemInfo(out PODistNum, 
                                                        out QtyRemaining, out QtyShipped, _sGUID);

            foreach (XElement n in xleSo.Descendants(PT_XML_SO_LINE))
            {
                sItemID = "";
                dRem = 0;
                sPODistNum = "";

                sItemID = n.Element(PT_XML_ITEM_ID) != null ? n.Element(PT_XML_ITEM_ID).Value : null;
                sPODistNum = n.Element(PT_XML_DIST_NUM) != null ? n.Element(PT_XML_DIST_NUM).Value : null;
               

                if (!string.IsNullOrEmpty(sItemID))
                {
                    dRem = QtyRemaining[i];

                    string sLineKey = sPODistNum + "|" + sItemID;
                    if (_duplicateItems.ContainsKey(sItemID))
                    {
                        _duplicateItems[sItemID].Add(sLineKey);
                    }
                    else
                    {
                        List<string> lstItemIDs = new List<string>();
                        lstItemIDs.Add(sLineKey);
                        _duplicateItems.Add(sItemID, lstItemIDs);
                    }

                    dSODetail.Add(sLineKey, dRem);
                    i++;
                }
            }

            // Only items on more than one line stay in _duplicateItems. GetShipmentInfo and
            // GetSerialNum use membership to choose their split path.
            foreach (KeyValuePair<string, List<string>> n in _duplicateItems.ToList())
            {
                if (n.Value.Count() <= 1)
                {
                    _duplicateItems.Remove(n.Key);
                }

            }

            return dSODetail;
        }

        /// <summary>
        /// Gathers the serial numbers of each shipped item, rejecting a serial repeated for the
        /// same item. For any shipment item that lists serials, its integer quantity must equal its
        /// count of non-empty serials. The lists are then assigned to ship-line keys, or to the
        /// bare item ID for items in dAdditionalItem.
        /// </summary>
        private Dictionary<string, List<string>> GetSerialNum(XElement xle, Dictionary<string, double> dShipDetail)
        {
            string _sEND_POINT = "GetSerialNum()";
            LogMethodStarted(_sCLASS_NAME, _sEND_POINT);

            Dictionary<string, List<string>> dItemSerialNum = new Dictionary<string, List<string>>();
            Dictionary<string, List<string>> dDup = new Dictionary<string, List<string>>();
            string sItemId; string sSerialNum;
            int iQty, iSerCount, i = 0, j = 0;
            List<string> SerialNum;
            List<string> DupNum;

            foreach (XElement n in xle.Descendants(PT_XML_ITEM))
            {
                SerialNum = new List<string>();

                sItemId = n.Element(PT_XML_ITEM_ID).Value;
                // int.Parse requires integer text, so a quantity such as "2.5" throws here.
                iQty = int.Parse(n.Element(PT_XML_QUANTITY).Value);
                iSerCount = 0;

                foreach (XElement sn in n.Descendants(PT_XML_SERIAL_NUM))
                {
                    sSerialNum = sn != null ? sn.Value : null;

                    if (!string.IsNullOrEmpty(sSerialNum))
                    {
                        iSerCount++;

                        if (dItemSerialNum.ContainsKey(sItemId))
                        {
                            SerialNum = dItemSerialNum[sItemId];

                            foreach (string str in SerialNum)
                            {
                                if (str == sSerialNum)
                                {
                                    throw new Exception(string.Format("Serial number {0} for item {1} has already been entered in this shipment.", sSerialNum, sItemId));
                                }
                            }
                            SerialNum.Add(sSerialNum);
                            dItemSerialNum[sItemId] = SerialNum;
                        }
                        else
                        {
                            SerialNum.Add(sSerialNum);
                            dItemSerialNum.Add(sItemId, SerialNum);
                        }
                    }

                }

                // SerialNum is a new empty list unless this element supplied a serial, so elements
                // without serials skip the count check.
                if (SerialNum.Count() != 0 && iQty != iSerCount)
                {
                    throw new Exception(string.Format("Error: This happened for Field Name: Serial Number The quantity imported does not match the number of serial numbers being imported."));
                }
            }

            foreach (string s in dItemSerialNum.Keys)
            {
                DupNum = new List<string>();

                // For a multi-line item, the serials are handed out in line order, each line
                // taking as many as it shipped. Example: serials a, b, c with lines A shipped 2
                // and B shipped 1 give A a and b, then B c. DupNum is the item's own list, so
                // RemoveRange also shortens that stored list after Take has copied the head.
                if (_duplicateItems.ContainsKey(s))
                {
                    DupNum = dItemSerialNum[s];
                    foreach (string sLineKey in _duplicateItems[s])
                    {
                        if (dShipDetail.Keys.Contains(sLineKey))
                        {
                            // The shipped quantity round-trips through its string form; a
                            // fractional quantity makes int.Parse throw.
                            j = int.Parse(dShipDetail[sLineKey].ToString());

                            if (j < DupNum.Count())
                            {
                                dDup.Add(sLineKey, DupNum.Take(j).ToList());
                                DupNum.RemoveRange(i, j);
                            }
                            else
                            {
                                dDup.Add(sLineKey, DupNum);
                                break;
                            }
                        }
                    }
                }
                else if (!dAdditionalItem.ContainsKey(s))
                {
                    // A single-line item gets its serials under the first ship-line key whose item
                    // part matches.
                    foreach (string sLineKey in dShipDetail.Keys)
                    {
                        if (sLineKey.Substring(sLineKey.IndexOf('|') + 1) == s)
                        {
                            DupNum = dItemSerialNum[s];
                            dDup.Add(sLineKey, DupNum);
                            break;
                        }
                    }
                }
                else
                {
                    DupNum = dItemSerialNum[s];
                    dDup.Add(s, DupNum);
                }
            }

            return dDup;
        }

        /// <summary>
        /// Exports the one sales order whose number lies in the range sONum to sONum, using filter
        /// field 0, into sFile. An export failure is stored in _sError rather than thrown, so
        /// callers have to check _sError.
        /// </summary>
        private void GetWASSalesOrder(string sFile, string sONum)
        {
            string _sEND_POINT =
                "GetWASSalesOrder()";
            LogMethodStarted(_sCLASS_NAME, _sEND_POINT);
            PeachtreeAccounting.Export oExporter = _oApplication.CreateExporter(PeachtreeAccounting.PeachwIEObj.peachwIEObjSalesOrders);

            oExporter.ClearExportFieldList();

            SetupExporterFile(oExporter, sFile);

            oExporter.SetFilterValue(0, PeachtreeAccounting.PeachwIEFilterOperation.peachwIEFilterOperationRange, sONum, sONum);

            try
            {
                oExporter.Export();
            }
            catch (Exception ex)
            {
                _sError = ex.Message;
            }

        }

        /// <summary>
        /// Exports the item tax types and finds the entry whose number equals _sTaxID. Returns
        /// false when that entry's taxable value equals INVENORY_FALSE and true otherwise. Throws
        /// when no entry matches. An export failure sets _sError and is rethrown.
        /// </summary>
        private bool CheckItemTax(string _sTaxID)
        {

            string _sEND_POINT =
                "CheckItemTax()";
            LogMethodStarted(_sCLASS_NAME, _sEND_POINT);

            string sFile = Utils.GetHostedClientDataPath() + "PT-exporttaxtxn.xml";
            bool _bTax = false;

            File.Delete(sFile);

            PeachtreeAccounting.Export oExporter = _oApplication.CreateExporter(PeachtreeAccounting.PeachwIEObj.peachwIEObjItemTaxTypes);
            oExporter.ClearExportFieldList();

            SetupExporterFile(oExporter, sFile);

            try
            {
                oExporter.Export();
            }
            catch (Exception ex)
            {
                _sError = ex.Message;
                throw;
            }

            XmlNode xmlDetail = WriteTxnImportXml(sFile, null);

            foreach (XmlNode n in xmlDetail.SelectSingleNode("//" + PT_XML_ITEM_TAX_TYPES).ChildNodes)
            {
                if (n.SelectSingleNode(PT_XML_ITEM_TAX_NUMBER).InnerText == _sTaxID)
                {
                    _bTax = true;

                    if (n.SelectSingleNode(PT_XML_ITEM_ISTAXABLE).InnerText != INVENORY_FALSE)
                    {
                        // The first matching entry decides the result; later entries are not read.
                        break;
                    }
                    else
                    {
                        return false;
                    }
                }
            }
            if (_bTax == false)
                throw new Exception(string.Format("Item Tax {0} is not existed in Sage 50.", _sTaxID));

            return true;
        }

        /// <summary>
        /// Exports the sales tax codes to a fixed file and does not read them back here. An export
        /// failure only sets _sError.
        /// </summary>
        private void GetSalesTaxCode()
        {
            string _sEND_POINT =
                            "GetSalesTaxCode()";
            LogMethodStarted(_sCLASS_NAME, _sEND_POINT);

            string sFile = Utils.GetHostedClientDataPath() + "PT-exportsalestaxtxn.xml";
            File.Delete(sFile);

            PeachtreeAccounting.Export oExporter = _oApplication.CreateExporter(PeachtreeAccounting.PeachwIEObj.peachwIEObjSalesTaxCodes);
            oExporter.ClearExportFieldList();

            SetupExporterFile(oExporter, sFile);

            try
            {
                oExporter.Export();
            }
            catch (Exception ex)
            {
                _sError = ex.Message;
            }
        }

        /// <summary>
        /// Exports the inventory list and, for each ship line, finds the item by the part of its
        /// key after '|'. If the item's class description is one of the listed non-inventory
        /// classes, the shipped quantity is set to the full remaining quantity. Example: key
        /// "2|SVC" with 4 remaining and 0 shipped becomes 4 when SVC is a service item.
        /// </summary>
        private Dictionary<string, double> GetItemClass(Dictionary<string, double> dSODetail, Dictionary<string, double> dShipDetail)
        {
            string _sEND_POINT = "GetItemClass()";
            LogMethodStarted(_sCLASS_NAME, _sEND_POINT);

            string sFile = Utils.GetHostedClientDataPath() + "PT-exportitemclasstxn.xml";
            File.Delete(sFile);

            PeachtreeAccounting.Export oExporter = _oApplication.CreateExporter(PeachtreeAccounting.PeachwIEObj.peachwIEObjInventoryItemsList);
            oExporter.ClearExportFieldList();

            SetupExporterFile(oExporter, sFile);

            try
            {
                oExporter.Export();
            }
            catch (Exception ex)
            {
                _sError = ex.Message;
                throw;
            }

            XmlNode xmlDetail = WriteTxnImportXml(sFile, null);

            string sClassDesc = "";
            // Iterates over a copy because values are assigned in dShipDetail during the loop.
            foreach (KeyValuePair<string, double> n in dShipDetail.ToList())
            {
                string sMasterId = n.Key.Split('|')[1];
                foreach (XmlNode d in xmlDetail.SelectSingleNode("//" + "PAW_Items").ChildNodes)
                {
                    if (d.SelectSingleNode("ID").InnerText == sMasterId)
                    {
                        sClassDesc = d.SelectSingleNode("Class_Description").InnerText;
                        if (sClassDesc == INVENTORY_NON_STOCK_ITEM || sClassDesc == INVENTORY_DESCRIPTION_ONLY ||
                            sClassDesc == INVENTORY_SERVICE || sClassDesc == INVENTORY_LABOR ||
                            sClassDesc == INVENTORY_ACTIVE_ITEM || sClassDesc == INVENTORY_CHARGE_ITEM)
                        {
                            dShipDetail[n.Key] = dSODetail[n.Key];
                            break;
                        }
                    }
                }
            }
            return dShipDetail;
        }


        /// <summary>
        /// Follows the same pattern as WriteExportTxn but always writes an invoice. The header and
        /// lines are built from the sales order, the shipment element, the allocated ship
        /// quantities and the serial numbers.
        /// </summary>
        private bool WriteShipmentExportTxn(string sFile, XmlNode xmlSoTxn, XElement xle, XmlNode xmlTxn, string _sSONum,
                            Dictionary<string, double> dShipDetail,
                            Dictionary<string, List<string>> dItemSerialNum)
        {
            string _sEND_POINT =
                                "WriteExportTxn()";
            LogMethodStarted(_sCLASS_NAME, _sEND_POINT);

            XmlTextWriter writer = new XmlTextWriter(sFile, Encoding.GetEncoding(1252));
            writer.WriteStartDocument();

            try
            {
                writer.WriteStartElement(PT_XML_INVOICES);
                writer.WriteStartElement(PT_XML_INVOICE);

                WriteSOExportHeader(writer, xmlSoTxn, xle, xmlTxn, dShipDetail);

                if (!WriteSOExportLines(writer, xle, xmlSoTxn, xmlTxn, _sSONum, dShipDetail, dItemSerialNum))
                {
                    return false;
                }

                writer.WriteEndElement();
                writer.WriteEndElement();
                return true;
            }

            finally
            {
                // Runs on every path, including a false return from the line writer, and closes
                // any open elements so the file is finished.
                writer.WriteEndDocument();
                writer.Flush();
                writer.Close();
            }
        }

        #endregion

        #endregion


        #endregion
    }
}
