/*
 * Sends transactions from an XML export document into the accounting company through the Peachtree
 * COM importer, and looks up or creates the customer a purchase order refers to. DoExportTxns
 * parses _sExportData and picks a branch from its TransactionType attribute. Purchase orders first
 * pass through CheckCustomerCreation, which may rewrite Customer_ID and drop the embedded customer
 * block, and are then imported as sales orders or sales journal entries. Warehouse shipping types
 * are checked against an existing, open sales order and imported as sales journal entries.
 * Customer and contact lookups export lists to XML files and query them with case-insensitive
 * XPath. Errors go into _sError and notices into _Warnings or _ShipmentWarnings.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using Microsoft.Win32;
using PeachtreeAccounting;
using Obdalia.Int.Pub.Utils;
using Obdalia.Int.Platform.BSPPlugin;
using System.Xml.Linq;
using System.Text.RegularExpressions;
using System.Linq;


namespace Obdalia.Int.Platform.BSPPeachtree
{
    public partial class BSPPeachtree : BSPPlugin.BSPBasePlugin
    {

        #region helper methods

        /// <summary>
        /// Wraps XML in a transaction element carrying _sTxnKey and _sTxnId, then parses it back.
        /// The content is the root of sFile when a path is given, otherwise the outer XML of node,
        /// so node must be non-null when sFile is null or empty. The returned node is the wrapper
        /// itself, so callers select its children directly, as DoExportTxns does with the sales
        /// orders element.
        /// </summary>
        private XmlNode WriteTxnImportXml(string sFile = null, XmlNode node = null)
        {
            string sMethodName = "WriteTxnImportXml()";
            LogMethodStarted(_sCLASS_NAME, sMethodName);
            MemoryStream stream = new MemoryStream();
            XmlTextWriter xtwriter = new XmlTextWriter(stream, Encoding.UTF8);

            // start XML output
            xtwriter.WriteStartElement(XML_ELEMENT_TRANSACTION);

            // Both attributes must be written before WriteRaw, because an XmlTextWriter cannot add
            // attributes once element content has started.
            xtwriter.WriteAttributeString(INVENTORY_TRANSACTION_KEY, _sTxnKey);
            xtwriter.WriteAttributeString(INVENTORY_TRANSACTION_ID, _sTxnId);

            if (!string.IsNullOrEmpty(sFile))
            {
                // WriteRaw inserts the markup without escaping, so it goes in as nested elements
                // rather than as text.
                xtwriter.WriteRaw(GetXmlFromFile(sFile).OuterXml);
            }
            else
            {
                xtwriter.WriteRaw(node.OuterXml);
            }

            xtwriter.WriteEndElement();
            // Flush pushes the buffered bytes into the stream. Rewinding to 0 is then needed, or
            // Load would start reading at the end of the stream and find no root element.
            xtwriter.Flush();

            stream.Position = 0;
            XmlDocument xdoc = new XmlDocument();
            xdoc.Load(stream);
            LogMethodEnded(_sCLASS_NAME, sMethodName);
            return xdoc.DocumentElement;
        }

        /// <summary>
        /// Resets the per-export fields to their defaults, so flags, errors and warnings left from
        /// an earlier call don't carry into the next one. Both next-number counters start at 1 and
        /// the price level at 1.
        /// </summary>
        private void SetupExportVars()
        {
            _sExportData = "";
            _sConfiguration = "";
            _bExpPOtoInv = false;

            _bNextDocNumEmpty = false;
            _bNextDocNumPrefixFlag = false;
            _sNextDocNumPrefix = "";
            _dNextDocumentNumber = 1;
            _bPriceVerification = false;
            _bPriceVerificationOverride = false;
            _iPriceLevel = 1;
            // A fresh list replaces any earlier warnings. CreateCustomer appends to this list.
            _Warnings = new List<string>();
            _sError = "";
            _sCustomerCriteriaCompany = "";
            _bEnableCustomerCreationCompany = false;

            _bExpWarehouse = false;
            _bAllowOverShip = false;
            _bAutoFulfillNonInventoryItems = false;

            _bNextInNumEmpty = false;
            _bNextInNumPrefixFlag = false;
            _sNextInNumPrefix = "";
            _dNextInvoiceNumber = 1;
        }

        /***********************************************
		 * Functions to extract configuration parameters
		 * *********************************************/
        private void ReadConfigData(XmlNode xmlConfig)
        {
            // Only the inner content of the config node is kept, so LoadXml below works only when
            // that content has exactly one root element.
            _sConfiguration = xmlConfig.InnerXml;

            XmlDocument xdoc = new XmlDocument();
            xdoc.LoadXml(_sConfiguration);

            // "//Parameters" takes the first Parameters element at any depth. If there is none,
            // null is passed on to ReadRequestParams.
            XmlNode xmlParms = xdoc.SelectSingleNode("//" + "Parameters");

            ReadRequestParams(xmlParms);
        }

        /**************************************
		 * Functions to do the export stuff
		 * ************************************/

        private void DoExportTxns()
        {
            string sMethodName = "DoExportTxns()";
            LogMethodStarted(_sCLASS_NAME, sMethodName);
            //parsing to get the doc type first for sales order
            XmlDocument xdoc = new XmlDocument();
            // The export data must have a transaction root element with a TransactionType
            // attribute. If either is missing, the next line throws NullReferenceException.
            xdoc.LoadXml(_sExportData);
            string sDocType;
            sDocType = xdoc.SelectSingleNode(XML_ELEMENT_TRANSACTION).Attributes["TransactionType"].Value;
            // Both sides of each comparison are upper-cased, so the type match ignores case. A
            // type that matches neither branch exports nothing and leaves _sError untouched.
            LogTrace("LogTrace" + sDocType.ToUpper());
            // check which transaction type we are dealing with then
            //this is a PO so we have to load up the submit xml and pass it to Peachtree
            if ((sDocType.ToUpper() == (DOCUMENTTYPE_PURCHASEORDER_DISPLAY).ToUpper()))
            {
                // This must run before the file is written. It can replace Customer_ID in xdoc
                // with a found or newly created ID and remove the PAW_Customers block, and only
                // the updated document is sent. Its exceptions are not caught here, so they end
                // the export.
                CheckCustomerCreation(xdoc);
                // peashtree file needs to be in peachtree's base directory for some strange reason,I told it to use
                // the php data directory but its arbitrarily not allowed

                string sFile = Utils.GetHostedClientDataPath() + "PT-exporttxn.xml";
                // File.Delete does nothing when the file is missing. Deleting first means a failed
                // write below cannot leave an older file to be imported.
                System.IO.File.Delete(sFile);
                // On false the method returns at once, skipping the import and the end-of-method
                // log.
                if (!WriteExportTxn(sFile, xdoc.SelectSingleNode(XML_ELEMENT_TRANSACTION)))
                {
                    return;
                }

                // send file to Peachtree via COM
                PeachtreeAccounting.Import objImport;
                // _bExpPOtoInv decides whether the order is imported as a sales journal entry
                // (invoice) or as a sales order.
                if (_bExpPOtoInv)
                {
                    objImport = _oApplication.CreateImporter(PeachwIEObj.peachwIEObjSalesJournal);
                }
                else
                {
                    objImport = _oApplication.CreateImporter(PeachwIEObj.peachwIEObjSalesOrders);
                }
                objImport.ClearImportFieldList();
                objImport.SetFilename(sFile);
                objImport.SetFileType(PeachwIEFileType.peachwIEFileTypeXML);
                try
                {
                    string[] guids;
                    // Success is judged only by the returned GUIDs. A null or empty array sets
                    // MSG_ERROR_EXPORTING, and an importer exception stores its message. Neither
                    // is rethrown, so the caller must check _sError.
                    objImport.ImportAndReturnGUIDs(out guids);
                    if (guids != null)
                    {
                        if (guids.Length < 1)
                        {
                            _sError = MSG_ERROR_EXPORTING;
                        }
                    }
                    else
                    {
                        _sError = MSG_ERROR_EXPORTING;
                    }
                }
                catch (Exception ex)
                {
                    _sError = ex.Message;
                }

                LogMethodEnded(_sCLASS_NAME, sMethodName);
                return;
            }
            // if this is a warehouse shipping advice/ 945 type transaction and another step need to be done
            //SO to SI
            else if ((sDocType.ToUpper() == (DOCUMENTTYPE_WAREHOUSE_SHIPPING_ADVICE_DISPLAY).ToUpper()) || (sDocType.ToUpper() == (DOCUMENTTYPE_945_SOI_DISPLAY).ToUpper()) || (sDocType.ToUpper() == (DOCUMENTTYPE_945_SOIP_DISPLAY).ToUpper()) || (sDocType.ToUpper() == (DOCUMENTTYPE_945_SOPI_DISPLAY).ToUpper()) || (sDocType.ToUpper() == (DOCUMENTTYPE_945_SOITP_DISPLAY).ToUpper()) || (sDocType.ToUpper() == (DOCUMENTTYPE_945_SOTPI_DISPLAY).ToUpper()))
            {
                _bExpWarehouse = true;
                _dRollBackInvoiceNumber = _dNextInvoiceNumber; //For preventing this NextInvnoumber value from being updated in DB if export error and TXN being disabled subsequently.

                // peashtree file needs to be in peachtree's base directory for some strange reason,I told it to use
                // the php data directory but its arbitrarily not allowed

                string sFile = Utils.GetHostedClientDataPath() + "PT-exporttxn.xml";
                File.Delete(sFile);

                // The customer ID sits in the inner transaction element under shipment and then
                // order. If any step along that path is missing, a NullReferenceException is
                // thrown.
                var sCustomerID = xdoc.SelectSingleNode(XML_ELEMENT_TRANSACTION).SelectSingleNode(XML_ELEMENT_TRANSACTION)
                                                .SelectSingleNode(PT_XML_SHIPMENT).SelectSingleNode(PT_XML_ORDER).SelectSingleNode(PT_XML_CUSTOMER_ID).InnerText;

                // The same export data is parsed again as XElement to reach the first Order
                // element at any depth. First() throws InvalidOperationException if there is no
                // Order element.
                XElement xOrder = XElement.Parse(_sExportData).Descendants(PT_XML_ORDER).First();
                if (xOrder.Element(PT_XML_APPLY_SO_NUM_INV) == null)
                {
                    throw new Exception(string.Format("{0} could not be empty.", PT_XML_APPLY_SO_NUM_INV));
                }
                // find related SO number first
                string soNum = xOrder.Element(PT_XML_APPLY_SO_NUM_INV).Value;

                #region find SO in map #2
                // The sales order lookup uses its own file, so it does not collide with the
                // shipment file named in sFile.
                string filePath = Utils.GetHostedClientDataPath() + "PT-importsotxn.xml";
                File.Delete(filePath);

                GetWASSalesOrder(filePath, soNum);//make a request to export SalesOrders based on desired SO number info

                // The exported sales order file is wrapped the same way as an incoming
                // transaction. Its InnerXml is the export content without the wrapper, and it must
                // have a single root to parse.
                XmlNode soXmlRes = WriteTxnImportXml(filePath);
                XElement soXmlData = XElement.Parse(soXmlRes.InnerXml);

                Dictionary<string, double> shipmentInfo = new Dictionary<string, double>();  // dectionary for holding shipment <ItemNumber:Quantity>
                Dictionary<string, double> salesOrderInfo = new Dictionary<string, double>();  // dectionary for holding salesorder <ItemNumber:Quantity>
                Dictionary<string, List<string>> serialItemInfo = new Dictionary<string, List<string>>(); // dectionary for holding <item,List<serial>> for Serial Items

                //check customer id in sales order exists
                CheckPartnerWarehouseSetting(sCustomerID, sDocType);

                //check so in system has not been checked
                if (soXmlRes.SelectSingleNode(PT_XML_SALES_ORDERS).InnerXml == "")
                {
                    // An empty sales orders element means the export found no order with that
                    // number.
                    throw new Exception(string.Format("SalesOrder {0} does not exist in Sage 50.", soNum)); ;
                }
                //check sales order number exists and it is not closed
                if (soXmlRes.SelectSingleNode(PT_XML_SALES_ORDERS).SelectSingleNode(PT_XML_SALES_ORDER).SelectSingleNode("Closed").InnerText == INVENTORY_TRUE)
                {
                    // A Closed value equal to INVENTORY_TRUE rejects the shipment. As with the
                    // other checks in this branch, the exception propagates rather than setting
                    // _sError.
                    throw new Exception(string.Format("SalesOrder {0} has been closed in Sage 50.", soNum));
                }

                // Only the first sales order element is used. GetSOInfo maps each item number to
                // its ordered quantity.
                XElement xSalesOrder = soXmlData.Descendants(PT_XML_SALES_ORDER).First();
                salesOrderInfo = GetSOInfo(xSalesOrder); //retrieve original sales order data <ItemNumber:Quantity>

                // The shipment quantities per item are built from the order together with the
                // sales order quantities and number. The serial numbers below are then collected
                // per shipped item.
                shipmentInfo = GetShipmentInfo(xOrder, salesOrderInfo, soNum);//get shipment data <ItemNumber:Quantity>

                serialItemInfo = GetSerialNum(xOrder, shipmentInfo); //get List<SerialNumber> for SerialItem i.e. <ItemNumber:List<SerialNum>>

                #endregion

                // create an sales journal entry for the shipment in map #1
                if (!WriteShipmentExportTxn(sFile, soXmlRes.SelectSingleNode(PT_XML_SALES_ORDERS), xOrder, xdoc.SelectSingleNode(XML_ELEMENT_TRANSACTION).SelectSingleNode(XML_ELEMENT_TRANSACTION), soNum, shipmentInfo, serialItemInfo))
                {
                    // Returns early without importing or logging the method end.
                    return;
                }

                // send file to Peachtree via COM
                PeachtreeAccounting.Import objImport = _oApplication.CreateImporter(PeachwIEObj.peachwIEObjSalesJournal);

                objImport.ClearImportFieldList();
                objImport.SetFilename(sFile);
                objImport.SetFileType(PeachwIEFileType.peachwIEFileTypeXML);
                try
                {
                    string[] guids;
                    objImport.ImportAndReturnGUIDs(out guids);
                    if (guids != null)
                    {
                        if (guids.Length < 1)
                        {
                            // A null or empty GUID result counts as a failed import. Only a
                            // non-empty result reaches the warnings and the numbering update.
                            _sError = MSG_ERROR_EXPORTING;
                        }
                        else
                        {
                            //This value to be updated using RequestNextDocumentNumber() when processing the next transaction
                            //checking for inv overshipments in ExpWarehouse()
                            _sWarehouseShippingType = DOCUMENTTYPE_SALESINVOICE_DISPLAY;
                            // The overship and partial-ship flags are read here. Each one adds a
                            // shipment warning formatted with the sales order number.
                            if (_bOverShip)
                            {
                                _ShipmentWarnings.Add(string.Format(MSG_OVERSHIP, soNum));  // Ex: "Overshipment of purchase order "PO105259". Invoice in Sage 50 updated."
                            }
                            if (_bPartialShip)
                            {
                                _ShipmentWarnings.Add(string.Format(MSG_PARTIALSHIP, soNum));   // Ex: "Purchase order "PO105259" in Sage 50 has been updated.Partial Shipment"
                            }
                            // The next invoice number is requested only after a successful import,
                            // for the partner held in _partnerId. It is copied into the config
                            // settings only when partner-level settings are enabled.
                            bool bUsePartnerLevelSettings = _oConfigSettings.GetBoolValue("UsePartnerLevelSettings", false);
                            RequestNextDocumentNumber(_partnerId, bUsePartnerLevelSettings, FRAMEWORK_PARAM_NEXT_IN_NUM);

                            //Write the updated NextInvNo to QuikConfig Settings. (DB will be updated later in "BaseConneHandlers.ProcessMapAndDoExport" function, if overall export executes successfully out)
                            if (bUsePartnerLevelSettings)
                            {
                                _oConfigSettings.SetValue(FRAMEWORK_PARAM_NEXT_IN_NUM, _dNextInvoiceNumber.ToString(), bUsePartnerLevelSettings);     //Populating the ConfigSettings object with updated run-time values                   
                            }
                        }
                    }
                    else
                    {
                        _sError = MSG_ERROR_EXPORTING;
                    }
                }
                catch (Exception ex)
                {
                    // The exact importer message, including its trailing newlines, is replaced
                    // with an explanation of the serial-number count mismatch. Any other wording
                    // falls through to the raw message.
                    if (ex.Message == "An error occurred while importing!\nThis happened for Field Name: Serial Number\n\n\n")
                    {
                        _sError = "Error: This happened for Field Name: Serial Number" +
                            " The quantity imported does not match the number of serial numbers being imported.";
                    }
                    else
                    {
                        _sError = ex.Message;
                    }
                }

                LogMethodEnded(_sCLASS_NAME, sMethodName);
            }
        }

        /// <summary>
        /// This function adds the .CNF parameters to the App.Config slots to ensure proper uploading of export data
        /// </summary>
        private void GetPartnerLevelConfigSettings(string sAcctId, string sDocument)
        {
            string sMethodName = "GetPartnerLevelConfigSettings()";
            LogMethodStarted(_sCLASS_NAME, sMethodName);
            // The account ID is kept in _partnerId, which the warehouse branch later passes to
            // RequestNextDocumentNumber.
            _partnerId = sAcctId;
            string strXmlResponse = RequestTransactionConfiguration(sAcctId, sDocument);
            LogTrace("GetPartnerLevelConfigSettings(); " + sAcctId + ";" + sDocument + ";" + strXmlResponse);
            //Populate ConfigSettings object with Partner level slots 
            _oConfigSettings.Add(strXmlResponse, sAcctId, sDocument);
            LogMethodEnded(_sCLASS_NAME, sMethodName);
        }

        private void CheckCustomerCreation(XmlDocument xmlDoc)
        {
            string sMethodName = "CheckCustomerCreation()";
            LogMethodStarted(_sCLASS_NAME, sMethodName);
            // Takes the first Customer_ID at any depth. If none exists, the ID is null and is
            // still passed to the settings request and the existence check.
            var customerID = xmlDoc.SelectSingleNode("descendant::Customer_ID")?.InnerText;
            LogTrace("Customer_ID: " + customerID);

            // Partner settings must be loaded before the UsePartnerLevelSettings flag is read on
            // the next line. Otherwise the flag would reflect whatever was loaded earlier.
            GetPartnerLevelConfigSettings(customerID, DOCUMENTTYPE_PURCHASEORDER_DISPLAY);
            bool bUsePartnerLevelSettings = _oConfigSettings.GetBoolValue("UsePartnerLevelSettings", false);

            bool bEnableCustomerCreation = false;
            string sCustomerCriteria = "";
            // Partner-level values override the company-level fields. When the partner flag is
            // off, the company fields are used as they stand.
            if (bUsePartnerLevelSettings)
            {
                bEnableCustomerCreation = _oConfigSettings.GetBoolValue("EnableCustomerCreationOnExport", false, bUsePartnerLevelSettings);
                sCustomerCriteria = _oConfigSettings.GetValue("CustomerVerificationonExport", "", bUsePartnerLevelSettings);
            }
            else
            {
                bEnableCustomerCreation = _bEnableCustomerCreationCompany;
                sCustomerCriteria = _sCustomerCriteriaCompany;
            }
            LogTrace("_bPrtnSetting: " + bUsePartnerLevelSettings.ToString());
            LogTrace("_sCustomerCriteria: " + sCustomerCriteria);
            LogTrace("_bEnableCustomerCreation: " + bEnableCustomerCreation.ToString());
            LogTrace("_bEnableCustomerCreationCompany: " + _bEnableCustomerCreationCompany.ToString());
            LogTrace("_sCustomerCriteriaCompany: " + _sCustomerCriteriaCompany);

            // An existing ID returns immediately. In that case the PAW_Customers block is not
            // removed from the document, unlike the path that ends below.
            if (GetExistCustomerID(null, customerID) != null)
            {
                LogTrace("Customer ID existed. Skip Customer Creation.");
                return;
            }
            else if (!bEnableCustomerCreation)
            {
                throw new Exception(string.Format(" Customer {0} does not exist in Sage 50", customerID));
            }
            else if (string.IsNullOrEmpty(sCustomerCriteria))
            {
                throw new Exception("Please select an option of Customer Criteria.");
            }

            XmlNode cusXML = xmlDoc.SelectSingleNode("descendant::PAW_Customers");
            // Criteria are comma-separated names, trimmed, and unknown names are ignored. Each
            // recognised criterion appends one predicate, so all of them must match. For example,
            // "First Name, Last Name" with Ab and Cd builds
            // descendant::PAW_Contact[ContactFName[translate(...) =
            // 'ab']][ContactLName[translate(...) = 'cd']], and the fallback name becomes " Ab Cd".
            string[] splitStr = sCustomerCriteria?.Split(',');
            StringBuilder sbXpath = new StringBuilder();
            StringBuilder sbName = new StringBuilder();


            sbXpath.Append("descendant::PAW_Contact");
            bool hasMatchKey = false;
            bool matchFound = false;
            // BuildMatchInsenCase throws when a chosen field is empty, so a selected criterion
            // with no value aborts the whole check.
            foreach (var key in splitStr)
            {
                switch (key?.Trim())
                {
                    case "First Name":
                        string strFirstName = cusXML.SelectSingleNode("descendant::BillToFirstName")?.InnerText;
                        sbXpath.Append(BuildMatchInsenCase("ContactFName", strFirstName));
                        sbName.Append(" ");
                        sbName.Append(strFirstName);
                        break;
                    case "Last Name":
                        string strLastName = cusXML.SelectSingleNode("descendant::BillToLastName")?.InnerText;
                        sbXpath.Append(BuildMatchInsenCase("ContactLName", strLastName));
                        sbName.Append(" ");
                        sbName.Append(strLastName);
                        break;
                    case "Email":
                        string strEmail = cusXML.SelectSingleNode("descendant::EMail_Address")?.InnerText;
                        sbXpath.Append(BuildMatchInsenCase("Email", strEmail));
                        sbName.Append(" ");
                        sbName.Append(strEmail);
                        break;
                    case "Phone":
                        BuildPhoneXpath(cusXML, sbXpath, sbName);
                        break;
                    // Customer Name is matched against the customer list by name, not against
                    // contacts. Because it sets hasMatchKey, the contact search is skipped
                    // entirely, even when other criteria were also listed.
                    case "Customer Name":
                        string customerName = cusXML.SelectSingleNode("descendant::Name")?.InnerText;
                        if (string.IsNullOrEmpty(customerName))
                        {
                            throw new Exception("Customer Criteria: Customer Name can't be empty.");
                        }
                        // customerID is overwritten with the name match, or with null when no
                        // customer has that name.
                        customerID = GetExistCustomerID(customerName, null);
                        hasMatchKey = true;
                        if (!string.IsNullOrEmpty(customerID))
                        {
                            matchFound = true;
                        }
                        LogTrace("matchFound:" + matchFound);
                        //match in cust name as one of criteria while skip trying match in contact.
                        break;
                }
            }
            // The contact list is searched only when Customer Name was not a criterion. The first
            // matching contact supplies its ID element as the customer ID.
            if (!hasMatchKey)
            {
                XmlNode xmlContactsList = GetContactsList();

                //Building query Xpath for contact:
                LogTrace("customer query Xpath: " + sbXpath.ToString());
                XmlNode xmlFound = xmlContactsList?.SelectSingleNode(sbXpath.ToString());
                if (xmlFound != null)
                {
                    LogTrace(xmlFound.InnerXml);
                    matchFound = true;
                    customerID = xmlFound["ID"].InnerText;
                    LogTrace("matchFound:" + matchFound);
                }
            }

            // With no match, a new customer is created. The collected criteria values, trimmed,
            // serve as the fallback name when the definition has none.
            if (!matchFound)
            {
                customerID = CreateCustomer(cusXML, sbName.ToString().Trim());
            }

            // The customer block is removed so it is not part of the transaction file written
            // afterwards.
            cusXML.ParentNode.RemoveChild(cusXML);
            // Customer_ID is replaced only when an ID was resolved. An empty result leaves the
            // original value in place.
            if (!string.IsNullOrEmpty(customerID))
            {
                xmlDoc.SelectSingleNode("descendant::Customer_ID").InnerText = customerID;
                LogTrace("customer ID updated:" + customerID);
            }
            LogMethodEnded(_sCLASS_NAME, sMethodName);
        }

        /// <summary>
        /// Exports the customer list to PT-Customer.xml and returns the ID of the first customer
        /// whose Name and/or ID match case-insensitively. When both arguments are null or empty,
        /// the XPath has no predicate and returns the first customer's ID, if any. Errors are
        /// logged, stored in _sError and rethrown.
        /// </summary>
        private string GetExistCustomerID(string customerName, string customerID)
        {
            string sMethodName = "GetExistCustomerID()";
            LogMethodStarted(_sCLASS_NAME, sMethodName);
            string filePath = Utils.GetHostedClientDataPath() + "PT-Customer.xml";
            XmlNode retXML = null;
            string matchedID = null;
            Export objExport = BuildCustomerQueryExport(filePath);
            try
            {
                if (!string.IsNullOrEmpty(customerID))
                {
                    // An ID is also filtered at export time as the range ID..ID on filter 0. The
                    // XPath check below then confirms the match.
                    objExport.SetFilterValue(0, PeachwIEFilterOperation.peachwIEFilterOperationRange, customerID, customerID);
                }
                LogTrace("begin finding customer");
                objExport.Export();
                retXML = GetXmlFromFile(filePath);
                LogTrace(retXML.OuterXml);
                StringBuilder sbXpath = new StringBuilder();
                sbXpath.Append("descendant::PAW_Customer");
                if (!string.IsNullOrEmpty(customerName))
                {
                    sbXpath.Append(BuildMatchInsenCase("Name", customerName));
                }
                if (!string.IsNullOrEmpty(customerID))
                {
                    sbXpath.Append(BuildMatchInsenCase("ID", customerID));
                }
                LogTrace("custXpathBuild:" + sbXpath.ToString());
                matchedID = retXML.SelectSingleNode(sbXpath.ToString() + "/ID")?.InnerText;
                LogTrace("matchedID:" + matchedID);
            }
            catch (Exception ex)
            {
                LogTrace("error in GetExistCustomerID:" + ex.Message);
                _sError = ex.Message;
                throw ex;
            }
            LogMethodEnded(_sCLASS_NAME, sMethodName);
            return matchedID;
        }

        /// <summary>
        /// Finds the next free numbered ID for a base: the upper-cased base followed by four
        /// digits. For example, with ABCD0001 and ABCD0007 present, base "ABCD" returns "ABCD0008",
        /// or "ABCD0001" if none match. The base keeps its original case in the result.
        /// </summary>
        private string IndexAutoCustomerID(string customerID)
        {
            string sMethodName = "IndexAutoCustomerID()";
            LogMethodStarted(_sCLASS_NAME, sMethodName);
            LogTrace(customerID);
            string filePath = Utils.GetHostedClientDataPath() + "PT-Customer.xml";
            Export objExport = BuildCustomerQueryExport(filePath);

            try
            {
                objExport.Export();
                XmlNode xmlCustomers = GetXmlFromFile(filePath);

                // The pattern is anchored only at the start, so an ID like ABCD0012X also counts
                // as 12. Regex.Escape keeps characters in the base from acting as regex syntax.
                string regMatch = "^" + Regex.Escape(customerID.ToUpper()) + "[0-9]{4}";
                LogTrace("regMatch" + regMatch);
                XmlNodeList nodeIDList = xmlCustomers.SelectNodes("descendant::PAW_Customer/ID");
                int maxIDNum = 0;
                foreach (XmlNode item in nodeIDList)
                {
                    string inID = item.InnerText.ToUpper();
                    var match = Regex.Match(inID, regMatch);
                    if (match.Success)
                    {
                        LogTrace("match found:" + inID);
                        // The regex guarantees four digits at this offset, so int.Parse succeeds.
                        int idNum = int.Parse(inID.Substring(customerID.Length, 4));
                        if (idNum > maxIDNum) maxIDNum = idNum;
                    }
                }
                // PadLeft only pads and never truncates, so after 9999 the suffix becomes the
                // five-digit 10000.
                customerID += (maxIDNum + 1).ToString().PadLeft(4, '0');
                LogTrace("IndexAutoCustomerID res:" + customerID);
                return customerID;
            }
            catch (Exception ex)
            {
                LogTrace("error in IndexAutoCustomerID:" + ex.Message);
                _sError = ex.Message;
                throw;
            }
        }

        // for pros to find whether the customerlist already exist, which should be a good criteria 
        private Export BuildCustomerQueryExport(string sFile)
        {
            string sMethodName = "BuildCustomerQueryExport()";
            LogMethodStarted(_sCLASS_NAME, sMethodName);

            File.Delete(sFile);
            Export objExport = _oApplication.CreateExporter(PeachwIEObj.peachwIEObjCustomerList);
            objExport.SetFileExistsOption(peachwExpFileExistsOpt.peachwExpFileExistsOpt_OverwriteWithoutAsking);
            objExport.SetFileType(PeachwIEFileType.peachwIEFileTypeXML);
            objExport.SetFilename(sFile);
            LogTrace(sFile);

            objExport.SetSortField(0);
            objExport.ClearExportFieldList();
            AddToFieldList(objExport, 1);
            AddToFieldList(objExport, 0);
            LogMethodEnded(_sCLASS_NAME, sMethodName);
            return objExport;
        }

        /// <summary>
        /// Exports the contact list with ID, names, e-mail, phone and customer name fields. The
        /// returned root is searched by CheckCustomerCreation with its descendant::PAW_Contact
        /// XPath. Errors are stored in _sError and rethrown.
        /// </summary>
        private XmlNode GetContactsList()
        {
            string sMethodName = "GetContactsList()";
            LogMethodStarted(_sCLASS_NAME, sMethodName);
            string filePath = Utils.GetHostedClientDataPath() + "PT-Contacts.xml";
            File.Delete(filePath);
            XmlNode retXML = null;
            Export objExport = _oApplication.CreateExporter(PeachwIEObj.peachwIEObjContactsList);
            objExport.SetFileExistsOption(peachwExpFileExistsOpt.peachwExpFileExistsOpt_OverwriteWithoutAsking);
            objExport.SetFileType(PeachwIEFileType.peachwIEFileTypeXML);
            objExport.SetFilename(filePath);
            objExport.SetSortField(0);
            objExport.ClearExportFieldList();
            AddToFieldList(objExport, 0); //ID
            AddToFieldList(objExport, 2); //First Name
            AddToFieldList(objExport, 4); //Last Name
            AddToFieldList(objExport, 11); //emailaddress
            AddToFieldList(objExport, 8);//phone mobile
            AddToFieldList(objExport, 9);//workphone
            AddToFieldList(objExport, 13); //customername
            try
            {
                objExport.Export();
                retXML = GetXmlFromFile(filePath);
            }
            catch (Exception ex)
            {
                _sError = ex.Message;
                throw;
            }
            LogMethodEnded(_sCLASS_NAME, sMethodName);
            return retXML;
        }

        private void BuildPhoneXpath(XmlNode xmlCustomer, StringBuilder xpathCri, StringBuilder defaultName)
        {
            string sMethodName = "BuildPhoneXpath()";
            LogMethodStarted(_sCLASS_NAME, sMethodName);
            // Only the first PhoneNumber element is used. Enumerating an XmlNode yields its child
            // nodes, so a plain <PhoneNumber>123</PhoneNumber> gives the list ["123"].
            List<string> lstPhone = xmlCustomer.SelectSingleNode("descendant::PhoneNumber")?.Cast<XmlNode>().ToList().Select(x => x.InnerText).ToList();
            if (lstPhone == null || lstPhone.Count == 0)
            {
                throw new Exception("Customer Criteria: Phone can't be empty.");
            }
            // Values are joined with '|' because BuildMatchDepth splits on it again to build an OR
            // test across the numbers.
            string strPhone = string.Join("|", lstPhone);
            xpathCri.Append(BuildMatchDepth("PhoneNumbers/PhoneNumber", strPhone));
            defaultName.Append(" ");
            defaultName.Append(strPhone);
            LogMethodEnded(_sCLASS_NAME, sMethodName);
        }

        /// <summary>
        /// Builds a predicate that lower-cases the element text with XPath translate, covering
        /// ASCII A-Z only, and compares it with the lower-cased value. For example, ("Name", "Ab")
        /// gives [Name[translate(text(), ...) = 'ab']]. An empty value throws instead of producing
        /// a predicate that would match everything.
        /// </summary>
        public string BuildMatchInsenCase(string key, string value)
        {
            if (!string.IsNullOrEmpty(value))
            {
                return string.Format("[{0}[translate(text(), 'ABCDEFGHIJKLMNOPQRSTUVWXYZ', 'abcdefghijklmnopqrstuvwxyz') = {1}]]", key, ToXPathLiteral(value.ToLower()));
            }
            throw new Exception(string.Format("Customer Criteria: {0} can't be empty.", key));
        }

        /// <summary>
        /// Turns a slash path into nested predicates by chaining {0} placeholders. For
        /// "PhoneNumbers/PhoneNumber", node becomes "[PhoneNumbers{0}]" and the last step fills it,
        /// giving [PhoneNumbers[PhoneNumber[... = '1' or ... = '2']]]. Each loop step formats the
        /// previous string, so "A/B/C" builds "[A[B{0}]]" before the last step.
        /// </summary>
        public string BuildMatchDepth(string key, string value)
        {
            string[] splitKey = key.Split('/');
            string resXpath = null;
            if (splitKey.Count() > 1)
            {
                string node = "";
                for (int i = 0; i < splitKey.Count() - 1; i++)
                {
                    string temp = "[" + splitKey[i] + "{0}]";
                    if (i == 0)
                    {
                        node = temp;
                    }
                    else
                    {
                        node = string.Format(node, temp);
                    }
                }
                string lastpath = BuildMatchPathOR(splitKey[splitKey.Count() - 1], value);
                resXpath = string.Format(node, lastpath);
            }
            else
            {
                resXpath = BuildMatchPathOR(key, value);
            }
            return resXpath;
        }

        /// <summary>
        /// Splits the value on '|' and ORs one equality test per part against the lower-cased
        /// element text. An empty value returns null, which Append and Format treat as empty text,
        /// adding no predicate.
        /// </summary>
        private string BuildMatchPathOR(string key, string value)
        {
            string path = null;
            if (!string.IsNullOrEmpty(value))
            {
                string[] splitVal = value.Split('|');
                path = "[" + key + "[";
                List<string> valueCore = splitVal.OfType<string>().ToList();
                List<string> lstConverted = new List<string>();
                valueCore.ForEach(x => lstConverted.Add(string.Format("translate(text(), 'ABCDEFGHIJKLMNOPQRSTUVWXYZ', 'abcdefghijklmnopqrstuvwxyz') = {0}", ToXPathLiteral(x))));
                path += string.Join(" or ", lstConverted);
                path += "]]";
            }
            return path;
        }

        /// <summary>
        /// XPath 1.0 literals cannot escape quotes, so the quote character absent from the value is
        /// chosen. When both quote kinds occur, the value is rebuilt with concat: for example,
        /// a'b"c becomes concat('a', "'", 'b"c').
        /// </summary>
        private static string ToXPathLiteral(string value)
        {
            if (!value.Contains("'"))
            {
                return "'" + value + "'";
            }
            if (!value.Contains("\""))
            {
                return "\"" + value + "\"";
            }
            return "concat('" + value.Replace("'", "', \"'\", '") + "')";
        }

        private void FilterByContact()
        {

        }

        private void FilterByCustomer()
        {

        }

        /// <summary>
        /// Creates a customer in Sage 50 from the given definition.
        /// </summary>
        /// <returns>
        /// The created customer id.
        /// </returns>
        /// <param name="xmlCustomer">the customer definition with xml structure.</param>
        private string CreateCustomer(XmlNode xmlCustomer, string defaultCustName)
        {
            // Creates a customer from the PAW_Customers block and returns the ID it assigned.
            // Failures are logged and rethrown, so a failed creation stops CheckCustomerCreation
            // and the export.
            string sMethodName = "CreateCustomer()";
            LogMethodStarted(_sCLASS_NAME, sMethodName);
            // When the definition has no name, the fallback name is used and also written into
            // PAW_Customer, so the imported record carries it.
            var strName = xmlCustomer.SelectSingleNode("descendant::Name")?.InnerText;
            if (string.IsNullOrEmpty(strName))
            {
                strName = defaultCustName;
                CreateChildNode(xmlCustomer["PAW_Customer"], "Name", defaultCustName);
            }
            // Spaces are removed and at most 16 characters kept, so the indexed ID is at most 20
            // characters. For example, "Ab Cd Trading" becomes AbCdTrading and then
            // AbCdTrading0001 when no such ID exists yet.
            strName = strName.Replace(" ", "");
            LogTrace("remove space in autoID:");
            string customerID = strName.Substring(0, strName.Length > 16 ? 16 : strName.Length);
            LogTrace("autoID:" + customerID);
            customerID = IndexAutoCustomerID(customerID);
            LogTrace("indexed id:" + customerID);
            CreateChildNode(xmlCustomer["PAW_Customer"], "ID", customerID);

            // This reuses the transaction file name. DoExportTxns deletes and rewrites that file
            // only after CheckCustomerCreation returns, so the two uses don't overlap.
            string sFile = Utils.GetHostedClientDataPath() + "PT-exporttxn.xml";
            File.Delete(sFile);
            File.WriteAllText(sFile, xmlCustomer.OuterXml);
            LogTrace(sFile);
            //send file to Peachtree via COM
            PeachtreeAccounting.Import objImport = _oApplication.CreateImporter(PeachwIEObj.peachwIEObjCustomerList);

            objImport.ClearImportFieldList();
            objImport.SetFilename(sFile);
            objImport.SetFileType(PeachwIEFileType.peachwIEFileTypeXML);
            try
            {
                string[] guids;
                // A null or empty GUID result is turned into an exception here, unlike
                // DoExportTxns, which only records it.
                objImport.ImportAndReturnGUIDs(out guids);
                if (guids != null)
                {
                    if (guids.Length < 1)
                    {
                        throw new Exception(MSG_ERROR_EXPORTING);
                    }
                }
                else
                {
                    throw new Exception(MSG_ERROR_EXPORTING);
                }
            }
            catch (Exception e)
            {
                LogException(e);
                throw e;
            }
            LogTrace("created finished!");
            _Warnings.Add(string.Format("Customer {0} is created in Sage 50", customerID));
            LogMethodEnded(_sCLASS_NAME, sMethodName);
            // Reads back the first ID element, which is the one set above unless the block held an
            // earlier ID element.
            return xmlCustomer.SelectSingleNode("descendant::ID").InnerText;
        }

        /// <summary>
        /// Reuses an existing child with that name or creates a new one, then sets its text.
        /// AppendChild on a node already in the tree moves it, so the child always ends up as the
        /// last child.
        /// </summary>
        private XmlNode CreateChildNode(XmlNode node, string name, string value)
        {
            string sMethodName = "CreateChildNode()";
            LogMethodStarted(_sCLASS_NAME, sMethodName);
            //Create child node in desired position.
            XmlNode childNode = node[name];
            if (childNode == null)
            {
                childNode = node.OwnerDocument.CreateElement(name);
            }
            //Append data to childNode
            childNode.InnerText = value;
            //Append child node
            node.AppendChild(childNode);
            LogMethodEnded(_sCLASS_NAME, sMethodName);
            return childNode;
        }

        #endregion
    }
}
