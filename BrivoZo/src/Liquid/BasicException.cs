/*
 * Wraps a BasicError code and optional detail text as an exception, and builds its text through
 * BasicInterpreter.GetErrorText.
 */
using System;

namespace BrivoZo.Liquid
{
	[Serializable()]
	public class BasicException : Exception
	{
		private BasicError basicError;
		private string data;

		public BasicException(BasicError basicError)
		{
			this.basicError = basicError;
			// No detail was given, so ToString passes an empty string to GetErrorText.
			data = "";
		}

		public BasicException(BasicError basicError, string data)
		{
			this.basicError = basicError;
			this.data = data;
		}

		public BasicError GetBasicError()
		{
			return basicError;
		}

		public override string ToString()
		{
			return BasicInterpreter.GetErrorText(basicError, data);
		}
	}
}
