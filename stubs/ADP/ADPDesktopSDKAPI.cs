// Stand-in for the analytics SDK (Autodesk.ADPDesktopSDK): the hash helper.
using System.Security.Cryptography;
using System.Text;

namespace Autodesk.ADPDesktopSDK
{
    public static class ADPDesktopSDKAPI
    {
        // SHA-256 of the UTF-8 text, as lower-case hex.
        public static string GetSHA256Hash(string text)
        {
            using (SHA256 sha = SHA256.Create())
            {
                StringBuilder hex = new StringBuilder();
                foreach (byte b in sha.ComputeHash(Encoding.UTF8.GetBytes(text ?? "")))
                {
                    hex.Append(b.ToString("x2"));
                }
                return hex.ToString();
            }
        }
    }
}
