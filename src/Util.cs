/*
 * Character classifiers for the interpreter's scanner; only ASCII ranges count, whitespace
 * excludes '\n', which ends statement lines, and IsAlpha accepts only uppercase letters.
 */
using System;

namespace GameSharpInterp
{
	static class Util
	{
		public static Boolean IsWhiteSpace (Char ch)
		{
			if (ch == ' ')
				return true;
			if (ch == '\r')
				return true;
			if (ch == '\t')
				return true;
			return false;
		}

		public static Boolean IsNumber (Char ch)
		{
			if (ch >= '0' && ch <= '9')
				return true;
			return false;
		}

		public static Boolean IsHexNumber (Char ch)
		{
			if (ch >= '0' && ch <= '9')
				return true;
			if (ch >= 'A' && ch <= 'F')
				return true;
			if (ch >= 'a' && ch <= 'f')
				return true;
			return false;
		}

		public static Boolean IsAlpha (Char ch)
		{
			if (ch >= 'A' && ch <= 'Z')
				return true;
			return false;
		}
	}
}
