/*
 * Tests run the SecBin_CC entry point inside a fresh temporary directory and then inspect the
 * files it leaves there. For each supported option, the output must have this layout: an 8-byte
 * header, the image, a 16-byte MD5 and a 128-byte RSA signature. The signature is checked with the
 * public key the program writes beside the output.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using Xunit;

namespace SecBin_CC.Tests
{
    public class ProgramTests
    {
        static string[] Run(string dir, params string[] args)
        {
            string previous = Directory.GetCurrentDirectory();
            // The working directory is process-wide, so the finally block restores it even if the
            // entry point throws.
            Directory.SetCurrentDirectory(dir);
            try
            {
                Assembly.Load("SecBin_CC").EntryPoint.Invoke(null, new object[] { args });
            }
            finally
            {
                Directory.SetCurrentDirectory(previous);
            }
            return Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(n => n).ToArray();
        }

        [Theory]
        [InlineData("--BUILD_UV_BMS", "bms_fw", 991702841)]
        [InlineData("--BUILD_UV_BCU", "bcu_fw", 705894975)]
        [InlineData("--BUILD_UV_VCU", "vcu_fw", 473566542)]
        public void SignsImageAndWritesPublicKey(string option, string name, int version)
        {
            byte[] image = { 1, 2, 3, 250, 251 };
            string dir = Directory.CreateTempSubdirectory().FullName;
            File.WriteAllBytes(Path.Combine(dir, name + ".bin"), image);
            // Pre-filling the output with 5000 zero bytes makes the length check prove the file is
            // replaced rather than partly overwritten.
            File.WriteAllBytes(Path.Combine(dir, name + ".md5"), new byte[5000]);
            Run(dir, option);

            byte[] output = File.ReadAllBytes(Path.Combine(dir, name + ".md5"));
            // For the 5-byte image the file is 8 + 5 + 16 + 128 = 157 bytes, and a PKCS#1
            // signature as long as the modulus implies a 1024-bit key.
            Assert.Equal(8 + image.Length + 16 + 128, output.Length);
            Assert.Equal(image.Length, BitConverter.ToInt32(output, 0));
            Assert.Equal(version, BitConverter.ToInt32(output, 4));
            Assert.Equal(image, output[8..13]);
            // The MD5 covers the header plus the image, bytes 0 to 12; the signature follows from
            // byte 29.
            byte[] md5 = output[13..29];
            Assert.Equal(MD5.HashData(output[..13]), md5);

            using RSA key = RSA.Create();
            key.FromXmlString(File.ReadAllText(Path.Combine(dir, name + "_key.pub")));
            Assert.True(key.VerifyHash(md5, output[29..], HashAlgorithmName.MD5, RSASignaturePadding.Pkcs1));
        }

        [Theory]
        [InlineData]
        [InlineData("--BUILD_UV_XYZ")]
        public void NoOrUnknownOptionWritesNothing(params string[] args)
        {
            string dir = Directory.CreateTempSubdirectory().FullName;
            File.WriteAllBytes(Path.Combine(dir, "bms_fw.bin"), new byte[] { 1 });
            string[] files = Run(dir, args);
            // Only the input file remains, so no output or key file was created.
            Assert.Equal(new[] { "bms_fw.bin" }, files);
        }
    }
}
