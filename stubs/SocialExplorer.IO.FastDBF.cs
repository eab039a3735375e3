// Stand-in for SocialExplorer.IO.FastDBF, which is not served here: reads and updates the records
// of a dBase III file on a stream, the members the Stravné importers call.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace SocialExplorer.IO.FastDBF
{
    public class DbfColumn
    {
        public string Name { get; internal set; }
        /// <summary>
        /// C character, N numeric, D date (yyyyMMdd), L logical.
        /// </summary>
        public char Type { get; internal set; }
        public int Length { get; internal set; }
        internal int Offset { get; set; }
    }

    /// <summary>
    /// The 32-byte header and the field descriptors that follow it.
    /// </summary>
    public class DbfHeader
    {
        public int RecordCount { get; internal set; }
        public int HeaderLength { get; internal set; }
        /// <summary>
        /// With the deletion flag byte.
        /// </summary>
        public int RecordLength { get; internal set; }
        public IReadOnlyList<DbfColumn> Columns { get; internal set; }

        internal static DbfHeader Read(Stream stream)
        {
            var head = ReadExactly(stream, 32);
            var header = new DbfHeader
            {
                RecordCount = BitConverter.ToInt32(head, 4),
                HeaderLength = BitConverter.ToUInt16(head, 8),
                RecordLength = BitConverter.ToUInt16(head, 10)
            };
            var columns = new List<DbfColumn>();
            int offset = 1;
            for (int first = stream.ReadByte(); first != 0x0D && first != -1; first = stream.ReadByte())
            {
                var d = new[] { (byte)first }.Concat(ReadExactly(stream, 31)).ToArray();
                var column = new DbfColumn
                {
                    Name = Encoding.ASCII.GetString(d, 0, 11).TrimEnd('\0', ' '),
                    Type = (char)d[11],
                    Length = d[16],
                    Offset = offset
                };
                offset += column.Length;
                columns.Add(column);
            }
            header.Columns = columns;
            return header;
        }

        internal static byte[] ReadExactly(Stream stream, int count)
        {
            var buffer = new byte[count];
            int read = 0;
            while (read < count)
            {
                int n = stream.Read(buffer, read, count - read);
                if (n == 0)
                    throw new EndOfStreamException("Neúplný soubor DBF.");
                read += n;
            }
            return buffer;
        }
    }

    /// <summary>
    /// A record of the file's layout; the indexer reads and writes a field's text by column name.
    /// </summary>
    public class DbfRecord
    {
        private readonly DbfHeader header;
        internal byte[] Data { get; }
        internal Encoding Encoding { get; set; } = Encoding.ASCII;
        /// <summary>
        /// The index of the record in the file; -1 before the first read.
        /// </summary>
        public int RecordIndex { get; internal set; } = -1;
        /// <summary>
        /// Set by the importers, which write back only a date; no number is written here.
        /// </summary>
        public bool AllowDecimalTruncate { get; set; }
        public bool IsDeleted => Data[0] == '*';

        public DbfRecord(DbfHeader header)
        {
            this.header = header;
            Data = new byte[header.RecordLength];
        }

        private DbfColumn Column(string name)
            => header.Columns.FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase))
                ?? throw new ArgumentException($"Sloupec {name} v souboru DBF není.");

        /// <summary>
        /// The raw text of the field, not trimmed. Setting pads or cuts a character field and writes
        /// a date as yyyyMMdd.
        /// </summary>
        public string this[string column]
        {
            get
            {
                var c = Column(column);
                return Encoding.GetString(Data, c.Offset, c.Length);
            }
            set
            {
                var c = Column(column);
                var text = Format(c, value ?? "");
                var bytes = Encoding.GetBytes(text);
                for (int i = 0; i < c.Length; i++)
                    Data[c.Offset + i] = i < bytes.Length ? bytes[i] : (byte)' ';
            }
        }

        private string Format(DbfColumn c, string value)
        {
            if (c.Type != 'D' || value.Trim() == "")
                return value;
            if (!DateTime.TryParse(value, out var date))
                throw new FormatException($"{value} není datum.");
            return date.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// A dBase III file on a stream: ReadNext reads the records in turn, skipping deleted ones, and
    /// Update writes the last one read back in place.
    /// </summary>
    public class DbfFile
    {
        private readonly Encoding encoding;
        private Stream stream;
        private int next;

        public DbfHeader Header { get; private set; }

        public DbfFile(Encoding encoding)
        {
            this.encoding = encoding;
        }

        public void Open(Stream stream)
        {
            this.stream = stream;
            stream.Seek(0, SeekOrigin.Begin);
            Header = DbfHeader.Read(stream);
            next = 0;
        }

        public bool ReadNext(DbfRecord record)
        {
            while (next < Header.RecordCount)
            {
                stream.Seek(Header.HeaderLength + (long)next * Header.RecordLength, SeekOrigin.Begin);
                DbfHeader.ReadExactly(stream, Header.RecordLength).CopyTo(record.Data, 0);
                record.Encoding = encoding;
                record.RecordIndex = next++;
                if (!record.IsDeleted)
                    return true;
            }
            return false;
        }

        public void Update(DbfRecord record)
        {
            stream.Seek(Header.HeaderLength + (long)record.RecordIndex * Header.RecordLength, SeekOrigin.Begin);
            stream.Write(record.Data, 0, record.Data.Length);
        }

        public void Close()
        {
            stream?.Dispose();
            stream = null;
        }
    }
}
