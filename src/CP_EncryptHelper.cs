using System;
using System.Text;
using System.Security.Cryptography;

namespace UploadEx
{
    public class CP_EncryptHelper
    {
        #region 加密方法/ 解密方法/ 获得字符串的MD5值

        /// <summary>

        /// 加密方法

        /// </summary>

        /// <param name="key">密钥</param>

        /// <param name="EncryptInfo">加密的字符串</param>

        public static string EncryptCode(string key,string EncryptInfo)
        {
            if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(EncryptInfo))
            {
                return "";
            }
            string result;
            try
            {
                string md5Hash_ = GetMd5Hash(key);
                // Only one byte of key material is used, the UTF-8 value of the last hex character
                // of the key's MD5, so key_ is one of 16 values: 48-57 or 97-102.
                byte key_ = System.Text.Encoding.UTF8.GetBytes(md5Hash_.Substring(md5Hash_.Length - 1, 1))[0];
                System.Text.StringBuilder Res_ = new System.Text.StringBuilder();
                byte[] btoarr = System.Text.Encoding.UTF8.GetBytes(EncryptInfo);

                for (int i = 0; i < btoarr.Length; i++)
                {
                    // Each byte becomes exactly three digits, e.g. 65 ^ 97 = 32 gives "032", so
                    // the output is three times the UTF-8 byte count.
                    Res_.Append((btoarr[i] ^ key_).ToString().PadLeft(3, '0'));  //padLeft是为了达到三位固定长度的效果
                }

                char[] array_ = Res_.ToString().ToCharArray();
                // DecryptCode undoes this reversal first, so the two step orders must stay
                // mirrored.
                Array.Reverse(array_);
                result = new string(array_);
            }
            catch
            {
                result = string.Empty;
            }
            return result;

        }



        /// <summary>

        /// 解密方法  需要密钥（和加密相同）

        /// </summary>

        /// <param name="key">密钥</param>

        /// <param name="EncryptInfo">被加密的字符串</param>

        public static string DecryptCode(string key,string EncryptInfo)
        {
            if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(EncryptInfo))
            {
                return "";
            }
            string result;
            try
            {
                char[] csharparr = EncryptInfo.ToCharArray();
                Array.Reverse(csharparr);
                string str_ = new string(csharparr);                                     //上面的反转准备工作是完成了
                string md5Hash_ = GetMd5Hash(key);
                byte key_ = System.Text.Encoding.UTF8.GetBytes(md5Hash_.Substring(md5Hash_.Length - 1, 1))[0];//跟加密一样的操作得到相同的key_

                // Input whose length is not a multiple of 3, or that holds non-digits, throws in
                // the loop below and comes back as "".
                byte[] brr = new byte[str_.Length / 3];

                for (int i = 0, j = 0; i < str_.Length; i += 3)        //遍历字符串
                    brr[j++] = (byte)(Convert.ToInt32(str_.Substring(i, 3)) ^ key_); //原来的字节还原出来存储在brr中
                result = System.Text.Encoding.UTF8.GetString(brr);

            }
            catch
            {
                result = string.Empty;
            }
            return result;

        }
        /// <summary>

        /// 获得字符串的MD5值

        /// </summary>

        /// <param name="input"></param>

        /// <returns></returns>

        private static string GetMd5Hash(string input)
        {
            // Encoding.Default depends on runtime and system code page, so only ASCII keys are
            // sure to hash the same everywhere.
            MD5 md5Hash = MD5.Create();

            // Convert the input string to a byte array and compute the hash.

            byte[] data = md5Hash.ComputeHash(Encoding.Default.GetBytes(input));

            // Create a new Stringbuilder to collect the bytes

            // and create a string.

            StringBuilder sBuilder = new StringBuilder();



            // Loop through each byte of the hashed data 

            // and format each one as a hexadecimal string.

            for (int i = 0; i < data.Length; i++)
            {

                // Lowercase "x2" fixes the last character and so key_; changing the case changes
                // every ciphertext.
                sBuilder.Append(data[i].ToString("x2"));
            }



            // Return the hexadecimal string.

            return sBuilder.ToString();
        }
        #endregion

    }
}
