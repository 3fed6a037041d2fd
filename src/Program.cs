/*
 * Packages a firmware image with a signature. Main maps one command-line flag to a base file name
 * and a version number, creates a new RSA key pair through RSACrypto, and writes its public key
 * next to the image. It then reads the .bin, puts an 8-byte header in front of it, takes the MD5
 * of header plus payload, and signs that digest. The header, payload, digest and signature are
 * written in that order to the .md5 file.
 */
using System;
using System.Security.Cryptography;

using System.IO;

namespace SecBin_CC
{
    class Program
    {
        static void Main(string[] args)
        {
            int file_select = 15;
            string[] file_names = { "bms_fw", "bcu_fw", "vcu_fw" };
            Int32[] version_array = { 991702841, 705894975, 473566542 };

            // Any argument other than the three flags, or no argument at all, ends the program
            // before any file is written.
            if (args.Length != 0)
            {
                if (args[0] == "--BUILD_UV_BMS")
                {
                    file_select = 0;
                }
                else if (args[0] == "--BUILD_UV_BCU")
                {
                    file_select = 1;
                }
                else if (args[0] == "--BUILD_UV_VCU")
                {
                    file_select = 2;
                }
                else
                {
                    return;
                }
            }
            else
            {
                return;
            }

            RSACrypto rsa = new RSACrypto();
            byte[] signedBytes;
            // The key pair is new on every run, so this .pub file only verifies the .md5 file made
            // in the same run.
            rsa.WritePublicKey(file_names[file_select]);

            string binPath = file_names[file_select] + ".bin";
            string md5Path = file_names[file_select] + ".md5";

            FileStream fs = new FileStream(binPath, FileMode.Open);
            FileStream fd = new FileStream(md5Path, FileMode.Create);

            int lens = (int)fs.Length;
            // The first 8 bytes hold the header and the payload follows, so a 1000-byte .bin fills
            // a 1008-byte buffer.
            Byte[] bytes = new Byte[8 + lens];

            MD5 md5 = MD5.Create();
            fs.Read(bytes, 8, lens);

            // The length is stored little-endian: 1000 is 0x3E8, which gives E8 03 00 00.
            bytes[0] = (byte)(lens & 0xFF);
            bytes[1] = (byte)((lens >> 8) & 0xFF);
            bytes[2] = (byte)((lens >> 16) & 0xFF);
            bytes[3] = (byte)((lens >> 24) & 0xFF);

            bytes[4] = (byte)(version_array[file_select] & 0xFF);
            bytes[5] = (byte)((version_array[file_select] >> 8) & 0xFF);
            bytes[6] = (byte)((version_array[file_select] >> 16) & 0xFF);
            bytes[7] = (byte)((version_array[file_select] >> 24) & 0xFF);

            // The digest covers the header too, so changing either the length or the version
            // breaks verification.
            byte[] data = md5.ComputeHash(bytes);
            signedBytes = rsa.HashAndSign(data);

            // The output is the header, the payload, the 16-byte MD5 digest and the signature,
            // whose size equals the key size.
            Byte[] outbytes = new Byte[8 + lens + data.Length + signedBytes.Length];

            int i = 0;
            bytes.CopyTo(outbytes, 0);
            for (i = 0; i < data.Length; i++)
            {
                outbytes[8 + lens + i] = data[i];
            }

            for (i = 0; i < signedBytes.Length; i++)
            {
                outbytes[8 + lens + data.Length + i] = signedBytes[i];
            }

            fs.Close();
            fd.Write(outbytes, 0, outbytes.Length);
            fd.Close();
        }
    }
    class RSACrypto
    {
        private RSAParameters rsaPubParams;
        private RSAParameters rsaPrivateParams;
        private RSACryptoServiceProvider rsaCSP;

        public RSACrypto()
        {
            rsaCSP = new RSACryptoServiceProvider();
            rsaPrivateParams = rsaCSP.ExportParameters(true);
            rsaPubParams = rsaCSP.ExportParameters(false);
        }
        /// <summary>
        /// SignHash takes a digest that is already computed, so the buffer must be a 16-byte MD5
        /// hash.
        /// </summary>
        public byte[] HashAndSign(byte[] buffer)
        {
            RSACryptoServiceProvider signProvider = new RSACryptoServiceProvider();
            signProvider.ImportParameters(rsaPrivateParams);
            return signProvider.SignHash(buffer, CryptoConfig.MapNameToOID("MD5"));
        }
        public void WritePublicKey(string fileName)
        {
            string fileToOpen = fileName + "_key.pub";
            StreamWriter sw = File.CreateText(fileToOpen);

            // Passing false exports only the public modulus and exponent.
            string keydata = rsaCSP.ToXmlString(false);
            sw.Write(keydata, 0, keydata.Length);
            sw.Close();
        }
    }
}
