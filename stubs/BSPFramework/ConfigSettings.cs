// Stand-in for the integration framework's configuration slots: the partner-level parameters that
// the framework hands the plugin, looked up by name.
using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace Obdalia.Int.Pub.Utils
{
    public class ConfigSettings
    {
        private Dictionary<string, string> _Values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Loads the values of a Parameters element by name, replacing what was loaded before; ""
        /// loads none.
        /// </summary>
        public void Add(string sXml, string sAccountId, string sDocument)
        {
            _Values.Clear();
            if (string.IsNullOrEmpty(sXml))
                return;
            foreach (XElement xParameter in XElement.Parse(sXml).Elements("Parameter"))
            {
                _Values[(string)xParameter.Attribute("Name")] = xParameter.Value;
            }
        }

        public string GetValue(string sName, string sDefault, bool bPartnerLevel = false)
        {
            string sValue;
            return _Values.TryGetValue(sName, out sValue) ? sValue : sDefault;
        }

        public bool GetBoolValue(string sName, bool bDefault, bool bPartnerLevel = false)
        {
            bool bValue;
            return bool.TryParse(GetValue(sName, null), out bValue) ? bValue : bDefault;
        }

        public void SetValue(string sName, string sValue, bool bPartnerLevel)
        {
            _Values[sName] = sValue;
        }
    }
}
