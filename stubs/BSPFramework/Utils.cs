// Stand-in for the integration framework's utilities: where a hosted plugin keeps its client data.
using System;
using System.IO;

namespace Obdalia.Int.Pub.Utils
{
    public static class Utils
    {
        /// <summary>
        /// The folder in BSP_CLIENT_DATA, else BSPClientData in the temporary folder; created when
        /// missing and returned with a trailing separator.
        /// </summary>
        public static string GetHostedClientDataPath()
        {
            string sPath = Environment.GetEnvironmentVariable("BSP_CLIENT_DATA");
            if (string.IsNullOrEmpty(sPath))
                sPath = Path.Combine(Path.GetTempPath(), "BSPClientData");
            Directory.CreateDirectory(sPath);
            return sPath.EndsWith(Path.DirectorySeparatorChar.ToString()) ? sPath : sPath + Path.DirectorySeparatorChar;
        }
    }
}
