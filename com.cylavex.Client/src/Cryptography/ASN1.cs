/*
 * Writes and reads a minimal DER-style encoding of key parts as hex strings. AppendField adds
 * INTEGER fields to a hex buffer that ToString returns. ReadStructure parses a SEQUENCE of
 * INTEGERs back into hex values, using GetFieldSize for the sequence's length.
 */
using System;
using System.IO;
using System.Text;

using com.cylavex.Client.Utilities;

namespace com.cylavex.Client.Cryptography
{
	/// <summary>
	/// Implements some of the ASN.1 features, needed for PKCS1
	/// </summary>
	internal class ASN1 
	{
		const int ASN1_TYPE_INTEGER = 2;
		const int ASN1_TYPE_NULL = 5;
		const int ASN1_TYPE_SEQUENCE = 16;
        
		/// <summary>
		/// Holds hex text, so Length counts two characters per encoded byte.
		/// </summary>
		System.Text.StringBuilder writer = new System.Text.StringBuilder();

		public ASN1()
		{
		}

		public int Length
		{
			get { 
				return writer.Length;
			}
		}

		public void AppendField (byte[] bytes)
		{
			writer.Append(Codec.ByteToHex(ASN1_TYPE_INTEGER));
			// The length is written as one byte, e.g. a 64-byte value is emitted as 02 40 followed
			// by 128 hex digits.
			writer.Append(Codec.ByteToHex((byte)bytes.Length));
			for (int i=0; i<bytes.Length;i++)
			{
				writer.Append(Codec.ByteToHex(bytes[i]));
			}
		}
	
		public override string ToString() 
		{
			return writer.ToString();
		}


		/// <summary>
		/// Short form: a first byte below 0x80 is the length itself. Long form: the low seven bits
		/// give how many length bytes follow, at most two, e.g. 81 80 gives 128 and 82 01 00 gives
		/// 256.
		/// </summary>
		private static int GetFieldSize(MemoryStream data)
		{
			int fieldSize;
			// one byte read
			int read = data.ReadByte();
			if ((read & 0x80) == 0) 
			{
				fieldSize = (read & 0x7f);
			} 
			else 
			{
				int size = (read & 0x7f);
				if (size>2) 
				{
					throw new Exception("ASN1.GetFieldSize: field size to big, not support");
				}
				fieldSize = data.ReadByte();
				if (size==2) 
				{
					fieldSize = (fieldSize << 8) + data.ReadByte();
				}
			}
			return fieldSize;
		}

		// read structure, returns array of values as hex string
		public static string[] ReadStructure (string hexStructure)
		{
			byte[] bdata = Codec.HexToByteArray (hexStructure);
			MemoryStream data = new MemoryStream(bdata);
			string[] values = new string[10];
			int i=0;

			int typeByte = data.ReadByte();
			// The low five bits hold the tag number, so a constructed SEQUENCE byte 0x30 yields
			// 16.
			int type = (typeByte & 0x1f);
			if (type != ASN1_TYPE_SEQUENCE) 
			{
				throw new Exception ("PKCS1.ReadKey: Expected SEQUENCE not found");
			}
			// ignore SEQUENCE, but read size
			int sequenceSize = GetFieldSize(data);
			// check size
			if (sequenceSize > data.Length-data.Position) 
			{
				throw new Exception ("ASN1.ReadStructure: LENGTH is longer than rest of data");
			}

			while (data.Position<data.Length)
			{
				// read integer end size
				int typeByte2 = data.ReadByte();
                
				int type2 = (typeByte2 & 0x1f);
				if (type2 != ASN1_TYPE_INTEGER) 
				{
					throw new Exception ("ASN1.ReadStructure: Unknown type, INTEGER expected");
				}
				// read value
				int valueSize = data.ReadByte();

				// Each INTEGER length is read as a single byte, unlike the sequence header; a
				// length beyond the remaining bytes throws.
				if (valueSize > data.Length-data.Position) 
				{
					throw new Exception ("ASN1.ReadStructure: Field size is longer than rest of data");
				}

				// Zero-length integers are skipped without taking a slot; at most ten values are
				// kept and unused slots stay null.
				if (valueSize>0)
				{
					// value != 0
					byte[] value = new byte[valueSize];
					data.Read(value, 0, valueSize);
					if (i==values.Length)
					{
						throw new Exception ("ASN1.ReadStructure: To many elements!");
					}
					values[i] = Codec.ByteArrayToHex (value);
					i++;
				}
			}
			return values;
		}
	}
}
