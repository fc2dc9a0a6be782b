/*
 * Turns the text of a definition block into values. ParseFieldType maps a type word to a
 * DB_FIELDTYPE_ constant, and ParseObjectProps reads name = value lines into a dictionary, joining
 * values that span several lines inside brackets. DBTable.ParseDBTable reads Name and Fields from
 * that dictionary and passes each Fields line to DBTableField.Parse, which calls ParseFieldType.
 */
namespace Alnotor.MedusaDB
{
    using System;
    using System.Collections.Generic;
    using System.Text;

    /// <summary>
    /// Вспомогательные функции
    /// </summary>
    public static class Utils
    {
        public static int ParseFieldType(string fieldTypeName)
        {
            // Matching ignores case, so "String" and "STRING" both map to DB_FIELDTYPE_STRING; any
            // other word throws InvalidCastException.
            fieldTypeName = fieldTypeName.ToLower();
            if (fieldTypeName == "string")
                return MedusaDBInterop.DB_FIELDTYPE_STRING;
            if (fieldTypeName == "int")
                return MedusaDBInterop.DB_FIELDTYPE_INT;
            if (fieldTypeName == "uint")
                return MedusaDBInterop.DB_FIELDTYPE_UINT;
            if (fieldTypeName == "float")
                return MedusaDBInterop.DB_FIELDTYPE_FLOAT;
            if (fieldTypeName == "ufloat")
                return MedusaDBInterop.DB_FIELDTYPE_UFLOAT;
            throw new InvalidCastException("Неизвестный тип поля");
        }


        /// <summary>
        /// Строка составленная по шаблону как файлы dfm/pas
        /// Пара ключ-значение в каждой строке
        /// Записи содержащие символ ( начинаются многострочные записи - они заканчиваются )
        /// </summary>
        /// <param name="objectStr"></param>
        /// <returns></returns>
        public static Dictionary<string, string> ParseObjectProps(string objectStr)
        {
            Dictionary<string, string> result = new Dictionary<string, string>();
            string[] propsLines = objectStr.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            int curPos = 0;
            while (curPos < propsLines.Length)
            {
                string propPart = propsLines[curPos];
                curPos++;
                // Lines without '=', such as the object header, are skipped. Only the text between
                // the first and second '=' is kept as the value, and a later line with the same
                // name replaces the earlier one.
                string[] propValuePair = propPart.Split('=');
                if (propValuePair.Length >= 2)
                {
                    string propName = propValuePair[0].Trim();
                    string propValue = propValuePair[1].Trim();
                    // A value ending in "(" starts a block. The following lines are trimmed and
                    // collected until one ends in ")", whose last char is dropped; if no line
                    // closes the block, it runs to the end of the text.
                    if (propValue.EndsWith("("))
                    {
                        //Многострочное значение свойства
                        StringBuilder sb = new StringBuilder();
                        while (curPos < propsLines.Length)
                        {
                            string lineVal = propsLines[curPos].Trim();
                            curPos++;
                            if (lineVal.EndsWith(")"))
                            {
                                sb.AppendLine(lineVal.Substring(0, lineVal.Length - 1));
                                break;
                            }
                            else
                            {
                                sb.AppendLine(lineVal);
                            }
                        }
                        // AppendLine uses Environment.NewLine. The replace makes every separator
                        // CRLF so callers can split on "\r\n", and Trim drops the final one.
                        propValue = sb.ToString().Replace(Environment.NewLine, "\r\n").Trim();
                    }
                    result[propName] = propValue;
                }
            }
            return result;
        }
    }
}
