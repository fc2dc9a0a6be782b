/*
 * Loads the native medusadb library that matches the process bitness and exposes its
 * table-building calls, together with a serializer for input records. The static constructor runs
 * before any member is used and loads the DLL by full path, so the imports below, which give only
 * the bare name, bind to that loaded module. The native calls are driven in order: ResetAllFields,
 * then AddField once per column in table order, then GenerateDataFiles with a file of records
 * built from SerializeField output. DBTable follows this order in BeginAdd, AddRecord and EndAdd.
 */
namespace Alnotor.MedusaDB
{
    using System;
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Linq;
    using System.Collections.Generic;
    using System.Text;
    using System.ComponentModel;

    /// <summary>
    /// Интероп с частями библиотеки medusadb.dll отвечающих за генерацию файлов БД
    /// Структуру медузы сериализует в бинарный файл готовый к импорту
    /// </summary>
    public static class MedusaDBInterop
    {
        const string MEDUSA_DLL_NAME = "medusadb.dll";

        #region Константы типов полей
        public const int DB_FIELDTYPE_STRING = 0;
        public const int DB_FIELDTYPE_INT    = 1;
        public const int DB_FIELDTYPE_UINT   = 2;
        public const int DB_FIELDTYPE_FLOAT  = 3;
        public const int DB_FIELDTYPE_UFLOAT = 4;

        /// <summary>
        /// DOC_HEAD_ID and DOC_LINE_ID are single bits (4 and 8) above the values 0 to 3, so
        /// DBTable's mask tests for them are not disturbed by any of those values in the same
        /// flags.
        /// </summary>
        public const int DB_FIELDSTATE_NORMAL      = 0;
        public const int DB_FIELDSTATE_KEY         = 1;
        public const int DB_FIELDSTATE_INDEX       = 2;
        public const int DB_FIELDSTATE_HASHED      = 3;
        public const int DB_FIELDSTATE_DOC_HEAD_ID = 4;
        public const int DB_FIELDSTATE_DOC_LINE_ID = 8;
        #endregion

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern IntPtr LoadLibrary(string dllToLoad);

        static MedusaDBInterop()
        {
            // CodeBase is a file URI; its LocalPath gives the assembly folder, and the x64 and x32
            // subfolders under it hold the two builds.
            String medusaPath = Path.GetDirectoryName(new Uri(typeof(MedusaDBInterop).Assembly.CodeBase).LocalPath);
            String medusaDllPath = String.Empty;
            // IntPtr.Size is 8 in a 64-bit process and 4 in a 32-bit one, and the process can load
            // only the build that matches.
            if (IntPtr.Size == 8)
            {
                //x64
                medusaDllPath = Path.Combine(medusaPath, "x64");
            }
            else
            {
                //x32
                medusaDllPath = Path.Combine(medusaPath, "x32");
            }
            medusaDllPath = Path.Combine(medusaDllPath, MEDUSA_DLL_NAME);
            // Win32Exception reads the last error kept by SetLastError. An exception from a static
            // constructor surfaces as TypeInitializationException, and every later use of the
            // class fails the same way.
            if (LoadLibrary(medusaDllPath) == IntPtr.Zero)
            {
                throw new Win32Exception();
            }
        }

        [DllImport(MEDUSA_DLL_NAME, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        public static extern void ResetAllFields();//void __stdcall ResetAllFields();

        [DllImport(MEDUSA_DLL_NAME, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        public static extern Int32 AddField(Int32 iType, Int32 iFlag, Int32 iSize); //long __stdcall AddField(int iType, int iFlag, int iSize);

        [DllImport(MEDUSA_DLL_NAME, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        public static extern Int32 GenerateDataFiles(String path, String srcFileName, Int32 iTableIndex); // long __stdcall GenerateDataFiles(char* path, char* srcFileName, int iTableIndex);

        /// <summary>
        /// Сериализует поле поля таблицы для вставки
        /// </summary>
        /// <typeparam name="T">Тип данных вставляемого поля</typeparam>
        /// <param name="fieldType">Тип поля (MedusaDBInterop.DB_FIELDTYPE_)</param>
        /// <param name="fieldFlags">Флаги поля (MedusaDBInterop.DB_FIELDSTATE_)</param>
        /// <param name="fieldLen">Размер поля текстового или числового в байтах</param>
        /// <param name="data">Данные для сериализации</param>
        /// <returns>Массив байтов</returns>
        public static byte[] SerializeField<T>(int fieldType, int fieldFlags, int fieldLen, T data)
        {
            List<byte> result = new List<byte>();
            switch (fieldType)
            {
                case DB_FIELDTYPE_STRING:
                    //добавляем 2 байта длины и само содержимое
                    string str = String.Empty;
                    if (data != null)
                    {
                        str = Convert.ToString(data);
                    }
                    // The length is the char count, written little-endian in two bytes.
                    // Windows-1251 uses one byte per char, so the count also equals the byte
                    // count. "AB" becomes 02 00 41 42, and null becomes 00 00.
                    result.Add((byte)(str.Length & 0xFF));
                    result.Add((byte)((str.Length >> 8) & 0xFF));
                    result.AddRange(Encoding.GetEncoding(1251).GetBytes(str));
                    break;
                case DB_FIELDTYPE_INT:
                case DB_FIELDTYPE_UINT:
                    long intValue = 0;
                    if (data != null)
                    {
                        intValue = Convert.ToInt64(data);
                    }
                    // The low fieldLen bytes are written little-endian and higher bytes are
                    // dropped. For example, 300 with fieldLen 2 gives 2C 01, and -1 gives FF FF
                    // because the right shift keeps the sign.
                    for (int i = 0; i < fieldLen; i++)
                    {
                        result.Add((byte)(intValue & 0xFF));
                        intValue = intValue >> 8;
                    }
                    break;
                case DB_FIELDTYPE_FLOAT:
                case DB_FIELDTYPE_UFLOAT:
                    double doubleVal = 0;
                    if (data != null)
                    {
                        doubleVal = Convert.ToDouble(data);
                    }
                    // BitConverter gives eight bytes in machine order, matching the read in
                    // ReadDbFile.
                    byte[] doubleBytes = BitConverter.GetBytes(doubleVal);
                    for (int i = 0; i < doubleBytes.Length; i++)
                    {
                        result.Add(doubleBytes[i]);
                    }
                    break;
            }
            // A type outside the five constants falls through the switch and yields an empty
            // array; fieldFlags does not affect the bytes for any type.
            return result.ToArray();
        }
    }
}
