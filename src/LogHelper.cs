/*
 * Writes and removes rows in the lordevio_log table through a caller-supplied SqlConnection, one
 * parameterized command per call. InserirLog stores the error code as the row ID, along with a
 * timestamp, a message and audit columns. DeletarLog removes rows by that same ID. Neither method
 * opens or closes the connection, so it must already be open.
 */
using System;
using System.Data.SqlClient;

namespace Importacao_XML
{
    public static class LogHelper
    {
        private static string reccreatedby = "importador";
        /// <summary>
        /// This is re-evaluated on every read, so the audit stamps hold the local time when the
        /// parameters are added as text, independent of datahora.
        /// </summary>
        private static string reccreatedon => DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
        private static string recmodifiedby = "importador";
        private static string recmodifiedon => DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");

        public static void InserirLog(SqlConnection connection, int coderro, DateTime datahora, string mensagem)
        {
            using (SqlCommand command = connection.CreateCommand())
            {
                command.CommandText = @"
                                    INSERT INTO lordevio_log 
                                        (ID, DATAHORA, MENSAGEM, RECCREATEDBY, RECCREATEDON, RECMODIFIEDBY, RECMODIFIEDON)
                                    VALUES
                                        (@coderro, @DATAHORA, @MENSAGEM, @RECCREATEDBY, @RECCREATEDON, @RECMODIFIEDBY, @RECMODIFIEDON)";
                // The error code fills the ID column, which is how DeletarLog finds these rows.
                command.Parameters.AddWithValue("@coderro", coderro);
                command.Parameters.AddWithValue("@DATAHORA", datahora);
                command.Parameters.AddWithValue("@MENSAGEM", mensagem);
                command.Parameters.AddWithValue("@RECCREATEDBY", reccreatedby);
                command.Parameters.AddWithValue("@RECCREATEDON", reccreatedon);
                command.Parameters.AddWithValue("@RECMODIFIEDBY", recmodifiedby);
                command.Parameters.AddWithValue("@RECMODIFIEDON", recmodifiedon);
                command.ExecuteNonQuery();
            }
        }
        public static void DeletarLog(SqlConnection connection, int coderro)
        {

            using (SqlCommand command = connection.CreateCommand())
            {
                // Removes every row with a matching ID; an unused code deletes nothing.
                command.CommandText = "DELETE FROM LORDEVIO_LOG WHERE ID = @coderro";
                command.Parameters.AddWithValue("@coderro", coderro);
                command.ExecuteNonQuery();
            }
        }
    }
}
