// Stand-in for SAP's .NET Connector (namespace SAP.Middleware.Connector): metadata, functions,
// structures, tables and table views, holding typed values as the SAP data types do.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SAP.Middleware.Connector
{
    /// <summary>
    /// Ten types only; the connector's RfcDataType has more, such as BYTE, INT2 and XSTRING.
    /// </summary>
    public enum RfcDataType { CHAR, NUM, DATE, TIME, BCD, FLOAT, INT4, STRING, STRUCTURE, TABLE }

    public class RfcParameterMetadata
    {
        internal RfcParameterMetadata(string name, RfcDataType type, int length = 0, int decimals = 0,
            RfcStructureMetadata lineType = null)
        {
            Name = name;
            DataType = type;
            Length = length;
            Decimals = decimals;
            LineType = lineType;
        }

        public string Name { get; }
        public RfcDataType DataType { get; }
        internal int Length { get; }
        internal int Decimals { get; }
        internal RfcStructureMetadata LineType { get; }

        /// <summary>The one-letter ABAP type of the field.</summary>
        internal char AbapType => "CNDTPFIg"[Math.Min((int)DataType, 7)];

        /// <summary>Characters the field takes as text.</summary>
        internal int OutputLength => DataType == RfcDataType.INT4 ? 11 : DataType == RfcDataType.BCD ? Length + 2
            : DataType == RfcDataType.FLOAT ? 24 : Length;

        internal object Initial()
        {
            switch (DataType)
            {
                case RfcDataType.NUM: case RfcDataType.DATE: case RfcDataType.TIME: return new string('0', Length);
                case RfcDataType.INT4: return 0;
                case RfcDataType.BCD: return 0m;
                case RfcDataType.FLOAT: return 0d;
                case RfcDataType.TABLE: return new RfcTable(LineType);
                case RfcDataType.STRUCTURE: return new RfcStructure(LineType);
                default: return string.Empty;
            }
        }

        internal object Convert(object value)
        {
            if (value == null) return Initial();
            var text = value is char c ? c.ToString() : System.Convert.ToString(value, CultureInfo.InvariantCulture);
            try
            {
                switch (DataType)
                {
                    case RfcDataType.CHAR: return Length > 0 && text.Length > Length ? text.Substring(0, Length) : text;
                    case RfcDataType.NUM: case RfcDataType.DATE: case RfcDataType.TIME:
                        text = text.Trim();
                        if (text.Length > Length || !text.All(char.IsDigit)) throw new FormatException();
                        return text.PadLeft(Length, '0');
                    case RfcDataType.INT4: return text.Trim().Length == 0 ? 0 : int.Parse(text, CultureInfo.InvariantCulture);
                    case RfcDataType.BCD: return Math.Round(decimal.Parse(text, CultureInfo.InvariantCulture), Decimals);
                    case RfcDataType.FLOAT: return double.Parse(text, CultureInfo.InvariantCulture);
                    case RfcDataType.STRING: return text;
                    case RfcDataType.TABLE: return ((RfcTable)value).CopyTo(new RfcTable(LineType));
                    default: return ((RfcStructure)value).CopyTo(new RfcStructure(LineType));
                }
            }
            catch (Exception e) when (e is FormatException || e is OverflowException || e is InvalidCastException)
            {
                throw new RfcConversionException($"Cannot convert '{text}' to {DataType} for {Name}");
            }
        }

        internal string Format(object value)
        {
            switch (DataType)
            {
                case RfcDataType.CHAR: return ((string)value).TrimEnd();
                case RfcDataType.BCD: return ((decimal)value).ToString("F" + Decimals, CultureInfo.InvariantCulture);
                case RfcDataType.FLOAT: return ((double)value).ToString("R", CultureInfo.InvariantCulture);
                default: return System.Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }

        public override string ToString() => $"{Name} {DataType}({Length},{Decimals})";
    }

    public class RfcStructureMetadata
    {
        internal RfcStructureMetadata(string name, params RfcParameterMetadata[] fields)
        {
            Name = name;
            Fields = fields.ToList();
        }

        internal string Name { get; }
        internal List<RfcParameterMetadata> Fields { get; }

        internal int IndexOf(string name)
        {
            var index = Fields.FindIndex(f => f.Name == name);
            if (index < 0) throw new RfcInvalidParameterException($"Element {name} of container metadata {Name} unknown");
            return index;
        }

        public override string ToString() => $"STRUCTURE {Name}: " + string.Join(", ", Fields);
    }

    public class RfcFunctionMetadata
    {
        internal RfcFunctionMetadata(string name, params RfcParameterMetadata[] parameters)
        {
            Name = name;
            Parameters = new RfcStructureMetadata(name, parameters);
        }

        public string Name { get; }
        internal RfcStructureMetadata Parameters { get; }

        public RfcParameterMetadata this[string name] => Parameters.Fields[Parameters.IndexOf(name)];

        public override string ToString() => $"FUNCTION {Name}: " + string.Join(", ", Parameters.Fields);
    }

    /// <summary>
    /// A small part of the connector's container interface, which also has typed getters and
    /// setters such as GetDecimal and GetDouble.
    /// </summary>
    public interface IRfcDataContainer
    {
        object GetValue(string name);
        string GetString(string name);
        string GetString(int index);
        int GetInt(string name);
        IRfcTable GetTable(string name);
        IRfcStructure GetStructure(string name);
        IRfcStructure GetStructure(string name, bool create);
        void SetValue(string name, object value);
        void SetValue(int index, object value);
    }

    public interface IRfcParameter
    {
        RfcParameterMetadata Metadata { get; }
    }

    public interface IRfcField
    {
        string GetString();
    }

    public interface IRfcFunction : IRfcDataContainer, IEnumerable<IRfcParameter>
    {
        RfcFunctionMetadata Metadata { get; }
        IRfcParameter this[string name] { get; }
        void Invoke(RfcDestination destination);
    }

    public interface IRfcStructure : IRfcDataContainer, IEnumerable<IRfcField> { }

    /// <summary>
    /// The connector's IRfcTable also offers CurrentIndex, Insert and Delete among others, while
    /// here a table can only grow by Append.
    /// </summary>
    public interface IRfcTable : IRfcDataContainer, IEnumerable<IRfcStructure>
    {
        int Count { get; }
        int RowCount { get; }
        IRfcStructure CurrentRow { get; }
        void Append();
        void Append(IRfcStructure row);
    }

    public interface ISupportTableView
    {
        IRfcTableView DefaultView { get; }
    }

    public interface IRfcTableView : IList { }

    public interface IRfcStructureView
    {
        object this[string name] { get; }
        object this[int index] { get; }
    }

    /// <summary>The data container members, read and written on the structure that Data names.</summary>
    internal abstract class RfcContainer : IRfcDataContainer
    {
        protected abstract RfcStructure Data { get; }

        public object GetValue(string name)
        {
            var i = Data.Metadata.IndexOf(name);
            return Data.Metadata.Fields[i].DataType == RfcDataType.CHAR ? Data.Format(i) : Data.Values[i];
        }

        public string GetString(string name) => Data.Format(Data.Metadata.IndexOf(name));
        public string GetString(int index) => Data.Format(Data.Check(index));

        public int GetInt(string name)
        {
            var i = Data.Metadata.IndexOf(name);
            return (int)new RfcParameterMetadata(name, RfcDataType.INT4).Convert(Data.Values[i] is decimal d ? (int)d : Data.Values[i]);
        }

        public IRfcTable GetTable(string name) => Data.Values[Data.Metadata.IndexOf(name)] as IRfcTable
                                                  ?? throw new RfcInvalidParameterException($"{name} is not a table");
        public IRfcStructure GetStructure(string name) => GetStructure(name, true);
        public IRfcStructure GetStructure(string name, bool create) => Data.Values[Data.Metadata.IndexOf(name)] as IRfcStructure
                                                                      ?? throw new RfcInvalidParameterException($"{name} is not a structure");

        public void SetValue(string name, object value) => SetValue(Data.Metadata.IndexOf(name), value);

        public void SetValue(int index, object value)
        {
            var data = Data;
            data.Values[data.Check(index)] = data.Metadata.Fields[index].Convert(value);
        }
    }

    internal class RfcStructure : RfcContainer, IRfcStructure, IRfcStructureView
    {
        internal RfcStructure(RfcStructureMetadata metadata)
        {
            Metadata = metadata;
            Values = metadata.Fields.Select(f => f.Initial()).ToArray();
        }

        internal RfcStructureMetadata Metadata { get; }
        internal object[] Values { get; }
        protected override RfcStructure Data => this;

        internal int Check(int index) => index >= 0 && index < Values.Length ? index
            : throw new RfcInvalidParameterException($"Index {index} out of range for {Metadata.Name}");

        internal string Format(int index) => Metadata.Fields[index].Format(Values[index]);

        /// <summary>Copies the fields of this structure that the target has too, by name.</summary>
        internal RfcStructure CopyTo(RfcStructure target)
        {
            for (var i = 0; i < Values.Length; i++)
            {
                var j = target.Metadata.Fields.FindIndex(f => f.Name == Metadata.Fields[i].Name);
                if (j >= 0) target.Values[j] = target.Metadata.Fields[j].Convert(Values[i]);
            }
            return target;
        }

        object IRfcStructureView.this[string name] => GetValue(name);
        object IRfcStructureView.this[int index] => Values[Check(index)];

        public IEnumerator<IRfcField> GetEnumerator() =>
            Enumerable.Range(0, Values.Length).Select(i => (IRfcField)new RfcField(this, i)).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        private class RfcField : IRfcField
        {
            private readonly RfcStructure _owner;
            private readonly int _index;
            public RfcField(RfcStructure owner, int index) { _owner = owner; _index = index; }
            public string GetString() => _owner.Format(_index);
        }
    }

    internal class RfcTable : RfcContainer, IRfcTable, ISupportTableView
    {
        private int _current = -1;

        internal RfcTable(RfcStructureMetadata lineType) => LineType = lineType;

        internal RfcStructureMetadata LineType { get; }
        internal List<RfcStructure> Rows { get; } = new List<RfcStructure>();

        public int Count => Rows.Count;
        public int RowCount => Rows.Count;
        public IRfcStructure CurrentRow => Data;

        protected override RfcStructure Data => _current >= 0 && _current < Rows.Count ? Rows[_current]
            : throw new RfcInvalidParameterException($"Table {LineType.Name} has no current row");

        public void Append()
        {
            Rows.Add(new RfcStructure(LineType));
            _current = Rows.Count - 1;
        }

        /// <summary>Appends a copy of a row of any table, field by field name.</summary>
        public void Append(IRfcStructure row)
        {
            Append();
            ((RfcStructure)row).CopyTo(Rows[_current]);
        }

        internal void Clear()
        {
            Rows.Clear();
            _current = -1;
        }

        internal RfcTable CopyTo(RfcTable target)
        {
            if (target == this) return this;
            target.Clear();
            foreach (var row in Rows) target.Append(row);
            return target;
        }

        public IRfcTableView DefaultView => new RfcTableView(Rows);

        public IEnumerator<IRfcStructure> GetEnumerator() => Rows.Cast<IRfcStructure>().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        private class RfcTableView : ArrayList, IRfcTableView
        {
            public RfcTableView(IEnumerable<RfcStructure> rows) : base(rows.ToList()) { }
        }
    }

    internal class RfcFunction : RfcContainer, IRfcFunction
    {
        private readonly FunctionModule _module;
        private readonly RfcStructure _parameters;

        internal RfcFunction(FunctionModule module)
        {
            _module = module;
            _parameters = new RfcStructure(module.Metadata.Parameters);
        }

        public RfcFunctionMetadata Metadata => _module.Metadata;
        protected override RfcStructure Data => _parameters;

        public IRfcParameter this[string name] => new RfcParameter(Metadata[name]);

        /// <summary>Runs the module in the system the destination logs on to.</summary>
        public void Invoke(RfcDestination destination) => _module.Run(destination.LogOn(), this);

        public IEnumerator<IRfcParameter> GetEnumerator() =>
            Metadata.Parameters.Fields.Select(p => (IRfcParameter)new RfcParameter(p)).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        private class RfcParameter : IRfcParameter
        {
            public RfcParameter(RfcParameterMetadata metadata) => Metadata = metadata;
            public RfcParameterMetadata Metadata { get; }
        }
    }
}
