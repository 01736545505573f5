using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using Obdalia.Int.Platform.BSPPeachtree;
using Xunit;

// Every test points PEACHTREE_COMPANY and BSP_CLIENT_DATA at its own copy of the sample company.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BSPPeachtree.Tests
{
    /// <summary>
    /// Runs the plugin as the host example does, on a scratch copy of example/company and
    /// example/clientdata, with the request files of example/requests.
    /// </summary>
    public abstract class PluginTest : IDisposable
    {
        protected static readonly string _sRoot = FindRoot();
        protected readonly string _sCompany;
        protected readonly string _sClientData;
        private readonly string _sScratch;

        protected PluginTest()
        {
            _sScratch = Path.Combine(Path.GetTempPath(), "bsp-test-" + Guid.NewGuid().ToString("N"));
            _sCompany = Copy("company");
            _sClientData = Copy("clientdata");
            Environment.SetEnvironmentVariable("PEACHTREE_COMPANY", _sCompany);
            Environment.SetEnvironmentVariable("BSP_CLIENT_DATA", _sClientData);
        }

        public void Dispose()
        {
            Directory.Delete(_sScratch, true);
        }

        protected static XmlDocument Request(string sName)
        {
            XmlDocument xmlRequest = new XmlDocument();
            xmlRequest.LoadXml(Environment.ExpandEnvironmentVariables(File.ReadAllText(Path.Combine(_sRoot, "example", "requests", sName + ".xml"))));
            return xmlRequest;
        }

        /// <summary>
        /// Sets a parameter of the request (its Value child where it has one), or adds it to the
        /// last Parameters element: the configuration's where there is one.
        /// </summary>
        protected static XmlDocument Set(XmlDocument xmlRequest, string sName, string sValue)
        {
            XmlNode parameter = xmlRequest.SelectSingleNode("//Parameter[@Name='" + sName + "']");
            if (parameter == null)
            {
                XmlNodeList parametersNodes = xmlRequest.SelectNodes("//Parameters");
                parameter = parametersNodes[parametersNodes.Count - 1].AppendChild(xmlRequest.CreateElement("Parameter"));
                ((XmlElement)parameter).SetAttribute("Name", sName);
            }
            (parameter.SelectSingleNode("Value") ?? parameter).InnerText = sValue;
            return xmlRequest;
        }

        protected static XmlNode Run(Func<Obdalia.Int.Platform.BSPPeachtree.BSPPeachtree, Func<XmlNode, XmlNode>> job, XmlDocument xmlRequest)
        {
            var plugin = new Obdalia.Int.Platform.BSPPeachtree.BSPPeachtree();
            plugin.Connect(xmlRequest.DocumentElement);
            return job(plugin)(xmlRequest.DocumentElement);
        }

        protected static List<string> Texts(XmlNode node, string sXPath)
        {
            return node.SelectNodes(sXPath).Cast<XmlNode>().Select(n => n.InnerText).ToList();
        }

        /// <summary>
        /// The severity and message of the response's main status.
        /// </summary>
        protected static string Status(XmlNode response)
        {
            XmlNode status = response.SelectSingleNode("ResponseStatus/Status");
            return status.Attributes["StatusSeverity"].Value + ": " + status.Attributes["StatusMessage"].Value;
        }

        private string Copy(string sFolder)
        {
            string sTarget = Path.Combine(_sScratch, sFolder);
            Directory.CreateDirectory(sTarget);
            foreach (string sFile in Directory.GetFiles(Path.Combine(_sRoot, "example", sFolder)))
                File.Copy(sFile, Path.Combine(sTarget, Path.GetFileName(sFile)));
            return sTarget;
        }

        private static string FindRoot()
        {
            string sDir = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(sDir, "BSPPeachtree.sln")))
                sDir = Path.GetDirectoryName(sDir);
            return sDir;
        }
    }
}
