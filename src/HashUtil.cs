/*
 * File-system helpers: the MD5 of a stream or a file as lowercase hex, and folder creation with or
 * without clearing the old contents.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace JGGame
{
    public static class HashUtil
    {
        // 小写十六进制，与 md5sum 输出一致
        public static string GetMD5Hash(Stream stream)
        {
            using (MD5 md5 = MD5.Create())
            {
                StringBuilder sb = new StringBuilder();
                // Each byte becomes two hex digits, so the result is always 32 characters; for
                // example, byte 0x0A gives "0a".
                foreach (byte b in md5.ComputeHash(stream))
                    sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        public static string GetMD5Hash(string path)
        {
            using (FileStream fs = File.OpenRead(path))
            {
                return GetMD5Hash(fs);
            }
        }

        public static void CreateDirIfNotExist(string dir)
        {
            if (!Directory.Exists(dir))
                Directory.CreateDirectory(dir);
        }

        public static void DelAndCreateDir(string dir)
        {
            // A recursive delete removes every file and subfolder, so the folder is always empty
            // after the create.
            if (Directory.Exists(dir))
                Directory.Delete(dir, true);
            Directory.CreateDirectory(dir);
        }
    }
}
