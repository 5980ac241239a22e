/*
 * Decrypts a server envelope: the envelope's P-256 public key and the caller's ECDH key agree on a
 * secret that is used directly as the AES-GCM key, and the plaintext is parsed as JSON. The secret
 * and the plaintext buffer are zeroed on every exit, including when an exception is thrown.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace MeetingCopilot.Core;

public static class ManagedEnvelope
{
    public static JsonNode Open(JsonNode envelope, ECDiffieHellman client)
    {
        using var server = ECDiffieHellman.Create(new ECParameters { Curve = ECCurve.NamedCurves.nistP256, Q = new ECPoint { X = ApiClient.FromB64Url(Wire.Text(envelope["serverPublicKey"],"x")), Y = ApiClient.FromB64Url(Wire.Text(envelope["serverPublicKey"],"y")) } });
        if (envelope["version"]?.GetValue<int>() != 1 || Wire.Text(envelope["serverPublicKey"],"crv")!="P-256") throw new CryptographicException("Invalid managed session envelope.");
        // On P-256 the raw agreement is 32 bytes, so AES-GCM runs as AES-256 with no key
        // derivation step.
        var key=client.DeriveRawSecretAgreement(server.PublicKey);
        try
        {
            var wire=Convert.FromBase64String(Wire.Text(envelope,"ciphertext"));
            // The ciphertext ends with a 16-byte tag, so at least one plaintext byte is required;
            // a 50-byte ciphertext gives 34 plaintext bytes and a tag at offset 34.
            if (wire.Length<17) throw new CryptographicException("Invalid session ciphertext.");
            var clear=new byte[wire.Length-16];
            try
            {
                using var aes=new AesGcm(key,16); aes.Decrypt(Convert.FromBase64String(Wire.Text(envelope,"iv")),wire.AsSpan(0,clear.Length),wire.AsSpan(clear.Length),clear,Encoding.ASCII.GetBytes("ric-managed-session:v1"));
                return JsonNode.Parse(clear)??throw new CryptographicException("Invalid managed session.");
            } finally { CryptographicOperations.ZeroMemory(clear); }
        } finally { CryptographicOperations.ZeroMemory(key); }
    }
}
