using System;
using System.Collections.Generic;
using TOTPUtility;

namespace TOTPExample
{
    /// <summary>
    /// Uses the library as MainWindow does: TOTPExample.exe [name issuer secret [mode]] adds an
    /// account, then every stored account is printed with its current code.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            string issueStr = "CN=" + Environment.UserName + " -  B-Key Authenticator";
            TOTPSecretUtil.initAES(issueStr);
            List<TOTPObj> totpEntries = TOTPSecretUtil.fetchSecrets(issueStr);

            if (args.Length >= 3)
            {
                int mode = args.Length > 3 ? int.Parse(args[3]) : 1;
                TOTPObj totpObj = TOTPObj.TOTPObjFactory(args[0], args[1], args[2], mode);
                if (totpObj == null)
                {
                    Console.WriteLine("The secret you tried to enter was not valid");
                }
                else
                {
                    totpEntries.Add(totpObj);
                    TOTPSecretUtil.storeSecrets(totpEntries, issueStr);
                }
            }

            foreach (TOTPObj t in totpEntries)
            {
                Console.WriteLine(t.Issuer + "\t" + t.Name + "\t" + t.Totp);
            }
        }
    }
}
