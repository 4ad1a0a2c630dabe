/*
 * Decides whether the program is registered: it hashes the first IP-enabled network adapter's MAC
 * address with a fixed suffix to get a machine code, reads a saved key from the first line of
 * key.txt, and checks that key against one derived from the machine code. A matching key is
 * written back to key.txt and sets 状态 to 已注册.
 */
using System;
using System.Text;
using System.Management;
using System.IO;
using System.Web.Security;

namespace Daemon_MP3_Recorder
{
    class Lic
    {
        public string 状态 ;

        public Lic()
        {
            // Registration succeeds only when the stored key equals crtKEY applied to the machine
            // code, so a successful check also rewrites key.txt.
            bool b = 注册(机器码, 读本机注册码());
            if (b == true)
            {
                状态 = "已注册";
            }

            else
            {
                状态 = "未注册";
            }
        }

        public string 读本机注册码()
        {
            try
            {
                if (File.Exists("key.txt"))
                {
                    string[] sArray = File.ReadAllLines("key.txt", Encoding.UTF8);
                    // An empty file makes sArray[0] throw, and the catch below turns that into an
                    // empty key.
                    return sArray[0];
                }
                return "";
            }
            catch (Exception)
            {
                return "";
            }
        }

        public string 机器码
        {
            get
            {
                string MACAddress = "";
                ManagementClass mc = new ManagementClass("Win32_NetworkAdapterConfiguration");
                ManagementObjectCollection moc = mc.GetInstances();
                foreach (ManagementObject mo in moc)
                {
                    if ((bool)mo["IPEnabled"] == true)
                    {
                        mo.Dispose();
                        MACAddress = mo["MacAddress"].ToString();
                        break;
                    }
                    mo.Dispose();
                }
                // If no adapter is IP-enabled, only the suffix is hashed, so every such machine
                // gets the same code.
                MACAddress = FormsAuthentication.HashPasswordForStoringInConfigFile(MACAddress + "LICENSE_SALT_PLACEHOLDER", "MD5");
                return "D" + MACAddress.ToUpper() + "D";
            }
        }

        public string crtKEY(string cpID)
        {
            string key = cpID + "LICENSE_SALT_PLACEHOLDER";
            key = FormsAuthentication.HashPasswordForStoringInConfigFile(key, "MD5");
            return  "D"+key +"D";
        }

        public bool 注册(string cpID, string key)
        {
            string cj = crtKEY(cpID);
            // This is an exact, case-sensitive comparison; the expected key is the machine code
            // hashed again with the same suffix and wrapped in D…D.
            if (cj != key)
            {
                return false;
            }

            File.WriteAllText("key.txt", key, Encoding.UTF8);
            状态 = "已注册";
            return true;
        }
    }
}
