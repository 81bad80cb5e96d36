/*
 * Imports NFe documents from a configured folder into LORDEVIO_NFE. It reads the same three
 * LORDEVIO_CONFIG settings used by the event importer: source folder, destination folder and
 * disposal mode. Next it calls Cria_Pasta.CriarPasta on the destination folder and logs any
 * failure from that call. Each .xml file whose root is nfeProc is parsed by tag name into header,
 * party and total fields, and one row is inserted per file over its own connection. After the
 * insert the file is moved or deleted according to the mode. Exceptions for a file become
 * LORDEVIO_LOG rows written on the outer connection.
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
    class Importa_NFe
    {
        /// <summary>
        /// Takes a SQL Server connection string, which is used for the outer config and log
        /// connection and again for each file's insert connection.
        /// </summary>
        public static void Importa_LordeVio_NFe(string constring)
        {
            // Returns exactly one row, because there is no FROM. An absent key yields NULL, and
            // the third value must be integer text for CONVERT to succeed.
            string query = @"SELECT 
                                  (SELECT VALOR FROM LORDEVIO_CONFIG WHERE CHAVE = 'DIRETORIO_XML_ARQUIVEI') AS DIRETORIO
                                 ,(SELECT VALOR FROM LORDEVIO_CONFIG WHERE CHAVE = 'DIRETORIO_XML_DESTINO' ) AS DIRETORIO_DESTINO
                                 ,CONVERT(INT,(SELECT VALOR FROM LORDEVIO_CONFIG WHERE CHAVE = 'DESTINO_XML_ARQUIVEI'  )) AS DESTINO_XML";

            // Kept open across the whole run so that config reads and log inserts share it.
            SqlConnection connection = new SqlConnection(constring);
            connection.Open();

            using (SqlCommand command = new SqlCommand(query, connection))
            using (SqlDataReader values = command.ExecuteReader())
            {
                // The result of Read is not checked because a SELECT without FROM always produces
                // one row.
                values.Read();

                // Ordinals follow the query's column order. A NULL in any of them throws before
                // the folder step and stops the method.
                string DIRETORIO = values.GetString(0);
                string DIRETORIO_DESTINO = values.GetString(1);
                int DESTINO_XML = values.GetInt32(2);

                // The folder step has its own try, so a failure there is logged and the import
                // still goes on to list the files.
                try
                {
                    if (DIRETORIO_DESTINO != null)
                    {
                        // Receives the destination folder path read from config.
                        Cria_Pasta.CriarPasta(DIRETORIO_DESTINO);
                    }
                }
                catch (Exception ex)
                {
                    // Log IDs are computed as MAX(ID)+1, or 1 when the table is empty.
                    string sql_log = @"INSERT INTO LORDEVIO_LOG (ID,DATAHORA,MENSAGEM,RECCREATEDBY,RECCREATEDON,RECMODIFIEDBY,RECMODIFIEDON) 
                                                SELECT ((SELECT 1+ ISNULL((SELECT MAX(ID) FROM LORDEVIO_LOG),0)))
                                                      ,@DATAHORA
                                                      ,@MENSAGEM
                                                      ,@RECCREATEDBY
                                                      ,@RECCREATEDON
                                                      ,@RECMODIFIEDBY
                                                      ,@RECMODIFIEDON";

                    // Runs on the outer connection while the config reader is still open.
                    using (SqlCommand command2 = new SqlCommand(sql_log, connection))
                    {
                        command2.Parameters.AddWithValue("@ID", "");
                        command2.Parameters.AddWithValue("@DATAHORA", DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"));
                        // A fixed prefix followed by the exception text, so folder failures can be
                        // told apart from per-file failures.
                        command2.Parameters.AddWithValue("@MENSAGEM", "Erro ao criar pasta " + ex.Message);
                        command2.Parameters.AddWithValue("@RECCREATEDBY", "importador");
                        command2.Parameters.AddWithValue("@RECCREATEDON", DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"));
                        command2.Parameters.AddWithValue("@RECMODIFIEDBY", "importador");
                        command2.Parameters.AddWithValue("@RECMODIFIEDON", DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"));
                        command2.ExecuteNonQuery();
                    }
                }

                // Lists only the top level of the source folder. The returned paths begin with
                // DIRETORIO.
                string[] files = Directory.GetFiles(DIRETORIO, "*.xml");

                foreach (string file in files)
                {
                    // A fresh document per file, so no parsed content leaks into the next
                    // iteration.
                    XmlDocument xmlData = new XmlDocument();
                    try
                    {
                        // Parse or read errors jump to the per-file catch and are logged there.
                        xmlData.Load(file);
                        XmlElement root = xmlData.DocumentElement;

                        // Compares the full element name including any prefix. Files with other
                        // roots, such as event files, are left in place without any log entry.
                        if (root.Name == "nfeProc")
                        {
                            // Every lookup scans the whole document in document order and takes
                            // the given index. An index past the end yields null, so InnerText
                            // throws and the file is logged instead of inserted.
                            string CHAVEACESSO = xmlData.GetElementsByTagName("chNFe")[0].InnerText;
                            string PROTOCOLO = xmlData.GetElementsByTagName("nProt")[0].InnerText;
                            // The first CNPJ and first xNome in the document are stored as the
                            // emitter.
                            string CNPJ_EMISSOR = xmlData.GetElementsByTagName("CNPJ")[0].InnerText;
                            string NOME_EMISSOR = xmlData.GetElementsByTagName("xNome")[0].InnerText;
                            // The second CNPJ and second xNome in the document are stored as the
                            // recipient. A file with fewer than two of either is logged and not
                            // inserted.
                            string CNPJ_DESTINATARIO = xmlData.GetElementsByTagName("CNPJ")[1].InnerText;
                            string NOME_DESTINATARIO = xmlData.GetElementsByTagName("xNome")[1].InnerText;
                            // Every new row starts with this fixed status text.
                            string STATUS_IMPORTACAO = "0 - Não Processado";
                            string NUMERONFE = xmlData.GetElementsByTagName("nNF")[0].InnerText;
                            string SERIE = xmlData.GetElementsByTagName("serie")[0].InnerText;
                            string NATOPER = xmlData.GetElementsByTagName("natOp")[0].InnerText;
                            string dhEmi = xmlData.GetElementsByTagName("dhEmi")[0].InnerText;
                            // The parsed timestamp is reformatted. The '/' in a custom format
                            // becomes the current culture's date separator, so the stored text
                            // depends on that culture.
                            string DATAEMISSAO = DateTime.Parse(dhEmi).ToString("yyyy/MM/dd HH:mm:ss");
                            string DATACRIACAO = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
                            // Totals stay as the raw XML text and are not converted to numbers
                            // here. Each of vNF, vICMS, vII, vIPI, vPIS, vCOFINS, vFrete, vDesc,
                            // vProd and vOutro must be present, or the file is logged.
                            string VLNFTOTAL = xmlData.GetElementsByTagName("vNF")[0].InnerText;
                            string VLICMS = xmlData.GetElementsByTagName("vICMS")[0].InnerText;
                            string VLII = xmlData.GetElementsByTagName("vII")[0].InnerText;
                            string VLIPI = xmlData.GetElementsByTagName("vIPI")[0].InnerText;
                            string VLPIS = xmlData.GetElementsByTagName("vPIS")[0].InnerText;
                            string VLCOFINS = xmlData.GetElementsByTagName("vCOFINS")[0].InnerText;
                            XmlNodeList vTotTribNodes = xmlData.GetElementsByTagName("vTotTrib");
                            // vTotTrib is the only optional total. When it is absent the text
                            // "0.00" is stored.
                            string VLTRBTOTAL = vTotTribNodes.Count > 0 ? vTotTribNodes[0].InnerText : "0.00";
                            string VLFRETE = xmlData.GetElementsByTagName("vFrete")[0].InnerText;
                            string VLDESCONTO = xmlData.GetElementsByTagName("vDesc")[0].InnerText;
                            string VLPRODUTOS = xmlData.GetElementsByTagName("vProd")[0].InnerText;
                            string VLOUTROS = xmlData.GetElementsByTagName("vOutro")[0].InnerText;
                            string RECCREATEDBY = "importador";
                            // Each DateTime.Now call is separate, so these stamps can differ
                            // slightly from DATACRIACAO.
                            string RECCREATEDON = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
                            string RECMODIFIEDBY = "importador";
                            string RECMODIFIEDON = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
                            // The raw file text is stored as it was read from disk.
                            string XML_TEXTO = File.ReadAllText(file);

                            // A per-file connection, disposed at the end of the block, covers both
                            // the insert and the file disposal.
                            using (SqlConnection sqlconn = new SqlConnection(constring))
                            {
                                sqlconn.Open();
                                // No ID value is given in this insert, unlike the event and log
                                // inserts, which compute MAX+1.
                                string sql = @"INSERT INTO LORDEVIO_NFE (CHAVEACESSO
                                                            ,PROTOCOLO
                                                            ,CNPJ_EMISSOR
                                                            ,NOME_EMISSOR 
                                                            ,CNPJ_DESTINATARIO
                                                            ,NOME_DESTINATARIO
                                                            ,STATUS_IMPORTACAO
                                                            ,NUMERONFE
                                                            ,SERIE
                                                            ,NATOPER
                                                            ,DATAEMISSAO
                                                            ,DATACRIACAO
                                                            ,VLNFTOTAL
                                                            ,VLICMS
                                                            ,VLII
                                                            ,VLIPI
                                                            ,VLPIS
                                                            ,VLCOFINS
                                                            ,VLFRETE
                                                            ,VLDESCONTO
                                                            ,VLPRODUTOS
                                                            ,VLOUTROS
                                                            ,VLTRBTOTAL
                                                            ,XML_TEXTO
                                                            ,RECCREATEDBY
                                                            ,RECCREATEDON
                                                            ,RECMODIFIEDBY
                                                            ,RECMODIFIEDON)
                                     
                                     VALUES (                @CHAVEACESSO
                                                            ,@PROTOCOLO
                                                            ,@CNPJ_EMISSOR
                                                            ,@NOME_EMISSOR 
                                                            ,@CNPJ_DESTINATARIO
                                                            ,@NOME_DESTINATARIO
                                                            ,@STATUS_IMPORTACAO
                                                            ,@NUMERONFE
                                                            ,@SERIE
                                                            ,@NATOPER
                                                            ,@DATAEMISSAO
                                                            ,@DATACRIACAO
                                                            ,@VLNFTOTAL
                                                            ,@VLICMS
                                                            ,@VLII
                                                            ,@VLIPI
                                                            ,@VLPIS
                                                            ,@VLCOFINS
                                                            ,@VLFRETE
                                                            ,@VLDESCONTO
                                                            ,@VLPRODUTOS
                                                            ,@VLOUTROS
                                                            ,@VLTRBTOTAL
                                                            ,@XML_TEXTO
                                                            ,@RECCREATEDBY
                                                            ,@RECCREATEDON
                                                            ,@RECMODIFIEDBY
                                                            ,@RECMODIFIEDON)";

                                // AddWithValue makes every parameter an nvarchar string, including
                                // dates and amounts, so SQL Server converts them to the column
                                // types.
                                using (SqlCommand cmd = new SqlCommand(sql, sqlconn))
                                {
                                    cmd.Parameters.AddWithValue("@CHAVEACESSO", CHAVEACESSO);
                                    cmd.Parameters.AddWithValue("@PROTOCOLO", PROTOCOLO);
                                    cmd.Parameters.AddWithValue("@CNPJ_EMISSOR", CNPJ_EMISSOR);
                                    cmd.Parameters.AddWithValue("@NOME_EMISSOR", NOME_EMISSOR);
                                    cmd.Parameters.AddWithValue("@CNPJ_DESTINATARIO", CNPJ_DESTINATARIO);
                                    cmd.Parameters.AddWithValue("@NOME_DESTINATARIO", NOME_DESTINATARIO);
                                    cmd.Parameters.AddWithValue("@STATUS_IMPORTACAO", STATUS_IMPORTACAO);
                                    cmd.Parameters.AddWithValue("@NUMERONFE", NUMERONFE);
                                    cmd.Parameters.AddWithValue("@SERIE", SERIE);
                                    cmd.Parameters.AddWithValue("@NATOPER", NATOPER);
                                    cmd.Parameters.AddWithValue("@DATAEMISSAO", DATAEMISSAO);
                                    cmd.Parameters.AddWithValue("@DATACRIACAO", DATACRIACAO);
                                    cmd.Parameters.AddWithValue("@VLNFTOTAL", VLNFTOTAL);
                                    cmd.Parameters.AddWithValue("@VLICMS", VLICMS);
                                    cmd.Parameters.AddWithValue("@VLII", VLII);
                                    cmd.Parameters.AddWithValue("@VLIPI", VLIPI);
                                    cmd.Parameters.AddWithValue("@VLPIS", VLPIS);
                                    cmd.Parameters.AddWithValue("@VLCOFINS", VLCOFINS);
                                    cmd.Parameters.AddWithValue("@VLFRETE", VLFRETE);
                                    cmd.Parameters.AddWithValue("@VLDESCONTO", VLDESCONTO);
                                    cmd.Parameters.AddWithValue("@VLPRODUTOS", VLPRODUTOS);
                                    cmd.Parameters.AddWithValue("@VLOUTROS", VLOUTROS);
                                    cmd.Parameters.AddWithValue("@VLTRBTOTAL", VLTRBTOTAL);
                                    cmd.Parameters.AddWithValue("@XML_TEXTO", XML_TEXTO);
                                    cmd.Parameters.AddWithValue("@RECCREATEDBY", RECCREATEDBY);
                                    cmd.Parameters.AddWithValue("@RECCREATEDON", RECCREATEDON);
                                    cmd.Parameters.AddWithValue("@RECMODIFIEDBY", RECMODIFIEDBY);
                                    cmd.Parameters.AddWithValue("@RECMODIFIEDON", RECMODIFIEDON);
                                    // If this throws, for example on a conversion error, the move
                                    // or delete is skipped and the file stays in the source
                                    // folder.
                                    cmd.ExecuteNonQuery();
                                }

                                // Mode 1 moves the file, mode 0 deletes it, and any other value
                                // leaves it in the source folder after import.
                                if (DESTINO_XML == 1)
                                {
                                    // A move failure is swallowed here. The row stays inserted,
                                    // the file remains in the source folder, and nothing is
                                    // logged.
                                    try
                                    {
                                        string destFile = System.IO.Path.Combine(DIRETORIO_DESTINO, System.IO.Path.GetFileName(file));
                                        // Overwrites an existing file of the same name in the
                                        // destination.
                                        System.IO.File.Move(file, destFile, true);
                                    }
                                    catch (Exception)
                                    { }
                                }
                                else if (DESTINO_XML == 0)
                                {
                                    // Because the listed paths start with DIRETORIO, this resolves
                                    // to the very file that was just imported.
                                    string destFile = System.IO.Path.Combine(DIRETORIO, System.IO.Path.GetFileName(file));
                                    System.IO.File.Delete(destFile);
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // Same MAX+1 log insert as the folder error, with a per-file message.
                        string sql_log = @"INSERT INTO LORDEVIO_LOG (ID,DATAHORA,MENSAGEM,RECCREATEDBY,RECCREATEDON,RECMODIFIEDBY,RECMODIFIEDON) 
                                                SELECT ((SELECT 1+ ISNULL((SELECT MAX(ID) FROM LORDEVIO_LOG),0)))
                                                      ,@DATAHORA
                                                      ,@MENSAGEM
                                                      ,@RECCREATEDBY
                                                      ,@RECCREATEDON
                                                      ,@RECMODIFIEDBY
                                                      ,@RECMODIFIEDON";

                        // Runs on the outer connection, which still has the config reader open.
                        using (SqlCommand cmd2 = new SqlCommand(sql_log, connection))
                        {
                            cmd2.Parameters.AddWithValue("@ID", file);
                            cmd2.Parameters.AddWithValue("@DATAHORA", DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"));
                            // The fixed prefix marks this as an NFe insert failure, followed by
                            // the exception text.
                            cmd2.Parameters.AddWithValue("@MENSAGEM", "Erro ao incluir registro NFe em LORDEVIO_NFE " + e.Message);
                            cmd2.Parameters.AddWithValue("@RECCREATEDBY", "importador");
                            cmd2.Parameters.AddWithValue("@RECCREATEDON", DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"));
                            cmd2.Parameters.AddWithValue("@RECMODIFIEDBY", "importador");
                            cmd2.Parameters.AddWithValue("@RECMODIFIEDON", DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"));
                            cmd2.ExecuteNonQuery();
                        }
                    }
                }
            }
            // Reached only when nothing escaped the loop.
            connection.Close();
        }
    }
}
