/*
 * Describes one column of a table definition and converts between its values and bytes. Parse
 * fills type, length, flags and name from one definition line. GetEmptyBytes supplies the zero
 * bytes written for a column that a record omits, in the same layout SerializeField uses for
 * input. ReadDbFile reads one value from a generated data file, where a string is a fixed FieldLen
 * block rather than the length-prefixed input form. Both byte methods branch on FieldType, so a
 * field that was never parsed makes them throw.
 */
namespace Alnotor.MedusaDB
{
    using System;
    using System.IO;
    using System.Text;

    /// <summary>
    /// Поля БД таблицы 
    /// </summary>
    public class DBTableField
    {
        const string INVALID_FIELD_FORMAT = "Неверный формат строки с информацией о поле БД";

        #region Свойства
        private int _fieldType;

        public int FieldType
        {
            get
            {
                return _fieldType;
            }
            set
            {
                _fieldType = value;
            }
        }

        private int _fieldFlags;

        public int FieldFlags
        {
            get
            {
                return _fieldFlags;
            }
            set
            {
                _fieldFlags = value;
            }
        }

        private int _fieldLen;

        public int FieldLen
        {
            get
            {
                return _fieldLen;
            }
            set
            {
                _fieldLen = value;
            }
        }

        private string _fieldName;

        public string FieldName
        {
            get
            {
                return _fieldName;
            }
            set
            {
                _fieldName = value;
            }
        }
        #endregion

        public DBTableField()
        {
            // -1 matches no DB_FIELDTYPE_ constant, so GetEmptyBytes and ReadDbFile throw for a
            // field that Parse has not filled.
            _fieldType = -1;
        }

        /// <summary>
        /// Распарсивает содержимое строки с определением поля
        /// </summary>
        /// <param name="pstring">Строка с информацией о поле БД таблицы</param>
        public void Parse(string pstring)
        {
            // The line must split on single spaces into exactly six parts with "Field" first, and
            // part 1 is not used. A name or an extra space that changes the count makes it throw.
            // For example, the parts Field, x, 'CODE', int, 4, 1 give name CODE, type
            // DB_FIELDTYPE_INT, length 4 and flags 1.
            string[] stringParts = pstring.Split(' ');
            if (stringParts.Length != 6)
            {
                throw new InvalidOperationException(INVALID_FIELD_FORMAT);
            }
            if(String.CompareOrdinal(stringParts[0],"Field")!= 0)
                throw new InvalidOperationException(INVALID_FIELD_FORMAT);
            _fieldType = Utils.ParseFieldType(stringParts[3]);
            // Int32.Parse throws FormatException when the length or flags text is not an integer.
            _fieldLen = Int32.Parse(stringParts[4]);
            _fieldFlags = Int32.Parse(stringParts[5]);
            _fieldName = stringParts[2].Trim().Trim(new Char[] { '\'' });//Убираем пробелы и '
        }

        /// <summary>
        /// Возвращает байты описывающие пустое значеие для бинарного файла таблицы БД.
        /// Пустое, не это null - по факту. Медуза перебирает массив байтов для каждой записи, где все значения это 0, для того чтобы определить физическое удаление
        /// </summary>
        /// <returns>Маcсив байт</returns>
        public byte[] GetEmptyBytes()
        {
            // Each size matches what SerializeField writes for a null value of the same type, so a
            // missing column takes the same room as a present one and records stay aligned.
            switch (FieldType)
            {
                //Для строк выделены 2 лишних байта под размер
                case MedusaDBInterop.DB_FIELDTYPE_STRING:
                    // Two zero bytes are a length prefix of 0 with no text after it.
                    return new byte[2];
                case MedusaDBInterop.DB_FIELDTYPE_INT:
                case MedusaDBInterop.DB_FIELDTYPE_UINT:
                    return new byte[FieldLen];
                case MedusaDBInterop.DB_FIELDTYPE_FLOAT:
                case MedusaDBInterop.DB_FIELDTYPE_UFLOAT:
                    return new byte[8];
                default:
                    throw new InvalidOperationException("Неизвестный тип данных поля");
            }
        }


        public object ReadDbFile(FileStream fs)
        {
            switch (FieldType)
            {
                case MedusaDBInterop.DB_FIELDTYPE_STRING:
                    // A string is read as a fixed block of FieldLen bytes with no length prefix; a
                    // short read at the end of the file throws instead of returning part of a
                    // record.
                    byte[] strbytes = new byte[FieldLen];
                    int readBytes = fs.Read(strbytes, 0, strbytes.Length);
                    if (readBytes != strbytes.Length)
                        throw new InvalidOperationException("Неверный формат файла БД");
                    // The text ends at the first NUL: bytes 41 42 00 00 give "AB", a leading NUL
                    // gives an empty string, and a block with no NUL is returned whole.
                    int strNullPos = Encoding.GetEncoding(1251).GetString(strbytes).IndexOf('\0');
                    string result = Encoding.GetEncoding(1251).GetString(strbytes);
                    if (strNullPos == 0)
                    {
                        result = String.Empty;
                    }
                    else if (strNullPos > 0)
                    {
                        result = result.Substring(0, strNullPos);
                    }
                    return result;
                case MedusaDBInterop.DB_FIELDTYPE_INT:
                case MedusaDBInterop.DB_FIELDTYPE_UINT:
                    {
                        // The buffer holds four bytes, so FieldLen above 4 makes this Read call
                        // throw. Shorter fields leave the upper bytes at zero before the sign step
                        // below.
                        byte[] bytes = new byte[4];
                        if (fs.Read(bytes, 0, FieldLen) != FieldLen)
                            throw new InvalidOperationException("Неверный формат файла БД");
                        int res = 0;
                        for (int i = 0; i < FieldLen; i++)
                        {
                            // Bytes are assembled little-endian. For example, 34 12 gives
                            // 0x1234 = 4660.
                            res = res | (bytes[i] << (i * 8));
                        }
                        // A signed field shorter than 4 bytes is sign-extended, so a 2-byte FF FF
                        // gives -1 for int and 65535 for uint.
                        if (FieldType == MedusaDBInterop.DB_FIELDTYPE_INT && FieldLen < 4)
                            res = (res << (32 - FieldLen * 8)) >> (32 - FieldLen * 8);
                        return res;
                    }
                case MedusaDBInterop.DB_FIELDTYPE_FLOAT:
                case MedusaDBInterop.DB_FIELDTYPE_UFLOAT:
                    {
                        // BitConverter decodes these eight bytes in the machine's byte order, the
                        // same order BitConverter.GetBytes uses in SerializeField.
                        byte[] bytes = new byte[8];
                        if (fs.Read(bytes, 0, 8) != 8)
                            throw new InvalidOperationException("Неверный формат файла БД");
                        return BitConverter.ToDouble(bytes, 0);
                    }
                default:
                    throw new InvalidOperationException("Неизвестный тип данных поля");
            }
        }
    }
}
