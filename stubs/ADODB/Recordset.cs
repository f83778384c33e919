// Plain stand-in of Outlook's MAPI (ADODB) for this machine, written from the project's callers: the
// forward-only recordset that a MAPI table's ExecSQL returns (rows of named fields).
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("Interop.Redemption")]

namespace ADODB
{
    public class Recordset
    {
        private readonly List<string> _names;
        private readonly List<object[]> _rows;
        private int _position;

        internal Recordset(List<string> names, List<object[]> rows)
        {
            _names = names;
            _rows = rows;
        }

        public bool EOF => _rows == null || _position >= _rows.Count;

        /// <summary>
        /// The fields of the current row.
        /// </summary>
        public Fields Fields => new Fields(_names.Select((name, i) => new Field(name, _rows[_position][i])).ToList());

        public void MoveNext()
        {
            _position++;
        }

        public void Close()
        {
            _rows.Clear();
        }
    }

    public class Fields
    {
        private readonly List<Field> _fields;

        internal Fields(List<Field> fields)
        {
            _fields = fields;
        }

        public int Count => _fields.Count;

        /// <summary>
        /// A field by its 0-based position or by its name.
        /// </summary>
        public Field this[object Index] => Index is string name ? _fields.First(f => f.Name == name) : _fields[(int)Index];
    }

    public class Field
    {
        internal Field(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }

        public object Value { get; }
    }
}
