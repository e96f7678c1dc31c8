/*
 * Implements the query service over a SQL Server database whose connection string is read once
 * from the OSCdb configuration entry. Both query operations open a connection, first confirm that
 * the caller's machine name matches a row in ScTerminal with IsDeleted 'F', then run their work on
 * the same connection, build XML text and return it through Compress as base64. Caught failures
 * are logged, stored in LastErrorMessage for GetLastErrorMessage, and reported as false. LogDebug
 * writes only when the debug log file exists.
 */
using System;
using System.Configuration;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using System.IO.Compression;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace WcfServiceQuery
{
    public class Query : WcfServiceQuery.IQuery
    {
        /// <summary>
        /// Read during static initialization, so a missing OSCdb entry surfaces as a type
        /// initialization error on the first use of the class rather than in a single call.
        /// </summary>
        private static String _connectionString = ConfigurationManager.ConnectionStrings["OSCdb"].ConnectionString;
        private static String _logPath = @"C:\OSC\WcfServiceQuery.log";
        private static String _DebugLogPath = @"C:\OSC\WcfServiceQuery.debug.log";

        /// <summary>
        /// Per instance: set when the client check fails or an exception is caught, and left
        /// unchanged by a later success, so it holds the most recent failure seen here, or empty if
        /// none.
        /// </summary>
        private string LastErrorMessage = "";

        /// <summary>
        /// Parses the connection string to replace any password with asterisks before logging; if
        /// the string cannot be parsed, an empty string is logged instead.
        /// </summary>
        private static string ConnectionStringForLog()
        {
            try
            {
                SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder(_connectionString);
                if (!string.IsNullOrEmpty(builder.Password))
                {
                    builder.Password = "*****";
                }
                return builder.ConnectionString;
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// Passes an empty detail message, which Logger skips, so only the simple message is
        /// written.
        /// </summary>
        public static void Log(string sSimpleMsg)
        {
            Logger.Log( _logPath, sSimpleMsg, _DebugLogPath, "");
        }

        public static void Log(string sSimpleMsg, string sDetailedMsg)
        {
            Logger.Log(_logPath, sSimpleMsg, _DebugLogPath, sDetailedMsg);
        }

        public static void LogDebug(string sDetailedMsg)
        {
            Logger.LogIfPathExists(_DebugLogPath, sDetailedMsg);
        }

        /// <summary>
        /// Opens and immediately disposes a connection; any exception, including a malformed
        /// connection string, yields false with the reason logged.
        /// </summary>
        public bool TestConnection()
        {
            LogDebug(string.Format("Call: TestConnection"));

            try
            {
                LogDebug(string.Format(" -> ConnectionString: {0}", ConnectionStringForLog()));

                using (var connection = new SqlConnection(_connectionString))
                {
                    connection.Open();
                }

                LogDebug(string.Format(" ->  Result: Succeeded"));

                return true;
            }
            catch (Exception ex)
            {
                Log("Exeception: TestConnection");
                Log(string.Format(" -> Result: Failed ({0})", ex.Message));
                return false;
            }
        }

        /// <summary>
        /// Copies every result set of the reader into its own DataTable in one DataSet, in the
        /// order the server returns them. A set with column metadata gets typed columns and all its
        /// rows; a set without it, such as from an UPDATE, becomes a one-row table with a
        /// RowsAffected column. Errors are logged and rethrown to the caller.
        /// </summary>
        public static DataSet convertDataReaderToDataSet(SqlDataReader reader)
        {
            LogDebug(string.Format("Call: ConvertDataReaderToDataSet"));
            DataSet results = new DataSet();

            try
            {
                do
                {
                    // Create new data table

                    DataTable schemaTable = reader.GetSchemaTable();
                    DataTable dataTable = new DataTable();
                    if (schemaTable != null)
                    {
                        // A query returning records was executed

                        for (int i = 0; i < schemaTable.Rows.Count; i++)
                        {
                            DataRow dataRow = schemaTable.Rows[i];
                            string columnName = (string)dataRow["ColumnName"];
                            // Add the column definition to the data table
                            DataColumn column = new DataColumn(columnName, (Type)dataRow["DataType"]);
                            // Columns are added in schema order, which lets the row loop below
                            // fill them by ordinal position.
                            dataTable.Columns.Add(column);
                        }

                        results.Tables.Add(dataTable);

                        // Fill the data table we just created

                        while (reader.Read())
                        {
                            DataRow dataRow = dataTable.NewRow();

                            for (int i = 0; i < reader.FieldCount; i++)
                            {
                                dataRow[i] = reader.GetValue(i);
                            }
                            dataTable.Rows.Add(dataRow);
                        }
                    }
                    else
                    {
                        // No records were returned

                        DataColumn column = new DataColumn("RowsAffected");
                        dataTable.Columns.Add(column);
                        results.Tables.Add(dataTable);
                        DataRow dataRow = dataTable.NewRow();

                        dataRow[0] = reader.RecordsAffected;
                        dataTable.Rows.Add(dataRow);
                    }
                }
                while (reader.NextResult());
            }
            catch(Exception ex)
            {
                Log("Exeception: ConvertDataReaderToDataSet");
                Log(string.Format(" -> Error: {0}", ex.Message));
                throw (ex);
            }

            return results;
        }

        /// <summary>
        /// Encodes text as UTF-8, gzips it, and returns base64 of a buffer whose first 4 bytes hold
        /// the uncompressed byte length in BitConverter order, followed by the gzip data. For "abc"
        /// on a little-endian machine the prefix is 03 00 00 00. An empty string still yields a
        /// zero prefix plus a gzip header, not an empty result. Decompress reads the same layout.
        /// </summary>
        private static string Compress(String text)
        {
            LogDebug(string.Format("Call: Compress"));

            byte[] returnValue = null;
            try
            {
                byte[] inputBytes = Encoding.UTF8.GetBytes(text);

                MemoryStream memoryStream = new MemoryStream();
                // leaveOpen is true so the memory stream survives the gzip stream's disposal;
                // disposing at the end of this block flushes the final compressed block, so the
                // stream is read only afterwards.
                using (GZipStream gzipStream = new GZipStream(memoryStream, CompressionMode.Compress, true))
                {
                    gzipStream.Write(inputBytes, 0, inputBytes.Length);
                }

                memoryStream.Position = 0;

                byte[] compressedBytes = new byte[memoryStream.Length];

                memoryStream.Read(compressedBytes, 0, compressedBytes.Length);

                // Reserves 4 leading bytes; the gzip data is copied after them and the length
                // written into them.
                returnValue = new byte[compressedBytes.Length + 4];
                Buffer.BlockCopy(compressedBytes, 0, returnValue, 4, compressedBytes.Length);

                Buffer.BlockCopy(BitConverter.GetBytes(inputBytes.Length), 0, returnValue, 0, 4);
            }
            catch (Exception ex)
            {
                Log("Exception: Compress");
                Log(string.Format(" -> Error: {0}", ex.Message));
                throw (ex);
            }

            return Convert.ToBase64String(returnValue);
        }

        /// <summary>
        /// Reverses Compress: takes the 4-byte prefix as the output size, gunzips the remaining
        /// bytes from a memory stream, and decodes the result as UTF-8. Errors after base64
        /// decoding are logged and rethrown.
        /// </summary>
        private static String Decompress(String compressedText)
        {
            LogDebug(string.Format("Call: Decompress"));

            byte[] gzBuffer = Convert.FromBase64String(compressedText);

            using (MemoryStream ms = new MemoryStream())
            {
                byte[] buffer = null;

                try
                {
                    int msgLength = BitConverter.ToInt32(gzBuffer, 0);
                    // The memory stream gets only the bytes after the prefix and is rewound below,
                    // so decompression starts at the gzip header.
                    ms.Write(gzBuffer, 4, gzBuffer.Length - 4);

                    buffer = new byte[msgLength];

                    ms.Position = 0;
                    using (GZipStream zip = new GZipStream(ms, CompressionMode.Decompress))
                    {
                        // Read may return fewer bytes than asked for; read on until the message is whole.
                        int offset = 0, read;
                        while (offset < buffer.Length && (read = zip.Read(buffer, offset, buffer.Length - offset)) > 0) offset += read;
                    }

                }
                catch (Exception ex)
                {
                    Log("Exception: Decompress");
                    Log(string.Format(" -> Error: {0}", ex.Message));
                    throw (ex);
                }

                // If the gzip data yields fewer bytes than the prefix promised, the unread tail of
                // the buffer stays zero and decodes as NUL characters.
                return Encoding.UTF8.GetString(buffer);
            }
        }

        /// <summary>
        /// Runs caller-supplied SQL text after the client check and returns the results as DataSet
        /// XML, compressed. Empty or null SQL returns false with an empty out string and no error
        /// message; an unknown client returns false with Compress("") and "ClientMachine not
        /// found"; an exception returns false with an empty out string and its message stored;
        /// otherwise true.
        /// </summary>
        public bool ExecuteQueryReader(string sClientMachineName, string sSQL, out string sCompressedResult)
        {
            LogDebug(string.Format(@"Call: ExecuteQueryReader({0}) MACHINE: {1}", sSQL, sClientMachineName));

            sCompressedResult = "";
            if (string.IsNullOrEmpty(sSQL)) return false;

            string sResult = "";
            
            try
            {
                string sQuery = "";

                LogDebug(string.Format(" -> ConnectionString: {0}", ConnectionStringForLog()));

                using (var connection = new SqlConnection(_connectionString))
                {
                    connection.Open();

                    // Prevent SQL attacks/errors. 05/06/24.
                    sQuery = "SELECT * FROM ScTerminal WHERE ServerName = @ServerName AND IsDeleted = 'F'";
                    LogDebug(String.Format(" -> ClientLookupQuery: {0}", sQuery));
                    using (var checkClientCmd = new SqlCommand(sQuery, connection))
                    {
                        // CommandTimeout is in seconds, so 3300 lets each command run for up to 55
                        // minutes.
                        checkClientCmd.CommandTimeout = 3300;
                        // A null machine name becomes DBNull; under the default ANSI_NULLS setting
                        // = NULL never matches, so the lookup finds no row and the call ends as
                        // not found.
                        checkClientCmd.Parameters.Add(new SqlParameter("@ServerName", (object)sClientMachineName ?? DBNull.Value));

                        // This reader is disposed before the next command runs; one connection can
                        // have only one open reader unless multiple active result sets are
                        // enabled, so the order of these using blocks matters.
                        using (var checkClientReader = checkClientCmd.ExecuteReader())
                        {
                            if (!checkClientReader.HasRows)
                            {
                                LogDebug(" -> ClientMachine not found");

                                LastErrorMessage = "ClientMachine not found";

                                sCompressedResult = Compress("");
                                // Returning inside the using blocks still disposes the reader,
                                // command and connection.
                                return false;
                            }
                            LogDebug(" -> ClientMachine found");
                        }
                    }

                    using (var command = new SqlCommand(sSQL, connection))
                    {
                        command.CommandTimeout = 3300;

                        using (SqlDataReader sqlReader = command.ExecuteReader())
                        {
                            DataSet ds = convertDataReaderToDataSet(sqlReader);
                            // GetXml writes the tables without an XML schema, so column types are
                            // not carried in the result.
                            sResult = ds.GetXml();

                            LogDebug(string.Format(" XML: -> {0}", sResult));
                        }
                    }
                }

                sCompressedResult = Compress(sResult);
            }
            catch (Exception ex)
            {
                Log(string.Format(@"Exception: ExecuteQueryReader({0}) MACHINE: {1}", sSQL, sClientMachineName));
                LastErrorMessage = ex.Message;
                // sResult is empty here unless the failure came after the XML was built, such as
                // inside Compress.
                Log(string.Format(" -> Error: {0}, Query: {1}, Result: {2}", ex.Message, sSQL, sResult ));
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns the message stored by the latest failure on this instance, or an empty string if
        /// none has been recorded.
        /// </summary>
        public string GetLastErrorMessage()
        {
            return LastErrorMessage;
        }

        /// <summary>
        /// Runs three stored procedures with the same five key parameters after the client check,
        /// and returns their XML output joined in a fixed order: transaction info, store employees,
        /// loyalty campaigns. The out value and return flag follow the same rules as
        /// ExecuteQueryReader, except that there is no empty-input check.
        /// </summary>
        public bool PrefetchTransactionInfo(string sClientMachineName, int storeId, int terminalId, DateTime businessDate, decimal transactionNumber, short occurenceNumber, out string sCompressedResult)
        {
            // ToDBString is used here only to render the business date in a fixed invariant format
            // for the log.
            LogDebug(string.Format(@"Call: PrefetchTransactionInfo(storeid={0}, terminalid={1}, businessDate={2}, transactionNumber={3}, occurenceNumber={4}), MACHINE: {5}", storeId, terminalId, businessDate.ToDBString(), transactionNumber, occurenceNumber, sClientMachineName));

            sCompressedResult = "";
            string sResult = "";

            try
            {
                string sQuery = "";

                LogDebug(string.Format(" -> ConnectionString: {0}", ConnectionStringForLog()));

                using (var connection = new SqlConnection(_connectionString))
                {
                    connection.Open();

                    // Prevent SQL attacks/errors. 05/06/24.
                    sQuery = "SELECT * FROM ScTerminal WHERE ServerName = @ServerName AND IsDeleted = 'F'";
                    LogDebug(String.Format(" -> ClientLookupQuery: {0}", sQuery));
                    using (var checkClientCmd = new SqlCommand(sQuery, connection))
                    {
                        checkClientCmd.CommandTimeout = 3300;
                        checkClientCmd.Parameters.Add(new SqlParameter("@ServerName", (object)sClientMachineName ?? DBNull.Value));

                        using (var checkClientReader = checkClientCmd.ExecuteReader())
                        {
                            if (!checkClientReader.HasRows)
                            {
                                LogDebug(" -> ClientMachine not found");

                                LastErrorMessage = "ClientMachine not found";

                                sCompressedResult = Compress("");
                                return false;
                            }
                            LogDebug(" -> ClientMachine found");
                        }
                    }

                    using (var command = new SqlCommand("PrefetchTransactionInfo", connection))
                    {
                        command.CommandType = CommandType.StoredProcedure;
                        command.CommandTimeout = 3300;
                        command.Parameters.Add(new SqlParameter("@pi_StoreId", storeId));
                        command.Parameters.Add(new SqlParameter("@pi_TerminalId", terminalId));
                        command.Parameters.Add(new SqlParameter("@pd_BusinessDate", businessDate));
                        command.Parameters.Add(new SqlParameter("@pn_TransactionNumber", transactionNumber));
                        command.Parameters.Add(new SqlParameter("@pi_OccurrenceNumber", occurenceNumber));

                        // ExecuteXmlReader expects the procedure to return XML, as a FOR XML query
                        // does.
                        using (XmlReader xmlReader = command.ExecuteXmlReader())
                        {
                            // Read moves onto the first node; ReadOuterXml then returns each
                            // top-level node with its children and advances past it until the end
                            // of the stream. The fragments are appended without a shared root
                            // element.
                            xmlReader.Read();
                            while (xmlReader.ReadState != ReadState.EndOfFile)
                            {
                                sResult += xmlReader.ReadOuterXml();
                            }
                        }
                    }

                    // Appends to the same sResult, so the employee XML directly follows the
                    // transaction XML.
                    using (var command = new SqlCommand("PrefetchStoreEmployee", connection))
                    {
                        command.CommandType = CommandType.StoredProcedure;
                        command.CommandTimeout = 3300;
                        command.Parameters.Add(new SqlParameter("@pi_StoreId", storeId));
                        command.Parameters.Add(new SqlParameter("@pi_TerminalId", terminalId));
                        command.Parameters.Add(new SqlParameter("@pd_BusinessDate", businessDate));
                        command.Parameters.Add(new SqlParameter("@pn_TransactionNumber", transactionNumber));
                        command.Parameters.Add(new SqlParameter("@pi_OccurrenceNumber", occurenceNumber));

                        using (XmlReader xmlReader = command.ExecuteXmlReader())
                        {
                            xmlReader.Read();
                            while (xmlReader.ReadState != ReadState.EndOfFile)
                            {
                                sResult += xmlReader.ReadOuterXml();
                            }
                        }
                    }

                    // Loyalty campaign output comes last; if this or an earlier procedure throws,
                    // sResult keeps whatever was already read and the catch block logs it.
                    using (var command = new SqlCommand("PrefetchLoyaltyCampaign", connection))
                    {
                        command.CommandType = CommandType.StoredProcedure;
                        command.CommandTimeout = 3300;
                        command.Parameters.Add(new SqlParameter("@pi_StoreId", storeId));
                        command.Parameters.Add(new SqlParameter("@pi_TerminalId", terminalId));
                        command.Parameters.Add(new SqlParameter("@pd_BusinessDate", businessDate));
                        command.Parameters.Add(new SqlParameter("@pn_TransactionNumber", transactionNumber));
                        command.Parameters.Add(new SqlParameter("@pi_OccurrenceNumber", occurenceNumber));

                        using (XmlReader xmlReader = command.ExecuteXmlReader())
                        {
                            xmlReader.Read();
                            while (xmlReader.ReadState != ReadState.EndOfFile)
                            {
                                sResult += xmlReader.ReadOuterXml();
                            }
                        }
                    }
                }

                // The full uncompressed XML is written only when the debug log exists.
                LogDebug(string.Format(" XML: -> {0}", sResult));

                sCompressedResult = Compress(sResult);
            }
            catch (Exception ex)
            {
                Log(string.Format(@"Exception: PrefetchTransactionInfo(storeid={0}, terminalid={1}, businessDate={2}, transactionNumber={3}, occurenceNumber={4}), MACHINE: {5}", storeId, terminalId, businessDate.ToDBString(), transactionNumber, occurenceNumber, sClientMachineName));
                LastErrorMessage = ex.Message;
                Log(string.Format(" -> Error: {0}, Result: {1}", ex.Message, sResult));
                return false;
            }

            return true;
        }
    }
}
