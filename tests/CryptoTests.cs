/*
 * Checks RSA signing and verification, the hex round trip of key parameters, and the big-integer
 * and codec helpers directly, without the command line or a host.
 */
using System;
using System.Linq;
using System.Security.Cryptography;

using com.cylavex.Client;
using com.cylavex.Client.Cryptography;
using com.cylavex.Client.Utilities;
using Xunit;

namespace Cylavex.Tests
{
	public class CryptoTests
	{
		[Fact]
		public void GeneratedKeySignsWhatVerifyAccepts()
		{
			Crypto crypto = new Crypto();
			crypto.GenerateKey();
			for (int i = 0; i < 8; i++)
			{
				string data = "<IDP MSGTYPE=\"PayInit\" AMOUNT=\"" + i + "\" DESCRIPTION=\"Caf\u00e9\" />";
				// A fresh Crypto signs and verifies with only the key string passed, so nothing
				// kept in the generating instance is relied on.
				string signature = new Crypto().Sign(data, crypto.GetPrivateKey());
				Assert.Equal(128, signature.Length);
				Assert.True(new Crypto().Verify(data, crypto.GetPublicKey(), signature));
				// Changing the case of a single letter must make verification fail.
				Assert.False(new Crypto().Verify(data.Replace("AMOUNT", "AMOUNt"), crypto.GetPublicKey(), signature));
			}
		}

		[Fact]
		public void KeysSurviveTheHexRoundTrip()
		{
			Crypto crypto = new Crypto();
			crypto.GenerateKey();
			RSAParameters key = crypto.RSAprivateKey;

			RSAParameters copy = PKCS1.SetPrivateKey(PKCS1.GetPrivateKey(key));
			// The copy holds no leading zero bytes, so each original field is compared with its
			// zeros stripped.
			Assert.Equal(Trim(key.Modulus), copy.Modulus);
			Assert.Equal(Trim(key.Exponent), copy.Exponent);
			Assert.Equal(Trim(key.D), copy.D);
			Assert.Equal(Trim(key.P), copy.P);
			Assert.Equal(Trim(key.Q), copy.Q);
			Assert.Equal(Trim(key.DP), copy.DP);
			Assert.Equal(Trim(key.DQ), copy.DQ);
			Assert.Equal(Trim(key.InverseQ), copy.InverseQ);

			string publicKey = PKCS1.GetPublicKey(crypto.RSApublicKey);
			Assert.StartsWith("30470240", publicKey);
			copy = PKCS1.SetPublicKey(publicKey);
			Assert.Equal(Trim(key.Modulus), copy.Modulus);
			Assert.Equal(Trim(key.Exponent), copy.Exponent);
		}

		[Fact]
		public void BigIntegerReadsMagnitudesAndModIsNeverNegative()
		{
			Assert.Equal(new byte[] { 0x00, 0x80 }, new BigInteger(new byte[] { 0x80 }).toByteArray());
			Assert.Equal(8, new BigInteger(new byte[] { 0x80 }).bitLength());
			// 3 - 5 = -2; mod turns -2 % 7 = -2 into 5 by adding 7, while remainder keeps the sign
			// of -2, whose minimal two's-complement form is 0xfe.
			BigInteger difference = new BigInteger(new byte[] { 3 }).subtract(new BigInteger(new byte[] { 5 }));
			Assert.Equal(new byte[] { 5 }, difference.mod(new BigInteger(new byte[] { 7 })).toByteArray());
			Assert.Equal(new byte[] { 0xfe }, difference.remainder(new BigInteger(new byte[] { 7 })).toByteArray());
		}

		[Fact]
		public void CodecEncodesHexAndIso8859Urls()
		{
			Assert.Equal("000aff", Codec.ByteArrayToHex(new byte[] { 0, 10, 255 }));
			// An odd digit count gets a leading zero nibble, and the case of the digits is
			// ignored.
			Assert.Equal(new byte[] { 0x0a, 0xbc }, Codec.HexToByteArray("aBc"));
			Assert.Throws<Exception>(() => Codec.HexToByteArray("0g"));
			// A space becomes '+', é becomes the single byte %e9, and escapes use lowercase hex.
			Assert.Equal("%3cIDP+A%3d%22%e9%0a%22%2f%3e", Codec.UrlEncodeIso8859("<IDP A=\"\u00e9\n\"/>"));
		}

		private static byte[] Trim(byte[] bytes)
		{
			return bytes.SkipWhile(b => b == 0).ToArray();
		}
	}
}
