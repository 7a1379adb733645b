using System;
using System.Security.Cryptography;

namespace com.cylavex.Client.Cryptography
{
	/// <summary>
	/// Raw RSA block operations on RSAParameters, used by the PKCS1 class.
	/// </summary>
	internal class RSA
	{
		#region RSA Algorithm
		
		/// <summary>
		/// Encode block via the selected private key.
		/// </summary>
		/// <param name="block"></param>
		/// <param name="key"></param>
		/// <param name="outputBlockSize"></param>
		/// <returns></returns>
		public static byte[] EncodeBlock (byte[] block, RSAParameters key, int outputBlockSize)
		{
			// The sign argument 1 makes the padded block a positive integer even when its top bit
			// is set.
			BigInteger m = new BigInteger (1, block);
			
			// The key fields are unsigned magnitudes, so they get the sign argument 1 too.
			BigInteger P = new BigInteger (1, key.P);
			BigInteger Q = new BigInteger (1, key.Q);
			BigInteger DP = new BigInteger (1, key.DP);
			BigInteger DQ = new BigInteger (1, key.DQ);
			BigInteger QInv = new BigInteger (1, key.InverseQ);
			
			// Compute m1 = cP = c mod p and m2 = cQ = c mod q
			BigInteger m1 = m.remainder (P).modPow (DP, P);
			BigInteger m2 = m.remainder (Q).modPow (DQ, Q);
			// Comput m1-m2 mod p
			BigInteger m3 = m1.subtract (m2);
			// Let h = QInv * (m1 - m2) mod p.
			m3 = m3.multiply (QInv);
			// The difference m1 - m2 may be negative, and mod brings h back into the range 0..P-1.
			m3 = m3.mod (P);
			// Let m = m2 + hQ
			BigInteger m5 = m3.multiply (Q);
			m5 = m5.add (m2);
			
			// Get bytes...
			byte[] result = m5.toByteArray ();
			
			// Remove msb byte
			if (result [0] == 0 && result.Length > outputBlockSize) {
				byte[] result2 = new byte [result.Length - 1];
				Array.Copy (result, 1, result2, 0, result2.Length);
				return result2;
			}
			
			// Add msb byte
			if (result.Length < outputBlockSize) {
				byte[] result2 = new byte [outputBlockSize];
				Array.Copy (result, 0, result2, result2.Length - result.Length, result.Length);
				return result2;
			}
			
			return result;
		}
		
		/// <summary>
		/// Decode block via the public key.
		/// </summary>
		/// <param name="data"></param>
		/// <param name="key"></param>
		/// <returns></returns>
		public static byte[] DecodeBlock (byte[] data, RSAParameters key)
		{			
			// convert from raw data to byte array
			BigInteger paddedInput = new BigInteger (1, data);
			BigInteger modulus = new BigInteger (1, key.Modulus);
			BigInteger exponent = new BigInteger (1, key.Exponent);
			
			// decrypt...
			byte[] encodedResult = paddedInput.modPow (exponent, modulus).toByteArray();
			
			// Remove leading zero
			if (encodedResult [0] == 0) {
				byte[] @out = new byte [encodedResult.Length - 1];
				Array.Copy (encodedResult, 1, @out, 0, @out.Length);
				encodedResult = @out;
			}
			
			return encodedResult;
		}
		
		#endregion
	}
}
