/*
 * Converts between bytes and hex text and URL-encodes strings for the HTTP exchange. The hex
 * helpers are inverses for even-length lowercase or uppercase input, and ByteToHex always writes
 * two lowercase digits per byte.
 */
using System;
using System.Text;
using System.Web;

namespace com.cylavex.Client.Utilities {

	internal class Codec {
		
		public Codec () {
		}
		
		#region ByteToHex()
		
		private static char [] hexValues = { '0', '1', '2', '3', '4', '5', '6', '7', '8', '9',
			 									'a', 'b', 'c', 'd', 'e', 'f' } ;
		
		public static string ByteToHex (byte b) {
			
			char [] chars = new char [2];
			// The high nibble selects the first digit, so 0xA5 becomes "a5".
			chars [0] = hexValues [(b & 0xF0) >> 4];
			chars [1] = hexValues [b & 0x0F];

			return new string (chars);
		}

		#endregion
		
		#region ByteArrayToHex()

		// Convert an array of bytes to a string of hex digits
		public static string ByteArrayToHex (byte [] bytes) {
			
			StringBuilder builder = new StringBuilder ();
			for (int i = 0; i < bytes.Length; i++) {
				builder.Append (ByteToHex (bytes [i]));
			}
			return builder.ToString();
		}

		#endregion
		
		#region HexToByte()

		// Convert a char to a byte
		public static byte HexToByte (char hex) {
			
			// Both letter cases are accepted: 'C' and 'c' both give 12, and anything else throws.
			int value;
			if ('0' <= hex && hex <= '9') {
				value = hex - '0';
			} else if ('A' <= hex && hex <= 'F') {
				value = (hex - 'A') + 10;
			} else if ('a' <= hex && hex <= 'f') {
				value = (hex - 'a') + 10;
			} else {
				throw new Exception ("Codec.HexToByte: cannot convert non hex value '" + hex + "' to byte");
			}
			return (byte) value;
		}
		
		#endregion

		#region HexToByteArray()

		// Convert a string of hex digits into a byte array
		public static byte [] HexToByteArray (string hex) {
			
			// An odd length gets a leading zero, so "abc" becomes "0abc" and then bytes 0x0a,
			// 0xbc; an empty string gives an empty array.
			if (hex.Length % 2 == 1) {
				hex = "0" + hex;
			}
			char [] hexArray = hex.ToCharArray();
			byte [] bytes = new byte [hexArray.Length / 2];
			for (int i = 0; i < bytes.Length; i++) {
				bytes [i] = (byte) ((Codec.HexToByte (hexArray [i * 2 + 0]) << 4) + Codec.HexToByte (hexArray [i * 2 + 1]));
			}
			return bytes;
		}
		
		#endregion
		
		#region ReverseByteArray()
		
		public static byte [] ReverseByteArray (byte [] data) {
			byte [] reverseData = new byte [data.Length];
			int i = 0;
			int j = data.Length - 1;
			// The loop copies from the front into the back, so {1,2,3} becomes {3,2,1} in a new
			// array and the input is left unchanged.
			while (i < data.Length) {
				reverseData [j] = data [i];
				i++;
				j--;
			}
			return reverseData;
		}

		#endregion
		
		/********************************************************************************************/
		/* Url encoding and decoding                                                                */
		/********************************************************************************************/

		#region UrlEncode()
		
		public static string UrlEncode (string text) {
            // HttpUtility.UrlEncode encodes as UTF-8 and turns spaces into '+'.
            return System.Web.HttpUtility.UrlEncode (text);
		}

		#endregion
		
		#region UrlDecode()
		
		public static string UrlDecode (string text) {
			return System.Web.HttpUtility.UrlDecode (text);
		}

		#endregion
		
		// is 1 byte per character of input string
		public static string UrlEncodeIso8859 (string urlData)
		{
			// Each character becomes one ISO-8859-1 byte, and characters outside that set are
			// replaced by the encoding's fallback character.
			System.Text.Encoding iso = System.Text.Encoding.GetEncoding("iso8859-1");
			byte[] bytes = iso.GetBytes(urlData);
			StringBuilder builder = new StringBuilder();
			for (int i = 0; i < bytes.Length; i++)
			{
				byte b = bytes[i];
				// Control bytes and bytes above 127 become "%" plus two lowercase hex digits, so
				// 0xE9 becomes "%e9". The other bytes are encoded one character at a time, so '&'
				// becomes "%26" and ' ' becomes "+".
				if ((b < 32) || (b > 127))
				{
					builder.Append ('%');
					builder.Append (Codec.ByteToHex (b));
				} else {
					builder.Append (Codec.UrlEncode (Convert.ToChar (b).ToString()));
				}
			}
			return builder.ToString();
		}
	}
}
