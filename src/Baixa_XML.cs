/*
 * Fetches new files from the remote API and stores each one in LORDEVIO_XML. It first takes the
 * last stored code from UltimoID and a token from Autenticacao_ConexaoNFe, then requests the files
 * after that code. For each returned entry it inserts the XML with status 0 unless that ID is
 * already stored, then writes the entry's code to CONEXAONFE_ULTIMOID in LORDEVIO_CONFIG.
 * Exceptions while parsing or storing are written to LORDEVIO_LOG and not rethrown, and a
 * non-success status stores nothing.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Data.SqlClient;
using Newtonsoft.Json.Linq;

namespace Importacao_XML
{
    class Baixa_XML
    {
        public void baixa_xml(string constring)
        {
            UltimoID last_id = new UltimoID();
            // The maximum id is turned into text only so it can be appended to the request as the
            // ultimo-codigo query parameter.
            String UltimoId = last_id.GetMaxId(constring).ToString();


            // Recuperar Token
            Autenticacao_ConexaoNFe autenticacao = new Autenticacao_ConexaoNFe();
            // An empty token from a failed authentication is still sent in the Bearer header
            // below.
            String token = autenticacao.autenticacao_conexaoNFe(constring);

            // One connection serves every insert, update and log command below, and it is released
            // only by the Close call at the end.
            SqlConnection conn = new SqlConnection(constring);
            conn.Open();
            var httpClient = new HttpClient();

            httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);

            // .Result blocks until the response arrives; an exception raised here, such as a
            // network failure, is outside the try and propagates to the caller.
            HttpResponseMessage response = httpClient.GetAsync("https://api.conexaonfe.com.br/v1/dfes?ultimo-codigo=" + UltimoId).Result;
            if (response.IsSuccessStatusCode)
            {
                try
                {

                    var resultado = response.Content.ReadAsStringAsync().Result;

                    JObject dados = JObject.Parse(resultado);
                    // The reply must hold an arquivos array of objects with codigo and arquivo
                    // fields. If the array is missing, the cast yields null, the foreach throws,
                    // and the catch below logs it.
                    JArray arquivos_consulta = (JArray)dados["arquivos"];

                    // Entries are handled in reply order and the stored pointer moves after each
                    // one. If entry 3 of 5 throws, entries 1 and 2 are stored, the pointer holds
                    // entry 2's code, and entries 3 to 5 wait for a later run.
                    foreach (JToken i in arquivos_consulta)
                    {
                        JObject dados_linha = (JObject)i;
                        string codigo_api = dados_linha["codigo"].ToString();
                        string arquivo = dados_linha["arquivo"].ToString();

                        int status = 0;

                        string RECCREATEDBY = "importador";
                        // Both timestamps are text formatted as year/month/day with a 24-hour
                        // clock, so the columns receive strings, not DateTime values.
                        string RECCREATEDON = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
                        string RECMODIFIEDBY = "importador";
                        string RECMODIFIEDON = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");

                        // INSERT ... SELECT ... WHERE NOT EXISTS makes a re-downloaded code insert
                        // zero rows instead of a second copy.
                        String sql_insert = @"INSERT INTO LORDEVIO_XML (                ID
                                                                                ,TIPO
                                                                                ,XML_TEXTO
                                                                                ,STATUS
                                                                                ,RECCREATEDBY
                                                                                ,RECCREATEDON
                                                                                ,RECMODIFIEDBY
                                                                                ,RECMODIFIEDON
                                                                                )
                                                         
                                                         SELECT                 @ID
                                                                                ,@TIPO
                                                                                ,@XML_TEXTO
                                                                                ,@STATUS
                                                                                ,@RECCREATEDBY
                                                                                ,@RECCREATEDON
                                                                                ,@RECMODIFIEDBY
                                                                                ,@RECMODIFIEDON
                                                                                 WHERE NOT EXISTS (SELECT ID FROM LORDEVIO_XML WHERE ID = @ID) ";
                        SqlCommand cd_insert = new SqlCommand(sql_insert, conn);
                        cd_insert.Parameters.AddWithValue("@ID", codigo_api);
                        cd_insert.Parameters.AddWithValue("@TIPO", "ConexaoNFe");
                        cd_insert.Parameters.AddWithValue("@XML_TEXTO", arquivo);
                        cd_insert.Parameters.AddWithValue("@STATUS", status);

                        cd_insert.Parameters.AddWithValue("@RECCREATEDBY", RECCREATEDBY);
                        cd_insert.Parameters.AddWithValue("@RECCREATEDON", RECCREATEDON);
                        cd_insert.Parameters.AddWithValue("@RECMODIFIEDBY", RECMODIFIEDBY);
                        cd_insert.Parameters.AddWithValue("@RECMODIFIEDON", RECMODIFIEDON);
                        cd_insert.ExecuteNonQuery();

                        // The update runs even when the insert skipped a duplicate, so
                        // CONEXAONFE_ULTIMOID follows the latest entry handled.
                        String sql_update = "UPDATE LORDEVIO_CONFIG SET VALOR = @ID, RECMODIFIEDBY=@RECMODIFIEDBY,RECMODIFIEDON=@RECMODIFIEDON WHERE CHAVE = 'CONEXAONFE_ULTIMOID'";
                        SqlCommand cd_update = new SqlCommand(sql_update, conn);
                        cd_update.Parameters.AddWithValue("@ID", codigo_api);
                        cd_update.Parameters.AddWithValue("@RECMODIFIEDBY", RECMODIFIEDBY);
                        cd_update.Parameters.AddWithValue("@RECMODIFIEDON", RECMODIFIEDON);
                        cd_update.ExecuteNonQuery();
                    }
                }

                catch (Exception e)
                {
                    // The log id is computed in SQL as one more than the current maximum. ISNULL
                    // turns an empty table's NULL into 0, so the first entry gets 1, and a maximum
                    // of 41 gives 42.
                    String sql_insert_log = @"INSERT INTO LORDEVIO_LOG (ID,DATAHORA,MENSAGEM,RECCREATEDBY,RECCREATEDON,RECMODIFIEDBY,RECMODIFIEDON) 
                                                SELECT (SELECT 1+ ISNULL((SELECT MAX(ID) FROM LORDEVIO_LOG),0))
                                                      ,@DATAHORA
                                                      ,@MENSAGEM
                                                      ,@RECCREATEDBY
                                                      ,@RECCREATEDON
                                                      ,@RECMODIFIEDBY
                                                      ,@RECMODIFIEDON";

                    SqlCommand cmd_insert_log = new SqlCommand(sql_insert_log, conn);
                    cmd_insert_log.Parameters.AddWithValue("@ID", "");
                    cmd_insert_log.Parameters.AddWithValue("@DATAHORA", DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"));
                    cmd_insert_log.Parameters.AddWithValue("@MENSAGEM", "Erro ao incluir registro CTe em LORDEVIO_CTE ID=" + e.Message);
                    cmd_insert_log.Parameters.AddWithValue("@RECCREATEDBY", "importador");
                    cmd_insert_log.Parameters.AddWithValue("@RECCREATEDON", DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"));
                    cmd_insert_log.Parameters.AddWithValue("@RECMODIFIEDBY", "importador");
                    cmd_insert_log.Parameters.AddWithValue("@RECMODIFIEDON", DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"));
                    cmd_insert_log.ExecuteNonQuery();
                }
            }
            // Close is reached whether or not the request succeeded.
            conn.Close();
        }
    }
}
