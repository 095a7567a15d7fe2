/*
 * Encrypts a session key string with the RSA public key passed in as base64, using PKCS#1 v1.5
 * padding, and returns the ciphertext as base64.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace LoxoneC4AutoConfig
{
    static partial class Control4DriverCreator
    {
        // publicKey: base64 of the Miniserver's RSA public key (X.509 SubjectPublicKeyInfo)
        private static string EncryptSessionKey(string sessionKey, string publicKey)
        {
            using RSA rsa = RSA.Create();
            rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey), out _);
            // Encrypt throws when the UTF-8 key is longer than the key's modulus size minus 11
            // bytes.
            return Convert.ToBase64String(rsa.Encrypt(Encoding.UTF8.GetBytes(sessionKey), RSAEncryptionPadding.Pkcs1));
        }
    }
}
