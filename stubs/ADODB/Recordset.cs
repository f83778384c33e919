// Plain stand-in of Outlook's MAPI (ADODB) for this machine, written from the project's callers: the
// forward-only recordset that a MAPI table's ExecSQL returns (rows of fields).
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("Interop.Redemption")]

namespace ADODB
{
    public class Recordset
    {
        private readonly List<object[]> _rows;
        private int _position;

        internal Recordset(List<object[]> rows)
        {
            _rows = rows;
        }

        public bool EOF => _rows == null || _position >= _rows.Count;

        /// <summary>
        /// The fields of the current row.
        /// </summary>
        public Fields Fields => new Fields(_rows[_position].Select(value => new Field(value)).ToList());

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
        /// A field by its 0-based position.
        /// </summary>
        public Field this[object Index] => _fields[(int)Index];
    }

    public class Field
    {
        internal Field(object value)
        {
            Value = value;
        }

        public object Value { get; }
    }
}
