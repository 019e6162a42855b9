/*
 * Checks a manifest's Ed25519 signature with BouncyCastle. The base64 "signature" field is
 * verified against the canonical bytes of the manifest with that field left out. Malformed input
 * gives false rather than an exception.
 */
using System;
using System.Text.Json;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace ObdeRa.Launcher.Core
{
    public static class ManifestSignature
    {
        /// <summary>
        /// Base64 text that ReadKey turns into the 32 raw bytes Verify expects.
        /// </summary>
        public const string ReleasePublicKey = "8CbQ8LdQ1Y0BfJr1GmRr5xGNrJmSgR5q6s6++UvjJTY=";

        public static byte[] ReadKey(string base64)
        {
            // Surrounding whitespace is trimmed; a wrong-length key throws FormatException.
            byte[] key = Convert.FromBase64String(base64.Trim());
            if (key.Length != 32)
                throw new FormatException("an Ed25519 key is 32 bytes");
            return key;
        }

        public static bool Verify(JsonElement manifest, byte[] publicKey)
        {
            try
            {
                if (manifest.ValueKind != JsonValueKind.Object)
                    return false;
                if (!manifest.TryGetProperty("signature", out JsonElement signatureElement) || signatureElement.ValueKind != JsonValueKind.String)
                    return false;
                byte[] signature = Convert.FromBase64String(signatureElement.GetString());
                // Ed25519 signatures are 64 bytes and keys 32; other sizes are refused before the
                // signer sees them.
                if (signature.Length != 64 || publicKey.Length != 32)
                    return false;

                byte[] payload = CanonicalJson.Bytes(manifest, "signature");
                var signer = new Ed25519Signer();
                signer.Init(false, new Ed25519PublicKeyParameters(publicKey, 0));
                signer.BlockUpdate(payload, 0, payload.Length);
                return signer.VerifySignature(signature);
            }
            catch (Exception ex) when (ex is FormatException || ex is ArgumentException || ex is InvalidOperationException)
            {
                return false;
            }
        }
    }
}
