namespace Alnotor.MedusaDB
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text;

    /// <summary>
    /// Таблица БД
    /// </summary>
    public class DBTable
    {
        #region Свойства
        private string _tableName;

        public string TableName
        {
            get
            {
                return _tableName;
            }
            set
            {
                _tableName = value;
            }
        }

        private List<DBTableField> _fields = new List<DBTableField>();

        public List<DBTableField> Fields
        {
            get
            {
                return _fields;
            }
        }
        #endregion


        /// <summary>
        /// Счетчик записей таблицы
        /// Используется только при вставке строк таблицы
        /// </summary>
        private int _currentRecordCount;

        /// <summary>
        /// Список байт вставляемых записей
        /// Очищается при BeginAdd
        /// </summary>
        private List<byte> _currentData = new List<byte>();

        /// <summary>
        /// Словарь полей по имени поля
        /// заполняется при парсинге таблицы
        /// </summary>
        private Dictionary<string, DBTableField> _fieldsByName = new Dictionary<string, DBTableField>();


        /// <summary>
        /// Таблица является заголовком документа
        /// </summary>
        public bool IsDocHead
        {
            // A table counts as a document header if any one of its fields carries the head flag
            // bit.
            get
            {
                foreach (DBTableField f in _fields)
                {
                    if ((f.FieldFlags & MedusaDBInterop.DB_FIELDSTATE_DOC_HEAD_ID) == MedusaDBInterop.DB_FIELDSTATE_DOC_HEAD_ID)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Таблица является строкой документа
        /// </summary>
        public bool IsDocLine
        {
            get
            {
                foreach (DBTableField f in _fields)
                {
                    if ((f.FieldFlags & MedusaDBInterop.DB_FIELDSTATE_DOC_LINE_ID) == MedusaDBInterop.DB_FIELDSTATE_DOC_LINE_ID)
                        return true;
                }
                return false;
            }
        }


        /// <summary>
        /// Парсит данные из строки dbtablestring
        /// </summary>
        /// <param name="dbtablestring">Строка с данными таблицы</param>
        public void ParseDBTable(string dbtablestring)
        {
            Dictionary<string, string> props = Utils.ParseObjectProps(dbtablestring);
            _fields.Clear();
            _fieldsByName.Clear();
            // Both lists are already cleared here, so a failed parse leaves the table with no
            // fields but keeps its previous name.
            if ((!props.ContainsKey("Fields"))||(!props.ContainsKey("Name")))
                throw new InvalidOperationException("Неверный формат справочника");
            TableName = props["Name"].Trim();
            // Each non-empty line of the multi-line Fields value is one field definition.
            string[] fieldsDef = props["Fields"].Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < fieldsDef.Length; i++)
            {
                DBTableField f = new DBTableField();
                f.Parse(fieldsDef[i]);
                _fields.Add(f);
                // With a duplicate field name, the lookup keeps the later definition, but both
                // stay in Fields and both get bytes in every record.
                _fieldsByName[f.FieldName] = f;
            }
        }

        /// <summary>
        /// Начинает процедуру вставки записей в таблицу.
        /// Таблица должна быть заполнена (ParseDBTable)
        /// </summary>
        public void BeginAdd()
        {
            // Without fields the native layout and the record bytes would both be empty, so this
            // is rejected up front.
            if (Fields.Count <= 0) throw new InvalidOperationException("В таблице нет полей");
            // The native field layout is rebuilt in Fields order, the same order AddRecord writes
            // values in, so the two stay aligned.
            InitFields();
            _currentData.Clear();
            _currentRecordCount = 0;
        }

        /// <summary>
        /// Добавляет запись в таблицу
        /// </summary>
        /// <param name="record">Запись для вставки</param>
        public void AddRecord(Dictionary<string, object> record)
        {
            // Values are written in field declaration order. Record keys that match no field are
            // ignored, and missing fields get empty bytes.
            for (int i = 0; i < Fields.Count; i++)
            {
                DBTableField field = Fields[i];
                if (record.ContainsKey(field.FieldName))
                    _currentData.AddRange(MedusaDBInterop.SerializeField(field.FieldType, field.FieldFlags, field.FieldLen, record[field.FieldName]));
                else
                    _currentData.AddRange(field.GetEmptyBytes());
            }
            // The count is used only for the .cnt file of a document line table.
            _currentRecordCount++;
        }
        

        /// <summary>
        /// Завершает процедуру вставки записей в таблицу и генерирует файлы таблицы
        /// </summary>
        /// <param name="tableIndex">Индекс таблицы например 1004</param>
        /// <param name="docGuid">Если идет вставка записей в строки документа - его гуид</param>
        /// <param name="destFolder">Папка в которой будут созданы файлы вставленной таблицы</param>
        public void EndAdd(int tableIndex, string docGuid, string destFolder)
        {
            // Raw record bytes go to a temp file for the native library to read. The finally block
            // removes it even if generation throws.
            string dataFileName = Path.GetTempFileName();
            try
            {
                Directory.CreateDirectory(destFolder);
                File.WriteAllBytes(dataFileName, _currentData.ToArray());
                // The native library writes sprdat{index}.db and, possibly, .idx into destFolder
                // using the layout set up in BeginAdd.
                MedusaDBInterop.GenerateDataFiles(destFolder, dataFileName, tableIndex);
                
                // For example, tableIndex 1004 gives sprdat1004.db and sprdat1004.idx.
                string defDBFileName = String.Format("sprdat{0}.db",tableIndex);
                string defIDXFileName = String.Format("sprdat{0}.idx",tableIndex);

                // The header check comes first, so a table with both the head and line flags is
                // treated as a header.
                if (IsDocHead)
                {
                    string docHeadFileName = String.Format("dochead{0}_{1}.db", tableIndex, docGuid);
                    // File.Move throws if the target already exists, so repeating this for the
                    // same document and table fails here.
                    File.Move(Path.Combine(destFolder,defDBFileName), Path.Combine(destFolder, docHeadFileName));
                    // A header table keeps only its data file, so the generated index is removed.
                    SafeDelete(Path.Combine(destFolder, defIDXFileName));
                }
                else if (IsDocLine)
                {
                    string docLineFileName = String.Format("docline{0}_{1}.db", tableIndex, docGuid);
                    string docLineIDXFileName = String.Format("docline{0}_{1}.idx", tableIndex, docGuid);
                    File.Move(Path.Combine(destFolder, defDBFileName), Path.Combine(destFolder, docLineFileName));
                    // The index file is moved only when the native library produced one.
                    if(File.Exists(Path.Combine(destFolder, defIDXFileName)))
                        File.Move(Path.Combine(destFolder, defIDXFileName), Path.Combine(destFolder, docLineIDXFileName));
                    string docLineCountFileName = String.Format("docline{0}_{1}.db.cnt", tableIndex, docGuid);
                    // The record count is written as ASCII decimal text, for example "12" for
                    // twelve added records.
                    File.WriteAllText(Path.Combine(destFolder, docLineCountFileName), _currentRecordCount.ToString(), Encoding.ASCII);
                    }
            }
            finally
            {
                SafeDelete(dataFileName);
            }
        }

        /// <summary>
        /// Читает содержимое файла БД таблицы 
        /// </summary>
        /// <param name="dbFile">Имя файла БД</param>
        /// <returns>Список списков значений записей</returns>
        public List<List<object>> LoadDataFile(string dbFile)
        {
            List <List<object>> result = new List<List<object>>();

            using (FileStream fs = File.OpenRead(dbFile))
            {
                while (true)
                {
                    bool isDeleted = false;
                    List<object> currentRecord = new List<object>();
                    if (!ReadDataFileRecord(fs, currentRecord, ref isDeleted))
                        break;
                    // Records whose leading flag byte is non-zero are skipped as deleted.
                    if (!isDeleted)
                        result.Add(currentRecord);
                }
            }
            return result;
        }

        /// <summary>
        /// This is best effort: every exception is swallowed, so a file that cannot be deleted
        /// stays in place.
        /// </summary>
        private void SafeDelete(string fileName)
        {
            try
            {
                if (File.Exists(fileName))
                {
                    File.Delete(fileName);
                }
            }
            catch
            { }
        }

        private bool ReadDataFileRecord(FileStream fs, List<object> result, ref bool deleted)
        {
            byte[] b = new byte[1];
            // Running out of data at a record boundary ends reading normally. A record cut short
            // fails in ReadDbFile instead.
            if (fs.Read(b, 0, 1) == 0)
                return false;
            deleted = (b[0] != 0);
            result.Clear();
            //Поля в файле заполняются независимо от флагов (кроме того - что первое поле объекта пропускается - но дальше всегда первый байт записи флаг удален или нет)
            for (int i = 0; i < Fields.Count; i++)
            {
                result.Add(Fields[i].ReadDbFile(fs));
            }
            return true;
        }

        /// <summary>
        /// This must run before GenerateDataFiles, because the native side keeps one global field
        /// list shared by all tables.
        /// </summary>
        private void InitFields()
        {
            MedusaDBInterop.ResetAllFields();
            foreach (DBTableField field in Fields)
            {
                MedusaDBInterop.AddField(field.FieldType, field.FieldFlags, field.FieldLen);
            }
        }
    }
}
