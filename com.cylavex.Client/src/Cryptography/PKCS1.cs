using System;
using System.Security.Cryptography;
using com.cylavex.Client.Utilities;
using System.Windows.Forms;	// debug only !

namespace com.cylavex.Client.Cryptography
{
	/// <summary>
	/// PKCS1 padding and key conversion around the raw RSA block operations
	/// of the RSA class.
	/// </summary>
	internal class PKCS1
	{
		#region constants
		
		/// <summary>
		/// The minimum overhead is 11 bytes: a type byte, at least 8 padding bytes, a zero
		/// separator and the leading zero the caller leaves off. ExtractPadding requires the data
		/// to start at index 11 or later.
		/// </summary>
		private const int PKCS1_HEADER_LENGTH = 11;	// the header has at least 1 byte random padding, minus for explanation s. below
		private const int PKCS1_PADDING_TYPE1 = 1;	// private key operation: the block must be filled with 0xFF, to prevent attacks on padding
		private const int PKCS1_PADDING_TYPE2 = 2;	// public key operation: the block must be filled with non-zero bytes

		#endregion

		#region class BlockSize
		
		/// <summary>
		/// Determines the correct size for the input (unpadded) and output (padded) data.
		/// Since PKCS1 padding is mandatory for JAVA "SunJCE" provider, we cannot remove it here !
		/// </summary>
		private class BlockSize
		{
			public int outputBlockSize;	
			public int inputBlockSize;	

			/// <summary>
			/// Calculate new sizes of input and output for different PKCS1 block types
			/// The block size is given in bit:
			/// Example: 512 = 64 byte blocks
			/// </summary>
			/// <param name="bitSize">size in bit</param>
			public BlockSize(int bitSize, bool forEncryption)
			{
				if (forEncryption) {
					// for encryption we need one extra byte to be able to sign the data correctly
					// 65 bytes needed for signing a 64 byte long block
					this.outputBlockSize = (bitSize + 7) / 8;	// (512 + 7) / 8 = 64
					this.inputBlockSize = this.outputBlockSize - 1;	// 64 - 1 = 63
				}
				else {
					// for descryption remove the extra byte again !
					this.outputBlockSize = ((bitSize + 7) / 8) - 1;	// (512 + 7) / 8 - 1 = 63
					this.inputBlockSize = this.outputBlockSize + 1;	// 63 + 1 = 64			
				}
			}

			/// <summary>
			/// Make sure the length of the block is okay
			/// </summary>
			/// <param name="data">Block</param>
			public void CheckBlockSize(byte[] data)
			{
				// The block cannot be as large as the input block of the RSA
				if (data.Length > this.inputBlockSize + 1) {
					throw new Exception("Crypto.CheckBlockSize: input to large for RSA operation (1)");
				}
				// The block can be the same size as input block, but MSB must be 0
				// because the RSA algorithm takes an integer as input 
				if (data.Length == this.inputBlockSize + 1 && (data[0] & 0x80) != 0) {
					throw new Exception("Crypto.CheckBlockSize: input to large for RSA operation (2)");
				}
			}
		}
		
		#endregion
		
		#region KeyIO
		
		/// <summary>
		/// Read out the public key of the RSA Parameters. The whole structure
		/// is defined with:
		/// 
		/// RSAParameter = Empty constructor on .NET. It contains all the parameters
		///                which could be assigned to RSA somehow, this is not the 'contains'
		///                definition but can be assigned to. So reading out the keys is sad.
		/// 
		/// RSA			 = Contains the RSAParameters, but ONLY if they contain a xmlstring
		///                or if they are read out of the key container (as the RSAParameter
		///                is reading out the given structure, but setting the members would
		///                return an error, when they're already set by the RSA.GetKey
		///                method, in this case we return an empty RSAParameters!)
		/// </summary>
		/// <param name="key">RSA key parameters</param>
		/// <returns>Returns the key as a hex string</returns>
		public static string GetPublicKey(RSAParameters key) 
		{
			// build ASN1 flat data structure
			ASN1 data = new ASN1();
			data.AppendField (key.Modulus);
			data.AppendField (key.Exponent);
			// The ASN1 value is a hex string, so its length is halved to get bytes. Only the low
			// byte is written after tag 30, which gives a correct short-form length only for
			// bodies under 128 bytes.
			int len = data.Length / 2;	// from hex to byte
			string result = "30" + Codec.ByteToHex((byte) (len & 0xFF)) + data.ToString();
			return result;
		}
		
		/// <summary>
		/// Read out the private key of the RSA Parameters. The whole structure
		/// is defined with:
		/// 
		/// RSAParameter = Empty constructor on .NET. It contains all the parameters
		///                which could be assigned to RSA somehow, this is not the 'contains'
		///                definition but can be assigned to. So reading out the keys is sad.
		/// 
		/// RSA			 = Contains the RSAParameters, but ONLY if they contain a xmlstring
		///                or if they are read out of the key container (as the RSAParameter
		///                is reading out the given structure, but setting the members would
		///                return an error, when they're already set by the RSA.GetKey
		///                method, in this case we return an empty RSAParameters!)
		/// </summary>
		/// <param name="key">RSA key parameters</param>
		/// <returns>Returns the key as a hex string</returns>
		public static string GetPrivateKey(RSAParameters key)
		{
			// Prepare version number
			byte[] version = new byte[1] { 0x00 };
			// build ASN1 flat data structure
			ASN1 data = new ASN1();
			data.AppendField (version);
			data.AppendField (key.Modulus);
			data.AppendField (key.Exponent);
			data.AppendField (key.D);
			data.AppendField (key.P);
			data.AppendField (key.Q);
			data.AppendField (key.DP);
			data.AppendField (key.DQ);
			data.AppendField (key.InverseQ);

			// mind byte to hex conversion when calculating the length !
			int len = data.Length / 2;
			// The length is always written in two-byte long form (82 hi lo): a 609-byte body
			// becomes 3082 02 61.
			string result = "3082" + Codec.ByteToHex((byte) ((len >>8 ) & 0xFF)) + Codec.ByteToHex((byte) (len & 0xFF)) + data.ToString();
			return result;
		}
		
		/// <summary>
		/// Read out the public key of the RSA Parameters. The whole structure
		/// is defined with:
		/// 
		/// RSAParameter = Empty constructor on .NET. It contains all the parameters
		///                which could be assigned to RSA somehow, this is not the 'contains'
		///                definition but can be assigned to. So reading out the keys is sad.
		/// 
		/// RSA			 = Contains the RSAParameters, but ONLY if they contain a xmlstring
		///                or if they are read out of the key container (as the RSAParameter
		///                is reading out the given structure, but setting the members would
		///                return an error, when they're already set by the RSA.GetKey
		///                method, in this case we return an empty RSAParameters!)
		/// </summary>
		/// <param name="hexKey"></param>
		/// <returns>Returns the key as RSAParameters</returns>
		public static RSAParameters SetPublicKey(string hexKey)
		{
			string[] key = ASN1.ReadStructure (hexKey);
			// the first imported structure is the modulus
			// if the modulus is padded with 0 bytes we remove the padding
			for (int i = 0; i < key.Length; i ++) {
				if(key[i] != null) {
					// Leading "00" pairs are stripped from every field, not only the modulus, so a
					// field of all zeros ends up empty.
					while (key[i].Length > 0 && key[i].StartsWith("00")) {
						key[i] = key[i].Remove(0,2);
					}	// while
				}	// if
			}	// for
			// return read out PKCS1 RSA Key in RSAParameters structure
			RSAParameters structure = new RSAParameters();
			// The public structure holds modulus then exponent. The private structure is shifted
			// by one because of the version field.
			structure.Modulus = Codec.HexToByteArray (key [0]);	// modulus
			structure.Exponent = Codec.HexToByteArray (key [1]);	// exponent
			structure.D = null;
			structure.P = null;
			structure.Q = null;
			structure.DP = null;
			structure.DQ = null;
			structure.InverseQ =  null;
			return structure;
		}
		
		/// <summary>
		/// Read out the private key of the RSA Parameters. The whole structure
		/// is defined with:
		/// 
		/// RSAParameter = Empty constructor on .NET. It contains all the parameters
		///                which could be assigned to RSA somehow, this is not the 'contains'
		///                definition but can be assigned to. So reading out the keys is sad.
		/// 
		/// RSA			 = Contains the RSAParameters, but ONLY if they contain a xmlstring
		///                or if they are read out of the key container (as the RSAParameter
		///                is reading out the given structure, but setting the members would
		///                return an error, when they're already set by the RSA.GetKey
		///                method, in this case we return an empty RSAParameters!)
		/// </summary>
		/// <param name="hexKey"></param>
		/// <returns>Returns the key as RSAParameters</returns>
		public static RSAParameters SetPrivateKey(string hexKey)
		{
			string[] key = ASN1.ReadStructure (hexKey);
			// the first imported structure is the modulus
			// if the modulus is padded with 0 bytes we remove the padding
			for (int i = 0; i < key.Length; i ++) {
				if (key[i] != null) {
					while (key[i].Length > 0 && key[i].StartsWith("00")) {
						key[i] = key[i].Remove(0,2);
					}	// while
				}	// if
			}	// for
			// return read out PKCS1 RSA Key in RSAParameters structure
			RSAParameters structure = new RSAParameters();
			structure.Modulus = Codec.HexToByteArray (key [1]);	
			structure.Exponent = Codec.HexToByteArray (key [2]);	
			structure.D = Codec.HexToByteArray (key [3]);
			structure.P = Codec.HexToByteArray (key [4]);
			structure.Q = Codec.HexToByteArray (key [5]);
			structure.DP = Codec.HexToByteArray (key [6]);
			structure.DQ = Codec.HexToByteArray (key [7]);
			structure.InverseQ =  Codec.HexToByteArray (key [8]);
			return structure;
		}
		
		#endregion
		
		#region Padding		
		
		/// <summary>
		/// PKCS1 padding of the data that needs to be signed, since the hash needs to be
		/// the same size as the blocks. (The encoding algorithm takes an input block and modifies it
		/// to obtain the output block. This is per se ok, as long as we make sure that the input
		/// goes in the right place on the other side)
		/// </summary>
		/// <param name="data">Data to pad</param>
		/// <param name="blocksize">Block size to reach</param>
		/// <param name="paddingType">Padding type 1 or 2</param>
		/// <returns>Padded output stream</returns>
		private static byte[] AddPadding(byte[] data, int blocksize, int paddingType)
		{
			// generator for random number
			RandomNumberGenerator rnd = RandomNumberGenerator.Create();
			// One byte is drawn at a time, and GetNonZeroBytes guarantees it is never 0, so it
			// cannot be mistaken for the separator.
			byte[] randomByte = new byte[1];
			// prepare block of 128 (block size) zeros
			byte[] paddedBlock = new byte[blocksize];		
			// block type (first byte in block)
			switch (paddingType)
			{
				case PKCS1_PADDING_TYPE1 :
					// padding of bytes: 0xFF, 0x00, plain message data
					paddedBlock[0] = PKCS1_PADDING_TYPE1;
					break;
				case PKCS1_PADDING_TYPE2 :
					// random padding of bytes: 0x00, 0x00, pseudorandom nonzero bytes until end
					paddedBlock[0] = PKCS1_PADDING_TYPE2;
					break;
			}
			int i = 1;
			// The loop fills up to the separator position. Uses != rather than <, so data longer
			// than blocksize - 2 would run past the array.
			for (; i != (paddedBlock.Length - data.Length - 1); i++) {
				if (paddingType == PKCS1_PADDING_TYPE1) {
					// padding of bytes: 0xFF
					paddedBlock[i] = 0xFF;
				}
				else {
					// random padding of bytes: random nonzero bytes until end
					rnd.GetNonZeroBytes(randomByte);
					paddedBlock[i] = randomByte[0];
				}
			}

			// zero byte after padding
			paddedBlock[i] = 0x0;
			// copy raw data after padding
			Array.Copy(data, 0, paddedBlock, i + 1, data.Length);			
			return paddedBlock;
		}

		/// <summary>
		/// Extract padding from the block and return the extracted data
		/// </summary>
		/// <param name="data">Padded input data</param>
		/// <param name="blocksize">Minimum block size</param>
		/// <returns>Raw output stream</returns>
		private static byte[] ExtractPadding(byte[] data, int blocksize)
		{
			// decrypted data must be at least as large as the data before encoding
			if (data.Length < blocksize) {
				// The leading zero byte was already removed by RSA.DecodeBlock, so the type byte
				// is expected at index 0.
				throw new Exception ("Crypto.CheckPKCS1PaddingType1: block truncated");
			}
			// public key operation: the block must be of type 1
			if (data[0] != PKCS1_PADDING_TYPE1) {
				throw new Exception ("Crypto.CheckPKCS1PaddingType1: unknown block type");
			}
			// type 1 padding consists of 0xFF bytes up to the zero separator
			int i = 1;
			// The scan stops at the first zero. Any byte other than 0xFF before it is rejected.
			for (; i < data.Length; i++) {
				if (data[i] == 0) {
					break;
				}
				if (data[i] != 0xFF) {
					throw new Exception ("Crypto.CheckPKCS1PaddingType1: invalid padding byte");
				}
			}
			i += 1;
			// The data must start at index 11 or later, which means at least 9 padding bytes. A
			// separator at the very end is rejected.
			if (i >= data.Length || i < PKCS1_HEADER_LENGTH)
			{
				throw new Exception ("Crypto.CheckPKCS1PaddingType1: no data in block");
			}
			byte[] data2 = new byte [data.Length - i ];
			Array.Copy(data, i, data2, 0, data2.Length);
			return data2;			
		}

		#endregion
		
		#region Crypt
		
		// Include padding to data
		public static byte[] EncodeBlock (byte[] data, RSAParameters key) {

			// The block sizes follow from the modulus bit length, so the same key must be used on
			// both sides.
			int keyBitLength = new BigInteger(key.Modulus).bitLength();
			
			BlockSize blockSize = new BlockSize (keyBitLength, true);
			
			// Assert input, to make sure we don't exceed the block size
			blockSize.CheckBlockSize (data);
			
			// Calculate PKCS1 padded data
			byte[] paddedData = AddPadding (data, blockSize.inputBlockSize, PKCS1_PADDING_TYPE1);
			
			// Encrypt (sign) padded data block
			return RSA.EncodeBlock (paddedData, key, blockSize.outputBlockSize);
		}
		
		// Extract padding from data
		public static byte[] DecodeBlock (byte[] data, RSAParameters key) {

			int keyBitLength = new BigInteger(key.Modulus).bitLength();
			
			BlockSize blockSize = new BlockSize (keyBitLength, false);

			// Assert input, to make sure we don't exceed the block size			
			blockSize.CheckBlockSize (data);
			
			// decode block with the public key
			byte[] paddedResult = RSA.DecodeBlock (data, key);
			
			// Calculate raw data
			byte[] unpaddedResult = ExtractPadding (paddedResult, blockSize.outputBlockSize);
			return unpaddedResult;
		}
		
		#endregion
	}
}
