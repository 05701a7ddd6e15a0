/*
 * Small helpers: a length-prefixed string writer, a substring test with a chosen comparison, and
 * the mapping from QVX field types to gRPC field and semantic types.
 */
using System;
using System.IO;

namespace IxroRa.Qvx.QvxLibrary
{
	public static class QvxUtil
	{
		internal static void WriteProperly(this BinaryWriter writer, string value)
		{
			var bytes = QvxConnection.StdEncoding.GetBytes(value);
			// The prefix is the byte count under QvxConnection.StdEncoding, not the character
			// count. BinaryWriter writes it as a 4-byte little-endian int.
			writer.Write(bytes.Length);
			writer.Write(bytes);
		}

		internal static bool Contains(this string source, string toCheck, StringComparison comp)
		{
			// An empty toCheck is found at index 0, so the result is true.
			return source.IndexOf(toCheck, comp) >= 0;
		}

		/// <summary>
		/// The gRPC field type of a field: its format type, one by one; an UNKNOWN format takes the type its
		/// values are written as (text, integer or real). Duals are sent as number and text.
		/// </summary>
		public static Garvovex.Proto.FieldType GetGrpcFieldType(QvxFieldType fieldType, FieldAttrType attrType, int nDec, out Garvovex.Proto.SemanticType semanticType)
		{
			bool dual = fieldType == QvxFieldType.QVX_QV_DUAL || fieldType == QvxFieldType.QVX_DATE_DUAL;
			// Assigned before the switches so the out value is set on every return path.
			semanticType = dual ? Garvovex.Proto.SemanticType.Dual : Garvovex.Proto.SemanticType.Default;
			switch (attrType)
			{
				case FieldAttrType.ASCII: return Garvovex.Proto.FieldType.Ascii;
				case FieldAttrType.INTEGER: return Garvovex.Proto.FieldType.Integer;
				case FieldAttrType.REAL: return Garvovex.Proto.FieldType.Real;
				case FieldAttrType.MONEY: return Garvovex.Proto.FieldType.Money;
				case FieldAttrType.DATE: return Garvovex.Proto.FieldType.Date;
				case FieldAttrType.TIME: return Garvovex.Proto.FieldType.Time;
				case FieldAttrType.TIMESTAMP: return Garvovex.Proto.FieldType.Timestamp;
				case FieldAttrType.INTERVAL: return Garvovex.Proto.FieldType.Interval;
			}
			switch (fieldType)
			{
				case QvxFieldType.QVX_TEXT: return Garvovex.Proto.FieldType.Ascii;
				case QvxFieldType.QVX_IEEE_REAL: return Garvovex.Proto.FieldType.Real;
				case QvxFieldType.QVX_QV_DUAL:
				case QvxFieldType.QVX_DATE_DUAL: return Garvovex.Proto.FieldType.Unknown;
				default: return Garvovex.Proto.FieldType.Integer;
			}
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
