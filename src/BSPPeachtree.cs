/*
 * Connects a host framework to an open Peachtree company through the Peachtree SDK and answers the
 * framework's XML requests to export transactions, import transactions, list partners and list
 * transactions. Connect logs in with fixed SDK credentials, keeps the application handle in
 * _oApplication, and refuses to go on unless the open company's path matches the path read from
 * the request. Each entry point then passes the request to ReadRequestParams, acts on the instance
 * fields that call leaves behind, often through a temporary XML file under the hosted client data
 * path, and wraps the result with WriteFrameworkResponseXml. Most entry points assert unrestricted
 * file IO permission for that work and revert it in a finally block. All of this state lives in
 * instance fields shared across calls, and GetPartnerList builds its exporter from the
 * _oApplication that Connect set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security;
using System.Xml;
using System.Security.Permissions;
using Obdalia.Int.Platform.BSPPlugin;
using Obdalia.Int.Pub.Log;
using Obdalia.Int.Pub.Utils;
using System.Linq;
using System.Reflection;

namespace Obdalia.Int.Platform.BSPPeachtree
{
    public partial class BSPPeachtree : BSPBasePlugin
    {
        #region Private Members

        /// <summary>
        /// SDK application handle returned by Login.GetApplication in Connect; GetPartnerList
        /// creates its customer or vendor exporter from it.
        /// </summary>
        private PeachtreeAccounting.Application _oApplication = null;
        /// <summary>
        /// Replaced with a new Login object on every Connect call, so only the most recent login is
        /// held.
        /// </summary>
        private PeachtreeAccounting.Login _oLogin = null;
        private LogMgr _LogMgr = new LogMgr();
        private string _sAltDocNum = string.Empty;
        private bool _bAltDocNumSet = false;
        /// <summary>
        /// Connect sets this to an empty string before ReadRequestParams runs, so a path left from
        /// an earlier request is never compared against the open company.
        /// </summary>
        private string _sCompanyPath = null;
        //for inventory
        private string _sItemClass = null;

        //for query filters
        //"from" values
        private string _sIDRangeFromName = null;
        private string _sNameRangeFromName = null;
        private string _sTypeRangeFromName = null;

        //"to" values
        private string _sIDRangeToName = null;
        private string _sNameRangeToName = null;
        private string _sTypeRangeToName = null;

        private string _sPartnerType = null;
        private string _sStatus = null;
        private string _sDocumentType = null;
        private string _sDocumentStartNumber = null;
        private string _sDocumentEndNumber = null;
        private string _sDocumentStartDate = null;
        private string _sDocumentEndDate = null;
        private string _sTxnKey = null;
        private string _sTxnType = null;
        private string _sTxnId = null;
        private string _sTxnDate = null;
        private string _sExportData = null;

        private string _sConfiguration = null;
        private bool _bExpPOtoInv = false;
        private bool _bNextDocNumEmpty = false;
        private bool _bNextDocNumPrefixFlag = false;
        private string _sNextDocNumPrefix = null;

        /// <summary>
        /// Held as a double rather than an integer type, so any arithmetic on it follows
        /// floating-point rules.
        /// </summary>
        private double _dNextDocumentNumber = 0;

        private bool _bPriceVerification = false;
        private bool _bPriceVerificationOverride = false;
        //1 = Customer, 2 = Level 1...
        private int _iPriceLevel = 0;
        private List<string> _ItemIDs = null;
        private List<double> _ItemPrices = null;
        private int _iCurrentLevel = -1; // only used for nested item records

        /// <summary>
        /// Static, so one value is shared by every BSPPeachtree instance in the process, unlike the
        /// other per-instance fields here.
        /// </summary>
        private static string _sItemID;

        /// <summary>
        /// Both warning lists start empty when the object is created.
        /// </summary>
        private List<string> _Warnings = new List<string>();

        private List<string> _ShipmentWarnings = new List<string>();


        /// <summary>
        /// ExportTransactions stores a caught exception's message here, and GetPartnerList stores a
        /// failed Export call's message here instead of throwing, so a response is still built in
        /// both cases.
        /// </summary>
        private string _sError = "";

        /// <summary>
        /// Class name passed to LogMethodStarted and LogMethodEnded so log entries identify this
        /// plugin.
        /// </summary>
        private const string _sCLASS_NAME = "Obdalia.Int.Platform.BSPPeachtree.BSPPeachtree";

        /// <summary>
        /// Format strings for Connect's trace log: the assembly version, and a method name followed
        /// by the raw request XML.
        /// </summary>
        private const string INTEGRATION_VERSION = "Peachtree Integration version: {0}";
        private const string REQUEST_STRING = "{0} xmlRequest : {1}";
        /// <summary>
        /// Company name and password passed to Login.GetApplication in Connect to obtain the
        /// application handle.
        /// </summary>
        private const string TC_SDK_COMPANY = "YOUR_SDK_COMPANY_NAME";
        private const string TC_SDK_PASSWORD = "YOUR_SDK_PASSWORD";
        /// <summary>
        /// Element and attribute names used to build the framework response XML.
        /// </summary>
        private const string FRAMEWORK_RESPONSE_NODE = "TcBspFrameworkResponse";
        private const string RESPONSE_DATA_NODE = "ResponseData";

        private const string RESPONSE_DATA_MODE_ATTRIBUTE = "Mode";
        private const string STATUSCODE_ATTRIBUTE = "StatusCode";
        private const string STATUSSEVERITY_ATTRIBUTE = "StatusSeverity";
        private const string STATUSMESSAGE_ATTRIBUTE = "StatusMessage";

        /*** Framework Integration Key ***/

        private const string FRAMEWORK_PARAM_COMPANYPATH = "COMPANYPATH";
        private const string FRAMEWORK_PARAM_ITEMCLASS = "ITEMCLASS";
        private const string FRAMEWORK_PARAM_ID_RANGE_FROMNAME = "ID.RANGEFROM";
        private const string FRAMEWORK_PARAM_ID_RANGE_TONAME = "ID.RANGETO";
        private const string FRAMEWORK_PARAM_NAME_RANGE_FROMNAME = "NAME.RANGEFROM";
        private const string FRAMEWORK_PARAM_NAME_RANGE_TONAME = "NAME.RANGETO";
        private const string FRAMEWORK_PARAM_TYPE_RANGE_FROMNAME = "TYPE.RANGEFROM";
        private const string FRAMEWORK_PARAM_TYPE_RANGE_TONAME = "TYPE.RANGETO";
        private const string FRAMEWORK_PARAM_PARTNERTYPE = "PARTNERTYPE";
        private const string FRAMEWORK_PARAM_STATUS = "STATUS";
        private const string FRAMEWORK_PARAM_DOCUMENT_TYPE = "DOCUMENTTYPE";
        private const string FRAMEWORK_PARAM_DOCUMENT_STARTNUMBER = "DOCUMENTNUMBER.RANGEFROM";
        private const string FRAMEWORK_PARAM_DOCUMENT_ENDNUMBER = "DOCUMENTNUMBER.RANGETO";
        private const string FRAMEWORK_PARAM_DOCUMENT_STARTDATE = "DOCUMENTDATE.STARTDATE";
        private const string FRAMEWORK_PARAM_DOCUMENT_ENDDATE = "DOCUMENTDATE.ENDDATE";
        private const string FRAMEWORK_PARAM_TRANSACTIONKEY = "TRANSACTIONKEY";
        private const string FRAMEWORK_PARAM_EXPORTDATA = "EXPORTDATA";
        private const string FRAMEWORK_PARAM_CONFIGURATION = "CONFIGURATION";

        private const string FRAMEWORK_PARAM_EXP_PO_TO_INV = "EXPPOTOINV";

        private const string FRAMEWORK_PARAM_NEXT_DOC_NUM_EMPTY = "NEXTNUM.NEXTDOCNUMEMPTY";
        private const string FRAMEWORK_PARAM_NEXT_DOC_NUM_PREFIX_FLAG = "NEXTNUM.NEXTDOCNUMPREFIXFLAG";
        private const string FRAMEWORK_PARAM_NEXT_DOC_NUM_PREFIX = "NEXTNUM.NEXTDOCNUMPREFIX";
        private const string FRAMEWORK_PARAM_NEXT_DOC_NUM = "NEXTNUM.NEXTDOCUMENTNUMBER";

        private const string FRAMEWORK_PARAM_PRICE_VER = "PRICEVERIFICATIONPT";
        private const string FRAMEWORK_PARAM_PRICE_VER_HF = "PRICEVERIFICATIONPT.PRICEVERIFICATION";
        private const string FRAMEWORK_PARAM_PRICE_VER_OVERRIDE = "PRICEVERIFICATIONPT.PRICEVEROVERRIDE";
        private const string FRAMEWORK_PARAM_PRICE_LEVEL = "PRICEVERIFICATIONPT.PRICELEVEL";

        private const string XML_FRAMEWORK_STATUS_SEVERITY_INFORMATION = "Info";
        private const string XML_FRAMEWORK_STATUS_SEVERITY_WARNING = "Warning";
        private const string XML_FRAMEWORK_STATUS_SEVERITY_ERROR = "Error";

        private const string FRAMEWORK_PARAM_ALLOW_OVER_SHIPMENT = "ALLOWOVERSHIPMENT";
        private const string FRAMEWORK_PARAM_AUTOFULFILL_NONINVENTORYITEMS = "AUTOFULFILLNONINVENTORYITEMS";

        private const string FRAMEWORK_PARAM_NEXT_IN_NUM_EMPTY = "NEXTINNUM.NEXTDOCNUMEMPTY";
        private const string FRAMEWORK_PARAM_NEXT_IN_NUM_PREFIX_FLAG = "NEXTINNUM.NEXTDOCNUMPREFIXFLAG";
        private const string FRAMEWORK_PARAM_NEXT_IN_NUM_PREFIX = "NEXTINNUM.NEXTDOCNUMPREFIX";
        private const string FRAMEWORK_PARAM_NEXT_IN_NUM = "NEXTINNUM.NEXTDOCUMENTNUMBER";

        private const string FRAMEWORK_PARAM_INVENTORY_TYPE = "INVENTORYTYPE";

        //----start of Peachtree Response xml file-----------------
        private const string XML_ELEMENT_TRANSACTION = "Transaction";
        private const string XML_ELEMENT_TRANSACTIONTYPE = "TransactionType";
        private const string XML_ELEMENT_TRANSACTIONDATE = "TransactionDate";
        private const string XML_ELEMENT_TRANSACTIONAMOUNT = "TransactionAmount";
        private const string XML_ELEMENT_CUSTOMERNAME = "CustomerName";

        //Valid values for Framework Integration Keys 

        private const string ALL = "ALL";

        /// <summary>
        /// GetPartnerList compares _sPartnerType with PARTNERTYPE_CUSTOMER using ordinal,
        /// case-sensitive equality, so any other value, including VENDOR, null or "customer" in
        /// lower case, selects the vendor list.
        /// </summary>
        private const string PARTNERTYPE_CUSTOMER = "CUSTOMER";
        private const string PARTNERTYPE_VENDOR = "VENDOR";

        private const string STATUS_ACTIVE = "ACTIVE";
        private const string STATUS_INACTIVE = "INACTIVE";

        /// <summary>
        /// GetTransactionList tests _sDocumentType against these with exact, case-sensitive
        /// equality; the sales-order constant holds the text WAREHOUSESHIPPINGORDER, so that is
        /// what a request must carry to reach WriteSalesOrder.
        /// </summary>
        private const string DOCUMENTTYPE_INVOICE = "INVOICE";
        private const string DOCUMENTTYPE_PURCHASEORDER = "PURCHASEORDER";
        private const string DOCUMENTTYPE_SALESORDER = "WAREHOUSESHIPPINGORDER";
        /// <summary>
        /// ImportTransactions compares an upper-cased _sInventoryType with CATALOG, so "catalog" or
        /// "Catalog" also match.
        /// </summary>
        private const string DOCUMENTTYPE_CATALOG = "CATALOG";

        private const string DOCKEY_INVOICE = "IN";
        private const string DOCKEY_PO = "PO";
        private const string DOCKEY_SO = "SO";

        /// <summary>
        /// Display names such as "Invoice" are passed to GetTxnListXml when building the
        /// transaction list.
        /// </summary>
        private const string DOCUMENTTYPE_INVOICE_DISPLAY = "Invoice";
        private const string DOCUMENTTYPE_PURCHASEORDER_DISPLAY = "Purchase Order";
        private const string DOCUMENTTYPE_SALESORDER_DISPLAY = "Sales Order";

        private const string DOCUMENTTYPE_WAREHOUSE_SHIPPING_ORDER_DISPLAY = "Warehouse Shipping Order";
        private const string DOCUMENTTYPE_WAREHOUSE_SHIPPING_ADVICE_DISPLAY = "Warehouse Shipping Advice";
        private const string DOCUMENTTYPE_945_SOI_DISPLAY = "Warehouse Shipping Advice SOI";
        private const string DOCUMENTTYPE_945_SOIP_DISPLAY = "Warehouse Shipping Advice SOIP";
        private const string DOCUMENTTYPE_945_SOPI_DISPLAY = "Warehouse Shipping Advice SOPI";
        private const string DOCUMENTTYPE_945_SOITP_DISPLAY = "Warehouse Shipping Advice SOITP";
        private const string DOCUMENTTYPE_945_SOTPI_DISPLAY = "Warehouse Shipping Advice SOTPI";

        private const string DOCUMENTTYPE_SALESINVOICE_DISPLAY = "Sales Invoice";
        // 810 Export Related
        private const string PT_XML_SALES_ORDERS = "PAW_SalesOrders";
        private const string PT_XML_SALES_ORDER = "PAW_SalesOrder";
        private const string PT_XML_PURCHASE_ORDERS = "PAW_PurchaseOrders";	// 830 Export
        private const string PT_XML_PURCHASE_ORDER = "PAW_PurchaseOrder";	// 830 Export
        private const string PT_XML_INVOICES = "PAW_Invoices";
        private const string PT_XML_INVOICE = "PAW_Invoice";
        private const string PT_XML_SO_LINES = "SOLines";
        private const string PT_XML_SO_LINE = "SOLine";
        // 830 Export
        private const string PT_XML_PO_LINES = "POLines";
        private const string PT_XML_PO_LINE = "POLine";
        // 830 Export
        private const string PT_XML_INV_LINES = "SalesLines";
        private const string PT_XML_INV_LINE = "SalesLine";
        private const string PT_XML_SO_NUM = "Sales_Order_Number";
        private const string PT_XML_INV_NUM = "Invoice_Number";
        private const string PT_XML_UNIT_PRICE = "Unit_Price";
        private const string PT_XML_QUANTITY = "Quantity";
        private const string PT_XML_ITEM_ID = "Item_ID";
        private const string PT_XML_AMOUNT = "Amount";
        private const string PT_XML_ITEMS = "PAW_Items";		// 846 Export for inventory
        private const string PT_XML_ID = "ID";					// 846 Export for inventory
        private const string PT_XML_SALES_PRICES = "Sales_Prices";
        // 846 Export for inventory
        private const string PT_XML_SALES_PRICE_INFO = "Sales_Price_Info";
        // 846 Export for inventory
        private const string PT_XML_SALES_PRICE = "Sales_Price";
        // 846 Export for inventory
        private const string PT_XML_SHIP_TO = "ShipToAddress";
        private const string PT_XML_DESC = "Description";
        private const string PT_XML_SO_DESC = "SO_Description";
        private const string PT_XML_DIST_NUM = "DistributionNumber";
        // 830
        private const string PT_XML_DIST_NUM_INV = "SalesOrderDistributionNumber";   // 810
        private const string PT_XML_CUSTOMER_ID = "Customer_ID";
        private const string PT_XML_ACCOUNT_RECE_AMOUNT = "Accounts_Receivable_Amount";
        private const string PT_XML_ORDER = "Order";							// Link to Order for 945 in Invoice XML
        private const string PT_XML_SHIPMENT = "Shipment";						// 945 Export
        private const string PT_XML_ITEM = "Item";								// 945 Export
        private const string PT_XML_PACK = "Pack";								// 945 Export
        private const string PT_XML_TARE = "Tare";								// 945 Export
        private const string PT_XML_APPLY_INV = "Apply_To_Sales_Order";			// SOI
        private const string PT_XML_APPLY_SO_NUM_INV = "SalesOrderNumber";      // SOI

        private const string PT_XML_ITEM_TAX_TYPES = "PAW_Item_Tax_Types";
        private const string PT_XML_ITEM_TAX_TYPE = "PAW_Item_Tax_Type";
        private const string PT_XML_ITEM_TAX_NUMBER = "Number";
        private const string PT_XML_ITEM_ISTAXABLE = "IsTaxable";

        private const string PT_XML_NUM_OF_DIST = "Number_of_Distributions";
        // 830
        private const string PT_XML_SERIAL_NUM = "Serial_Number";
        // 832
        private const string PT_XML_FREIGHT_AMOUNT = "Freight_Amount";
        private const string PT_XML_FREIGHT = "Freight Amount";
        private const string PT_XML_TAX_TYPE = "Tax_Type";
        private const string PT_XML_GUID = "GUID";
        private const string PT_XML_DATE = "Date";
        private const string PT_XML_ZIP_CODE = "ZipCode";
        private const string PT_XML_ZIP = "Zip";
        private const string PT_XML_UM_STOCKING_UNITS = "UM_Stocking_Units";
        private const string PT_XML_SALES_UM_STOCKING_UNITS = "Sales_UM_Num_Stocking_Units";
        private const string PT_XML_UOM = "UM_ID";
        private const string PT_XML_STOCKING_UOM = "Stocking_UM";
        private const string PT_XML_GL_ACCOUNT = "GL_Account";
        private const string PT_XML_GL_SALES_ACCOUNT = "GL_Sales_Account";

        /// <summary>
        /// Message templates; the {0} and {1} slots are filled with string.Format.
        /// </summary>
        private const string MSG_OVERSHIP = "Warning: Sales Order {0} has shipped more quantity than what was ordered.";
        private const string MSG_PARTIALSHIP = "Warning: A partial invoice was created for SalesOrder {0}.";
        private const string MSG_LOG_FRAMEWORK_REQUEST = "Framework Request Xml: {0}";
        private const string MSG_LOG_FRAMEWORK_RESPONSE = "Framework Response Xml: {0}";
        /// <summary>
        /// Connect fills both slots with paths that are already upper-cased and stripped of
        /// trailing backslashes, so the message shows the normalized forms.
        /// </summary>
        private const string MSG_INVALID_COMPANY = "Error: The current opened Peachtree company ({0}) is not the same company selected ({1})";
        private const string MSG_ERROR_CONNECTING = "Unable to connect.  Please open a company in Peachtree.";
        private const string MSG_PRICE_DIFFERENCE = "Price Difference for Item: {0} PO price: {1} Peachtree price: {2}";
        private const string MSG_PRICE_NOT_FOUND = "Price not found for Item: {0}";
        private const string MSG_ERROR_EXPORTING = "Error exporting transaction to Peachtree";
        /// <summary>
        /// Prefixed to the message of every exception Connect rethrows, e.g. "Error connecting to
        /// Peachtree: Unable to connect.  Please open a company in Peachtree."
        /// </summary>
        private const string MSG_ERROR_PT = "Error connecting to Peachtree: ";
        private const string MSG_ERROR_ADDR_LIST = "Address List can not be exported from Peachtree";

        /// <summary>
        /// Declared with no access modifier, so it is private like the fields around it.
        /// </summary>
        string sFreightAmount = "";

        private string _partnerId;

        /// <summary>
        /// The same separator is kept as a string and as a char, for APIs that take either form.
        /// </summary>
        private const string STR_SEPARATOR = ";";
        private const char CHAR_SEPARATOR = ';';

        private const int OVERDUE_DAYS = -180;

        private ConfigSettings _oConfigSettings = new ConfigSettings();

        #region Import/GetTransactionList Variables

        // 846 Import
        private const string INVENTORY_PAW_ITEMS = "PAW_Items";
        private const string INVENTORY_TXN_NAME = "InventoryReport";
        private const string INVENTORY_DESCENDANT_TYPE = "descendant::Type";
        private const string INVENTORY_ITEM_TYPE_DONT_EXIST = "Error: Item Type '{0}' does not exist in Sage 50.";

        private const string INVENTORY_CUSTOM_FIELDS = "CustomFields";
        private const string INVENTORY_DESCRIPTION = "Description";
        private const string INVENTORY_SUBSTITUTION = "Substitution";
        private const string INVENTORY_SPECILAL_NOTE = "SpecialNote";
        private const string INVENTORY_SPRCILA_ORDER = "SpecialOrder";
        private const string INVENTORY_QUANTITY_AVALIABLE = "QuantityAvailable";
        private const string INVENTORY_QUANTITY_ON_PO = "QuantityOnPO";
        private const string INVENTORY_QUANTITY_ON_HAND = "QuantityOnHand";
        private const string INVENTORY_QUANTITY_ON_SO = "QuantityOnSO";
        private const string INVENTORY_VALUE = "Value";
        private const string INVENTORY_ALL = "All";
        private const string INVENTORY_ALL_CLASS_IDS = "All Class IDs";
        private const string INVENTORY_SALES_PRICES = "Sales_Prices";
        private const string INVENTORY_SALES_PRICE = "Sales_Price";
        private const string INVENTORY_ITEM_TYPES = "ITEMTYPES";
        private const string INVENTORY_CLASS_ID = "CLASSID";
        private const string INVENTORY_LOCATION_ID = "LOCATIONID";
        private const string INVENTORY_ACTIVE_OR_INACTIVE = "ACTIVEORINACTIVE";

        private const string ENABLE_CUSTOMER_CREATIONONEXPORT = "ENABLECUSTOMERCREATIONONEXPORT";
        private const string CUSTOMER_VERIFICATION_ONEXPORT = "CUSTOMERVERIFICATIONONEXPORT";

        private const string INVENTORY_DESCENDANT_LOCATION = "descendant::Location";
        private const string INVENTORY_LOCATION_ID_DONT_EXIST = "Error: Location '{0}' does not exist in Sage 50.";

        private const string INVENTORY_IS_INACTIVE = "isInactive";
        private const string INVENTORY_ITEM_ACTIVE = "Active";
        private const string INVENTORY_ITEM_INACTIVE = "Inactive";
        private const string INVENORY_FALSE = "FALSE";
        private const string INVENTORY_TRUE = "TRUE";

        private const string INVENTORY_CLASS = "Class";

        private const string INVENTORY_STOCK_ITEM = "Stock item";
        private const string INVENTORY_MASTER_STOCK_ITEM = "Master Stock item";
        private const string INVENTORY_NON_STOCK_ITEM = "Non-stock item";
        private const string INVENTORY_DESCRIPTION_ONLY = "Description only";
        private const string INVENTORY_SERVICE = "Service";
        private const string INVENTORY_LABOR = "Labor";
        private const string INVENTORY_ASSEMBLY = "Assembly";
        private const string INVENTORY_ACTIVE_ITEM = "Activity item";
        private const string INVENTORY_CHARGE_ITEM = "Charge item";
        private const string INVENTORY_SUB_STOCK_ITEM = "Substock item";
        private const string INVENTORY_SERIAL_ASSEMBLY = "Serialized Assembly";
        private const string INVENTOR_SERIAL_STOCK_ITEM = "Serialized Stock item";

        private const string INVENTORY_LOCATION = "Location";

        private const string INVENTORY_TYPE = "Type";
        private const string INVENTORY_PRICE_LEVEL_1 = "PriceLevel1";

        private const string INVENTORY_COSTING_METHOD = "Costing_Method";
        private const string INVENTORY_COSTING_METHOD_FIFO = "FIFO";
        private const string INVENTORY_COSTING_METHOD_LIFO = "LIFO";
        private const string INVENTORY_COSTING_METHOD_AVERAGE = "Average";
        private const string INVENTORY_COSTING_METHOD_SPECIFIC_UNIT = "Specific Unit";

        private const string INVENTORY_IS_ACTIVE = "isInactive";

        private const string INVENTORY_COMMISSION = "Subject_to_Commission";

        private const string INVENTORY_TRANCTIONS = "Transactions";
        private const string INVENTORY_TRANSACTION_TYPE = "TransactionType";
        private const string INVENTORY_TRANSACTION_KEY = "TransactionKey";
        private const string INVENTORY_TRANSACTION_ID = "TransactionID";
        private const string INVENTORY_TRANSACTION_DATE = "TransactionDate";
        private const string INVENTORY_TRANSACTION_AMOUNT = "TransactionAmount";
        private const string INVENTORY_CUSTOMER_NAME = "CustomerName";
        private const string INVENTORY_TRANSACTION_TYPE_VALUE = "Inventory Report";
        private const string INVENTORY_STATUS = "status";
        private const string INVENTORY_TRANSACTION_SUCCESSFUL = "Transaction Successful";
        private const string INVENTORY_COMMISSION_YES = "Yes";
        private const string INVENTORY_COMMISSION_No = "No";

        private const string INVENTORY_COMPONENT_Components = "Components";
        private const string INVENTORY_COMPONENT_DESCRIPTION = "ComponentDescription";
        private const string INVENTORY_COMPONENT_ID = "Component_ID";
        private const string INVENTORY_DESCRIPTION_1 = "Description";
        private const string INVENTORY_ITEM_ID = "ID";

        private const string INVENTORY_NUM_OF_COMPONENT = "Number_of_Components";

        private string _sInventoryType = null;

        private DateTime[] _dtDueDate;
        private string[] _sTxnNo;
        private string[] _sPartnerName;
        private decimal[] _dTransactionAmount;
        private string[] _sPartnerID;
        private int[] _iPostOrder;
        private decimal[] _dAppliedPaymentsAmount;
        private DateTime[] _dtTransactionDate;
        private bool[] _bIsBegBal;
        private bool[] _bIsPrePay;
        private string[] _ItemClassID;
        private string[] _LocationID;
        private bool _bSumQtyAcrossLocation;
        private string[] _ItemTypes;
        private string _activeOrInactive;
        private string[] _ItemPriceLevel;
        private bool _bEnableCustomerCreationCompany;
        private string _sCustomerCriteriaCompany;

        #region 855 Variables
        private bool _bExpWarehouse = false;
        private bool _bOverShip = false;
        private bool _bPartialShip = false;
        private string _sWarehouseShippingType = null;
        private bool _bNextInNumEmpty = false;
        private bool _bNextInNumPrefixFlag = false;
        private string _sNextInNumPrefix = null;
        private double _dNextInvoiceNumber = 0;
        private double _dRollBackInvoiceNumber = 0;
        private bool _bAllowOverShip = false;
        private bool _bAutoFulfillNonInventoryItems = false;
        private string _sAdditionSalesTax = null;

        private Dictionary<string, List<string>> _duplicateItems;
        private Dictionary<string, double> dAdditionalItem = null;
        private Dictionary<string, double> dAdditionalItemAmount = null;
        #endregion

        #region GetTransactions
        /// <summary>
        /// Index i of PODistNum, QtyRemaining and QtyShipped all describe the same line, so the
        /// three arrays must be sized and filled together.
        /// </summary>
        private int[] PODistNum;
        // indexes need to match PODistNum above
        private double[] QtyRemaining;
        // indexes need to match PODistNum above
        private double[] QtyShipped;	// indexes need to match PODistNum above
        #endregion

        #endregion
        #endregion

        #region BSP Interface methods

        /// <summary>
        /// Does nothing; _oApplication and _oLogin stay referenced until the next Connect replaces
        /// them.
        /// </summary>
        public override void Disconnect()
        {
            //Disconnect is not implemented
        }

        #region Connect
        /// <summary>
        /// Called to connect to Peachtree. Returns an unspecified XmlNode to be used in all requests to the BSP
        /// </summary>
        /// <param name="xmlRequest">Framework Request Xml</param>
        /// <returns></returns>
        public override XmlNode Connect(XmlNode xmlRequest)
        {
            // Any failure in the steps below, including a company mismatch, is caught and rethrown
            // as a plain Exception whose message starts with MSG_ERROR_PT, so callers see neither
            // the original exception type nor its stack.
            try
            {
                LogTrace(string.Format(REQUEST_STRING, "Connect()", xmlRequest.OuterXml));

                // Reads the version of the executing assembly and logs it, before the file IO
                // permission is asserted.
                string version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                LogTrace(string.Format(INTEGRATION_VERSION, version));
                (new FileIOPermission(PermissionState.Unrestricted)).Assert();

                _sCompanyPath = "";
                //Obtain the login object
                _oLogin = new PeachtreeAccounting.Login();
                // The handle is taken before the company check, so _oApplication is set even when
                // Connect then throws because no company is open.
                _oApplication = _oLogin.GetApplication(TC_SDK_COMPANY, TC_SDK_PASSWORD);

                // When no company is open, ReadRequestParams never runs and the caller gets "Error
                // connecting to Peachtree: Unable to connect.  Please open a company in
                // Peachtree."
                if (_oApplication.CompanyIsOpen)
                {

                    // Reads the request only after a company is known to be open; the company path
                    // compared below comes from this call.
                    ReadRequestParams(xmlRequest);

                    // The open company's path goes through Path.GetFullPath, is upper-cased and
                    // loses every trailing backslash, e.g. "c:\data\acme\\" becomes
                    // "C:\DATA\ACME".
                    string CurrenOpenCompanyPath = System.IO.Path.GetFullPath(_oApplication.CompanyPath).ToUpper();
                    while (CurrenOpenCompanyPath.EndsWith("\\"))
                        CurrenOpenCompanyPath = CurrenOpenCompanyPath.Substring(0, CurrenOpenCompanyPath.Length - 1);
                    // The requested path is only upper-cased and trimmed, not passed through
                    // GetFullPath, so it matches only when it is already written as an absolute
                    // path in the same form, e.g. "C:\Data\Acme\" becomes "C:\DATA\ACME" and
                    // matches.
                    string TheCompanyPath = _sCompanyPath.ToUpper();
                    while (TheCompanyPath.EndsWith("\\"))
                        TheCompanyPath = TheCompanyPath.Substring(0, TheCompanyPath.Length - 1);

                    // Both sides are upper-cased, so this ordinal comparison ignores letter case;
                    // any other difference, such as a relative path or forward slashes, throws
                    // MSG_INVALID_COMPANY.
                    if (CurrenOpenCompanyPath != TheCompanyPath)
                        throw new Exception(string.Format(MSG_INVALID_COMPANY, CurrenOpenCompanyPath, TheCompanyPath));
                }
                else
                {
                    throw new Exception(MSG_ERROR_CONNECTING);
                }

                LogTrace("Connect() end");

                // On success this always returns null; the result of the connection is held in
                // _oApplication.
                return null;
            }
            catch (Exception e)
            {
                CodeAccessPermission.RevertAssert();
                // Wraps the caught exception's message only; the finally block below still runs
                // afterwards.
                throw new Exception(MSG_ERROR_PT + e.Message);
            }
            finally
            {
                CodeAccessPermission.RevertAssert();
            }
        }
        #endregion

        #region ExportTransactions
        /// <summary>
        /// Called to export transactions to Peachtree. Returns an XmlNode containing the results of the transactions attempt.
        /// </summary>
        ///
        /// <param name="xmlRequest">Framework Request Xml</param>
        /// <returns></returns>
        public override XmlNode ExportTransactions(XmlNode xmlRequest)
        {
            // Logging runs outside the try, so a null request throws NullReferenceException
            // straight to the caller instead of being turned into a framework response.
            LogTrace(string.Format(REQUEST_STRING, "ExportTransactions()", xmlRequest.OuterXml));
            try
            {
                (new FileIOPermission(PermissionState.Unrestricted)).Assert();
                // The steps run in a fixed order: SetupExportVars, then ReadRequestParams with
                // this request, then DoExportTxns, which acts on the fields those two leave
                // behind.
                SetupExportVars();
                ReadRequestParams(xmlRequest);
                DoExportTxns();
                // The XmlNode returned by ReBuildConfig is the response payload; the second
                // argument is true here and false in the import and transaction-list paths.
                return WriteFrameworkResponseXml(ReBuildConfig(), true);
            }
            catch (Exception e)
            {
                // Failures are not rethrown: the message goes to _sError, ReBuildConfig still runs
                // but its result is discarded, and a response with a null payload is returned.
                _sError = e.Message;
                ReBuildConfig();
                return WriteFrameworkResponseXml(null, true);
            }
            finally
            {
                CodeAccessPermission.RevertAssert();
            }
        }
        #endregion

        #region ImportTransactions
        /// <summary>
        /// Called to import transactions from Peachtree. Returns an XmlNode contaning the results of the import
        /// </summary>
        /// <param name="xmlRequest">Framework Request Xml</param>
        /// <returns></returns>
        public override XmlNode ImportTransactions(XmlNode xmlRequest)
        {
            // The processing mode read from the request chooses the branch: anything other than
            // Shipment imports transactions through a temp file, and Shipment builds a catalog or
            // inventory report.
            String methodName = "ImportTransactions()";
            LogMethodStarted(_sCLASS_NAME, methodName);
            // Stored in ProcessingMode, which GetTransactionList also sets, so the value from the
            // latest request is what remains.
            ProcessingMode = GetProcessingMode(xmlRequest);

            if (ProcessingMode != ImportProcessingMode.Shipment)
            {

                try
                {
                    (new FileIOPermission(PermissionState.Unrestricted)).Assert();
                    // The file name is appended to GetHostedClientDataPath by plain concatenation,
                    // with no separator added. File.Delete does not throw when the file is
                    // missing, and deleting first keeps an earlier run's output from being read as
                    // this run's.
                    string PTImportTxnsTempFile = Utils.GetHostedClientDataPath() + "PT-importtxns.xml";
                    File.Delete(PTImportTxnsTempFile);

                    //Sets up the class variables for further use
                    SetupImportVars();
                    ReadRequestParams(xmlRequest);
                    // GetPTTxn writes the transactions to the temp file, and WriteTxnImportXml
                    // reads that same path to build the payload, so both calls have to use this
                    // one path.
                    GetPTTxn(PTImportTxnsTempFile);

                    //Write the response to return to Framework
                    return WriteFrameworkResponseXml(WriteTxnImportXml(PTImportTxnsTempFile, null), false);
                }
                catch (Exception exce)
                {
                    // Rethrowing with throw exce restarts the exception's stack trace at this
                    // line; only the finally block adds anything to the failure path.
                    throw exce;
                }
                finally
                {
                    CodeAccessPermission.RevertAssert();
                }
            }
            else
            {
                // The Shipment branch runs without the file IO permission assert and without a try
                // block, so exceptions from the handlers reach the caller as they are.
                ReadRequestParams(xmlRequest);
                // ToUpper throws NullReferenceException if _sInventoryType is still null after
                // ReadRequestParams; a value other than CATALOG, in any letter case, goes to
                // DoInventoryReport.
                if (_sInventoryType.ToUpper() == DOCUMENTTYPE_CATALOG)
                {
                    // The method's end is logged before the catalog or inventory handler runs, and
                    // the non-Shipment branch logs no end at all.
                    LogMethodEnded(_sCLASS_NAME, methodName);
                    return DoCatalog(xmlRequest);
                }
                else
                {
                    LogMethodEnded(_sCLASS_NAME, methodName);
                    return DoInventoryReport(xmlRequest);
                }
            }
        }
        #endregion

        #region GetParameterValues
        /// <summary>
        /// Gets the available values that can be passed to Framework Integration keys
        /// </summary>
        /// <param name="xmlRequest">Framework Request Xml</param>
        /// <returns></returns>
        public override XmlNode GetParameterValues(XmlNode xmlRequest)
        {
            try
            {
                // Always returns null without reading the request, so the catch below is never
                // reached by this body.
                return null;
            }
            catch (Exception e)
            {
                LogException(e);
                throw e;
            }

        }
        #endregion

        #region GetPartnerList
        /// <summary>
        /// called to obtain a list of partners from Peachtree
        /// returns an Xml response containing the list of partners
        /// </summary>
        /// <param name="xmlRequest">Framework Request Xml</param>
        /// <returns></returns>
        public override XmlNode GetPartnerList(XmlNode xmlRequest)
        {
            try
            {
                (new FileIOPermission(PermissionState.Unrestricted)).Assert();
                //File path of PT export file
                string PTExportFile = Utils.GetHostedClientDataPath() + "PT-Partners.xml";

                // Removes output from an earlier call; if Export below fails, no file is left at
                // this path when the response is written.
                File.Delete(PTExportFile);

                //Sets up the class variables
                SetupPartnerVars();

                // Reads the request after SetupPartnerVars, so _sPartnerType is taken from this
                // request when the exporter is chosen.
                ReadRequestParams(xmlRequest);
                //Peachtree PartnerList Exporter
                PeachtreeAccounting.Export oExport = null;
                // Exact, case-sensitive match: only CUSTOMER selects the customer list, and every
                // other value, null included, exports vendors.
                if (_sPartnerType == PARTNERTYPE_CUSTOMER)
                {
                    oExport = _oApplication.CreateExporter(PeachtreeAccounting.PeachwIEObj.peachwIEObjCustomerList);
                }
                else
                {
                    oExport = _oApplication.CreateExporter(PeachtreeAccounting.PeachwIEObj.peachwIEObjVendorList);
                }

                // Fields, filters and the output file are all set on the exporter before Export is
                // called, and the file is set to the same PTExportFile path that is passed to
                // WriteFrameworkResponseXml.
                SetupPartnerFields(oExport);
                SetupPartnerFilters(oExport);
                SetupExporterFile(oExport, PTExportFile);

                try
                {
                    // Failures here are kept in _sError rather than thrown, so the caller still
                    // gets a response built from PTExportFile.
                    oExport.Export();
                }
                catch (Exception e)
                {
                    _sError = e.Message;
                }

                // Only this overload takes a file path instead of an XmlNode payload and a flag.
                return WriteFrameworkResponseXml(PTExportFile);
            }
            catch (Exception e)
            {
                // Logs the failure and rethrows it with throw e, which restarts its stack trace
                // here; the finally block still reverts the permission assert.
                LogException(e);
                throw e;
            }
            finally
            {
                CodeAccessPermission.RevertAssert();
            }
        }
        #endregion

        #region GetTransactionList
        /// <summary>
        /// Gets a list of transactions in Peachtree.  Returns an Xml response containing the list of transactions.
        /// </summary>
        /// <param name="xmlRequest">Framework Request Xml</param>
        /// <returns></returns>
        public override XmlNode GetTransactionList(XmlNode xmlRequest)
        {
            String methodName = "GetTransactionList()";
            LogMethodStarted(_sCLASS_NAME, methodName);

            try
            {
                // Unlike ImportTransactions, the mode lookup sits inside the try, so its failures
                // are logged by LogException before being rethrown.
                ProcessingMode = GetProcessingMode(xmlRequest);
                if (ProcessingMode != ImportProcessingMode.Shipment)
                {
                    // SetupTxnListVars and ReadRequestParams run only outside Shipment mode; the
                    // Shipment path hands the raw request to WriteInventoryReport.
                    SetupTxnListVars();
                    ReadRequestParams(xmlRequest);

                    if (_sDocumentType == DOCUMENTTYPE_INVOICE)
                    {
                        // GetOverdueInvoices runs first, and GetTxnListXml then builds the list
                        // under the "Invoice" display name.
                        GetOverdueInvoices();
                        return WriteFrameworkResponseXml(GetTxnListXml(DOCUMENTTYPE_INVOICE_DISPLAY), false);

                    }
                    else if (_sDocumentType == DOCUMENTTYPE_SALESORDER)
                    {
                        // Reached only when the request's document type is exactly
                        // WAREHOUSESHIPPINGORDER, the value of DOCUMENTTYPE_SALESORDER.
                        return WriteSalesOrder(xmlRequest);
                    }
                }
                else
                {
                    return WriteInventoryReport(xmlRequest);
                }

                // Returned for any other document type, including null, so the caller gets no
                // response node and no error.
                return null;
            }
            catch (Exception e)
            {
                LogException(e);
                throw e;
            }
        }
        #endregion
    }

    #endregion
}
