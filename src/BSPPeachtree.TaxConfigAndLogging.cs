using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using Obdalia.Int.Platform.BSPPlugin;
using Obdalia.Int.Pub.Log;
using Obdalia.Int.Pub.Utils;
using PeachtreeAccounting;
using System.Xml.Linq;

namespace Obdalia.Int.Platform.BSPPeachtree
{
    public partial class BSPPeachtree : BSPBasePlugin
    {
        /// <summary>
        /// Retrieves additional information about an inventory item that the BSP might need.
        /// </summary>
        /// <param name="ItemCode">The ItemCode for the item that we want to retrieve.</param>
        /// <returns>An XElement representing the matching item</returns>
        private XElement GetAdditionalItemInfo(string ItemCode)
        {
            string outputFile = Utils.GetHostedClientDataPath() + "PT-AdditionalItemInfo.xml"; // We need to write the file out to a temporary location in order to read it back in.
            // The old export is removed first so a failed export cannot leave stale data to be
            // read back.
            File.Delete(outputFile);
            Export dataExporter = _oApplication.CreateExporter(PeachwIEObj.peachwIEObjInventoryItemsList);
            dataExporter.ClearExportFieldList();
            AddToFieldList(dataExporter, 0); // Unit Code 
            AddToFieldList(dataExporter, 24); // Item ID 
            AddToFieldList(dataExporter, 17); // Type 
            AddToFieldList(dataExporter, 481); // Unit Weight
            AddToFieldList(dataExporter, 1); // Description
            AddToFieldList(dataExporter, 19); // Item Class 
            // Filtering on field 0 from ItemCode to ItemCode limits the export to that single
            // item.
            dataExporter.SetFilterValue(0, PeachwIEFilterOperation.peachwIEFilterOperationRange, ItemCode, ItemCode);
            dataExporter.SetFileExistsOption(peachwExpFileExistsOpt.peachwExpFileExistsOpt_OverwriteWithoutAsking);
            dataExporter.SetFileType(PeachwIEFileType.peachwIEFileTypeXML);
            dataExporter.SetFilename(outputFile);
            dataExporter.Export();
            return XElement.Parse(GetXmlFromFile(outputFile).InnerXml);
        }

        /// <summary>
        /// Calculates the tax for an entire order (sales order or return).
        /// </summary>
        /// <param name="dAmount">The order amount.</param>
        /// <param name="xmlSOTxn">XML object for the order (currently has to be a sales order or return).</param>
        /// <param name="dShipDetail">Shipping lines as a Dictionary with dist#|item id as the key and qty as the value.</param>
        /// <param name="dAdditionalItemAmount">Additional amounts that are added to the shipped total.</param>
        /// <returns>The calculated order tax.</returns>
        private double GetTaxAmount(double dAmount, XmlNode xmlSOTxn, Dictionary<string, double> dShipDetail, Dictionary<string, double> dAdditionalItemAmount)
        {
            double totdoc = 0, totshp = 0, docprice = 0, docqty = 0, dShpQty;
            string linekey, itm;
            // Only the first lines container found anywhere in the document is read; its absence
            // throws a NullReferenceException.
            foreach (XmlNode node in xmlSOTxn.SelectSingleNode("//" + PT_XML_SO_LINES).ChildNodes) // Loop through all lines of the Sales Order/Return
            {
                docprice = 0;
                docqty = 0;
                dShpQty = 0;

                // Distribution number 0 marks a null line; it is skipped so it adds nothing to the
                // totals.
                if (node.SelectSingleNode("DistributionNumber").InnerXml != "0") // Ignore 0 lines (null lines)
                {
                    itm = node.SelectSingleNode(PT_XML_ITEM_ID).InnerXml;
                    // The key is distribution number and item id joined by "|", matching the key
                    // format expected in dShipDetail.
                    linekey = node.SelectSingleNode(PT_XML_DIST_NUM).InnerXml + "|" + itm;

                    if (CheckItemTax(node.SelectSingleNode(PT_XML_TAX_TYPE).InnerText))
                    {
                        // A unit price or quantity that fails to parse counts as 0, so that line
                        // adds nothing to either total.
                        double.TryParse(node.SelectSingleNode(PT_XML_UNIT_PRICE).InnerText, out docprice);
                        double.TryParse(node.SelectSingleNode(PT_XML_QUANTITY).InnerText, out docqty);
                        totdoc += docprice * docqty;

                        // check this against Ship Services list

                        if (dShipDetail.ContainsKey(linekey))
                        {
                            dShipDetail.TryGetValue(linekey, out dShpQty);
                            // The shipped value uses the document unit price times the shipped
                            // quantity, so partial shipments get a proportional share of the tax.
                            totshp = totshp + (docprice * dShpQty);
                        }
                    }
                }
            }

            // Additional amounts are added only to the shipped side, not to totdoc, so they raise
            // the ratio and can push it above 1.
            if (dAdditionalItemAmount.Count() > 0) // Add the additional items if we have any in our dictionary of Distkey-->Amount pairs
            {
                foreach (string taxableItem in dAdditionalItemAmount.Keys)
                {
                    totshp += dAdditionalItemAmount[taxableItem];
                }
            }

            // Returns the shipped fraction of the taxable document total applied to dAmount.
            // Example: taxable lines worth 200, of which 50 ship, plus 10 in additional amounts,
            // with dAmount 16 gives (60 / 200) * 16 = 4.8. If no taxable line has a price, totdoc
            // stays 0 and the tax is 0.
            return totdoc == 0 ? 0 : (totshp / totdoc) * dAmount;
        }

        /// <summary>
        /// Takes the _sConfiguration and updates the FRAMEWORK_PARAM_NEXT_DOC_NUM to the most recent
        /// </summary>
        /// <returns>The rebuilt Parameters node</returns>
        private XmlNode ReBuildConfig()
        {           
            MemoryStream msPTconfig = new MemoryStream();
            XmlTextWriter writerXML = new XmlTextWriter(msPTconfig, System.Text.Encoding.UTF8);
            writerXML.WriteStartElement("Parameters");

            XmlDocument tempDOC = new XmlDocument();
            tempDOC.LoadXml(_sConfiguration);
            XmlNodeList listPTconfig = tempDOC.SelectSingleNode("//" + "Parameters").ChildNodes;

            foreach (XmlNode node in listPTconfig)
            {
                // Every child of Parameters must carry a Name attribute; a comment node or an
                // element without one throws here.
                string paramName = node.Attributes["Name"].Value;
                // Names are compared with spaces removed and upper-cased, so differently spaced or
                // cased names still match; the original name is written back unchanged.
                paramName = paramName.Replace(" ", string.Empty).ToUpper();
                if (paramName == FRAMEWORK_PARAM_NEXT_DOC_NUM)
                {
                    writerXML.WriteStartElement("Parameter");
                    writerXML.WriteAttributeString(INVENTORY_TYPE, "Configuration");
                    writerXML.WriteAttributeString("Name", node.Attributes["Name"].Value);
                    // WriteRaw writes the number as element text without escaping; a numeric
                    // string needs none.
                    writerXML.WriteRaw(_dNextDocumentNumber.ToString());
                    writerXML.WriteEndElement();
                }
                else if (paramName == FRAMEWORK_PARAM_NEXT_IN_NUM)
                {
                    // When partner-level settings are on, the next invoice number parameter is
                    // left out of the rebuilt config entirely.
                    if (!_oConfigSettings.GetBoolValue("UsePartnerLevelSettings", false))
                    {
                        writerXML.WriteStartElement("Parameter");
                        writerXML.WriteAttributeString(INVENTORY_TYPE, "Configuration");
                        writerXML.WriteAttributeString("Name", node.Attributes["Name"].Value);
                        // After an error the rollback invoice number is written instead, so a
                        // failed run does not advance the stored number.
                        if (string.IsNullOrEmpty(_sError))
                        {
                            writerXML.WriteRaw(_dNextInvoiceNumber.ToString()); // _dNextInvoiceNumber
                        }
                        else
                        {
                            writerXML.WriteRaw(_dRollBackInvoiceNumber.ToString());
                        }
                        writerXML.WriteEndElement();
                    }
                }
                else
                {
                    // Every other parameter is copied through verbatim as raw XML.
                    writerXML.WriteRaw(node.OuterXml);
                }
            }

            writerXML.WriteEndElement();
            writerXML.Flush();
            // The stream must be flushed and rewound before loading, or the new document would
            // read from the end and find no content.
            msPTconfig.Position = 0;
            XmlDocument documentConfigNew = new XmlDocument();
            documentConfigNew.Load(msPTconfig);
            return documentConfigNew.DocumentElement;
        }


        /// <summary>
        /// Logs a method that's started.  If we're iCloud sending, we build a string instead.  Otherwise, we publish it directly to the logManager.
        /// </summary>
        private void LogMethodStarted(string sFullClassName, string sMethodName, params object[] args)
        {
            if (IntegrationCloudLogging)
            {
                BuildIntCloudLogMsg(string.Format("{0}: {1}", _sCLASS_NAME, "Method Started:" + sMethodName));
            }
            else
            {
                _LogMgr.LogMethodStarted(sFullClassName, sMethodName, args);
            }
        }

        //Makes a LogMethodEnder that can adapt to iCloud Logging if needed.
        private void LogMethodEnded(string sFullClassName, string sMethodName, params object[] args)
        {
            if (IntegrationCloudLogging)
            {
                BuildIntCloudLogMsg(string.Format("{0}: {1}", _sCLASS_NAME, "Method Ended:" + sMethodName));
            }
            else
            {
                _LogMgr.LogMethodEnded(sFullClassName, sMethodName, args);
            }
        }


        /// <summary>
        /// Attaches the passed log to the global log string
        /// </summary>
        /// <param name="sLog"></param>
        private void BuildIntCloudLogMsg(string sLog)
        {
            // Each entry is prefixed with the current time and date and ends with a newline; the
            // log string grows until something else clears it.
            LogStr = LogStr + string.Format("{0} {1}{2}{3}{4}", DateTime.Now.ToString("h:mm:ss tt"), DateTime.Now.ToShortDateString(), "\t", sLog, Environment.NewLine);
        }
    }
}
