// Stand-in for the LumenWorks CSV reader that inReach.Sync uses (not served here): only the members
// the sync code calls, handing the parsing on to CsvHelper.
using System;
using System.Globalization;
using System.IO;
using CsvHelper;
using CsvHelper.Configuration;

namespace LumenWorks.Framework.IO.Csv
{
    public enum MissingFieldAction
    {
        ParseError = 0,
        ReplaceByEmpty = 1
    }

    public class CsvReader : IDisposable
    {
        private readonly CsvParser _parser;
        private string[] _record;
        private int _fieldCount = -1;

        public CsvReader(TextReader reader, bool hasHeaders)
        {
            _parser = new CsvParser(reader, new CsvConfiguration(CultureInfo.InvariantCulture) { BadDataFound = null });
        }

        public MissingFieldAction MissingFieldAction { get; set; }

        /// <summary>
        /// The number of fields of the first record; every later record is read against it.
        /// </summary>
        public int FieldCount
        {
            get { return _fieldCount < 0 ? 0 : _fieldCount; }
        }

        public bool ReadNextRecord()
        {
            if (!_parser.Read())
            {
                _record = null;
                return false;
            }
            _record = _parser.Record;

            if (_fieldCount < 0)
                _fieldCount = _record.Length;
            if (_record.Length > _fieldCount)
                throw new IOException("The CSV record at row " + _parser.Row + " has more fields than the first.");
            return true;
        }

        public string this[int field]
        {
            get
            {
                if (_record == null || field < 0 || field >= FieldCount)
                    throw new ArgumentOutOfRangeException(nameof(field));
                if (field < _record.Length)
                    return _record[field];
                if (MissingFieldAction == MissingFieldAction.ReplaceByEmpty)
                    return string.Empty;
                throw new IOException("The CSV record at row " + _parser.Row + " has no field " + field + ".");
            }
        }

        public void Dispose()
        {
            _parser.Dispose();
        }
    }
}
