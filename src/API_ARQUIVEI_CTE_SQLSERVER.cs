using System;
using System.Collections.Generic;
using System.Data.SqlClient;

namespace Importacao_XML
{
    // Importa os CT-e baixados da Qive/Arquivei (LORDEVIO_XML, TIPO = 'CTe') para LORDEVIO_CTE.
    // O parse e o insert são os de API_CONEXAO_CTE_SQLSERVER.Insere_CTe. Aqui o ID de LORDEVIO_XML
    // só é único dentro do TIPO, por isso a leitura e a marcação de STATUS filtram TIPO = 'CTe'
    // (mesma regra de Oracle_Qive_CTe).
    class API_ARQUIVEI_CTE_SQLSERVER
    {
        /// <summary>
        /// Pending CTe rows are read in RECCREATEDON order and sent one by one to Insere_CTe with
        /// the status "Não processado". A row that fails to import or is filtered out keeps STATUS
        /// = 0 and is read again on the next run.
        /// </summary>
        public static void Importa_LordeVio_CTe(string constring)
        {
            string query_Cte = @"select xml_texto,id,ISNULL((SELECT VALOR FROM LORDEVIO_CONFIG WITH (NOLOCK) WHERE CHAVE = 'DATAINICIO'),'01/01/1900') AS DATAINICIO 
                                from lordevio_xml with (nolock) where status = 0 and tipo = 'CTe' order by RECCREATEDON";

            // Lê todos os registros pendentes e fecha o reader antes dos inserts
            List<string[]> registros = new List<string[]>();
            using SqlConnection conn = new SqlConnection(constring);
            SqlCommand command = new SqlCommand(query_Cte, conn);
            conn.Open();
            using SqlDataReader reader = command.ExecuteReader();
            while (reader.Read())
            {
                string textoXml = reader.GetString(0);
                string ID = reader.GetSqlInt64(1).ToString();
                // A missing DATAINICIO key becomes '01/01/1900'. Parsing uses the current culture,
                // and the result is written as "yyyy/MM/dd HH:mm:ss", the same text format
                // Insere_CTe uses for the emission date.
                string dataInicio = DateTime.Parse(reader.GetString(2)).ToString("yyyy/MM/dd HH:mm:ss");
                registros.Add(new string[] { textoXml, ID, dataInicio });
            }
            reader.Close();
            conn.Close();

            foreach (string[] registro in registros)
            {
                string textoXml = registro[0];
                // Remove o BOM, como o importador de NFe (XmlDocument.LoadXml não aceita)
                if (!string.IsNullOrEmpty(textoXml) && textoXml[0] == '\uFEFF')
                {
                    textoXml = textoXml.Substring(1);
                }
                API_CONEXAO_CTE_SQLSERVER.Insere_CTe(constring, textoXml, registro[1], registro[2], "Não processado");
            }

            // Marca como processados somente os registros de CTe que chegaram em LORDEVIO_CTE
            SqlConnection conn_UPDATE = new SqlConnection(constring);
            conn_UPDATE.Open();
            // The mark is set from presence in LORDEVIO_CTE, not from the outcome of each insert,
            // since Insere_CTe returns nothing and logs its own errors.
            string upgQuery = @"UPDATE X SET X.STATUS = 1
                                FROM LORDEVIO_XML X
                                WHERE X.STATUS = 0
                                  AND X.TIPO = 'CTe'
                                  AND EXISTS (SELECT 1 FROM LORDEVIO_CTE C WITH (NOLOCK) WHERE C.ID = X.ID)";
            SqlCommand command_upg = new SqlCommand(upgQuery, conn_UPDATE);
            command_upg.ExecuteNonQuery();
            conn_UPDATE.Close();
        }
    }
}
