/*
 * Signs and verifies strings with RSA keys held as hex text. Each string is widened to two bytes
 * per ISO-8859-1 character and hashed with SHA-1. For signing, the hash goes through
 * PKCS1.EncodeBlock with the private key; for verifying, it is compared with what
 * PKCS1.DecodeBlock recovers with the public key. Sign and Verify first load their key into the
 * key fields, so an instance keeps the last key used, and GenerateKey fills both fields for export
 * through GetPublicKey and GetPrivateKey.
 */
using System;
using System.Security.Cryptography;

using com.cylavex.Client.Cryptography;
using com.cylavex.Client.Utilities;

namespace com.cylavex.Client
{
	internal class Crypto
	{
		static int RSA_KEYSIZE = 512;
		public System.Security.Cryptography.RSAParameters RSApublicKey = new System.Security.Cryptography.RSAParameters();
		public System.Security.Cryptography.RSAParameters RSAprivateKey = new System.Security.Cryptography.RSAParameters();

		public Crypto()
		{
		}		

		public void GenerateKey()
		{
			System.Security.Cryptography.CspParameters cspParams = new System.Security.Cryptography.CspParameters();
			// Keeps the key container in the machine store instead of the current user's profile.
			cspParams.Flags = System.Security.Cryptography.CspProviderFlags.UseMachineKeyStore; 

			System.Security.Cryptography.RSACryptoServiceProvider RSAalg = new System.Security.Cryptography.RSACryptoServiceProvider(Crypto.RSA_KEYSIZE, cspParams);
			// Exporting with false yields only modulus and exponent; true adds the private
			// components.
			RSApublicKey = RSAalg.ExportParameters(false); 
			RSAprivateKey = RSAalg.ExportParameters(true); 
		}


		/// <summary>
		/// Each ISO-8859-1 byte is followed by a zero byte, e.g. "AB" gives 41 00 42 00, so the
		/// hashed bytes match UTF-16LE for Latin-1 text.
		/// </summary>
		private byte[] GetLittleEndianFromString(string unicodeString)
		{
			System.Text.Encoding iso8859 = System.Text.Encoding.GetEncoding("iso8859-1");
			byte[] temp = iso8859.GetBytes(unicodeString);
			byte[] temp2 = new byte[temp.Length*2];
			for (int i=0;i<temp.Length;i++)
			{
				temp2[i*2] = temp[i];
				temp2[i*2+1] = 0;
			}
			return temp2;
		}

		public string Sign (string data, string hexPrivateKey)
		{
			// set private key
			SetPrivateKey(hexPrivateKey);

			// convert data into little endian, ISO-8859-1
			byte[] dataBytes = GetLittleEndianFromString(data);

			// hash with SHA-1
			System.Security.Cryptography.SHA1 SHA = new System.Security.Cryptography.SHA1CryptoServiceProvider();
			byte[] hash = SHA.ComputeHash(dataBytes);

			// sign hash with PKCS #1 sign method
			// equivalent to the encrypt method
			byte[] Pkcs = Cryptography.PKCS1.EncodeBlock(hash, RSAprivateKey);
			// convert byte array to hex
			return Codec.ByteArrayToHex(Pkcs);
		}

		public bool Verify (string data, string hexPublicKey, string hexSignature)
		{
			// set public key
			SetPublicKey(hexPublicKey);

			// convert data into little endian, ISO-8859-1
			byte[] dataBytes = GetLittleEndianFromString(data);

			// hash with SHA-1
			System.Security.Cryptography.SHA1 SHA = new System.Security.Cryptography.SHA1CryptoServiceProvider();
			byte[] hash = SHA.ComputeHash(dataBytes);

			// convert hex signature to byte array
			byte[] signature = Codec.HexToByteArray(hexSignature);

			// decrypt signature (decoding PKCS #1 block)
			byte[] Pkcs = Cryptography.PKCS1.DecodeBlock(signature, RSApublicKey);

			// the signed block holds the hash alone
			if (Pkcs.Length != hash.Length)
			{
				// Also reached for any block whose length differs from the 20-byte SHA-1 hash,
				// which keeps the loop below within both arrays.
				return false;
			}
			for (int i=0; i<hash.Length; i++)
			{
				if (Pkcs[i] != hash[i]) 
				{
					return false;
				}
			}
			return true;
		}

		public string GetPrivateKey()
		{
			return Cryptography.PKCS1.GetPrivateKey(RSAprivateKey);
		}
		public string GetPublicKey()
		{
			return Cryptography.PKCS1.GetPublicKey(RSApublicKey);
		}
		
		public void SetPrivateKey (string hexKey)
		{
			RSAprivateKey = Cryptography.PKCS1.SetPrivateKey(hexKey);
		}
		public void SetPublicKey (string hexKey)
		{
			RSApublicKey = Cryptography.PKCS1.SetPublicKey(hexKey);
		}
	}
}
