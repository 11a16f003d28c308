/*
 * Encrypts a file to an OpenPGP recipient with Bouncy Castle. It first picks a public key that can
 * encrypt. It then writes the input as binary literal data, Zip-compressed, inside an AES-256
 * encrypted packet that carries an integrity check. The three streams nest in that order and are
 * disposed innermost first, so each layer closes its packet before the outer one does.
 */
using System;
using System.IO;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Security;

namespace PELTANIX.VUE.PGP
{
    public static class PgpHelper
    {
        /// <summary>
        /// OpenPGP-encrypts inputFile into outputFile for the first encryption key in the public
        /// key file (armored or binary). Encryption to a public key needs no pass phrase; callers
        /// pass an empty one.
        /// </summary>
        public static void EncryptFile(string inputFile, string outputFile, string publicKeyFile, string passPhrase)
        {
            PgpPublicKey encryptionKey = ReadEncryptionKey(publicKeyFile);
            using (Stream output = File.Create(outputFile))
            {
                PgpEncryptedDataGenerator encryptedDataGenerator = new PgpEncryptedDataGenerator(SymmetricKeyAlgorithmTag.Aes256, true, new SecureRandom());
                encryptedDataGenerator.AddMethod(encryptionKey);
                // Passing a buffer makes the encrypted stream write partial-length packets, so the
                // file size need not be known before writing; here the buffer is 64 KiB.
                using (Stream encryptedOut = encryptedDataGenerator.Open(output, new byte[1 << 16]))
                {
                    PgpCompressedDataGenerator compressedDataGenerator = new PgpCompressedDataGenerator(CompressionAlgorithmTag.Zip);
                    using (Stream compressedOut = compressedDataGenerator.Open(encryptedOut))
                    {
                        PgpUtilities.WriteFileToLiteralData(compressedOut, PgpLiteralData.Binary, new FileInfo(inputFile));
                    }
                }
            }
        }

        private static PgpPublicKey ReadEncryptionKey(string publicKeyFile)
        {
            // Armored key text is stripped of its ASCII armor, and binary key data passes through
            // unchanged.
            using (Stream keyIn = PgpUtilities.GetDecoderStream(File.OpenRead(publicKeyFile)))
            {
                PgpPublicKeyRingBundle bundle = new PgpPublicKeyRingBundle(keyIn);
                // The search goes ring by ring in bundle order and key by key within each ring. A
                // master key that only signs is passed over for an encryption subkey.
                foreach (PgpPublicKeyRing keyRing in bundle.GetKeyRings())
                {
                    foreach (PgpPublicKey key in keyRing.GetPublicKeys())
                    {
                        if (key.IsEncryptionKey)
                        {
                            return key;
                        }
                    }
                }
            }
            throw new ArgumentException("No encryption key found in " + publicKeyFile);
        }
    }
}
