using System;
using System.Data.SqlClient;

namespace Importacao_XML
{
    class UltimoID
    {
        // Cursor "ultimo-codigo" da ConexaoNFe: o maior ID já gravado em LORDEVIO_XML
        public long GetMaxId(string constring)
        {
            // ISNULL turns the NULL that MAX gives on an empty table into 0, so Convert.ToInt64
            // never receives DBNull.
            string sql = "SELECT ISNULL(MAX(ID),0) FROM LORDEVIO_XML";
            SqlConnection conn = new SqlConnection(constring);
            conn.Open();
            SqlCommand cmd = new SqlCommand(sql, conn);
            long ultimo_id = Convert.ToInt64(cmd.ExecuteScalar());
            conn.Close();
            return ultimo_id;
        }
    }
}
