/*
 * Computes lowercase hex MD5 digests of a file or of a string's UTF-8 bytes with BouncyCastle's
 * MD5Digest. On any exception, neither method throws: each returns the text of a random double,
 * which cannot equal a 32-character digest, so a comparison against an expected hash fails.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.IO;

using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;

namespace Chaos.GameLauncherService
{
    public class MD5Code
    {
        public static string GetMD5HashFromFile(string file_path)
        {
            try
            {
                IDigest digest = new MD5Digest();

                using (FileStream stream = File.OpenRead(file_path))
                {
                    // Reads the file in 4096-byte blocks so large files are never held whole in
                    // memory.
                    byte[] block_bytes = new byte[4096];
                    int block_size;

                    while( (block_size = stream.Read(block_bytes, 0, block_bytes.Length)) > 0 )
                    {
                        digest.BlockUpdate(block_bytes, 0, block_size);
                    }
                }

                byte[] result = new byte[digest.GetDigestSize()];
                digest.DoFinal(result, 0);

                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < result.Length; i++)
                {
                    // Each of the 16 digest bytes becomes two lowercase hex characters, giving 32
                    // characters in all.
                    sb.Append(result[i].ToString("x2"));
                }
                return sb.ToString();
            }
            catch(System.Exception)
            {
                return new Random().NextDouble().ToString();
            }
        }

        public static string GetMD5HashFromString(string str)
        {
            try
            {
                MD5Digest digest = new MD5Digest();

                byte[] result = new byte[digest.GetDigestSize()];
                // A null string throws here and is caught, so the method returns random text.
                byte[] block_bytes = Encoding.UTF8.GetBytes(str);
                digest.BlockUpdate(block_bytes, 0, block_bytes.Length);
                digest.DoFinal(result, 0);

                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < result.Length; i++)
                {
                    sb.Append(result[i].ToString("x2"));
                }

                return sb.ToString();
            }
            catch (System.Exception)
            {
                return new Random().NextDouble().ToString();
            }
        }
    }
}
