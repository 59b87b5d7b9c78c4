// Stand-in for the SocialExplorer FastDBF library, which no registry serves: reads and updates
// dBase III files, with only the members that taxtest calls.
using System;
using System.IO;
using System.Text;

namespace SocialExplorer.IO.FastDBF
{
    public class DbfHeader
    {
        public int RecordCount;
        public int HeaderLength;
        public int RecordLength;
        public int[] Offsets;
        public int[] Lengths;
    }

    public class DbfRecord
    {
        internal DbfHeader header;
        internal byte[] data;
        internal Encoding encoding = Encoding.Default;
        internal int index;

        public DbfRecord(DbfHeader header)
        {
            this.header = header;
            data = new byte[header.RecordLength];
        }

        // A field reads without its padding, so an empty field reads as "".
        public string this[int column]
        {
            get { return encoding.GetString(data, header.Offsets[column], header.Lengths[column]).TrimEnd(' ', '\0'); }
            set
            {
                byte[] bytes = encoding.GetBytes(value ?? "");
                for (int i = 0; i < header.Lengths[column]; i++)
                {
                    data[header.Offsets[column] + i] = i < bytes.Length ? bytes[i] : (byte)' ';
                }
            }
        }
    }

    public class DbfFile
    {
        private Encoding encoding;
        private FileStream stream;

        public DbfHeader Header { get; private set; }

        public DbfFile(Encoding encoding)
        {
            this.encoding = encoding;
        }

        public void Open(string path, FileMode mode)
        {
            stream = new FileStream(path, mode, FileAccess.ReadWrite);
            byte[] head = new byte[32];
            stream.Read(head, 0, 32);
            Header = new DbfHeader();
            Header.RecordCount = BitConverter.ToInt32(head, 4);
            Header.HeaderLength = BitConverter.ToInt16(head, 8);
            Header.RecordLength = BitConverter.ToInt16(head, 10);
            // Columns are known here only by position: of each 32-byte field descriptor, only the
            // length byte at offset 16 is kept, whereas FastDBF also reads each column's name and
            // type.
            int columns = (Header.HeaderLength - 33) / 32;
            Header.Offsets = new int[columns];
            Header.Lengths = new int[columns];
            byte[] field = new byte[32];
            int offset = 1;
            for (int i = 0; i < columns; i++)
            {
                stream.Read(field, 0, 32);
                Header.Offsets[i] = offset;
                Header.Lengths[i] = field[16];
                offset += field[16];
            }
        }

        public bool Read(int index, DbfRecord record)
        {
            if (index >= Header.RecordCount)
            {
                return false;
            }
            stream.Seek(Header.HeaderLength + (long)index * Header.RecordLength, SeekOrigin.Begin);
            if (stream.Read(record.data, 0, Header.RecordLength) < Header.RecordLength)
            {
                return false;
            }
            record.encoding = encoding;
            record.index = index;
            return true;
        }

        // Writes the record back at the row it was last read from.
        public void Update(DbfRecord record)
        {
            stream.Seek(Header.HeaderLength + (long)record.index * Header.RecordLength, SeekOrigin.Begin);
            stream.Write(record.data, 0, Header.RecordLength);
        }

        public void Close()
        {
            stream.Close();
        }
    }
}
