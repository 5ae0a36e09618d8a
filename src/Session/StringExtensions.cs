/*
 * Copies a string into a SecureString one char at a time, then seals it read-only so it can't be
 * changed afterwards.
 */
using System.Security;

namespace SolmeTix.Session;

internal static class StringExtensions
{
	public static SecureString ToSecureString(this string value)
	{
		var secure = new SecureString();

		foreach (var c in value)
		{
			secure.AppendChar(c);
		}

		secure.MakeReadOnly();
		return secure;
	}
}
