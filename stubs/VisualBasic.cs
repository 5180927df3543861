// Stand-in for the two members of Microsoft.VisualBasic that the page calls:
// Debian's Mono has no Microsoft.VisualBasic.dll.
using System;
using System.Globalization;

namespace Microsoft.VisualBasic
{
	public static class Information
	{
		// true when the value is a number or reads as one
		public static bool IsNumeric(object expression)
		{
			if (expression is string s)
				return double.TryParse(s, NumberStyles.Any, CultureInfo.CurrentCulture, out double d);
			IConvertible c = expression as IConvertible;
			return c != null && c.GetTypeCode() >= TypeCode.SByte && c.GetTypeCode() <= TypeCode.Decimal;
		}
	}

	public static class Strings
	{
		// the last length characters; "" for null
		public static string Right(string str, int length)
		{
			if (str == null)
				return "";
			return length >= str.Length ? str : str.Substring(str.Length - length);
		}
	}
}
