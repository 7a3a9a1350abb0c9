/*
 * Computes a file's MD5 digest by streaming its bytes and returns it as a 32-character lowercase
 * hex string, or an empty string when the file cannot be opened or read.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace UploadEx
{
	/// <summary>
	/// 获取文件每一个字节然后进行计算MD5值
	/// </summary>
	public static class MD5Value
	{
		/// <summary>
		/// 獲得文件流的MD5值 
		/// 如果文件不存在返回空字符串
		/// </summary>
		/// <param name="fileName">文件的全路徑名稱</param>
		/// <returns>一個用于查看文件內容是否改變的唯一值 如果文件不存在返回空字符串</returns>
        public static string GetMD5HashFromFile(string fileName)
        {
            try
            {
                FileStream file = new FileStream(fileName, System.IO.FileMode.Open, System.IO.FileAccess.Read);
                MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
                byte[] retVal = md5.ComputeHash(file);
                file.Close();

                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < retVal.Length; i++)
                {
                    // Format "x2" writes each of the 16 digest bytes as two lowercase hex digits,
                    // zero-padded, so 0x0A becomes "0a".
                    sb.Append(retVal[i].ToString("x2"));
                }
                return sb.ToString();
            }
            catch
            {
                return "";
            }
        }
	}
}
