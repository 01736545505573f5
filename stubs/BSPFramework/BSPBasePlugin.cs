// Stand-in for the integration framework that loads business solution plugins: the base class the
// plugin derives from, with the framework services the plugin calls. The real framework cannot be
// had on this machine; this one keeps partner settings in PartnerSettings.xml in the hosted client
// data folder.
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Obdalia.Int.Pub.Utils;

namespace Obdalia.Int.Platform.BSPPlugin
{
    /// <summary>
    /// How the framework asks a plugin to import: standard transactions or shipment reports.
    /// </summary>
    public enum ImportProcessingMode
    {
        Standard,
        Shipment
    }

    /// <summary>
    /// Base class of every business solution plugin.
    /// </summary>
    public abstract class BSPBasePlugin
    {
        private const string PARTNER_SETTINGS_FILE = "PartnerSettings.xml";
        private const string PROCESSINGMODE = "PROCESSINGMODE";

        /// <summary>
        /// The document of the last partner configuration requested, whose stored numbers
        /// RequestNextDocumentNumber advances.
        /// </summary>
        private string _sConfigDocument = null;

        /// <summary>
        /// The plugin reads and writes code page 1252, which .NET Framework hosts have built in.
        /// </summary>
        static BSPBasePlugin()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }

        public ImportProcessingMode ProcessingMode { get; set; }

        /// <summary>
        /// False unless a host sets it; when true the plugin gathers its log in LogStr.
        /// </summary>
        public bool IntegrationCloudLogging { get; set; }

        public string LogStr { get; set; }

        #region Job methods

        public abstract XmlNode Connect(XmlNode xmlRequest);
        public abstract void Disconnect();
        public abstract XmlNode ExportTransactions(XmlNode xmlRequest);
        public abstract XmlNode ImportTransactions(XmlNode xmlRequest);
        public abstract XmlNode GetParameterValues(XmlNode xmlRequest);
        public abstract XmlNode GetPartnerList(XmlNode xmlRequest);
        public abstract XmlNode GetTransactionList(XmlNode xmlRequest);
        public abstract XmlNode GetAddressList(XmlNode xmlRequest);
        public abstract XmlNode GetItemList(XmlNode xmlRequest);

        #endregion

        #region Framework services

        /// <summary>
        /// Shipment when the request's Parameters hold a PROCESSINGMODE parameter whose text is
        /// Shipment in any case, else Standard.
        /// </summary>
        public ImportProcessingMode GetProcessingMode(XmlNode xmlRequest)
        {
            XmlNode paramsNode = xmlRequest.SelectSingleNode("//Parameters");
            if (paramsNode != null)
            {
                foreach (XmlNode parameter in paramsNode.SelectNodes("Parameter"))
                {
                    XmlAttribute name = parameter.Attributes["Name"];
                    if (name != null && name.Value.Replace(" ", string.Empty).ToUpper() == PROCESSINGMODE &&
                        string.Equals(parameter.InnerText.Trim(), ImportProcessingMode.Shipment.ToString(), StringComparison.OrdinalIgnoreCase))
                    {
                        return ImportProcessingMode.Shipment;
                    }
                }
            }
            return ImportProcessingMode.Standard;
        }

        /// <summary>
        /// Returns the Parameters element stored for the partner and document as text, or "" when
        /// there is none.
        /// </summary>
        protected string RequestTransactionConfiguration(string sAccountId, string sDocument)
        {
            _sConfigDocument = sDocument;
            XElement xPartner = FindPartner(LoadPartnerSettings(), sAccountId, sDocument);
            XElement xParameters = xPartner?.Element("Parameters");
            return xParameters == null ? "" : xParameters.ToString(SaveOptions.DisableFormatting);
        }

        /// <summary>
        /// With partner-level settings, adds one to the number the partner's stored parameter holds
        /// and saves the settings.
        /// </summary>
        protected void RequestNextDocumentNumber(string sAccountId, bool bUsePartnerLevel, string sParameterName)
        {
            if (!bUsePartnerLevel)
                return;
            XDocument xSettings = LoadPartnerSettings();
            XElement xParameter = FindPartner(xSettings, sAccountId, _sConfigDocument)?.Element("Parameters")?.Elements("Parameter")
                .FirstOrDefault(p => string.Equals((string)p.Attribute("Name"), sParameterName, StringComparison.OrdinalIgnoreCase));
            if (xParameter == null)
                return;
            xParameter.Value = (double.Parse(xParameter.Value) + 1).ToString();
            xSettings.Save(Utils.GetHostedClientDataPath() + PARTNER_SETTINGS_FILE);
        }

        private static XDocument LoadPartnerSettings()
        {
            string sFile = Utils.GetHostedClientDataPath() + PARTNER_SETTINGS_FILE;
            return File.Exists(sFile) ? XDocument.Load(sFile) : new XDocument(new XElement("PartnerSettings"));
        }

        private static XElement FindPartner(XDocument xSettings, string sAccountId, string sDocument)
        {
            return xSettings.Root.Elements("Partner").FirstOrDefault(p =>
                string.Equals((string)p.Attribute("AccountID"), sAccountId, StringComparison.OrdinalIgnoreCase) &&
                string.Equals((string)p.Attribute("Document"), sDocument, StringComparison.OrdinalIgnoreCase));
        }

        #endregion
    }
}
