/*
 * Turns a framework request into plugin state, uses that state to configure Peachtree exporters
 * and overdue-document queries, and wraps the results in a framework response document. The usual
 * sequence is: a Setup*Vars method resets the relevant fields to defaults, then ReadRequestParams
 * overwrites whichever of them the request supplies, then Setup*Filters and Setup*Fields configure
 * an Export object. After that, a GetPT* method or an overdue query produces data, and
 * WriteFrameworkResponseXml wraps it. Everything is passed through shared instance fields such as
 * _sTxnId, _sTxnType, the date and range strings, and the overdue result arrays. Failures are
 * collected in _sError and the warning lists, and these decide the status written in the response.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using PeachtreeAccounting;
using Obdalia.Int.Pub.Log;
using Obdalia.Int.Platform.BSPPlugin;

namespace Obdalia.Int.Platform.BSPPeachtree
{
	/// <summary>
	/// Business solution plugin for Peachtree.
	/// </summary>
	public partial class BSPPeachtree : BSPBasePlugin
	{
		/// <summary>
		/// Reads parameters from framework request.
		/// </summary>
		/// <param name="xmlRequest">Framework request document.</param>
		private void ReadRequestParams(XmlNode xmlRequest)
		{
			// The method name is kept in a local so the start and end log entries name the same
			// method.
			string sMethodName = "ReadRequestParams()";
			LogMethodStarted(_sCLASS_NAME, sMethodName);

			LogTrace(String.Format(MSG_LOG_FRAMEWORK_REQUEST, xmlRequest.OuterXml));

			// The "//" path matches the first Parameters element anywhere in the request, not only
			// a direct child. If there is none, every field keeps the value it had before, which
			// is usually the default from a Setup*Vars call.
			XmlNode paramsNode = xmlRequest.SelectSingleNode("//Parameters");
			if (paramsNode == null)
				return;

			foreach (XmlNode parameter in paramsNode.ChildNodes)
			{
				// A parameter without a Name attribute throws here. The name then has its spaces
				// removed and is upper-cased before it is matched against the constants, so
				// "Company Path" and "companypath" reach the same case. Names that match no case
				// are ignored.
				string sName = parameter.Attributes["Name"].Value;
				switch (sName.Replace(" ", string.Empty).ToUpper())
				{
					case (FRAMEWORK_PARAM_COMPANYPATH):
						_sCompanyPath = parameter.InnerText;
						break;

					case (FRAMEWORK_PARAM_ITEMCLASS):
						_sItemClass = parameter.InnerText;
						break;

					case (FRAMEWORK_PARAM_PARTNERTYPE):
						// Partner type is upper-cased so SetupPartnerFields and
						// SetupPartnerFilters can compare it against PARTNERTYPE_CUSTOMER
						// directly.
						_sPartnerType = parameter.InnerText.ToUpper();
						break;

					case (FRAMEWORK_PARAM_ID_RANGE_FROMNAME):
						_sIDRangeFromName = parameter.InnerText;
						break;

					case (FRAMEWORK_PARAM_ID_RANGE_TONAME):
						_sIDRangeToName = parameter.InnerText;
						break;

					case (FRAMEWORK_PARAM_NAME_RANGE_FROMNAME):
						_sNameRangeFromName = parameter.InnerText;
						break;

					case (FRAMEWORK_PARAM_NAME_RANGE_TONAME):
						_sNameRangeToName = parameter.InnerText;
						break;

					case (FRAMEWORK_PARAM_TYPE_RANGE_FROMNAME):
						_sTypeRangeFromName = parameter.InnerText;
						break;

					case (FRAMEWORK_PARAM_TYPE_RANGE_TONAME):
						_sTypeRangeToName = parameter.InnerText;
						break;

					case (FRAMEWORK_PARAM_DOCUMENT_TYPE):
						// Document type is normalized in the same way as parameter names, with
						// spaces removed and the text upper-cased.
						_sDocumentType = parameter.InnerText.Replace(" ", String.Empty).ToUpper();
						break;

					case (FRAMEWORK_PARAM_DOCUMENT_STARTDATE):
						_sDocumentStartDate = parameter.InnerText;
						break;

					case (FRAMEWORK_PARAM_DOCUMENT_ENDDATE):
						_sDocumentEndDate = parameter.InnerText;
						break;

					case (FRAMEWORK_PARAM_DOCUMENT_STARTNUMBER):
						_sDocumentStartNumber = parameter.InnerText;
						break;

					case (FRAMEWORK_PARAM_DOCUMENT_ENDNUMBER):
						_sDocumentEndNumber = parameter.InnerText;
						break;

					case (FRAMEWORK_PARAM_TRANSACTIONKEY):
						// The XmlNodeList indexer returns null when there is no Value element, so
						// a transaction-key parameter without a value leaves the key fields
						// unchanged.
						XmlNode keyNode = parameter.SelectNodes(".//Value")[0];
						if (keyNode != null)
						{
							// The key is split before it is stored. If it has fewer than three
							// ';'-separated parts, ParseTxnKey throws and _sTxnKey is not updated.
							ParseTxnKey(keyNode.InnerText, out _sTxnType, out _sTxnId, out _sTxnDate);
							_sTxnKey = keyNode.InnerText;
						}
						break;

					case (FRAMEWORK_PARAM_EXPORTDATA):
						// InnerXml is used here rather than InnerText, so the export data keeps
						// its child markup.
						_sExportData = parameter.InnerXml;
						break;

					case (FRAMEWORK_PARAM_CONFIGURATION):
						ReadConfigData(parameter);
						break;

					case (FRAMEWORK_PARAM_STATUS):
						_sStatus = parameter.InnerText;
						break;

					case (FRAMEWORK_PARAM_EXP_PO_TO_INV):
						// Boolean.TryParse writes false to its out argument when parsing fails, so
						// an unparsable value turns the flag off; it does not keep the previous
						// value. The other Boolean cases below follow the same rule.
						Boolean.TryParse(parameter.InnerText, out _bExpPOtoInv);
						break;

					case (FRAMEWORK_PARAM_ALLOW_OVER_SHIPMENT):
						Boolean.TryParse(parameter.InnerText, out _bAllowOverShip);
						break;

					case (FRAMEWORK_PARAM_AUTOFULFILL_NONINVENTORYITEMS):
						Boolean.TryParse(parameter.InnerText, out _bAutoFulfillNonInventoryItems);
						break;

					case (FRAMEWORK_PARAM_NEXT_IN_NUM_EMPTY):
						Boolean.TryParse(parameter.InnerText, out _bNextInNumEmpty);
						break;

					case (FRAMEWORK_PARAM_NEXT_IN_NUM_PREFIX_FLAG):
						Boolean.TryParse(parameter.InnerText, out _bNextInNumPrefixFlag);
						break;

					case (FRAMEWORK_PARAM_NEXT_IN_NUM_PREFIX):
						_sNextInNumPrefix = parameter.InnerText;
						break;

					case (FRAMEWORK_PARAM_NEXT_IN_NUM):
						// Double.TryParse writes 0 on failure, so invalid text resets the next
						// invoice number to 0. The same applies to the next document number below.
						Double.TryParse(parameter.InnerText, out _dNextInvoiceNumber);
						break;

					case (FRAMEWORK_PARAM_NEXT_DOC_NUM_EMPTY):
						Boolean.TryParse(parameter.InnerText, out _bNextDocNumEmpty);
						break;

					case (FRAMEWORK_PARAM_NEXT_DOC_NUM_PREFIX_FLAG):
						Boolean.TryParse(parameter.InnerText, out _bNextDocNumPrefixFlag);
						break;

					case (FRAMEWORK_PARAM_NEXT_DOC_NUM_PREFIX):
						_sNextDocNumPrefix = parameter.InnerText;
						break;

					case (FRAMEWORK_PARAM_NEXT_DOC_NUM):
						Double.TryParse(parameter.InnerText, out _dNextDocumentNumber);
						break;
					case (FRAMEWORK_PARAM_PRICE_VER):
						Boolean.TryParse(parameter.InnerText, out _bPriceVerification);
						break;
					case (FRAMEWORK_PARAM_PRICE_VER_HF):
						// Both price-verification parameters write the same field. When both are
						// present, the one later in document order decides the value.
						Boolean.TryParse(parameter.InnerText, out _bPriceVerification);
						break;
					case (FRAMEWORK_PARAM_PRICE_VER_OVERRIDE):
						Boolean.TryParse(parameter.InnerText, out _bPriceVerificationOverride);
						break;
					case (FRAMEWORK_PARAM_PRICE_LEVEL):
						// The value is tried first as a plain integer, then with the "Level "
						// prefix removed. For example, "2" gives 2 directly, and "Level 3" fails
						// the first parse but gives 3 on the second. If both parses fail, the
						// level is 0.
						if (!Int32.TryParse(parameter.InnerText, out _iPriceLevel))
						{
							Int32.TryParse(parameter.InnerText.Replace("Level ", string.Empty), out _iPriceLevel);
						}
						break;
						// End Price Level
					// Item Types
					case (INVENTORY_ITEM_TYPES):
						// Item types and location IDs are ';'-separated lists. Item class IDs
						// below use '|' instead. Empty text yields a one-element array holding an
						// empty string.
						_ItemTypes = parameter.InnerText.Split(new char[] { ';' });
						break;
					// End Item Types
					// Item Class
					case (INVENTORY_CLASS_ID):
						_ItemClassID = parameter.InnerText.Split(new char[] { '|' });
						break;
					// End Item Class
					// Location ID
					case (INVENTORY_LOCATION_ID):
						_LocationID = parameter.InnerText.Split(new char[] { ';' });
						break;
					// End Location ID
					// "ActiveOrInActive"
					case (INVENTORY_ACTIVE_OR_INACTIVE):
						_activeOrInactive = parameter.InnerText;
						break;
					// End "ActiveOrInActive"
					// Create Customer if it not exist
					case (ENABLE_CUSTOMER_CREATIONONEXPORT):
						Boolean.TryParse(parameter.InnerText, out _bEnableCustomerCreationCompany);
						break;
					case (CUSTOMER_VERIFICATION_ONEXPORT):
						_sCustomerCriteriaCompany = parameter.InnerText;
						break;
					case (FRAMEWORK_PARAM_INVENTORY_TYPE):
						_sInventoryType = parameter.InnerText;
						break;
				}
			}

			LogMethodEnded(_sCLASS_NAME, sMethodName);
		}

		/// <summary>
		/// Constructs framework response Xml.
		/// </summary>
		/// <param name="node">Node representing response data.</param>
		/// <returns>Full response node from file.</returns>
		private XmlNode WriteFrameworkResponseXml(XmlNode node, bool bExport)
		{
			// Builds the response in memory with this nesting: response root, then a data element
			// with mode "Xml" holding the raw node, then a ResponseStatus element with one main
			// Status plus one Status per warning.
			string sMethodName = "WriteFrameworkResponseXml()";
			LogMethodStarted(_sCLASS_NAME, sMethodName);

			MemoryStream oMemStream = new MemoryStream();
			XmlTextWriter writer = new XmlTextWriter(oMemStream, Encoding.UTF8);

			writer.WriteStartElement(FRAMEWORK_RESPONSE_NODE);
			writer.WriteStartElement(RESPONSE_DATA_NODE);
			writer.WriteAttributeString(RESPONSE_DATA_MODE_ATTRIBUTE, "Xml");
			if (node != null)
				writer.WriteRaw(node.OuterXml);
			writer.WriteEndElement();

			// The status code is "0" in both outcomes. Only the severity and message attributes
			// distinguish success from the error held in _sError.
			writer.WriteStartElement("ResponseStatus");
			writer.WriteStartElement("Status");
			writer.WriteAttributeString(STATUSCODE_ATTRIBUTE, "0");
			if (String.IsNullOrEmpty(_sError))
			{
				writer.WriteAttributeString(STATUSSEVERITY_ATTRIBUTE, XML_FRAMEWORK_STATUS_SEVERITY_INFORMATION);
				writer.WriteAttributeString(STATUSMESSAGE_ATTRIBUTE, "OK");
				// When an alternate document number has been set, it replaces _sTxnId as the
				// transaction id reported on success.
				if(!_bAltDocNumSet) 
				{
					writer.WriteAttributeString(INVENTORY_TRANSACTION_ID, _sTxnId);
				}
				else 
				{
					writer.WriteAttributeString(INVENTORY_TRANSACTION_ID, _sAltDocNum);
				}
				// The transaction type is only written for export responses. Priority goes to
				// PO-to-invoice export, then warehouse shipping, and otherwise sales order.
				if (bExport)
				{
					if (_bExpPOtoInv)
					{
						writer.WriteAttributeString("TransactionType", DOCUMENTTYPE_INVOICE_DISPLAY);
					}
					else if (_bExpWarehouse)
					{
						writer.WriteAttributeString("TransactionType", _sWarehouseShippingType);
					}
					else
					{
						writer.WriteAttributeString("TransactionType", DOCUMENTTYPE_SALESORDER_DISPLAY);
					}
				}
			}
			else
			{
				writer.WriteAttributeString(STATUSSEVERITY_ATTRIBUTE, XML_FRAMEWORK_STATUS_SEVERITY_ERROR);
				writer.WriteAttributeString(STATUSMESSAGE_ATTRIBUTE, _sError);
			}
			// Closes the main Status element. Warnings are then written as sibling Status elements
			// inside ResponseStatus, before the last two end elements close ResponseStatus and the
			// root.
			writer.WriteEndElement();
			AddWarnings(writer);
			AddShipmentWarnings(writer);
			writer.WriteEndElement();
			writer.WriteEndElement();
			// Flush pushes buffered output into the stream, and the position is rewound so
			// XmlDocument.Load reads from the start.
			writer.Flush();
			oMemStream.Position = 0;
			XmlDocument doc = new XmlDocument();
			doc.Load(oMemStream);

			LogTrace(String.Format(MSG_LOG_FRAMEWORK_RESPONSE, doc.DocumentElement.OuterXml));

			LogMethodEnded(_sCLASS_NAME, sMethodName);

			return doc.DocumentElement;
		}

		/// <summary>
		/// Returns xml data from file.
		/// </summary>
		/// <param name="sFile">_sFile path.</param>
		/// <returns>Xml data.</returns>
		private XmlNode GetXmlFromFile(string sFile)
		{
			// The file is decoded as Windows code page 1252 text and then parsed from that string.
			// Any encoding named in the file's XML declaration therefore plays no part in
			// decoding.
			string fileText = (File.ReadAllText(sFile, Encoding.GetEncoding(1252)));
			XmlDocument xDoc = new XmlDocument() { InnerXml = fileText };
			return xDoc.DocumentElement;
		}

		/// <summary>
		/// Constructs and returns framework response node from file.
		/// </summary>
		/// <param name="sFile">_sFile path.</param>
		/// <returns>Response node.</returns>
		private XmlNode WriteFrameworkResponseXml(string sFile)
		{
			// Used after a GetPT* export has written the file. It is always treated as a
			// non-export response, so no TransactionType attribute is added to the main status.
			return WriteFrameworkResponseXml(GetXmlFromFile(sFile), false);
		}

		/// <summary>
		/// Set exporter file parameters.
		/// </summary>
		/// <param name="Exporter">Peachtree exporter object.</param>
		/// <param name="sFile">_sFile path.</param>
		private void SetupExporterFile(Export Exporter, String sFile)
		{
			// The exporter overwrites an existing file without prompting. This lets the same path
			// be reused for each export and then read back by GetXmlFromFile.
			Exporter.SetFileExistsOption(peachwExpFileExistsOpt.peachwExpFileExistsOpt_OverwriteWithoutAsking);
			Exporter.SetFileType(PeachwIEFileType.peachwIEFileTypeXML);
			Exporter.SetFilename(sFile);
		}

		/// <summary>
		/// Adds fields to export data from file.
		/// </summary>
		/// <param name="Exporter">Peachtree exporter object.</param>
		/// <param name="field">Name of field.</param>
		private void AddToFieldList(Export Exporter, Int16 field)
		{
			Exporter.AddToExportFieldList(field);
		}

		/// <summary>
		/// Writes xml element.
		/// </summary>
		/// <param name="writer">XML Stream.</param>
		/// <param name="sName">Element name.</param>
		/// <param name="sValue">Element value.</param>
		private void WriteElement(XmlTextWriter writer, String sName, String sValue)
		{
			writer.WriteStartElement(sName);
			writer.WriteString(sValue);
			writer.WriteEndElement();
		}

		/// <summary>
		/// Adds warnings to XML.
		/// </summary>
		/// <param name="writer">Writer used to stream XML.</param>
		private void AddWarnings(XmlTextWriter writer)
		{
			// Each general warning becomes its own warning-severity Status with code "0", tagged
			// with the current _sTxnId.
			foreach (String warning in _Warnings)
			{
				writer.WriteStartElement("Status");
				writer.WriteAttributeString(STATUSCODE_ATTRIBUTE, "0");
				writer.WriteAttributeString(STATUSSEVERITY_ATTRIBUTE, XML_FRAMEWORK_STATUS_SEVERITY_WARNING);
				writer.WriteAttributeString(STATUSMESSAGE_ATTRIBUTE, warning);
				writer.WriteAttributeString(INVENTORY_TRANSACTION_ID, _sTxnId);
				writer.WriteEndElement();
			}
		}

		/// <summary>
		/// Same shape as AddWarnings, but each entry also carries the warehouse shipping type as
		/// its TransactionType.
		/// </summary>
		private void AddShipmentWarnings(XmlTextWriter writer)
		{
			foreach (String warning in _ShipmentWarnings)
			{
				writer.WriteStartElement("Status");
				writer.WriteAttributeString(STATUSCODE_ATTRIBUTE, "0");
				writer.WriteAttributeString(STATUSSEVERITY_ATTRIBUTE, XML_FRAMEWORK_STATUS_SEVERITY_WARNING);
				writer.WriteAttributeString("TransactionType", _sWarehouseShippingType);
				writer.WriteAttributeString(STATUSMESSAGE_ATTRIBUTE, warning);
				writer.WriteAttributeString(INVENTORY_TRANSACTION_ID, _sTxnId);
				writer.WriteEndElement();
			}
		}

		/// <summary>
		/// Builds a transaction key from its parts.
		/// </summary>
		/// <param name="sDocType">Document type.</param>
		/// <param name="sDocId">Document id.</param>
		/// <param name="sDocDate">Document date.</param>
		/// <returns>Transaction key.</returns>
		private string CreateTxnKey(string sDocType, string sDocId, string sDocDate)
		{
			// Joins the parts with ';'. For example, type T, id 1001 and date text d give
			// "T;1001;d". ParseTxnKey reverses this, which only works if no part itself contains
			// ';'.
			string[] parts = new string[3];
			parts[0] = sDocType;
			parts[1] = sDocId;
			parts[2] = sDocDate;
			return String.Join(";", parts);
		}

		/// <summary>
		/// Splits a transaction key into its parts.
		/// </summary>
		/// <param name="sKey">Transaction key.</param>
		/// <param name="sDocType">Document type.</param>
		/// <param name="sDocId">Document id.</param>
		/// <param name="sDocDate">Document date.</param>
		private void ParseTxnKey(string sKey, out string sDocType, out string sDocId, out string sDocDate)
		{
			// Parts beyond the third are ignored. Fewer than three parts throws
			// IndexOutOfRangeException on the missing index.
			string[] parts = sKey.Split(new char[] { ';' });
			sDocType = parts[0];
			sDocId = parts[1];
			sDocDate = parts[2];
		}

		/// <summary>
		/// Sets up variables pertaining to item export.
		/// </summary>
		/// <param name="xmlRequest">Framework request Xml.</param>
		private void SetupItemFilters(Export Exporter, XmlNode xmlRequest)
		{
			// The reset must come before reading the request. In the other order, the defaults
			// would overwrite the values the request supplied.
			SetupItemVars();
			ReadRequestParams(xmlRequest);

			// A range filter is added only when at least one bound is given; an empty bound is
			// passed on as-is. The non-short-circuit '|' evaluates both tests, which is harmless
			// here.
			if (!String.IsNullOrEmpty(_sIDRangeFromName) | !String.IsNullOrEmpty(_sIDRangeToName))
			{
				Exporter.SetFilterValue(0,
					PeachwIEFilterOperation.peachwIEFilterOperationRange, _sIDRangeFromName, _sIDRangeToName);
			}
			// The class filter is always applied, using ALL from SetupItemVars when the request
			// does not name a class.
			Exporter.SetFilterValue(3,
				PeachwIEFilterOperation.peachwIEFilterOperationEqualTo, _sItemClass, "");
		}

		private void SetupInventoryFilters(Export Exporter, XmlNode xmlRequest)
		{
			string sMethodName = "SetupInventoryFilters()";
			LogMethodStarted(_sCLASS_NAME, sMethodName);

			// Unlike SetupItemFilters, no reset happens first, so _activeOrInactive may still hold
			// a value from an earlier request when this one omits it.
			ReadRequestParams(xmlRequest);
			if (_activeOrInactive != INVENTORY_ALL)
			{
				// Only the active and inactive values add a filter, and the value itself is used
				// as the filter text. INVENTORY_ALL or any other value exports without a status
				// filter.
				switch (_activeOrInactive)
				{
					case INVENTORY_ITEM_ACTIVE:
						Exporter.SetFilterValue(2, PeachwIEFilterOperation.peachwIEFilterOperationEqualTo, _activeOrInactive, "");
						break;
					case INVENTORY_ITEM_INACTIVE:
						Exporter.SetFilterValue(2, PeachwIEFilterOperation.peachwIEFilterOperationEqualTo, _activeOrInactive, "");
						break;
				}
			}
			LogMethodEnded(_sCLASS_NAME, sMethodName);
		}


		/// <summary>
		/// Sets up variables pertaining to inventory quantity.
		/// </summary>
		private void SetupInventoryVars()
		{
			// Inventory responses use "0" as the key and id, which AddWarnings and the main status
			// then report as the transaction id.
			_sTxnKey = "0";
			_sTxnId = "0";
		}

		/// <summary>
		/// Sets up variables pertaining to item export.
		/// </summary>
		private void SetupItemVars()
		{
			_sItemClass = ALL;
			_sIDRangeFromName = "";
			_sIDRangeToName = "";
			_sError = "";
		}

		/// <summary>
		/// Sets up exporter fields to export partner records.
		/// </summary>
		private void SetupPartnerFields(Export Exporter)
		{
			// Customers and every other partner type are given the same sort field and the same
			// two export fields.
			if (_sPartnerType == PARTNERTYPE_CUSTOMER)
			{
				Exporter.SetSortField(0);
				Exporter.ClearExportFieldList();
				AddToFieldList(Exporter, 0);
				AddToFieldList(Exporter, 1);
			}
			else
			{
				Exporter.SetSortField(0);
				Exporter.ClearExportFieldList();
				AddToFieldList(Exporter, 0);
				AddToFieldList(Exporter, 1);
			}
		}

		/// <summary>
		/// Sets up variables pertaining to partner export.
		/// </summary>
		private void SetupPartnerVars()
		{
			// Defaults to customer with status ALL, so a request that names no partner type
			// exports customers without status filtering.
			_sPartnerType = PARTNERTYPE_CUSTOMER;
			_sStatus = ALL;
			_sIDRangeFromName = "";
			_sIDRangeToName = "";
			_sTypeRangeFromName = "";
			_sTypeRangeToName = "";
			_sError = "";
		}

		/// <summary>
		/// Sets up exporter filters to export partner records.
		/// </summary>
		private void SetupPartnerFilters(Export Exporter)
		{
			// Any partner type other than PARTNERTYPE_CUSTOMER is treated as a vendor.
			if (_sPartnerType == PARTNERTYPE_CUSTOMER)
				SetupCustomerFilters(Exporter);
			else
				SetupVendorFilters(Exporter);
		}

		/// <summary>
		/// Sets up exporter filters to export customer records.
		/// </summary>
		private void SetupCustomerFilters(Export Exporter)
		{
			// Each range is added only when at least one of its bounds is present. The status
			// filter is always applied, using ALL by default.
			if (!String.IsNullOrEmpty(_sIDRangeFromName) | !String.IsNullOrEmpty(_sIDRangeToName))
			{
				Exporter.SetFilterValue(0,
					PeachwIEFilterOperation.peachwIEFilterOperationRange, _sIDRangeFromName, _sIDRangeToName);
			}

			if (!String.IsNullOrEmpty(_sTypeRangeFromName) | !String.IsNullOrEmpty(_sTypeRangeToName))
			{
				Exporter.SetFilterValue(2,
					PeachwIEFilterOperation.peachwIEFilterOperationRange, _sTypeRangeFromName, _sTypeRangeToName);
			}

			Exporter.SetFilterValue(3,
				PeachwIEFilterOperation.peachwIEFilterOperationEqualTo, _sStatus, "");
		}

		/// <summary>
		/// Sets up exporter filters to export vendor records.
		/// </summary>
		private void SetupVendorFilters(Export Exporter)
		{
			if (!String.IsNullOrEmpty(_sIDRangeFromName) | !String.IsNullOrEmpty(_sIDRangeToName))
			{
				Exporter.SetFilterValue(0,
					PeachwIEFilterOperation.peachwIEFilterOperationRange, _sIDRangeFromName, _sIDRangeToName);
			}

			if (!String.IsNullOrEmpty(_sTypeRangeFromName) | !String.IsNullOrEmpty(_sTypeRangeToName))
			{
				Exporter.SetFilterValue(2,
					PeachwIEFilterOperation.peachwIEFilterOperationRange, _sTypeRangeFromName, _sTypeRangeToName);
			}

			Exporter.SetFilterValue(3,
				PeachwIEFilterOperation.peachwIEFilterOperationEqualTo, _sStatus, "");
		}

		/// <summary>
		/// Sets up variables pertaining to transaction list.
		/// </summary>
		private void SetupTxnListVars()
		{
			// Invoices are the default document type. Empty number, date and ID bounds mean
			// IsFilteredTxn applies no limit for that criterion.
			_sDocumentType = DOCUMENTTYPE_INVOICE;
			_sDocumentStartNumber = "";
			_sDocumentEndNumber = "";
			_sDocumentStartDate = "";
			_sDocumentEndDate = "";
			_sIDRangeFromName = "";
			_sIDRangeToName = "";
			_sError = "";
		}

		/// <summary>
		/// Gets list of overdue invoices.
		/// </summary>
		private void GetOverdueInvoices()
		{
			// Without an end date, the overdue query runs against the application's own reference
			// date. Otherwise, the end date is parsed, and DateTime.Parse throws FormatException
			// on text it cannot read. Either way, the out arguments fill parallel arrays that are
			// indexed together by GetTxnListXml.
			if (String.IsNullOrEmpty(_sDocumentEndDate))
			{
				_oApplication.GetOverdueInvoices(OVERDUE_DAYS,
					out _dtDueDate,
					out _sTxnNo, out _sPartnerName, out _dTransactionAmount, out _sPartnerID,
					out _iPostOrder,
					out _dAppliedPaymentsAmount, out _dtTransactionDate, out _bIsBegBal);
			}
			else
			{
				_oApplication.GetOverdueInvoicesByDate(DateTime.Parse(_sDocumentEndDate), OVERDUE_DAYS,
					out _dtDueDate,
					out _sTxnNo, out _sPartnerName, out _dTransactionAmount, out _sPartnerID,
					out _iPostOrder,
					out _dAppliedPaymentsAmount, out _dtTransactionDate, out _bIsBegBal);
			}
		}

		/// <summary>
		/// Gets list of overdue purchase orders.
		/// </summary>
		private void GetOverduePurchases()
		{
			// Same as GetOverdueInvoices, but the purchase query also returns a prepayment flag
			// array.
			if (String.IsNullOrEmpty(_sDocumentEndDate))
			{
				_oApplication.GetOverduePurchases(OVERDUE_DAYS,
					out _dtDueDate,
					out _sTxnNo, out _sPartnerName, out _dTransactionAmount, out _sPartnerID,
					out _iPostOrder,
					out _dAppliedPaymentsAmount, out _dtTransactionDate, out _bIsBegBal, out _bIsPrePay);
			}
			else
			{
				_oApplication.GetOverduePurchasesByDate(DateTime.Parse(_sDocumentEndDate), OVERDUE_DAYS,
					out _dtDueDate,
					out _sTxnNo, out _sPartnerName, out _dTransactionAmount, out _sPartnerID,
					out _iPostOrder,
					out _dAppliedPaymentsAmount, out _dtTransactionDate, out _bIsBegBal, out _bIsPrePay);
			}
		}

		/// <summary>
		/// Gets transaction list file.
		/// </summary>
		/// <param name="sTxnType">Transaction type.</param>
		/// <returns>Xml data.</returns>
		private XmlNode GetTxnListXml(String sTxnType)
		{
			MemoryStream imStream = new MemoryStream();
			XmlTextWriter writer = new XmlTextWriter(imStream, Encoding.UTF8);

			// The root element and each row element share the same name.
			writer.WriteStartElement(INVENTORY_TRANCTIONS);

			for (int i = 0; i < _sTxnNo.Length; i++)
			{
				// Rows with an amount of zero or less are skipped, as are rows that IsFilteredTxn
				// rejects.
				if (_dTransactionAmount[i] > 0 && IsFilteredTxn(i))
				{
					writer.WriteStartElement(INVENTORY_TRANCTIONS);
					// The element named CustomerName receives the partner ID array entry, not the
					// partner name array.
					WriteElement(writer, "CustomerName", _sPartnerID[i]);
					WriteElement(writer, INVENTORY_TRANSACTION_ID, _sTxnNo[i]);
					// Every row's key is built with DOCKEY_INVOICE, whatever sTxnType is passed.
					// Its date part uses the sortable "s" format, so ParseTxnKey can later hand it
					// to DateTime.Parse in GetPTInvoice.
					WriteElement(writer, INVENTORY_TRANSACTION_KEY, CreateTxnKey(DOCKEY_INVOICE,
						_sTxnNo[i], _dtTransactionDate[i].ToString("s")));
					// The amount is formatted with the current culture, so its decimal separator
					// depends on the machine's settings.
					WriteElement(writer, "TransactionAmount", _dTransactionAmount[i].ToString());
					WriteElement(writer, "TransactionDate", _dtTransactionDate[i].ToString("s"));
					WriteElement(writer, "TransactionType", sTxnType);
					writer.WriteEndElement();
				}
			}

			writer.WriteEndElement();
			writer.Flush();
			imStream.Position = 0;
			XmlDocument doc = new XmlDocument();
			doc.Load(imStream);
			return doc.DocumentElement;
		}

		/// <summary>
		/// Checks a transaction against filter.
		/// </summary>
		/// <param name="iIndex">Index.</param>
		/// <returns>True or false.</returns>
		private bool IsFilteredTxn(int iIndex)
		{
			// All bounds are inclusive. Dates are parsed again on every call, so an unparsable
			// date string throws here for the first row that reaches that test.
			if (!String.IsNullOrEmpty(_sDocumentStartDate) && DateTime.Parse(_sDocumentStartDate) > _dtTransactionDate[iIndex])
				return false;
			if (!String.IsNullOrEmpty(_sDocumentEndDate) && DateTime.Parse(_sDocumentEndDate) < _dtTransactionDate[iIndex])
				return false;
			if (!String.IsNullOrEmpty(_sIDRangeFromName) && _sIDRangeFromName.CompareTo(_sPartnerID[iIndex]) > 0)
				return false;
			if (!String.IsNullOrEmpty(_sIDRangeToName) && _sIDRangeToName.CompareTo(_sPartnerID[iIndex]) < 0)
				return false;
			// Document numbers are compared as strings, not numbers. For example, with start
			// number "2", transaction "10" is rejected because "2".CompareTo("10") is greater than
			// 0.
			if (!String.IsNullOrEmpty(_sDocumentStartNumber) && _sDocumentStartNumber.CompareTo(_sTxnNo[iIndex]) > 0)
				return false;
			if (!String.IsNullOrEmpty(_sDocumentEndNumber) && _sDocumentEndNumber.CompareTo(_sTxnNo[iIndex]) < 0)
				return false;
			return true;
		}

		#region Private Methods

		/// <summary>
		/// Sets up variables pertaining to document import.
		/// </summary>
		private void SetupImportVars()
		{
			_sTxnType = "";
			_sTxnId = "";
			_sTxnDate = "";
			_sError = "";
		}

		/// <summary>
		/// Gets transaction Xml from Peachtree.
		/// </summary>
		/// <param name="sFile">_sFile path.</param>
		private void GetPTTxn(string sFile)
		{
			// Dispatches on the type parsed from the transaction key. An unrecognized type runs no
			// export, so no file is written for it.
			if (_sTxnType == DOCKEY_INVOICE)
				GetPTInvoice(sFile);
			else if (_sTxnType == DOCKEY_PO)
				GetPTPurchaseOrder(sFile);
			else if (_sTxnType == DOCKEY_SO)
				GetPTSalesOrder(sFile);
		}

		/// <summary>
		/// Gets invoice Xml.
		/// </summary>
		/// <param name="sFile">_sFile path.</param>
		private void GetPTInvoice(string sFile)
		{
			Export exporter = _oApplication.CreateExporter(PeachwIEObj.peachwIEObjSalesJournal);
			exporter.ClearExportFieldList();

			SetupExporterFile(exporter, sFile);

			// The ID range uses _sTxnId as both bounds to select a single transaction.
			exporter.SetFilterValue(0,
				PeachwIEFilterOperation.peachwIEFilterOperationRange, _sTxnId, _sTxnId);

			// The date is parsed outside the try block, so a bad date in the key throws to the
			// caller instead of being stored in _sError.
			DateTime dTxnDate = DateTime.Parse(_sTxnDate);
			exporter.SetDateFilterValue(PeachwIEDateFilterOperation.peachwIEDateFilterOperationRange, dTxnDate, dTxnDate);

			try
			{
				// Export failures are caught and recorded in _sError, and
				// WriteFrameworkResponseXml then reports them with error severity.
				exporter.Export();
			}
			catch (Exception ex)
			{
				_sError = ex.Message;
			}
		}

		/// <summary>
		/// Gets purchase order Xml.
		/// </summary>
		/// <param name="sFile">_sFile path.</param>
		private void GetPTPurchaseOrder(string sFile)
		{
			Export exporter = _oApplication.CreateExporter(PeachwIEObj.peachwIEObjPurchaseOrderJournal);
			exporter.ClearExportFieldList();

			SetupExporterFile(exporter, sFile);

			// Purchase orders are selected by ID alone, with no date filter, so the key's date
			// part is not used for them.
			exporter.SetFilterValue(0,
				PeachwIEFilterOperation.peachwIEFilterOperationRange, _sTxnId, _sTxnId);

			try
			{
				exporter.Export();
			}

			catch (Exception ex)
			{
				_sError = ex.Message;
			}
		}

		/// <summary>
		/// Gets sales order Xml.
		/// </summary>
		/// <param name="sFile">_sFile path.</param>
		private void GetPTSalesOrder(string sFile)
		{
			Export exporter = _oApplication.CreateExporter(PeachwIEObj.peachwIEObjSalesOrders);
			exporter.ClearExportFieldList();

			SetupExporterFile(exporter, sFile);

			exporter.SetFilterValue(0,
				PeachwIEFilterOperation.peachwIEFilterOperationRange, _sTxnId, _sTxnId);

			// As with invoices, sales orders are narrowed to the single date from the transaction
			// key.
			DateTime dTxnDate = DateTime.Parse(_sTxnDate);
			exporter.SetDateFilterValue(PeachwIEDateFilterOperation.peachwIEDateFilterOperationRange, dTxnDate, dTxnDate);

			try
			{
				exporter.Export();
			}
			catch (Exception ex)
			{
				_sError = ex.Message;
			}
		}
		#endregion //Private Methods

		private void SetupSearchSalesOrderFields(Export Exporter)
		{
			// This sort field and the fixed field list below are applied after the date filter is
			// opened to all dates.
			Exporter.SetSortField(1);
			Exporter.SetDateFilterValue(PeachwIEDateFilterOperation.peachwIEDateFilterOperationAll, new DateTime(), new DateTime());			
			Exporter.ClearExportFieldList();
			AddToFieldList(Exporter, 2);
			AddToFieldList(Exporter, 3);
			AddToFieldList(Exporter, 0);
			AddToFieldList(Exporter, 20);
		}

		private void SetupSearchFields(Export Exporter)
		{
			// Sorts on field 0 and exports four fields. The list is cleared first so fields from
			// an earlier setup on the same exporter do not carry over.
			Exporter.SetSortField(0);
			Exporter.ClearExportFieldList();
			AddToFieldList(Exporter, 0);
			AddToFieldList(Exporter, 1);
			AddToFieldList(Exporter, 25);
			AddToFieldList(Exporter, 18);
		}

		/// <summary>
		/// Sets up exporter fields to export inventory records.
		/// </summary>
		private void SetupItemFields(Export Exporter)
		{
			// Sorts on field 0 and exports only fields 0 and 1, after clearing any earlier list.
			Exporter.SetSortField(0);
			Exporter.ClearExportFieldList();
			AddToFieldList(Exporter, 0);
			AddToFieldList(Exporter, 1);
		}

		/// <summary>
		/// Sets up exporter fields to export inventory records.
		/// </summary>
		private void SetupInventoryFields(Export Exporter)
		{
			// The exporter's list is cleared and then rebuilt from the fixed field indexes below,
			// in the order they are added.
			Exporter.SetSortField(0);
			Exporter.ClearExportFieldList();
			AddToFieldList(Exporter, 0);
			AddToFieldList(Exporter, 1);
			AddToFieldList(Exporter, 2);
			AddToFieldList(Exporter, 3);
			AddToFieldList(Exporter, 4);
			AddToFieldList(Exporter, 6);
			AddToFieldList(Exporter, 7);
			AddToFieldList(Exporter, 8);
			AddToFieldList(Exporter, 9);
			AddToFieldList(Exporter, 10);
			AddToFieldList(Exporter, 11);
			AddToFieldList(Exporter, 12);
			AddToFieldList(Exporter, 13);
			AddToFieldList(Exporter, 14);
			AddToFieldList(Exporter, 15);
			AddToFieldList(Exporter, 16);
			AddToFieldList(Exporter, 17);
			AddToFieldList(Exporter, 18);
			AddToFieldList(Exporter, 22);
			AddToFieldList(Exporter, 23);
			AddToFieldList(Exporter, 25);
			AddToFieldList(Exporter, 30);
			AddToFieldList(Exporter, 31);
			AddToFieldList(Exporter, 32);
			AddToFieldList(Exporter, 33);
			AddToFieldList(Exporter, 34);
			AddToFieldList(Exporter, 238);
			AddToFieldList(Exporter, 241);
			AddToFieldList(Exporter, 242);
			AddToFieldList(Exporter, 325);
			AddToFieldList(Exporter, 326);
			AddToFieldList(Exporter, 327);
			AddToFieldList(Exporter, 328);
			AddToFieldList(Exporter, 329);
			AddToFieldList(Exporter, 330);
			AddToFieldList(Exporter, 471);
			AddToFieldList(Exporter, 485);
			AddToFieldList(Exporter, 486);
			AddToFieldList(Exporter, 487);
			AddToFieldList(Exporter, 488);
			AddToFieldList(Exporter, 489);
			AddToFieldList(Exporter, 491);
			AddToFieldList(Exporter, 331);
			AddToFieldList(Exporter, 332);
			AddToFieldList(Exporter, 36);
			AddToFieldList(Exporter, 26);
		}

		/// <summary>
		/// Sets up exporter fields to export catalog item records.
		/// </summary>
		private void SetupCatalogFields(Export Exporter)
		{
			// The catalog list is built the same way as the inventory list, but from its own set
			// of field indexes.
			Exporter.SetSortField(0);
			Exporter.ClearExportFieldList();
			AddToFieldList(Exporter, 0);
			AddToFieldList(Exporter, 1);
			AddToFieldList(Exporter, 2);
			AddToFieldList(Exporter, 3);
			AddToFieldList(Exporter, 4);
			AddToFieldList(Exporter, 7);
			AddToFieldList(Exporter, 8);
			AddToFieldList(Exporter, 9);
			AddToFieldList(Exporter, 10);
			AddToFieldList(Exporter, 11);
			AddToFieldList(Exporter, 12);
			AddToFieldList(Exporter, 13);
			AddToFieldList(Exporter, 14);
			AddToFieldList(Exporter, 15);
			AddToFieldList(Exporter, 16);
			AddToFieldList(Exporter, 17);
			AddToFieldList(Exporter, 25);
			AddToFieldList(Exporter, 30);
			AddToFieldList(Exporter, 31);
			AddToFieldList(Exporter, 32);
			AddToFieldList(Exporter, 33);
			AddToFieldList(Exporter, 34);
			AddToFieldList(Exporter, 24);
			AddToFieldList(Exporter, 18);
			AddToFieldList(Exporter, 238);
			AddToFieldList(Exporter, 241);
			AddToFieldList(Exporter, 242);
			AddToFieldList(Exporter, 244);
			AddToFieldList(Exporter, 325);
			AddToFieldList(Exporter, 326);
			AddToFieldList(Exporter, 327);
			AddToFieldList(Exporter, 328);
			AddToFieldList(Exporter, 329);
			AddToFieldList(Exporter, 330);
			AddToFieldList(Exporter, 491);
			AddToFieldList(Exporter, 331);
			AddToFieldList(Exporter, 332);
			AddToFieldList(Exporter, 26);
			AddToFieldList(Exporter, 237);
		}
	}
}
