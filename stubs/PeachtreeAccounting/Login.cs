// Stand-in for the accounting package's SDK (a COM server that runs only inside the Windows
// accounting program): the login object that hands out the application. It checks no SDK
// credentials.
using System;

namespace PeachtreeAccounting
{
    public class Login
    {
        /// <summary>
        /// Returns the application over the open company: the folder in PEACHTREE_COMPANY.
        /// </summary>
        public Application GetApplication(string sCompany, string sPassword)
        {
            return new Application(Environment.GetEnvironmentVariable("PEACHTREE_COMPANY"));
        }
    }
}
