/*
 * Tests for parsing the Medusa table structure and for reading and writing its binary data files.
 * Each test parses the example config.dbstruct (Goods, DocHead, DocLine) or a short inline
 * structure, then either builds a data file byte by byte and reads it with LoadDataFile, or writes
 * records with BeginAdd, AddRecord and EndAdd and reads them back. The Write helper is shared with
 * ReceivingTests, which uses it to build the table files a Medusa device sends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Alnotor.MedusaDB;
using Xunit;

namespace MedusaCloud.Tests
{
    public class MedusaDBTests
    {
        /// <summary>
        /// Resolved from the test binary folder by going up four levels to the example project, so
        /// the tests depend on the repository's folder layout.
        /// </summary>
        public static readonly string ConfigStruct = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../example/AppData/RVKM/Configuration/config.dbstruct"));

        [Fact]
        public void CrlfStructureParsesIntoTablesAndFields()
        {
            var db = new DB();
            db.ParseFile(ConfigStruct);

            Assert.Equal(new[] { "Goods", "DocHead", "DocLine" }, db.Tables.Select(t => t.TableName));
            Assert.Equal(new[] { false, true, false }, db.Tables.Select(t => t.IsDocHead));
            Assert.Equal(new[] { false, false, true }, db.Tables.Select(t => t.IsDocLine));
            var line = db.Tables[2].Fields;
            Assert.Equal(new[] { "DocId", "Code", "Qty", "Price" }, line.Select(f => f.FieldName));
            // Expected DocLine layout: DocId string of 36 bytes, Code string of 20, Qty int of 4
            // and Price float of 8.
            Assert.Equal(new[] { MedusaDBInterop.DB_FIELDTYPE_STRING, MedusaDBInterop.DB_FIELDTYPE_STRING, MedusaDBInterop.DB_FIELDTYPE_INT, MedusaDBInterop.DB_FIELDTYPE_FLOAT }, line.Select(f => f.FieldType));
            Assert.Equal(new[] { 36, 20, 4, 8 }, line.Select(f => f.FieldLen));
            // The third DocHead field (LineCount) is expected to be unsigned; the short-field case
            // below shows how that changes reading back.
            Assert.Equal(MedusaDBInterop.DB_FIELDTYPE_UINT, db.Tables[1].Fields[2].FieldType);
        }

        [Fact]
        public void LoadDataFileReadsRecordsAndSkipsDeletedOnes()
        {
            var db = new DB();
            db.ParseFile(ConfigStruct);
            var file = Path.GetTempFileName();
            // Each record is written in the DocLine layout: one flag byte, then 36 + 20 + 4 + 8
            // bytes, so 69 bytes a record; BitConverter writes in the machine's byte order.
            using (var fs = File.Create(file))
            {
                // Flag 1 marks the middle record deleted, so two of the three are expected back.
                // "Б2" checks a non-ASCII code in code page 1251, and 70000 does not fit in 16
                // bits, so the full 4-byte int must be read.
                foreach (var (flag, code, qty, price) in new[] { (0, "A1", 3, 1.5), (1, "GONE", 9, 9.0), (0, "Б2", 70000, -2.25) })
                {
                    fs.WriteByte((byte)flag);
                    Write(fs, Pad("doc", 36));
                    Write(fs, Pad(code, 20));
                    Write(fs, BitConverter.GetBytes(qty));
                    Write(fs, BitConverter.GetBytes(price));
                }
            }

            var records = db.Tables[2].LoadDataFile(file);

            Assert.Equal(2, records.Count);
            // The zero padding written by Pad is expected to be trimmed, so "doc" comes back
            // rather than 36 bytes.
            Assert.Equal(new object[] { "doc", "A1", 3, 1.5 }, records[0]);
            Assert.Equal(new object[] { "doc", "Б2", 70000, -2.25 }, records[1]);
        }

        [Fact]
        public void TablesWrittenThroughTheNativeLibraryReadBackValueForValue()
        {
            var db = new DB();
            db.ParseFile(ConfigStruct);
            var folder = SecurityHelperTests.NewFolder();
            // The second Goods record gives only Code; its missing Name and Price are expected to
            // read back as "" and 0.0.
            Write(db.Tables[0], 0, "", folder, new Dictionary<string, object> { ["Code"] = "A1", ["Name"] = "Чай", ["Price"] = 1.5 }, new Dictionary<string, object> { ["Code"] = "B2" });
            Write(db.Tables[1], 1, "g1", folder, new Dictionary<string, object> { ["DocId"] = "g1", ["Number"] = "N-7", ["LineCount"] = 1 });
            // "Unknown" is not a DocLine field and is expected to be ignored: the record reads
            // back with four values.
            Write(db.Tables[2], 2, "g1", folder, new Dictionary<string, object> { ["DocId"] = "g1", ["Code"] = "A1", ["Qty"] = -3, ["Price"] = 2.25, ["Unknown"] = "x" });

            // Expected file names follow the table's role, index and guid: Goods at index 0 with
            // no guid gives sprdat0.db, the head gives dochead1_g1.db, and the lines give
            // docline2_g1.db plus a .cnt file holding the record count. Ordinal sorting keeps the
            // order fixed.
            Assert.Equal(new[] { "dochead1_g1.db", "docline2_g1.db", "docline2_g1.db.cnt", "sprdat0.db" }, Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
            Assert.Equal(new[] { new object[] { "A1", "Чай", 1.5 }, new object[] { "B2", "", 0.0 } }, db.Tables[0].LoadDataFile(Path.Combine(folder, "sprdat0.db")).Select(r => r.ToArray()));
            Assert.Equal(new object[] { "g1", "N-7", 1 }, db.Tables[1].LoadDataFile(Path.Combine(folder, "dochead1_g1.db")).Single());
            Assert.Equal(new object[] { "g1", "A1", -3, 2.25 }, db.Tables[2].LoadDataFile(Path.Combine(folder, "docline2_g1.db")).Single());
            Assert.Equal("1", File.ReadAllText(Path.Combine(folder, "docline2_g1.db.cnt")));

            // A short signed field reads back negative, a short unsigned one does not.
            var shortFields = new DB();
            shortFields.Parse("object Database: TMLogDatabase\r\n Name = T\r\n Fields = (\r\n Field 0 'I' int 2 0\r\n Field 1 'U' uint 2 0)\r\nend\r\n");
            // Both values are 0xFFFF in two bytes: the int field is expected to sign-extend to -1,
            // and the uint field to stay 65535.
            Write(shortFields.Tables[0], 3, "", folder, new Dictionary<string, object> { ["I"] = -1, ["U"] = 65535 });
            Assert.Equal(new object[] { -1, 65535 }, shortFields.Tables[0].LoadDataFile(Path.Combine(folder, "sprdat3.db")).Single());
        }

        /// <summary>
        /// Records are keyed by field name. EndAdd is expected to write the file into folder, named
        /// from index and guid as shown above.
        /// </summary>
        public static void Write(DBTable table, int index, string guid, string folder, params Dictionary<string, object>[] records)
        {
            table.BeginAdd();
            foreach (var record in records)
                table.AddRecord(record);
            table.EndAdd(index, guid, folder);
        }

        [Fact]
        public void FieldWithWrongTokenCountIsRejected()
        {
            var db = new DB();
            // The quoted name holds a space, so the Field line has one token too many; the parser
            // is expected to reject it rather than guess the field.
            Assert.Throws<InvalidOperationException>(() => db.Parse("object Database: TMLogDatabase\r\n Name = T\r\n Fields = (\r\n Field 0 'A B' string 2 0)\r\nend\r\n"));
        }

        /// <summary>
        /// Encodes text in code page 1251 into a zero-filled buffer of the field's fixed size. Text
        /// longer than size makes CopyTo throw.
        /// </summary>
        private static byte[] Pad(string text, int size)
        {
            var bytes = new byte[size];
            Encoding.GetEncoding(1251).GetBytes(text).CopyTo(bytes, 0);
            return bytes;
        }

        private static void Write(Stream s, byte[] bytes)
        {
            s.Write(bytes, 0, bytes.Length);
        }
    }
}
