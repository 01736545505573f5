/*
 * Builds the header and line sections of a sales invoice XML request that applies a shipment to an
 * existing sales order, writing everything through one XmlTextWriter. WriteSOExportHeader merges
 * the sales order header with overrides from the request element and fields from the shipment
 * order, and computes the distribution count. It also sets the shared fields sFreightAmount,
 * _sAdditionSalesTax and _sTxnId. WriteSOExportLines reads those fields, so it must run after the
 * header. When over-shipping is allowed it first writes the over-shipped items, which fills
 * dAdditionalItemAmount. The per-authority tax lines later add those amounts to their taxable
 * base.
 */
namespace Obdalia.Int.Platform.BSPPeachtree
{
	using System;
	using System.Xml;
	using BSPPlugin;
    using System.Xml.Linq;
    using Pub.Utils;
    using System.Collections.Generic;
    using System.Linq;

	public partial class BSPPeachtree : Obdalia.Int.Platform.BSPPlugin.BSPBasePlugin

	{
        /// <summary>
        /// Creates Sales Order header
        /// </summary>
        /// <param name="writer">writer of the invoice request</param>
        /// <param name="xmlSoTxn">sales order the shipment is applied to</param>
        /// <param name="xle">Transaction XElement which contains the request</param>
        /// <param name="xmlTxn">transaction which contains the shipment</param>
        /// <param name="dShipDetail">shipped quantities by distribution number and item id</param>
        private void WriteSOExportHeader(XmlTextWriter writer, XmlNode xmlSoTxn, XElement xle, XmlNode xmlTxn, Dictionary<string, double> dShipDetail)
				{
            string _sMethodName = "WriteSOExportHeader()";
            LogMethodStarted(_sCLASS_NAME, _sMethodName);
            // Running count of distribution lines for the invoice. Zero-distribution order lines,
            // or tax authorities plus freight, are counted first. The shipped and additional item
            // counts are added when the shipment's number-of-distributions field is reached.
            int iDistNum = 0;
            bool bHasDistNumber = false;
            bool bHasFreightItem = false;
            // sFreightAmount is class state that WriteSOExportLines reads. It is reset here and
            // set again only if the shipment order carries a freight amount field.
            sFreightAmount = "";
            // These are the ship-to fields written, in this order, when the request has its own
            // ship-to. Each takes the request value first and falls back to the sales order's
            // value. A field that neither has is left out.
            string[] arrHeaders = { "Name", "Line1", "Line2", "City", "State", PT_XML_ZIP_CODE, "Country", "Sales_Tax_Code" };
            // Takes the first ship-to anywhere under the sales order. First() throws
            // InvalidOperationException if the sales order has none.
            XElement xSoShipAdd = XElement.Parse(xmlSoTxn.InnerXml).Descendants(PT_XML_SHIP_TO).First();
            XElement xmlShipAdd = null;
            // The null check looks only at direct children of the request element, but Descendants
            // then takes the first ship-to at any depth below it.
            if (xle.Element(PT_XML_SHIP_TO) != null)
            {
                xmlShipAdd = xle.Descendants(PT_XML_SHIP_TO).First();
            }           

            // Header fields are written in the order they appear on the sales order. The XPath
            // begins with "//", so it searches from the document root of xmlSoTxn.
            foreach (XmlNode xmlField in xmlSoTxn.SelectSingleNode(string.Format("//{0}/{1}",PT_XML_SALES_ORDERS,PT_XML_SALES_ORDER)).ChildNodes)
            {
                if (xmlField.Name == PT_XML_SHIP_TO)
                {
                    writer.WriteStartElement(PT_XML_SHIP_TO);
                    if (xmlShipAdd != null)
                    {
                        foreach (var field in arrHeaders)
                        {
                            // The zip code is read under the PT_XML_ZIP_CODE name but written
                            // under PT_XML_ZIP.
                            if (field == PT_XML_ZIP_CODE)
                            {
                                if(xmlShipAdd.Element(field) != null)
                                {
                                    writer.WriteElementString(PT_XML_ZIP, xmlShipAdd.Element(field).Value);
                                }
                                else if (xSoShipAdd.Element(field) != null)
                                {
                                    writer.WriteElementString(PT_XML_ZIP, xSoShipAdd.Element(field).Value);
                                }
                            }
                            else if (field == "Sales_Tax_Code")
                            {
                                // This choice decides the lines mode later on. _sAdditionSalesTax
                                // gets the request's tax code only if the sales order has no code
                                // or has a different one. For example, request "A" with order "B"
                                // gives "A", while "A" on both gives an empty string. A request
                                // without a code clears it when the order has one.
                                if (xmlShipAdd.Element(field) != null)
                                {
                                    if (xSoShipAdd.Element(field) == null)
                                    {
                                        _sAdditionSalesTax = xmlShipAdd.Element(field).Value;
                                    }
                                    else if (xmlShipAdd.Element(field).Value != xSoShipAdd.Element(field).Value)
                                    {
                                        _sAdditionSalesTax = xmlShipAdd.Element(field).Value;
                                    }
                                    else
                                    {
                                        _sAdditionSalesTax = "";
                                    }
                                    writer.WriteElementString(field, xmlShipAdd.Element(field).Value);
                                }
                                else if (xSoShipAdd.Element(field) != null)
                                {
                                    _sAdditionSalesTax = "";
                                    writer.WriteElementString(field, xSoShipAdd.Element(field).Value);
                                }
                            }
                            else if (xmlShipAdd.Element(field) != null)
                            {
                                writer.WriteElementString(field, xmlShipAdd.Element(field).Value);
                            }
                            else if (xSoShipAdd.Element(field) != null)
                            {
                                writer.WriteElementString(field, xSoShipAdd.Element(field).Value);
                            }                            
                        }
                    }
                    else
                    {
                        // With no ship-to in the request, the sales order's ship-to children are
                        // copied as raw inner XML. Only the zip code element is renamed.
                        foreach (XmlNode xmlChild in xmlField.ChildNodes)
                        {
                            if (xmlChild.Name == PT_XML_ZIP_CODE)
                            {
                                writer.WriteElementString(PT_XML_ZIP, xmlChild.InnerXml);
                            }
                            else
                            {
                                writer.WriteElementString(xmlChild.Name, xmlChild.InnerXml);
                            }
                        }
                    }
                    writer.WriteEndElement();
                }
                else if (xmlField.Name == PT_XML_SO_LINES)
                {
                    //share distributions using InnerText "0"
                    if (string.IsNullOrEmpty(_sAdditionSalesTax))
                    {
                        foreach(XmlNode childNode in xmlField.ChildNodes)
                        {
                            foreach(XmlNode childLine in childNode.ChildNodes)
                            {
                                if (childLine.Name == PT_XML_DIST_NUM && childLine.InnerText == "0")
                                {
                                    iDistNum++;
                                    if (childNode.SelectSingleNode(PT_XML_SO_DESC).InnerText == PT_XML_FREIGHT)
                                    {
                                        bHasFreightItem = true;
                                    }
                                }
                            }
                        }
                        if (!bHasFreightItem && xle.Element(PT_XML_FREIGHT_AMOUNT) != null)
                        {
                            iDistNum++;
                        }
                    }
                    else
                    {
                        // In extra-tax mode the zero-distribution lines are not counted. Instead,
                        // each Authority of the matching tax code counts one distribution, and
                        // freight counts one more. For example, a code with two authorities plus a
                        // freight line on the order gives 3 before shipped items are added.
                        GetSalesTaxCode();
                        bool bCheckTaxName = false;
                        string sSalesTaxImportFile = Utils.GetHostedClientDataPath() + "PT-exportsalestaxtxn.xml";
                        // The code parses the InnerXml returned by WriteTxnImportXml for the sales
                        // tax export path. It then scans each PAW_Sales_Tax_Code element for an ID
                        // equal to _sAdditionSalesTax.
                        foreach (XElement xmlChildLine in XElement.Parse(WriteTxnImportXml(sSalesTaxImportFile, null).InnerXml).Descendants("PAW_Sales_Tax_Code"))
                        {
                            if (xmlChildLine.Element("ID").Value == _sAdditionSalesTax)
                            {
                                bCheckTaxName = true;
                                foreach (XElement xmlAuthLine in xmlChildLine.Descendants("Authority"))
                                {
                                    iDistNum++;
                                }
                            }
                        }

                        // Here every order line is checked for a freight description, not only
                        // zero-distribution lines. Each line needs a description element.
                        foreach(XmlNode xmlChild in xmlField.ChildNodes)
                        {
                            if(xmlChild.SelectSingleNode(PT_XML_SO_DESC).InnerText == PT_XML_FREIGHT)
                            {
                                bHasFreightItem = true;
                            }
                        }

                        if (bHasFreightItem || xle.Element(PT_XML_FREIGHT_AMOUNT) != null)
                        {
                            iDistNum++;
                        }
                        // This check runs after counting, so a tax code missing from the export
                        // stops the whole header with an exception.
                        if (!bCheckTaxName)
                        {
                            throw new Exception(string.Format("Sales Tax {0} is not existed in Sage 50.", _sAdditionSalesTax));
                        }
                    }
                }
                else if (xmlField.Name == "Ship_VIA")
                {
                    if (xle.Element(xmlField.Name) != null)
                    {
                        writer.WriteElementString("Ship_Via", xle.Element(xmlField.Name).Value);
                    }
                    else
                    {
                        writer.WriteElementString("Ship_Via", xmlField.InnerXml);
                    }
                }
                else if (xmlField.Name == PT_XML_DATE)
                {
                    // A request date replaces the order date. Date_Due then comes from the
                    // request, or else is set 30 days after that date in MM/dd/yyyy form.
                    // Convert.ToDateTime uses the current culture and throws FormatException on
                    // text it cannot parse.
                    if (xle.Element(xmlField.Name) != null)
                    {                        
                        writer.WriteElementString(PT_XML_DATE, xle.Element(xmlField.Name).Value);

                        if (xle.Element("Date_Due") != null)
                        {
                            writer.WriteElementString("Date_Due", xle.Element("Date_Due").Value);
                        }
                        else
                        {
                            DateTime dtShipDate = Convert.ToDateTime(xle.Element(xmlField.Name).Value);
                            writer.WriteElementString("Date_Due", dtShipDate.AddDays(30).ToString("MM/dd/yyyy"));
                        }
                    }
                    else
                    {
                        // Without a request date, the order's date is kept, and the due date is
                        // always derived as the order date plus 30 days.
                        writer.WriteElementString(PT_XML_DATE, xmlField.InnerXml);

                        DateTime dTime = Convert.ToDateTime(xmlField.InnerXml);
                        writer.WriteElementString("Date_Due", dTime.AddDays(30).ToString("MM/dd/yyyy"));
                    }
                }
                else if (xmlField.Name != PT_XML_NUM_OF_DIST && xmlField.Name != PT_XML_GUID)
                {
                    if (xle.Element(xmlField.Name) != null)
                    {
                        writer.WriteElementString(xmlField.Name, xle.Element(xmlField.Name).Value);
                    }
                    else
                    {
                        writer.WriteElementString(xmlField.Name, xmlField.InnerXml);
                    }
                }
            }

            // In this second pass over the shipment order, the computed distribution total is
            // written and freight is captured. Any field the sales order header lacks is added.
            // Pack, Item and Tare elements are skipped.
            foreach (XmlNode xmlField in xmlTxn.SelectSingleNode(string.Format("//{0}/{1}/{2}", XML_ELEMENT_TRANSACTION, PT_XML_SHIPMENT, PT_XML_ORDER)).ChildNodes)
            {
                if (xmlField.Name == PT_XML_NUM_OF_DIST)     
                {                                        
                    // The final count is the header count, plus one per shipped key in
                    // dShipDetail, plus one per over-shipped item. For example, 2
                    // zero-distribution lines with 3 shipped keys and 1 additional item gives 6.
                    // dAdditionalItem must already be filled when this runs.
                    iDistNum += dShipDetail.Count() + dAdditionalItem.Count();
                    writer.WriteElementString(xmlField.Name, iDistNum.ToString());
                }
                else if(xmlField.Name == PT_XML_FREIGHT_AMOUNT)
                {
                    // Freight is kept as a negated string, so "12.5" becomes "-12.5". double.Parse
                    // throws if the text is not numeric.
                    sFreightAmount = (double.Parse(xmlField.InnerXml) * -1).ToString();
                }
                else if (xmlField.Name != PT_XML_PACK && xmlField.Name != PT_XML_ITEM && xmlField.Name != PT_XML_TARE)
                {
                    // A linear search over the order header names. A shipment field is written
                    // only if no header child shares its name, so the first loop's fields are not
                    // duplicated.
                    bool bOnOrder = false;
                    foreach (XmlNode soNodes in xmlSoTxn.SelectSingleNode(string.Format("//{0}/{1}", PT_XML_SALES_ORDERS, PT_XML_SALES_ORDER)).ChildNodes)
                    {
                        bOnOrder = false;
                        if (xmlField.Name == soNodes.Name)
                        {
                            bOnOrder = true;
                            break;
                        }
                    }
                    if (!bOnOrder)
                    {
                        writer.WriteElementString(xmlField.Name, xmlField.InnerXml);
                    }
                }
            }

            // An invoice number in the request is kept and remembered in _sTxnId. Otherwise the
            // number is written empty when _bNextInNumEmpty is set. If it is not set, the value
            // from GetNextInvoiceNum is written and stored in _sTxnId.
            if (xle.Element(PT_XML_INV_NUM) == null)
            {
                if (_bNextInNumEmpty)
                {
                    writer.WriteElementString(PT_XML_INV_NUM, "");
                }
                else
                {
                    _sTxnId = GetNextInvoiceNum();
                    writer.WriteElementString(PT_XML_INV_NUM, _sTxnId);
                }                
            }
            else
                _sTxnId = xle.Element(PT_XML_INV_NUM).Value;
		}

        /// <summary>
        /// Create Sales Order Lines
        /// </summary>
        /// <param name="writer">writer of the invoice request</param>
        /// <param name="xle">Transaction XElement which contains the request</param>
        /// <param name="xmlSOTxn">sales order which has the information about the order lines</param>
        /// <param name="xmlTxn">transaction which contains the shipment</param>
        /// <param name="_sSONum">Sales Order Number</param>
        /// <param name="dShipDetail">shipped quantities by distribution number and item id</param>
        /// <param name="dItemSerialNum">Serial Numbers by distribution number and item id</param>
        /// <returns>false if the additional item lines could not be written</returns>
        private bool WriteSOExportLines(XmlTextWriter writer, XElement xle, XmlNode xmlSOTxn, XmlNode xmlTxn, string _sSONum, Dictionary<string, double> dShipDetail, Dictionary<string, List<string>> dItemSerialNum)
        {
        	string _sMethodName = "WriteSOExportLines()";
            LogMethodStarted(_sCLASS_NAME, _sMethodName);
            // This is reset for each invoice. It maps an over-shipped item ID to its taxable
            // amount. WriteSOAdditionalItemExportLines fills it, and both GetTaxAmount and
            // WriteAdditionalSalesTaxLines receive or read it.
            dAdditionalItemAmount = new Dictionary<string, double>();
            double dUnitPrice;
            // Sums the taxable amounts that WriteSOItemLine returns. The result becomes the base
            // for the per-authority tax lines.
            double dTotalAmount = 0;
            bool bHasFreightItem = false;
            
            writer.WriteStartElement(PT_XML_INV_LINES);
            // Over-shipped items are written ahead of the sales order lines, and only when
            // over-shipping is allowed and there is at least one such item.
            if (_bAllowOverShip && dAdditionalItem.Count() !=0)
            {
                if (!WriteSOAdditionalItemExportLines(writer, dItemSerialNum, xmlTxn))
                {
                    return false;
                }
            }

            // The "//" XPath finds the first order-lines element anywhere in the sales order
            // document.
            foreach (XmlNode xmlSoExportField in xmlSOTxn.SelectSingleNode("//" + PT_XML_SO_LINES).ChildNodes)
            {
                List<string> sSerialNumList = new List<string>();
                // A non-zero distribution number marks an order item line that the shipment
                // applies to. The returned taxable amount feeds the tax base.
                if (xmlSoExportField.SelectSingleNode(PT_XML_DIST_NUM).InnerText != "0")
                {
                    //Write Distribution lines using both SO distribution numbers and non-zero Sales Order line distribution numbers
                    //Write Distribution lines using both SO distribution Line item ids and non-zero Sales Order line Item Ids                    
                    dTotalAmount += WriteSOItemLine(writer, _sSONum, xmlSoExportField, dShipDetail, dItemSerialNum, sSerialNumList);
                }
                else
                {
                    // Zero-distribution lines are copied one for one only in plain tax mode. In
                    // extra-tax mode they are not written, except that freight is noted and
                    // written after the authority tax lines.
                    if (string.IsNullOrEmpty(_sAdditionSalesTax))
                    {
                        //write Individual lines using InnerText "0"
                        writer.WriteStartElement(PT_XML_INV_LINE);
                        foreach (XmlNode xmlSoLine in xmlSoExportField.ChildNodes)
                        {
                            // Quantity is written when the distribution number child is reached,
                            // so output follows the order line's child order. The Quantity child
                            // itself is skipped below so it does not appear twice.
                            if (xmlSoLine.Name == PT_XML_DIST_NUM)
                            {
                                writer.WriteElementString(PT_XML_QUANTITY, xmlSoExportField.SelectSingleNode(PT_XML_QUANTITY).InnerText);
                                writer.WriteElementString(PT_XML_DIST_NUM_INV, xmlSoLine.InnerXml);
                                writer.WriteElementString(PT_XML_APPLY_INV, INVENORY_FALSE);
                            }
                            else if (xmlSoLine.Name == PT_XML_AMOUNT)
                            {
                                // A freight line takes the shipment's negated freight amount when
                                // there is one. Otherwise it keeps the order's amount.
                                if (xmlSoExportField.SelectSingleNode(PT_XML_SO_DESC).InnerText == PT_XML_FREIGHT)
                                {
                                    bHasFreightItem = true;
                                    if (!string.IsNullOrEmpty(sFreightAmount))
                                    {
                                        writer.WriteElementString(xmlSoLine.Name, sFreightAmount);
                                    }
                                    else
                                    {
                                        writer.WriteElementString(xmlSoLine.Name, xmlSoLine.InnerXml);
                                    }
                                }
                                else
                                {
                                    // TryParse leaves 0 when the amount is not numeric. The value
                                    // is then passed to GetTaxAmount with the sales order, the
                                    // shipped quantities and the additional amounts, and that
                                    // result is what gets written.
                                    double.TryParse(xmlSoLine.InnerXml, out dUnitPrice);
                                    dUnitPrice = GetTaxAmount(dUnitPrice, xmlSOTxn,dShipDetail, dAdditionalItemAmount);                                   
                                    writer.WriteElementString(xmlSoLine.Name, dUnitPrice.ToString());
                                }
                            }
                            else if (xmlSoLine.Name == PT_XML_SO_DESC){
                                writer.WriteElementString("Description", xmlSoLine.InnerXml);
                            }
                            else if (xmlSoLine.Name != PT_XML_QUANTITY)
                            {
                                writer.WriteElementString(xmlSoLine.Name, xmlSoLine.InnerXml);
                            }
                        }
                        writer.WriteEndElement();
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(_sAdditionSalesTax) && xmlSoExportField.SelectSingleNode(PT_XML_SO_DESC).InnerText == PT_XML_FREIGHT)
                        {
                            bHasFreightItem = true;
                        }
                    }
                }                
            }
            // In extra-tax mode, one tax line per authority follows the item lines, using
            // dTotalAmount as the base. Then any freight lines from the order are copied.
            if (!String.IsNullOrEmpty(_sAdditionSalesTax))
            {
                WriteAdditionalSalesTaxLines(writer, dTotalAmount);
                //Write Freight using individual line is not 0
                if (bHasFreightItem)
                {
                    // Every order line described as freight is copied, whatever its distribution
                    // number. The shipment freight amount replaces its amount when present.
                    foreach (XmlNode xmlSoExportField in xmlSOTxn.SelectSingleNode("//" + PT_XML_SO_LINES).ChildNodes)
                    {
                        if (xmlSoExportField.SelectSingleNode(PT_XML_SO_DESC).InnerText == PT_XML_FREIGHT)
                        {
                            writer.WriteStartElement(PT_XML_INV_LINE);
                            foreach (XmlNode xmlSoLine in xmlSoExportField.ChildNodes)
                            {
                                if (xmlSoLine.Name == PT_XML_DIST_NUM)
                                {
                                    writer.WriteElementString(PT_XML_QUANTITY, xmlSoExportField.SelectSingleNode(PT_XML_QUANTITY).InnerText);
                                    writer.WriteElementString(PT_XML_DIST_NUM_INV, xmlSoLine.InnerXml);
                                    writer.WriteElementString(PT_XML_APPLY_INV, INVENORY_FALSE);
                                }
                                else if (xmlSoLine.Name == PT_XML_AMOUNT)
                                {
                                    if (!string.IsNullOrEmpty(sFreightAmount))
                                    {
                                        writer.WriteElementString(xmlSoLine.Name, sFreightAmount);
                                    }
                                    else
                                    {
                                        writer.WriteElementString(xmlSoLine.Name, xmlSoLine.InnerXml);
                                    }
                                }                               
                                else if (xmlSoLine.Name == PT_XML_SO_DESC)
                                {
                                    writer.WriteElementString("Description", xmlSoLine.InnerXml);
                                }
                                else if (xmlSoLine.Name != PT_XML_QUANTITY)
                                {
                                    writer.WriteElementString(xmlSoLine.Name, xmlSoLine.InnerXml);
                                }
                            }
                            writer.WriteEndElement();
                        } 
                    }
                }
            }

            // A stand-alone freight line is added only if no freight line was met above but the
            // shipment had freight. Its quantity, distribution number, GL account and tax type are
            // fixed values. Parsing and reformatting the amount turns "-12.50" into "-12.5".
            if (!bHasFreightItem && !string.IsNullOrEmpty(sFreightAmount))
            {
                writer.WriteStartElement(PT_XML_INV_LINE);
                writer.WriteElementString(PT_XML_QUANTITY, "0.00000");
                writer.WriteElementString(PT_XML_DIST_NUM_INV, "0");
                writer.WriteElementString("Description", PT_XML_FREIGHT);
                writer.WriteElementString(PT_XML_GL_ACCOUNT, "57500-00");
                writer.WriteElementString(PT_XML_TAX_TYPE, "26");
                writer.WriteElementString(PT_XML_AMOUNT, double.Parse(sFreightAmount).ToString());
                writer.WriteEndElement();
            }

			// Closes the invoice-lines element opened at the start of the method.
			writer.WriteEndElement();
            LogMethodEnded(_sCLASS_NAME, _sMethodName);
			return true;
		}

        /// <summary>
        /// Writes one zero-quantity line per Authority of the tax code in _sAdditionSalesTax, with
        /// the amount set to minus the base times the rate over 100. The base is dSOAmount plus
        /// every value in dAdditionalItemAmount. For example, 200 plus 50 at rate 8.25 gives 250 ×
        /// 0.0825, written unrounded as -20.625. Nothing is written if the code is absent.
        /// </summary>
        private void WriteAdditionalSalesTaxLines(XmlTextWriter writer, double dSOAmount)
        {
            string _sMethodName = "WriteAdditionalSalesTaxLines()";
            LogMethodStarted(_sCLASS_NAME, _sMethodName);

            string sSalesTaxImportFile = Utils.GetHostedClientDataPath() + "PT-exportsalestaxtxn.xml";
            double dAmount = 0;           
            double dTaxRate = 0;

            XElement xeSoSalesTaxXmlElements = XElement.Parse(WriteTxnImportXml(sSalesTaxImportFile, null).InnerXml);
            if(dAdditionalItemAmount.Count() > 0)
            {
                foreach(string sItemKey in dAdditionalItemAmount.Keys)
                {
                    dSOAmount += dAdditionalItemAmount[sItemKey];
                }
            }
            foreach (XElement xmlSaleTaxLines in xeSoSalesTaxXmlElements.Descendants("PAW_Sales_Tax_Code"))
            {
                if (xmlSaleTaxLines.Element("ID").Value == _sAdditionSalesTax)
                {
                    foreach(XElement xmlAuthLines in xmlSaleTaxLines.Descendants("Authority"))
                    {
                        // The authority's Rate element must exist and be numeric, or double.Parse
                        // throws.
                        dTaxRate = double.Parse(xmlAuthLines.Element("Rate").Value)/100;
                        dAmount = dSOAmount * (dTaxRate*-1);

                        writer.WriteStartElement(PT_XML_INV_LINE);                        
                        writer.WriteElementString(PT_XML_QUANTITY, "0");
                        writer.WriteElementString(PT_XML_DIST_NUM_INV, "0");
                        writer.WriteElementString(PT_XML_APPLY_INV, INVENORY_FALSE);
                        writer.WriteElementString("Description", xmlAuthLines.Element("Description").Value);
                        writer.WriteElementString(PT_XML_GL_ACCOUNT, xmlAuthLines.Element("AccountID").Value);
                        writer.WriteElementString(PT_XML_AMOUNT, dAmount.ToString());
                        writer.WriteElementString(PT_XML_TAX_TYPE, "0");
                        writer.WriteElementString(PT_XML_UM_STOCKING_UNITS, "0");
						writer.WriteElementString("Sales_Tax_Authority", xmlAuthLines.Element("ID").Value);
						writer.WriteEndElement();
                    }
                }
            }
        }
        /// <summary>
        /// Writes the invoice lines for one order item line. Lines are keyed by distribution number
        /// and item ID joined with "|", such as "3|ABC". A key with serial numbers gets one line
        /// per serial number. A key that is only in dShipDetail gets a single line. Any other key
        /// writes nothing and returns 0.
        /// </summary>
        private double WriteSOItemLine(XmlTextWriter writer, string _sSONum, XmlNode SOParam, Dictionary<string, double> dShipDetail, Dictionary<string, List<string>> dItemSerialNum, List<string> sSerialNumList)
        {
            double dReturnItemAmount = 0;
            double dQty = 0;
            double dAmount = 0;
            double dUnitPrice = 0;
            string sSOItemID = SOParam.SelectSingleNode(PT_XML_ITEM_ID).InnerXml;
            string sSODistNum = SOParam.SelectSingleNode(PT_XML_DIST_NUM).InnerXml;
            string sTaxType = SOParam.SelectSingleNode(PT_XML_TAX_TYPE).InnerText;
            // Both dictionaries must use this exact "distribution|item" key format, or the line is
            // silently left out.
            string sSearchID = sSODistNum + "|" + sSOItemID;

            if (dItemSerialNum.ContainsKey(sSearchID))
            {
                // TryGetValue replaces the list that was passed in with the one stored for the
                // key.
                dItemSerialNum.TryGetValue(sSearchID, out sSerialNumList);
                int i = 0;
                foreach (string sSerialNum in sSerialNumList)
                {
                    writer.WriteStartElement(PT_XML_INV_LINE);
                    foreach (XmlNode xmlSoLine in SOParam.ChildNodes)
                    {
                        if (xmlSoLine.Name == PT_XML_DIST_NUM)
                        {
                           // Each serial number line carries the full shipped quantity for the
                           // key. TryGetValue yields 0 if the key is not in dShipDetail.
                           dShipDetail.TryGetValue(sSearchID, out dQty);
                            writer.WriteElementString(PT_XML_QUANTITY, dQty.ToString());
                            writer.WriteElementString(PT_XML_DIST_NUM_INV, xmlSoLine.InnerXml);
                            writer.WriteElementString(PT_XML_APPLY_INV, INVENTORY_TRUE);
                            writer.WriteElementString(PT_XML_APPLY_SO_NUM_INV, _sSONum);
                            writer.WriteElementString(PT_XML_SERIAL_NUM, sSerialNum);
                        }
                        else if (xmlSoLine.Name == PT_XML_AMOUNT)
                        {
                            // The amount is computed from the unit price element, not the order
                            // line's amount. For example, 12.5 × 4 gives 50, written as -50. dQty
                            // is set only at the distribution number child, so that child must
                            // come before the amount child.
                            double.TryParse(SOParam.SelectSingleNode(PT_XML_UNIT_PRICE).InnerText, out dUnitPrice);
                            dAmount = dUnitPrice * dQty;
                            if (!String.IsNullOrEmpty(_sAdditionSalesTax))
                            {
                                // The taxable amount is assigned rather than added. Whatever the
                                // number of serial lines, the returned value is one line's
                                // extended amount, and only when CheckItemTax accepts the tax
                                // type.
                                if(i == 0)
                                {
                                    if (CheckItemTax(sTaxType))
                                    {
                                        dReturnItemAmount = dAmount;
                                    }
                                }
                            }
                            writer.WriteElementString(xmlSoLine.Name, (dAmount * -1).ToString());
                        }
                        else if (xmlSoLine.Name == PT_XML_SO_DESC)
                        {
                            writer.WriteElementString("Description", xmlSoLine.InnerXml);
                        }
                        else if (xmlSoLine.Name != PT_XML_QUANTITY)
                        {
                            writer.WriteElementString(xmlSoLine.Name, xmlSoLine.InnerXml);
                        }
                    }
                    writer.WriteEndElement();
                }
                i++;
            }
            else if (dShipDetail.ContainsKey(sSearchID))
            {
                writer.WriteStartElement(PT_XML_INV_LINE);
                foreach (XmlNode xmlSoLine in SOParam.ChildNodes)
                {
                    if (xmlSoLine.Name == PT_XML_DIST_NUM)
                    {
                        dShipDetail.TryGetValue(sSearchID, out dQty);
                        writer.WriteElementString(PT_XML_QUANTITY, dQty.ToString());
                        writer.WriteElementString(PT_XML_DIST_NUM_INV, xmlSoLine.InnerXml);
                        writer.WriteElementString(PT_XML_APPLY_INV, INVENTORY_TRUE);
                        writer.WriteElementString(PT_XML_APPLY_SO_NUM_INV, _sSONum);
                    }
                    else if (xmlSoLine.Name == PT_XML_AMOUNT)
                    {
                        double.TryParse(SOParam.SelectSingleNode(PT_XML_UNIT_PRICE).InnerText, out dUnitPrice);
                        dAmount = dUnitPrice * dQty;
                        // In extra-tax mode, the extended amount is returned as the taxable amount
                        // only when CheckItemTax accepts the line's tax type. Otherwise 0 is
                        // returned.
                        if (!String.IsNullOrEmpty(_sAdditionSalesTax) && CheckItemTax(sTaxType))
                        {
                            dReturnItemAmount = dAmount;
                        }
                        writer.WriteElementString(xmlSoLine.Name, (dAmount * -1).ToString());
                    }
                    else if (xmlSoLine.Name == PT_XML_SO_DESC)
                    {
                        writer.WriteElementString("Description", xmlSoLine.InnerXml);
                    }
                    else if (xmlSoLine.Name != PT_XML_QUANTITY)
                    {
                        writer.WriteElementString(xmlSoLine.Name, xmlSoLine.InnerXml);
                    }
                }
                writer.WriteEndElement();
            }
            return dReturnItemAmount;
        }

        /// <summary>
        /// Writes SalesLine elements for each item ID in dAdditionalItem that matches an Item
        /// element of the shipment order. Prices come from the item price lists, and each line's
        /// amount is recorded in dAdditionalItemAmount unless CheckItemTax rejects its tax type.
        /// Serial numbers are looked up by the bare item ID here, unlike the "distribution|item"
        /// keys in WriteSOItemLine.
        /// </summary>
        private bool WriteSOAdditionalItemExportLines(XmlTextWriter writer, Dictionary<string, List<string>> dItemSerialNum, XmlNode xmlTxn)
        {
            XElement xeSOShipmentLines = XElement.Parse(xmlTxn.InnerXml);
            double dAmount = 0;
            double dPrice = 0;
            int TaxValue = 0;
            double dStockingUnits = 0;
            List<string> sCheckAdditional = new List<string>();
            // Uses the first Order element in the shipment. First() throws if there is none.
            XElement xeAddInv = xeSOShipmentLines.Descendants(PT_XML_ORDER).First();
            foreach (string key in dAdditionalItem.Keys)
            {                
                foreach (XElement xmlFields in xeAddInv.Descendants("Item"))
                {
                    if (key == xmlFields.Element("Item_ID").Value)
                    {
                        // The element returned by GetAdditionalItemInfo supplies the GL account
                        // and the fallback tax type, unit of measure, description and stocking
                        // units.
                        XElement xmlAddItem = GetAdditionalItemInfo(key);
                        if (dItemSerialNum.ContainsKey(key)){                            
                            // sCheckAdditional keeps each item from being written again when the
                            // same Item_ID appears on several shipment Item elements.
                            if (!sCheckAdditional.Contains(key)){
                                sCheckAdditional.Add(key);
                                foreach (string item in dItemSerialNum[key]){
                                    writer.WriteStartElement("SalesLine");                                    
                                    // Each serial number line carries the whole over-shipped
                                    // quantity from dAdditionalItem.
                                    writer.WriteElementString("Quantity", dAdditionalItem[key].ToString());
                                    writer.WriteElementString("SalesOrderDistributionNumber", "0");
                                    writer.WriteElementString("Apply_To_Sales_Order", INVENORY_FALSE);
                                    writer.WriteElementString("Item_ID", key);
                                    writer.WriteElementString("Serial_Number", item);
                                    writer.WriteElementString("GL_Account", xmlAddItem.Element(PT_XML_GL_SALES_ACCOUNT).Value);

                                    GetItemPrices();
                                    _sItemID = key;
                                    // _ItemIDs and _ItemPrices are parallel lists, so the index
                                    // found in one picks the price from the other. A missing item
                                    // throws with MSG_PRICE_NOT_FOUND.
                                    int index = _ItemIDs.FindIndex(ItemSearch);
                                    if (index >= 0)
                                    {
                                        dPrice = _ItemPrices[index];
                                        writer.WriteElementString("Unit_Price", (dPrice * -1).ToString());
                                        // Unit price and amount are both written negated. For
                                        // example, quantity 2 at price 15 gives -15 and -30.
                                        dAmount = dAdditionalItem[key] * dPrice;
                                        writer.WriteElementString("Amount", (dAmount * -1).ToString());
                                        // The ContainsKey guard lets later serial lines for the
                                        // same item skip the Add that would otherwise throw
                                        // ArgumentException. The amount is recorded once per item.
                                        if (!dAdditionalItemAmount.ContainsKey(key))
                                        {
                                            dAdditionalItemAmount.Add(key, dAmount);
                                        }
                                    }
                                    else
                                    {
                                        throw new Exception(string.Format(MSG_PRICE_NOT_FOUND, key));
                                    }
                                    if (xmlFields.Element(PT_XML_TAX_TYPE) != null)
                                    {
                                        writer.WriteElementString(PT_XML_TAX_TYPE, xmlFields.Element(PT_XML_TAX_TYPE).Value);
                                        // Removing a non-taxable item keeps its amount out of the
                                        // tax base in WriteAdditionalSalesTaxLines.
                                        if (!CheckItemTax(xmlFields.Element(PT_XML_TAX_TYPE).Value))
                                        {
                                            dAdditionalItemAmount.Remove(key);
                                        }
                                    }
                                    else
                                    {
                                        // Without a tax type on the shipment item, the item info's
                                        // tax type plus one is written. For example, 1 becomes 2.
                                        // int.Parse throws if that value is missing or not an
                                        // integer.
                                        TaxValue = (int.Parse(xmlAddItem.Element(PT_XML_TAX_TYPE).Value)) + 1;
                                        writer.WriteElementString(PT_XML_TAX_TYPE, TaxValue.ToString());
                                        if (!CheckItemTax(TaxValue.ToString()))
                                        {
                                            dAdditionalItemAmount.Remove(key);
                                        }
                                    }

                                    if (xmlFields.Element("UM_ID") != null)
                                    {
                                        writer.WriteElementString("UM_ID", xmlFields.Element("UM_ID").Value);
                                    }
                                    else
                                    {
                                        writer.WriteElementString("UM_ID", xmlAddItem.Element(PT_XML_STOCKING_UOM).Value);
                                    }

                                    if (xmlFields.Element("Description") != null)
                                    {
                                        writer.WriteElementString("Description", xmlFields.Element("Description").Value);
                                    }
                                    else
                                    {
                                        writer.WriteElementString("Description", xmlAddItem.Element("Description").Value);
                                    }

                                    if (xmlFields.Element("UM_Stocking_Units") != null)
                                    {
                                        writer.WriteElementString("UM_Stocking_Units", xmlFields.Element("UM_Stocking_Units").Value);
                                    }
                                    else
                                    {
                                        // Without stocking units on the shipment item, the item
                                        // info's Sales_UM_Num_Stocking_Units plus one is written.
                                        // For example, 1 becomes 2.
                                        dStockingUnits = double.Parse(xmlAddItem.Element("Sales_UM_Num_Stocking_Units").Value) + 1;
                                        writer.WriteElementString("UM_Stocking_Units", dStockingUnits.ToString());
                                    }
                                    
                                    writer.WriteEndElement();
                                }
                            }
                        }else if (!sCheckAdditional.Contains(key)){
                            sCheckAdditional.Add(key);
                            writer.WriteStartElement("SalesLine");
                            writer.WriteElementString("Quantity", dAdditionalItem[key].ToString());
                            writer.WriteElementString("SalesOrderDistributionNumber", "0");
                            writer.WriteElementString("Apply_To_Sales_Order", INVENORY_FALSE);
                            writer.WriteElementString("Item_ID", key);
                            writer.WriteElementString("GL_Account", xmlAddItem.Element(PT_XML_GL_SALES_ACCOUNT).Value);

                            GetItemPrices();
                            _sItemID = key;
                            int index = _ItemIDs.FindIndex(ItemSearch);
                            if (index >= 0)
                            {
                                dPrice = _ItemPrices[index];
                                writer.WriteElementString("Unit_Price", (dPrice * -1).ToString());
                                dAmount = dAdditionalItem[key] * dPrice;
                                writer.WriteElementString("Amount", (dAmount * -1).ToString());
                                // dAdditionalItemAmount is reset only at the start of
                                // WriteSOExportLines.
                                dAdditionalItemAmount.Add(key, dAmount);
                            }
                            else
                            {
                                throw new Exception(string.Format(MSG_PRICE_NOT_FOUND, key));
                            }
                            // As in the serial path, a non-taxable tax type removes the item's
                            // amount from dAdditionalItemAmount so it never reaches the tax base.
                            if (xmlFields.Element(PT_XML_TAX_TYPE) != null)
                            {
                                writer.WriteElementString(PT_XML_TAX_TYPE, xmlFields.Element(PT_XML_TAX_TYPE).Value);
                                if (!CheckItemTax(xmlFields.Element(PT_XML_TAX_TYPE).Value))
                                {
                                    dAdditionalItemAmount.Remove(key);
                                }
                            }
                            else
                            {
                                TaxValue = (int.Parse(xmlAddItem.Element(PT_XML_TAX_TYPE).Value)) + 1;
                                writer.WriteElementString(PT_XML_TAX_TYPE, TaxValue.ToString());
                                if (!CheckItemTax(TaxValue.ToString()))
                                {
                                    dAdditionalItemAmount.Remove(key);
                                }
                            }

                            if (xmlFields.Element("UM_ID") != null)
                            {
                                writer.WriteElementString("UM_ID", xmlFields.Element("UM_ID").Value);
                            }
                            else
                            {
                                writer.WriteElementString("UM_ID", xmlAddItem.Element(PT_XML_STOCKING_UOM).Value);
                            }

                            if (xmlFields.Element("Description") != null)
                            {
                                writer.WriteElementString("Description", xmlFields.Element("Description").Value);
                            }
                            else
                            {
                                writer.WriteElementString("Description", xmlAddItem.Element("Description").Value);
                            }

                            if (xmlFields.Element("UM_Stocking_Units") != null)
                            {
                                writer.WriteElementString("UM_Stocking_Units", xmlFields.Element("UM_Stocking_Units").Value);
                            }
                            else
                            {
                                dStockingUnits = double.Parse(xmlAddItem.Element("Sales_UM_Num_Stocking_Units").Value) + 1;
                                writer.WriteElementString("UM_Stocking_Units", dStockingUnits.ToString());
                            }
                            writer.WriteEndElement();
                        }
                        
                    }
                }
            }            
            // Every path that does not throw ends here with true. A missing price raises an
            // exception instead of returning false.
            return true;
        }
    }
}
