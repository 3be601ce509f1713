/*
 * Carries the description, lengths, format, bit length, mask bytes and format string for one input
 * field as plain settable properties, with no checks between them, such as Mask length against
 * InputLength.
 */
namespace DiagnoseFramework
{
	public class InputMaskFormat
	{
		private string inputDescription;

		public string InputDescription
		{
			get{ return inputDescription; }
			set{ inputDescription = value; }
		}

		private int inputLength;
		 
		public int InputLength
		{
			get{ return inputLength; }
			set{ inputLength = value; }
		}

		private InputFormats inputFormat;

		public InputFormats InputFormat
		{
			get{ return inputFormat; }
			set{ inputFormat = value; }
		}

		private int convertToLength;

		public int ConvertToLength
		{
			get{ return convertToLength; }
			set{ convertToLength = value; }
		}
		
		private byte[] mask;

		public byte[] Mask
		{
			get{ return this.mask; }
			// Stores the caller's array itself rather than a copy, so later writes to that array
			// show through Mask.
			set{ this.mask = value; }
		}

		private int bitLength;

		public int BitLength
		{
			get{ return bitLength; }
			set{ bitLength = value; }
		}

		private string inputFormatMask;

		public string InputFormatMask
		{
			get{ return inputFormatMask; }
			set{ inputFormatMask = value; }
		}
	}
}
