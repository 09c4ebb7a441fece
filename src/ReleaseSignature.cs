/*
 * Checks an RSA signature over the exact manifest bytes, hashed with SHA-256, using a public key
 * in .NET's XML key format. Missing input, a signature that is not Base64, an unreadable key or a
 * mismatch each throws InvalidDataException; returning normally means the signature matched.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace TelriTro.Desktop
{
    internal static class ReleaseSignature
    {
        internal static void Verify(byte[] manifestBytes, string signatureText, string publicKeyXml)
        {
            if (manifestBytes == null || string.IsNullOrWhiteSpace(signatureText) ||
                string.IsNullOrWhiteSpace(publicKeyXml))
            {
                throw new InvalidDataException("Manifesto sem assinatura ou chave pública configurada.");
            }

            byte[] signature;
            try
            {
                // Trim removes surrounding whitespace, such as a trailing newline in a signature
                // file, before Base64 decoding.
                signature = Convert.FromBase64String(signatureText.Trim());
            }
            catch (FormatException exception)
            {
                throw new InvalidDataException("Assinatura do manifesto não está em Base64.", exception);
            }

            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            using (SHA256CryptoServiceProvider sha256 = new SHA256CryptoServiceProvider())
            {
                try
                {
                    rsa.FromXmlString(publicKeyXml);
                }
                catch (Exception exception)
                {
                    throw new InvalidDataException("Chave pública do manifesto inválida.", exception);
                }

                // The hash is taken over manifestBytes as passed in, so only the exact signed
                // bytes verify; the same JSON re-serialized would not.
                if (!rsa.VerifyData(manifestBytes, sha256, signature))
                {
                    throw new InvalidDataException("Assinatura do manifesto inválida.");
                }
            }
        }
    }
}
