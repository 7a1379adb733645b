using System;

using com.cylavex.Client.Utilities;

namespace com.cylavex.Client.Cryptography
{
	/// <summary>
	/// Arbitrary precision integer for the RSA and PKCS1 classes. Byte arrays are big-endian, and
	/// the arithmetic is handed on to System.Numerics.BigInteger.
	/// </summary>
	internal class BigInteger
	{
		private System.Numerics.BigInteger value;

		private BigInteger (System.Numerics.BigInteger value)
		{
			this.value = value;
		}

		/// <summary>
		/// Reads the bytes as an unsigned magnitude, as the RSAParameters fields are stored.
		/// </summary>
		public BigInteger (byte[] magnitude) : this (1, magnitude)
		{
		}

		public BigInteger (int signum, byte[] magnitude)
		{
			// A zero byte on top of the little-endian form keeps the magnitude positive.
			byte[] littleEndian = Codec.ReverseByteArray (magnitude);
			Array.Resize (ref littleEndian, littleEndian.Length + 1);
			value = signum * new System.Numerics.BigInteger (littleEndian);
		}

		public int bitLength ()
		{
			int bits = 0;
			for (System.Numerics.BigInteger rest = value; rest > 0; rest >>= 1) {
				bits++;
			}
			return bits;
		}

		public BigInteger add (BigInteger val)
		{
			return new BigInteger (value + val.value);
		}

		public BigInteger subtract (BigInteger val)
		{
			return new BigInteger (value - val.value);
		}

		public BigInteger multiply (BigInteger val)
		{
			return new BigInteger (value * val.value);
		}

		/// <summary>
		/// The result takes the sign of this value.
		/// </summary>
		public BigInteger remainder (BigInteger val)
		{
			return new BigInteger (System.Numerics.BigInteger.Remainder (value, val.value));
		}

		/// <summary>
		/// The result lies in 0..m-1, also for a negative value.
		/// </summary>
		public BigInteger mod (BigInteger m)
		{
			System.Numerics.BigInteger result = value % m.value;
			return new BigInteger (result.Sign < 0 ? result + m.value : result);
		}

		public BigInteger modPow (BigInteger exponent, BigInteger m)
		{
			return new BigInteger (System.Numerics.BigInteger.ModPow (value, exponent.value, m.value)).mod (m);
		}

		/// <summary>
		/// The minimal two's-complement form, so a positive value whose top bit is set gets a
		/// leading 0 byte.
		/// </summary>
		public byte[] toByteArray ()
		{
			return Codec.ReverseByteArray (value.ToByteArray ());
		}
	}
}
