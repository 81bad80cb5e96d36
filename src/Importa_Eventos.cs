/*
 * Imports NFe event files from a configured folder into the database. One query on LORDEVIO_CONFIG
 * supplies the source folder, the destination folder and a disposal mode. Every .xml file in the
 * source folder whose root element is procEventoNFe is read by tag name, and one row is inserted
 * into LORDEVIO_EVENTOS over its own connection. The file is then moved or deleted according to
 * the mode. An exception while handling a file is written as a row into LORDEVIO_LOG on the outer
 * connection, so one bad file does not stop the loop once its log row is stored.
 */
using System;
using System.IO;
using System.Xml;
using System.Data.SqlClient;

namespace Importacao_XML
{
    /// <summary>
    /// Holds only the static import routine and keeps no state between calls.
    /// </summary>
    class Importa_Eventos
    {
        /// <summary>
        /// Takes a SQL Server connection string, which is used both for the outer connection that
        /// reads config and writes logs and for a fresh connection per imported file.
        /// </summary>
        public static void Importa_LordeVio_Eventos(string constring)
        {
            // The SELECT has no FROM, so it always yields exactly one row. A missing CHAVE gives
            // NULL in that column. CONVERT(INT) needs VALOR to hold integer text, for example '1'
            // becomes 1.
            string query = @"SELECT 
                                  (SELECT VALOR FROM LORDEVIO_CONFIG WHERE CHAVE = 'DIRETORIO_XML_ARQUIVEI') AS DIRETORIO
                                 ,(SELECT VALOR FROM LORDEVIO_CONFIG WHERE CHAVE = 'DIRETORIO_XML_DESTINO' ) AS DIRETORIO_DESTINO
                                 ,CONVERT(INT,(SELECT VALOR FROM LORDEVIO_CONFIG WHERE CHAVE = 'DESTINO_XML_ARQUIVEI'  )) AS DESTINO_XML";

            // This connection stays open for the whole run and is shared by the config read and
            // every log insert in the catch block.
            SqlConnection connection = new SqlConnection(constring);
            connection.Open();

            using (SqlCommand command = new SqlCommand(query, connection))
            using (SqlDataReader values = command.ExecuteReader())
            {
                // Moves to the single row. The returned bool is not checked because the query
                // cannot return zero rows.
                values.Read();

                // Ordinals 0, 1 and 2 follow the column order of the query. A NULL value makes
                // these getters throw, and because this is outside the per-file try, that ends the
                // whole method.
                string DIRETORIO = values.GetString(0);
                string DIRETORIO_DESTINO = values.GetString(1);
                int DESTINO_XML = values.GetInt32(2);

                // Only the top level of the folder is listed. The returned paths already begin
                // with DIRETORIO.
                string[] files = Directory.GetFiles(DIRETORIO, "*.xml");

                foreach (string file in files)
                {
                    // A new document for each file, so nothing parsed from one file carries over
                    // to the next.
                    XmlDocument xmlData = new XmlDocument();
                    try
                    {
                        // Malformed XML or an unreadable file throws here and goes straight to the
                        // log insert.
                        xmlData.Load(file);
                        XmlElement root = xmlData.DocumentElement;

                        // Name includes any prefix. Files with any other root are skipped and left
                        // in the source folder untouched.
                        if (root.Name == "procEventoNFe")
                        {
                            // GetElementsByTagName searches the whole document in document order.
                            // An index past the end yields null, so a missing chNFe, dhEvento,
                            // descEvento or dhRegEvento throws on InnerText and the file is
                            // logged.
                            string CHAVEACESSO = xmlData.GetElementsByTagName("chNFe")[0].InnerText;
                            XmlNodeList nProtNodes = xmlData.GetElementsByTagName("nProt");
                            string PROTOCOLO = nProtNodes.Count > 0 ? nProtNodes[0].InnerText : "";
                            string dhEvento = xmlData.GetElementsByTagName("dhEvento")[0].InnerText;
                            // The text is parsed and rewritten. In a custom format the '/' is
                            // replaced by the current culture's date separator, so the stored text
                            // depends on the machine's culture.
                            string DATAEVENTO = DateTime.Parse(dhEvento).ToString("yyyy/MM/dd HH:mm:ss");
                            string DESCEVENTO = xmlData.GetElementsByTagName("descEvento")[0].InnerText;
                            XmlNodeList xJustNodes = xmlData.GetElementsByTagName("xJust");
                            XmlNodeList xCorrecaoNodes = xmlData.GetElementsByTagName("xCorrecao");
                            // Prefers xJust, then falls back to xCorrecao, and otherwise uses an
                            // empty string.
                            string JUSTIFICATIVA = xJustNodes.Count > 0 ? xJustNodes[0].InnerText : xCorrecaoNodes.Count > 0 ? xCorrecaoNodes[0].InnerText : "";
                            XmlNodeList xEventoNodes = xmlData.GetElementsByTagName("xEvento");
                            string EVENTO = xEventoNodes.Count > 0 ? xEventoNodes[0].InnerText : "";
                            XmlNodeList CNPJDestNodes = xmlData.GetElementsByTagName("CNPJDest");
                            string CNPJ_DEST = CNPJDestNodes.Count > 0 ? CNPJDestNodes[0].InnerText : "";
                            string dhRegEvento = xmlData.GetElementsByTagName("dhRegEvento")[0].InnerText;
                            string DATAAUTORIZACAO = DateTime.Parse(dhRegEvento).ToString("yyyy/MM/dd HH:mm:ss");
                            // With two or more nProt elements the second is used, with exactly one
                            // the same value as PROTOCOLO is used, and with none the null index
                            // throws and the file is logged.
                            string PROTOCOLOEVENTO = nProtNodes.Count > 1 ? xmlData.GetElementsByTagName("nProt")[1].InnerText : xmlData.GetElementsByTagName("nProt")[0].InnerText;
                            // Each DateTime.Now call is made separately, so the creation and audit
                            // stamps can differ slightly.
                            string DATACRIACAO = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
                            // The file is read again as raw text so the original content is stored
                            // unchanged, apart from how ReadAllText decodes it.
                            string XML_TEXTO = File.ReadAllText(file);
                            XmlNodeList xCondUsoNodes = xmlData.GetElementsByTagName("xCondUso");
                            string CONDUSO = xCondUsoNodes.Count > 0 ? xCondUsoNodes[0].InnerText : "";
                            string RECCREATEDBY = "importador";
                            string RECCREATEDON = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
                            string RECMODIFIEDBY = "importador";
                            string RECMODIFIEDON = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");

                            // A separate connection per file, disposed when the block ends, covers
                            // the insert and the file disposal.
                            using (SqlConnection sqlconn = new SqlConnection(constring))
                            {
                                sqlconn.Open();
                                // ID is computed in the statement as MAX(ID)+1, or 1 when the
                                // table is empty. For example, with MAX 41 the new row gets 42.
                                string sql = @"INSERT INTO [dbo].[LORDEVIO_EVENTOS]
                                                       ([ID]
                                                       ,[CHAVEACESSO]
                                                       ,[PROTOCOLO]
                                                       ,[DATAEVENTO]
                                                       ,[DESCEVENTO]
                                                       ,[JUSTIFICATIVA]
                                                       ,[EVENTO]
                                                       ,[CNPJ_DEST]
                                                       ,[DATAAUTORIZACAO]
                                                       ,[PROTOCOLOEVENTO]
                                                       ,[DATACRIACAO]
                                                       ,[CONDUSO]
                                                       ,[XML_TEXTO]
                                                       ,[RECCREATEDBY]
                                                       ,[RECCREATEDON]
                                                       ,[RECMODIFIEDBY]
                                                       ,[RECMODIFIEDON])
                                                 VALUES
                                                       ( (SELECT 1+ ISNULL((SELECT MAX(ID) FROM LORDEVIO_EVENTOS),0))
                                                       ,@CHAVEACESSO
                                                       ,@PROTOCOLO
                                                       ,@DATAEVENTO
                                                       ,@DESCEVENTO
                                                       ,@JUSTIFICATIVA
                                                       ,@EVENTO
                                                       ,@CNPJ_DEST
                                                       ,@DATAAUTORIZACAO
                                                       ,@PROTOCOLOEVENTO
                                                       ,@DATACRIACAO
                                                       ,@CONDUSO
                                                       ,@XML_TEXTO
                                                       ,@RECCREATEDBY
                                                       ,@RECCREATEDON
                                                       ,@RECMODIFIEDBY
                                                       ,@RECMODIFIEDON)";

                                using (SqlCommand command2 = new SqlCommand(sql, sqlconn))
                                {
                                    // AddWithValue infers nvarchar from each string, so the date
                                    // columns receive text that SQL Server must convert.
                                    command2.Parameters.AddWithValue("@CHAVEACESSO", CHAVEACESSO);
                                    command2.Parameters.AddWithValue("@PROTOCOLO", PROTOCOLO);
                                    command2.Parameters.AddWithValue("@DATAEVENTO", DATAEVENTO);
                                    command2.Parameters.AddWithValue("@DESCEVENTO", DESCEVENTO);
                                    command2.Parameters.AddWithValue("@JUSTIFICATIVA", JUSTIFICATIVA);
                                    command2.Parameters.AddWithValue("@EVENTO", EVENTO);
                                    command2.Parameters.AddWithValue("@CNPJ_DEST", CNPJ_DEST);
                                    command2.Parameters.AddWithValue("@DATAAUTORIZACAO", DATAAUTORIZACAO);
                                    command2.Parameters.AddWithValue("@PROTOCOLOEVENTO", PROTOCOLOEVENTO);
                                    command2.Parameters.AddWithValue("@DATACRIACAO", DATACRIACAO);
                                    command2.Parameters.AddWithValue("@CONDUSO", CONDUSO);
                                    command2.Parameters.AddWithValue("@XML_TEXTO", XML_TEXTO);
                                    command2.Parameters.AddWithValue("@RECCREATEDBY", RECCREATEDBY);
                                    command2.Parameters.AddWithValue("@RECCREATEDON", RECCREATEDON);
                                    command2.Parameters.AddWithValue("@RECMODIFIEDBY", RECMODIFIEDBY);
                                    command2.Parameters.AddWithValue("@RECMODIFIEDON", RECMODIFIEDON);
                                    // If the insert throws, the move or delete below is skipped
                                    // and the file stays in the source folder.
                                    command2.ExecuteNonQuery();
                                }

                                // Mode 1 moves the file, mode 0 deletes it, and any other value
                                // leaves the imported file in place.
                                if (DESTINO_XML == 1)
                                {
                                    string destFile = System.IO.Path.Combine(DIRETORIO_DESTINO, System.IO.Path.GetFileName(file));
                                    // The third argument overwrites an existing file of the same
                                    // name in the destination.
                                    System.IO.File.Move(file, destFile, true);
                                }
                                else if (DESTINO_XML == 0)
                                {
                                    // Because GetFiles returned paths under DIRETORIO, this
                                    // rebuilds the path of the file that was just imported.
                                    string destFile = System.IO.Path.Combine(DIRETORIO, System.IO.Path.GetFileName(file));
                                    System.IO.File.Delete(destFile);
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // Log IDs use the same MAX+1 scheme, starting at 1 on an empty table.
                        string sql_log = @"INSERT INTO LORDEVIO_LOG (ID,DATAHORA,MENSAGEM,RECCREATEDBY,RECCREATEDON,RECMODIFIEDBY,RECMODIFIEDON) 
                                                SELECT ((SELECT 1+ ISNULL((SELECT MAX(ID) FROM LORDEVIO_LOG),0)))
                                                      ,@DATAHORA
                                                      ,@MENSAGEM
                                                      ,@RECCREATEDBY
                                                      ,@RECCREATEDON
                                                      ,@RECMODIFIEDBY
                                                      ,@RECMODIFIEDON";

                        // Runs on the outer connection while the config reader from the enclosing
                        // using is still open.
                        using (SqlCommand command3 = new SqlCommand(sql_log, connection))
                        {
                            command3.Parameters.AddWithValue("@ID", file);
                            command3.Parameters.AddWithValue("@DATAHORA", DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"));
                            // The message is a fixed prefix followed by the exception text.
                            command3.Parameters.AddWithValue("@MENSAGEM", "Erro ao incluir registro Evento em LORDEVIO_EVENTOS " + e.Message);
                            command3.Parameters.AddWithValue("@RECCREATEDBY", "importador");
                            command3.Parameters.AddWithValue("@RECCREATEDON", DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"));
                            command3.Parameters.AddWithValue("@RECMODIFIEDBY", "importador");
                            command3.Parameters.AddWithValue("@RECMODIFIEDON", DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"));
                            command3.ExecuteNonQuery();
                        }
                    }
                }
            }
            // Runs only if nothing escaped the loop.
            connection.Close();
        }
    }
}
