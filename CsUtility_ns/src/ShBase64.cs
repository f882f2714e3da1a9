/*
 * Text-to-Base64 helpers, two reversible byte-scrambling pairs, and MD5 helpers. The Base64
 * helpers return "" instead of throwing for empty input, an unknown encoding name or invalid
 * Base64. Each scrambling Decode undoes only its matching Encode. The MD5 helpers return uppercase
 * hex or raw bytes and rethrow any failure as a plain Exception carrying the inner message.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Security.Cryptography;

namespace CsUtility_ns
{
    public static class ShBase64
    {
        /// <summary>
        /// code_type is an encoding name passed to Encoding.GetEncoding. For example "utf-8" with
        /// "ABC" gives "QUJD". A null argument throws, because .Length is read outside the try
        /// blocks.
        /// </summary>
        public static string EncodeBase64(string code_type, string code)
        {
            if (code_type.Length == 0)
                return "";
            if (code.Length == 0)
                return "";
            string encode = "";
            byte[] bytes = null;
            try
            {
                bytes = Encoding.GetEncoding(code_type).GetBytes(code);
            }
            catch
            {
                return "";
            }
            try
            {
                encode = Convert.ToBase64String(bytes);
            }
            catch
            {
                encode = "";
            }
            return encode;
        }
        /// <summary>
        /// Base64解码
        /// </summary>
        /// <param name="code_type">解码方式</param>
        /// <param name="code">解码数据</param>
        /// <returns></returns>
        public static string DecodeBase64(string code_type, string code)
        {
            if (code_type.Length == 0)
                return "";
            if (code.Length == 0)
                return "";
            string decode = "";
            byte[] bytes = null;
            try
            {
                bytes = Convert.FromBase64String(code);
            }
            catch
            {
                return "";
            }
            try
            {
                decode = Encoding.GetEncoding(code_type).GetString(bytes);
            }
            catch
            {
                decode = "";
            }
            return decode;
        }

        /// <summary>
        /// Bytes at indexes 0, 3, 6 and so on are unchanged; every other byte has its two 4-bit
        /// halves swapped, for example 0x12 becomes 0x21. Swapping twice restores a byte, so
        /// InternalEncode and InternalDecode do the same thing and each undoes the other.
        /// </summary>
        public static byte[] InternalEncode(byte[] bs)
        {
            byte[] result = new byte[bs.Length];
            for (int i = 0; i < result.Length; i++)
            {
                if (i % 3 != 0)
                {
                    byte b = bs[i];
                    result[i] = (byte)(((b << 4) & 0xF0) | ((b >> 4) & 0x0F));
                    continue;
                }
                else
                {
                    result[i] = bs[i];
                }
            }
            return result;
        }
        public static byte[] InternalDecode(byte[] bs)
        {
            byte[] result = new byte[bs.Length];
            for (int i = 0; i < result.Length; i++)
            {
                if (i % 3 != 0)
                {
                    byte b = bs[i];
                    result[i] = (byte)(((b << 4) & 0xF0) | ((b >> 4) & 0x0F));
                    continue;
                }
                else
                {
                    result[i] = bs[i];
                }
            }
            return result;
        }

        /// <summary>
        /// Rotates each byte left. Bytes with i % 3 of 1 or 2 rotate by 1 or 2 bits, and bytes at i
        /// % 3 of 0 rotate by Length % 3. Example with length 4 (mod_3 = 1) and every byte 0x81:
        /// byte 0 gives 0x03, byte 1 gives 0x03, byte 2 gives 0x06.
        /// </summary>
        public static byte[] InternalEncode_v2(byte[] bs)
        {
            int mod_3 = bs.Length % 3;
            byte[] result = new byte[bs.Length];
            for (int i = 0; i < result.Length; i++)
            {
                int mod = i % 3;
                if (mod != 0)
                {
                    byte b = bs[i];
                    result[i] = (byte)(((b << mod) & 0xff) | ((b >> (8 - mod)) & 0xff));
                    continue;
                }
                else
                {
                    byte b = bs[i];
                    result[i] = (byte)(((b << mod_3) & 0xff) | ((b >> (8 - mod_3)) & 0xff));
                }
            }
            return result;
        }
        /// <summary>
        /// Rotates right by the same amounts, which works because the length, and so mod_3, is
        /// unchanged. Example: 0x03 at index 1 gives 0x80 | 0x01 = 0x81. When mod_3 is 0, shifting
        /// by 8 and by 0 leaves the byte as it was.
        /// </summary>
        public static byte[] InternalDecode_v2(byte[] bs)
        {
            int mod_3 = bs.Length % 3;
            byte[] result = new byte[bs.Length];
            for (int i = 0; i < result.Length; i++)
            {
                int mod = i % 3;
                if (mod != 0)
                {
                    byte b = bs[i];
                    result[i] = (byte)(((b << (8 - mod)) & 0xff) | ((b >> (mod)) & 0xff));
                    continue;
                }
                else
                {
                    byte b = bs[i];
                    result[i] = (byte)(((b << (8 - mod_3)) & 0xff) | ((b >> (mod_3)) & 0xff));
                }
            }
            return result;
        }

        /// <summary>
        /// 获取大文件MD5值
        /// </summary>
        /// <param name="filePath">文件绝对路径</param>
        /// <returns></returns>
        public static string GetMD5HashCodeFromFile(string filePath)
        {
            try
            {
                // The file is opened for reading only; this fails if the file is missing or another
                // process holds it for writing.
                using (FileStream file = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                {
                    // ComputeHash reads the file as a stream, so a large file is not loaded into
                    // memory all at once.
                    MD5 md5 = new MD5CryptoServiceProvider();
                    byte[] retVal = md5.ComputeHash(file);
                    md5.Dispose();

                    StringBuilder sb = new StringBuilder();
                    for (int i = 0; i < retVal.Length; i++)
                    {
                        // "X2" writes two uppercase hex digits per byte, so the 16-byte MD5 hash
                        // becomes 32 characters.
                        sb.Append(retVal[i].ToString("X2"));
                    }

                    return sb.ToString();
                }
            }
            catch (Exception ex)
            {
                // The original exception type and stack trace are dropped; only its message is
                // kept.
                throw new Exception("GetMD5HashCodeFromFile() fail,error:" + ex.Message);
            }
        }

        /// <summary>
        /// 获取大文件MD5值
        /// </summary>
        /// <param name="filePath">文件绝对路径</param>
        /// <returns></returns>
        public static byte[] GetMD5HashBytesFromFile(string filePath)
        {
            try
            {
                using (FileStream file = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                {
                    MD5 md5 = new MD5CryptoServiceProvider();
                    byte[] retVal = md5.ComputeHash(file);
                    md5.Dispose();
                    return retVal;
                }
            }
            catch (Exception ex)
            {
                throw new Exception("GetMD5HashBytesFromFile() fail,error:" + ex.Message);
            }
        }

        /// <summary>
        /// 获取字节数据MD5值
        /// </summary>
        /// <param name="bs">字节数据</param>
        /// <returns></returns>
        public static string GetMD5_str(byte[] bs)
        {
            // Hashes an array already held in memory and formats it the same way as
            // GetMD5HashCodeFromFile.
            try
            {
                MD5 md5 = new MD5CryptoServiceProvider();
                byte[] retVal = md5.ComputeHash(bs);
                md5.Dispose();

                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < retVal.Length; i++)
                {
                    sb.Append(retVal[i].ToString("X2"));
                }

                return sb.ToString();
            }
            catch (Exception ex)
            {
                throw new Exception("GetMD5_str() fail,error:" + ex.Message);
            }
        }
    }
}
