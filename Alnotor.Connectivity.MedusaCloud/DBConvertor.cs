/*
 * Moves table data between an ActionSession and Medusa database files kept in a folder. Each table
 * lives in a session variable named "ML_" plus its table name. A document header table holds a
 * single Row, while line tables and other tables hold a RowCollection, and the current document id
 * has its own session variable. Saving walks the DB's table list by index, collects what the
 * session holds for each table and hands it to TableInfo.Save. Loading reads the files for one id
 * back into the session. Each public entry point takes the same static lock, so conversions never
 * overlap.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Alnotor;
using Alnotor.MedusaDB;
using Alnotor.Warehouse;

namespace Alnotor.Connectivity.MedusaCloud
{
    public static class DBConvertor
    {
        /// <summary>
        /// Taken by all four public methods, so a save, load or folder scan waits for any other one
        /// in progress.
        /// </summary>
        private static object _lockConvertor = new object();

        /// <summary>
        /// Written by LoadDocumentFromMedusaDBToOperation and read back by GetDocumentInfo, so a
        /// loaded document is saved again under the same id.
        /// </summary>
        private const string DOC_ID_SESSION_NAME = "ML_DocumentId";

        public static void SaveTablesFromOperationToMedusaFile(DB medusaDB, ActionSession session, string outputFolder)
        {
            lock (_lockConvertor)
            {
                List<TableInfo> tableInfoList = GetTableInfoList(medusaDB, session);
                // An empty list is reported as an error and no file is written.
                if (tableInfoList.Count <= 0)
                {
                    Log.Write(LR.GetLog("Medusa.DBConvertor. Не найдены таблицы для выгрузки."), Log.LogType.Error);
                    return;
                }

                // Plain tables are saved with an empty id, while document tables carry the
                // document id.
                foreach (var item in tableInfoList)
                    item.Save("", outputFolder);
            }
        }

        public static void SaveDocumentFromOperationToMedusaFile(DB medusaDB, ActionSession session, string documentFolderOut)
        {
            lock (_lockConvertor)
            {
                var docInfo = GetDocumentInfo(medusaDB, session);
                // Both a header row and a non-empty id are needed; if either is missing, an error
                // is logged and nothing is written.
                if (docInfo.DocHeader.Rows.Count == 0 || string.IsNullOrEmpty(docInfo.Id))
                {
                    Log.Write(LR.GetLog("В операции не задан документ для выгрузки."), Log.LogType.Error);
                    return;
                }

                docInfo.Save(documentFolderOut);
            }
        }

        public static void LoadDocumentFromMedusaDBToOperation(DB medusaDB, ActionSession session, string folder, string docId)
        {
            lock (_lockConvertor)
            {
                var doc = new DocumentInfo();
                doc.Load(medusaDB, folder, docId);

                // Catches the case where no matched file was a header table, which would leave the
                // header from Reset in place.
                if (doc.DocHeader.Table == null || string.IsNullOrEmpty(doc.DocHeader.Table.TableName) || doc.DocHeader.Rows.Count <= 0)
                {
                    throw new System.IO.InvalidDataException(LR.GetLog("Не найдена шапка документа"));
                }

                var headName = GetSessionTableName(doc.DocHeader.Table.TableName);
                // Only the first header row goes into the session, as a Row, because
                // GetDocumentInfo reads the header back with "as Row".
                session[headName] = doc.DocHeader.Rows[0];
                foreach (var table in doc.DocTables)
                {
                    SaveTableInfoToSession(table, session);
                }
                session[DOC_ID_SESSION_NAME] = docId;
            }
        }

        public static List<string> GetDocumentIdListFromMedusaDBFolder(string documentFolderIn)
        {
            lock (_lockConvertor)
            {
                // Used as a case-insensitive set, so ids that differ only in letter case are
                // listed once.
                var guids = new Dictionary<string, bool>(StringComparer.InvariantCultureIgnoreCase);
                // Only header files are scanned, so a document that has line files but no header
                // file is not listed.
                foreach (var fileName in Directory.GetFiles(documentFolderIn, "dochead*.db").ToList())
                {
                    int tableIndex = -1;
                    var guid = "";
                    if (GetMedusaDBFileNameParams(fileName, ref tableIndex, ref guid) && !string.IsNullOrEmpty(guid))
                    {
                        guids[guid] = true;
                    }
                }

                return guids.Keys.ToList();
            }
        }

        private static string GetSessionTableName(string tableName)
        {
            return "ML_" + tableName;
        }

        private static void SaveTableInfoToSession(TableInfo ti, ActionSession session)
        {
            var name = GetSessionTableName(ti.Table.TableName);
            session.SetVariableValue(name, ti.Rows);
        }

        /// <summary>
        /// Only the first header table whose session value is a Row is used; later header tables
        /// are skipped. TableIndex records the table's position in medusaDB.Tables.
        /// </summary>
        private static DocumentInfo GetDocumentInfo(DB medusaDB, ActionSession session)
        {
            DocumentInfo doc = new DocumentInfo();
            for (int i = 0; i < medusaDB.Tables.Count; i++)
            {
                var table = medusaDB.Tables[i];
                if (table.IsDocHead)
                {
                    var row = session.GetVariableValue(GetSessionTableName(table.TableName)) as Row;

                    if (row != null && (doc.DocHeader.Rows == null || doc.DocHeader.Rows.Count <= 0))
                    {
                        doc.DocHeader.Rows.Add(row);
                        doc.DocHeader.TableIndex = i;
                        doc.DocHeader.Table = table;
                    }
                }
                else if (table.IsDocLine)
                {
                    var rows = session.GetVariableValue(GetSessionTableName(table.TableName)) as RowCollection;
                    if (rows != null)
                    {
                        doc.DocTables.Add(new TableInfo
                        {
                            Rows = rows,
                            TableIndex = i,
                            Table = table
                        });
                    }
                }
            }
            // Null when the variable is missing or is not a string, which makes the save reject
            // the document.
            doc.Id = session.GetVariableValue(DOC_ID_SESSION_NAME) as string;
            return doc;
        }

        /// <summary>
        /// Collects tables that are neither header nor line tables. A table with no RowCollection
        /// in the session is skipped.
        /// </summary>
        private static List<TableInfo> GetTableInfoList(DB medusaDB, ActionSession session)
        {
            var tableInfoList = new List<TableInfo>();

            for (int i = 0; i < medusaDB.Tables.Count; i++)
            {
                var table = medusaDB.Tables[i];
                if (!table.IsDocHead && !table.IsDocLine)
                {
                    var rows = session.GetVariableValue(GetSessionTableName(table.TableName)) as RowCollection;
                    if (rows != null)
                    {
                        tableInfoList.Add(new TableInfo
                        {
                            Rows = rows,
                            TableIndex = i,
                            Table = table
                        });
                    }
                }
            }

            return tableInfoList;
        }

        /// <summary>
        /// For "docline12_x1.db" with prefix "docline": the name becomes "docline12_x1", the
        /// underscore is at 9, the index is Substring(7, 2) = 12 and the id is "x1". The first
        /// underscore splits the name, so the id may contain underscores. A non-numeric index makes
        /// int.Parse throw FormatException.
        /// </summary>
        private static bool ParseMedusaDBFileNameParamWithPrefix(string fileName, string prefix, ref int tableIndex, ref string guid)
        {
            fileName = Path.GetFileNameWithoutExtension(fileName);
            if (!fileName.StartsWith(prefix))
            {
                return false;
            }

            int pos = fileName.IndexOf("_");
            if (pos < 0)
            {
                return false;
            }

            tableIndex = int.Parse(fileName.Substring(prefix.Length, pos - prefix.Length));
            guid = fileName.Substring(pos + 1);
            return true;
        }

        /// <summary>
        /// Tries "dochead", then "docline", then "sprdat" followed by an index with no id, so
        /// "sprdat5.db" gives 5 and an empty id. The outputs are reset first, so a false result
        /// leaves -1 and "".
        /// </summary>
        private static bool GetMedusaDBFileNameParams(string fileName, ref int tableIndex, ref string guid)
        {
            tableIndex = -1;
            guid = "";

            if (ParseMedusaDBFileNameParamWithPrefix(fileName, "dochead", ref tableIndex, ref guid))
                return true;

            if (ParseMedusaDBFileNameParamWithPrefix(fileName, "docline", ref tableIndex, ref guid))
                return true;

            fileName = Path.GetFileNameWithoutExtension(fileName);
            if (!fileName.StartsWith("sprdat"))
            {
                return false;
            }

            tableIndex = int.Parse(fileName.Substring("sprdat".Length));
            return true;
        }
    }

    public class DocumentInfo
    {
        private TableInfo _docHeader = new TableInfo();
        private List<TableInfo> _docTables = new List<TableInfo>();

        public TableInfo DocHeader
        {
            get { return _docHeader; }
        }

        public List<TableInfo> DocTables
        {
            get { return _docTables; }
        }

        public string Id { get; set; }

        public void Save(string outputFolder)
        {
            // The header is written first, then each line table, and all of them use this
            // document's Id.
            DocHeader.Save(Id, outputFolder);
            foreach (TableInfo table in DocTables)
            {
                table.Save(Id, outputFolder);
            }
        }

        public void Load(DB medusaDB, string folder, string documentId)
        {
            Reset();
            // Picks up every .db file whose name ends with the id, whatever its prefix.
            var files = Directory.GetFiles(folder, "*" + documentId + ".db");

            foreach (string file in files)
            {
                var ti = new TableInfo();
                ti.Load(medusaDB, file);
                // If several header files match, the last one listed replaces the earlier ones.
                if (ti.Table.IsDocHead)
                {
                    _docHeader = ti;
                }
                else
                {
                    _docTables.Add(ti);
                }
            }

            Id = documentId;
        }

        /// <summary>
        /// Clears earlier state so that a reused instance does not merge tables from two documents.
        /// </summary>
        private void Reset()
        {
            Id = "";
            _docHeader = new TableInfo();
            _docTables.Clear();
        }
    }
    public class OnNewDocumentEventArgs : EventArgs
    {
        public bool Result { get; set; }
        public ActionSession Session { get; set; }
    }
}
