namespace Alnotor.MedusaDB
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Text;

    /// <summary>
    /// Класс для работы с файлом бд dictsxxxx.cfg
    /// </summary>
    public class DB
    {
        private const string OBJECT_END_SUFFIX_STR = "end\r\n";

        private List<DBTable> _tables = new List<DBTable>();

        public List<DBTable> Tables
        {
            get
            {
                return _tables;
            }
        }

        /// <summary>
        /// Парсирование файла БД
        /// </summary>
        /// <param name="fileName">Имя файла БД</param>
        public void ParseFile(string fileName)
        {
            // The file is read as Windows code page 1251, which .NET Framework provides without
            // registering an encoding provider.
            Parse(File.ReadAllText(fileName, Encoding.GetEncoding(1251)));
        }

        /// <summary>
        /// Парсирование файла
        /// </summary>
        /// <param name="cfgContent">Текстовое содержимое файла БД</param>
        public void Parse(string cfgContent)
        {
            // Each parse replaces the tables from any earlier call.
            _tables.Clear();
            int curPos = 0;
            while (curPos < cfgContent.Length)
            {
                //Ищем начало таблицы
                int tableBeginIndex = cfgContent.IndexOf("object Database: TMLogDatabase\r\n", curPos);
                if (tableBeginIndex < 0) break; //таблиц больше нет
                //Ищем конец таблицы
                int tableEndIndex = cfgContent.IndexOf(OBJECT_END_SUFFIX_STR, tableBeginIndex);
                // If a table header has no "end\r\n" after it, parsing stops, and that table and
                // the rest of the text are ignored.
                if (tableEndIndex < 0) break; //Больше нет
                // The slice runs from the header up to, but not including, the "end\r\n"
                // terminator.
                string dbtablestring = cfgContent.Substring(tableBeginIndex, (tableEndIndex - tableBeginIndex));
                DBTable table = new DBTable();
                table.ParseDBTable(dbtablestring);
                _tables.Add(table);
                // Resume after the terminator so the next search cannot find this table again.
                curPos = (tableEndIndex + OBJECT_END_SUFFIX_STR.Length);
            }
        }
    }
}
