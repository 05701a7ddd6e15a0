using System;
using System.IO;

namespace IxroRa.Qvx.QvxLibrary
{
	public static class QvxUtil
	{
		/// <summary>
		/// Writes a four-byte length and then the bytes in the standard encoding; the length counts
		/// bytes, not characters.
		/// </summary>
		internal static void WriteProperly(this BinaryWriter writer, string value)
		{
			var bytes = QvxConnection.StdEncoding.GetBytes(value);
			writer.Write((int)bytes.Length);
			writer.Write(bytes);
		}

		internal static bool Contains(this string source, string toCheck, StringComparison comp)
		{
			return source.IndexOf(toCheck, comp) >= 0;
		}

	}

	public static class DebugHelper
	{
		public static bool Enabled = true;

		public static void Assert(bool isTrue, string message = "", string detailMessage ="", params object[] args)
		{

        }

		public static void Fail(string message)
		{
		}

		public static void Launch()
		{
		}

		public static void Break()
		{
		}
	}
}
