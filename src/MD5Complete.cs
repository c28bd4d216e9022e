using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace QuanoFen
{
    public static class MD5Complete
    {
        //Returns the file's MD5 as 32 lowercase hex digits, or "" (which matches no version) when the file is missing
        public static string GetMD5File(string FilePath)
        {
            if (!File.Exists(FilePath))
                return "";
            using (MD5 Hasher = MD5.Create())
            using (FileStream Stream = File.OpenRead(FilePath))
            {
                StringBuilder Hex = new StringBuilder();
                foreach (byte b in Hasher.ComputeHash(Stream))
                    Hex.Append(b.ToString("x2"));
                return Hex.ToString();
            }
        }
    }
}
