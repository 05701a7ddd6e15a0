/*
 * Builds a fixed set of named output-type presets, each pairing a QvxFieldType, which decides how
 * the pipe writer encodes values, with a FieldAttrType, a null representation, a maximum size and
 * sometimes a display format. All of them are created once in the static constructor and exposed
 * as static properties with private setters. Code in the same assembly looks a preset up by its
 * property name through ContainsConfiguration and GetConfiguration, so renaming a property changes
 * which names resolve. Most presets come in pairs: one carries the value in a numeric type, and a
 * FromText twin sends it as QVX_TEXT with the same attribute type.
 */
using Garvovex.Connectors.SDK.Common.Metadata;
using IxroRa.Qvx.QvxLibrary;
using System.Linq;

namespace Garvovex.Connectors.SDK.Common.Qvx
{
    public class QvxTargetTypeConfigurations
    {

        /// <summary>
        /// Every preset here uses QVUNULLFLAG for nulls.
        /// </summary>
        public static QvxTargetTypeMetadata String { get; private set; }
        public static QvxTargetTypeMetadata Int64 { get; private set; }
        public static QvxTargetTypeMetadata Int64FromText { get; private set; }
        /// <summary>
        /// Int32 uses QVX_UNKNOWN with a size of 4; for QVX_UNKNOWN the pipe writer picks the
        /// integer width from the column's byte length.
        /// </summary>
        public static QvxTargetTypeMetadata Int32 { get; private set; }
        public static QvxTargetTypeMetadata Int32FromText { get; private set; }
        /// <summary>
        /// Int16 uses QVX_SIGNED_INTEGER, which the pipe writer encodes in two bytes, while Byte
        /// and Bit use QVX_UNSIGNED_INTEGER, encoded in one byte.
        /// </summary>
        public static QvxTargetTypeMetadata Int16 { get; private set; }
        public static QvxTargetTypeMetadata Int16FromText { get; private set; }
        public static QvxTargetTypeMetadata Byte { get; private set; }
        public static QvxTargetTypeMetadata ByteFromText { get; private set; }
        public static QvxTargetTypeMetadata Real { get; private set; }
        public static QvxTargetTypeMetadata Money { get; private set; }



        /// <summary>
        /// Bit has exactly the same settings as Byte.
        /// </summary>
        public static QvxTargetTypeMetadata Bit
        {
            get;
            private set;
        }


        public static QvxTargetTypeMetadata BitFromText
        {
            get;
            private set;
        }



        public static QvxTargetTypeMetadata DateTime
        {
            get;
            private set;
        }


        public static QvxTargetTypeMetadata DateTimeFromText
        {
            get;
            private set;
        }



        public static QvxTargetTypeMetadata Date
        {
            get;
            private set;
        }


        public static QvxTargetTypeMetadata DateFromText
        {
            get;
            private set;
        }



        public static QvxTargetTypeMetadata Time
        {
            get;
            private set;
        }


        public static QvxTargetTypeMetadata TimeFromText
        {
            get;
            private set;
        }


        public static QvxTargetTypeMetadata Interval
        {
            get;
            private set;
        }


        public static QvxTargetTypeMetadata IntervalFromText
        {
            get;
            private set;
        }

        public static QvxTargetTypeMetadata DateDual
        {
            get;
            private set;
        }


        public static QvxTargetTypeMetadata TimeDual
        {
            get;
            private set;
        }

        /// <summary>
        /// Format strings attached to presets as FieldFormat; this class only stores them and does
        /// not parse with them.
        /// </summary>
        const string DateFormat = "YYYY-MM-DD";
        const string TimeFormat = "hh:mm:ss.ffffff";
        const string DateTimeFormat = "YYYY-MM-DD hh:mm:ss.ffffff";
        const string IntervalFormat = "d hh:mm:ss.ffffff";
        const string Int64Format = "######################";
        /// <summary>
        /// Runs once before any member is first used, so every property is set before a lookup can
        /// read it.
        /// </summary>
        static QvxTargetTypeConfigurations()
        {
            // maxSizeBytes is 0 for most presets; Int32 and the integer FromText presets carry 8,
            // 4, 2 or 1 to match their integer width.
            String = new QvxTargetTypeMetadata(
                QvxFieldType.QVX_TEXT,
                FieldAttrType.ASCII,
                QvxNullRepresentation.QVUNULLFLAG,
                maxSizeBytes: 0);

            // QVX_INTEGER is written by the pipe writer as eight bytes.
            Int64 = new QvxTargetTypeMetadata(
                QvxFieldType.QVX_INTEGER,
                FieldAttrType.INTEGER,
                QvxNullRepresentation.QVUNULLFLAG,
                maxSizeBytes: 0)
            {
                FieldFormat = Int64Format
            };

            Int64FromText = new QvxTargetTypeMetadata(
                QvxFieldType.QVX_TEXT,
                FieldAttrType.INTEGER,
                QvxNullRepresentation.QVUNULLFLAG,
                maxSizeBytes: 8)
            {
                FieldFormat = Int64Format
            };

            Int32 = new QvxTargetTypeMetadata(
                QvxFieldType.QVX_UNKNOWN,
                FieldAttrType.INTEGER,
                QvxNullRepresentation.QVUNULLFLAG,
                maxSizeBytes: 4);

            Int32FromText = new QvxTargetTypeMetadata(
                QvxFieldType.QVX_TEXT,
                FieldAttrType.INTEGER,
                QvxNullRepresentation.QVUNULLFLAG,
                maxSizeBytes: 4);

            Int16 = new QvxTargetTypeMetadata(
                QvxFieldType.QVX_SIGNED_INTEGER,
                FieldAttrType.INTEGER,
                QvxNullRepresentation.QVUNULLFLAG,
                maxSizeBytes: 0);

            Int16FromText = new QvxTargetTypeMetadata(
                QvxFieldType.QVX_TEXT,
                FieldAttrType.INTEGER,
                QvxNullRepresentation.QVUNULLFLAG,
                maxSizeBytes: 2);


            Byte = new QvxTargetTypeMetadata(
                QvxFieldType.QVX_UNSIGNED_INTEGER,
                FieldAttrType.INTEGER,
                QvxNullRepresentation.QVUNULLFLAG,
                maxSizeBytes: 0);

            ByteFromText = new QvxTargetTypeMetadata(
                QvxFieldType.QVX_TEXT,
                FieldAttrType.INTEGER,
                QvxNullRepresentation.QVUNULLFLAG,
                maxSizeBytes: 1);

            Real = new QvxTargetTypeMetadata(
                QvxFieldType.QVX_IEEE_REAL,
                FieldAttrType.REAL,
                QvxNullRepresentation.QVUNULLFLAG,
                maxSizeBytes: 0);

            // Money differs from Real only in its attribute type.
            Money = new QvxTargetTypeMetadata(
                QvxFieldType.QVX_IEEE_REAL,
                FieldAttrType.MONEY,
                QvxNullRepresentation.QVUNULLFLAG,
                maxSizeBytes: 0);

            Bit = new QvxTargetTypeMetadata(
                QvxFieldType.QVX_UNSIGNED_INTEGER,
                FieldAttrType.INTEGER,
                QvxNullRepresentation.QVUNULLFLAG,
                maxSizeBytes: 0);

            BitFromText = new QvxTargetTypeMetadata(
                QvxFieldType.QVX_TEXT,
                FieldAttrType.INTEGER,
                QvxNullRepresentation.QVUNULLFLAG,
                maxSizeBytes: 1);

            // The timestamp, date, time and interval presets all send an IEEE double and differ
            // only in attribute type and format.
            DateTime = new QvxTargetTypeMetadata(
                QvxFieldType.QVX_IEEE_REAL,
                FieldAttrType.TIMESTAMP,
                QvxNullRepresentation.QVUNULLFLAG,
                maxSizeBytes: 0)
            {
                FieldFormat = DateTimeFormat
            };
            DateTimeFromText = new QvxTargetTypeMetadata(
                QvxFieldType.QVX_TEXT,
                FieldAttrType.TIMESTAMP,
                QvxNullRepresentation.QVUNULLFLAG,
                maxSizeBytes: 0)
            {
                FieldFormat = DateTimeFormat
            };

            Date = new QvxTargetTypeMetadata(
                QvxFieldType.QVX_IEEE_REAL,
                FieldAttrType.DATE,
                QvxNullRepresentation.QVUNULLFLAG,
                maxSizeBytes: 0)
            {
                FieldFormat = DateFormat
            };
            DateFromText = new QvxTargetTypeMetadata(
                QvxFieldType.QVX_TEXT,
                FieldAttrType.DATE,
                QvxNullRepresentation.QVUNULLFLAG,
                maxSizeBytes: 0)
            {
                FieldFormat = DateFormat
            };

            Time = new QvxTargetTypeMetadata(
                QvxFieldType.QVX_IEEE_REAL,
                FieldAttrType.TIME,
                QvxNullRepresentation.QVUNULLFLAG,
                maxSizeBytes: 0)
            {
                FieldFormat = TimeFormat
            };
            TimeFromText = new QvxTargetTypeMetadata(
                QvxFieldType.QVX_TEXT,
                FieldAttrType.TIME,
                QvxNullRepresentation.QVUNULLFLAG,
                maxSizeBytes: 0)
            {
                FieldFormat = TimeFormat
            };

            Interval = new QvxTargetTypeMetadata(
                QvxFieldType.QVX_IEEE_REAL,
                FieldAttrType.INTERVAL,
                QvxNullRepresentation.QVUNULLFLAG,
                maxSizeBytes: 0)
            {
                FieldFormat = IntervalFormat
            };
            IntervalFromText = new QvxTargetTypeMetadata(
                QvxFieldType.QVX_TEXT,
                FieldAttrType.INTERVAL,
                QvxNullRepresentation.QVUNULLFLAG,
                maxSizeBytes: 0)
            {
                FieldFormat = IntervalFormat
            };

            // In the pipe writer a date dual carries a tag byte, an optional double and a
            // zero-terminated text; DateDual and TimeDual differ only in attribute type.
            DateDual = new QvxTargetTypeMetadata(
                QvxFieldType.QVX_DATE_DUAL,
                FieldAttrType.DATE,
                QvxNullRepresentation.QVUNULLFLAG,
                maxSizeBytes: 0);

            TimeDual = new QvxTargetTypeMetadata(
                QvxFieldType.QVX_DATE_DUAL,
                FieldAttrType.TIME,
                QvxNullRepresentation.QVUNULLFLAG,
                maxSizeBytes: 0);

        }


        /// <summary>
        /// uses Reflection to determine if there is a static property in this type with the name parameter
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        internal static bool ContainsConfiguration(string name)
        {
            // Exact, case-sensitive match against the class's public properties, all of which are
            // presets, so "Int32FromText" returns true and "int32" returns false.
            return typeof(QvxTargetTypeConfigurations).GetProperties().Any(fi => fi.Name == name);
        }

        /// <summary>
        /// uses Reflection to lookup the property in this type with the given name and returns the static QvxTargetTypeMetadata value
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        internal static QvxTargetTypeMetadata GetConfiguration(string name)
        {
            // Uses the same name match as ContainsConfiguration; an unknown name returns null.
            var refInfo = typeof(QvxTargetTypeConfigurations).GetProperties().FirstOrDefault(fi => fi.Name == name);

            if (refInfo == null) return null;
            // The target is null because the properties are static.
            return (QvxTargetTypeMetadata)refInfo.GetValue(null, null);
        }
    }
}
