/*
 * Imports pending XML documents from LORDEVIO_XML (rows with status 0) into LORDEVIO_EVENTOS.
 * There is one public method per document kind: NF-e events with root procEventoNFe, NFS-e
 * cancellations with root NfseCancelamento, and CT-e events with root procEventoCTe. Each method
 * reads all pending rows through a data reader and parses each row's XML. It skips roots it does
 * not handle and inserts matching rows through a second connection, dropping events dated before
 * the DATAINICIO setting. Errors inside a row's try block are written to LORDEVIO_LOG and the loop
 * continues. After the reader is closed, an UPDATE marks every pending row whose ID now appears in
 * LORDEVIO_EVENTOS.ID2, whichever method inserted it.
 */
using System;
using System.Data;
using System.Data.SqlClient;        
using System.Xml;
namespace Importacao_XML
{
    /// <summary>
    /// Holds only static methods and no state. Callers pass a SQL Server connection string, and
    /// each method opens its own connections from it.
    /// </summary>
    internal class API_CONEXAO_EVENTOS_SQLSERVER
    {

        /// <summary>
        /// Imports NF-e events. Rows are read in RECCREATEDON order, so the oldest pending row is
        /// inserted first and gets the lower generated ID. For a procEventoNFe root it extracts the
        /// key, dates, description, justification, recipient CNPJ and protocols into one
        /// LORDEVIO_EVENTOS row. Other roots are passed over with no log entry and stay at status
        /// 0.
        /// </summary>
        public static void Importa_LordeVio_Eventos(string constring)
        {   
 
                // The scalar subquery repeats the DATAINICIO setting on every row. When the key is
                // absent, ISNULL supplies '01/01/1900', so any event dated from 1900 on passes the
                // date filter.
                string sql = "select xml_texto,id,ISNULL((SELECT VALOR FROM LORDEVIO_CONFIG NOLOCK WHERE CHAVE = 'DATAINICIO'),'01/01/1900') AS DATAINICIO  from lordevio_xml NOLOCK where status = 0 order by RECCREATEDON";
                // This connection carries the reader, the log inserts in the catch block and the
                // final status UPDATE.
                System.Data.SqlClient.SqlConnection sqlConnection1 = new System.Data.SqlClient.SqlConnection(constring);
                System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand(sql, sqlConnection1);
                
                sqlConnection1.Open();
                // The reader stays open for the whole loop and is closed only after the last row.
                SqlDataReader reader = cmd.ExecuteReader();
                   
                    while (reader.Read())
                    {
                        // These three reads sit outside the try block. An exception from any of
                        // them, such as a NULL xml_texto or an unparsable DATAINICIO, leaves the
                        // method instead of being logged.
                        string xml = reader.GetString(0);
                        // The ID is read as a SQL bigint and kept as text. It is stored as ID2 and
                        // is the value the final UPDATE matches back against LORDEVIO_XML.ID.
                        string id2 = reader.GetSqlInt64(1).ToString();
                        // Puts the start date into the same "yyyy/MM/dd HH:mm:ss" text used for
                        // event dates. With a '/' date separator, '01/01/1900' becomes "1900/01/01
                        // 00:00:00". Both sides use the same format and culture, so their
                        // separators agree.
                        string dataInicio = DateTime.Parse(reader.GetString(2)).ToString("yyyy/MM/dd HH:mm:ss");
                     // From here on, errors from parsing, extraction or the insert are caught per
                     // row and logged, and the loop moves to the next row.
                     try
                    {   
                         
                        // Drops a leading byte-order-mark character so that parsing starts at the
                        // document's own text.
                        xml = RemoveBom(xml);
                        
                        XmlDocument doc = new XmlDocument();
                        // Malformed text makes LoadXml throw XmlException, which reaches the catch
                        // and is logged with this row's ID.
                        doc.LoadXml(xml);
                        XmlElement elemento = doc.DocumentElement;
                        // Name is the qualified name, so a root carrying a namespace prefix would
                        // not match this exact comparison.
                        if (elemento.Name == "procEventoNFe")
                        {

                        // A separate connection is opened and disposed for each matched row to run
                        // the insert while sqlConnection1 still holds the open reader.
                        using (System.Data.SqlClient.SqlConnection sqlConnection2 = new System.Data.SqlClient.SqlConnection(constring))
                        {
                            sqlConnection2.Open();
 
                            // The access key is required. If chNFe is absent, the indexer yields
                            // null and reading InnerText throws, which sends the row to the log.
                            // GetElementsByTagName searches the whole document, and the first
                            // match in document order is used.
                            string chNFe          = doc.GetElementsByTagName("chNFe")[0].InnerText;
                            XmlNodeList dhEventos = doc.GetElementsByTagName("dhEvento"); 
                            // An absent dhEvento becomes "", which DateTime.Parse rejects with a
                            // FormatException, so the event date is effectively required too.
                            string dhEvento       =  dhEventos.Count > 0 ? dhEventos[0].InnerText: "";
                            // A timestamp carrying a UTC offset is converted to the machine's
                            // local time by DateTime.Parse before formatting.
                            string dhevento       = DateTime.Parse(dhEvento).ToString("yyyy/MM/dd HH:mm:ss");

                            // Description, justification, event text and recipient CNPJ are
                            // optional. Each falls back to "" when its tag is missing, and the
                            // insert still runs.
                            XmlNodeList descEventos = doc.GetElementsByTagName("descEvento");
                            string descEvento     =  descEventos.Count > 0 ? descEventos[0].InnerText: "";

                            XmlNodeList xJusts     = doc.GetElementsByTagName("xJust");
                            string xJust          =  xJusts.Count > 0 ? xJusts[0].InnerText: "";

                            XmlNodeList xEventos   = doc.GetElementsByTagName("xEvento");
                            string xEvento        =  xEventos.Count > 0 ? xEventos[0].InnerText: "";

                            XmlNodeList CNPJDests   = doc.GetElementsByTagName("CNPJDest");
                            string  cnpj_dest         =  CNPJDests.Count > 0 ? CNPJDests[0].InnerText: "";



                            // The registration timestamp is required like chNFe. If it is missing,
                            // the null node throws and the row is logged.
                            string dataaut        = doc.GetElementsByTagName("dhRegEvento")[0].InnerText;
                            string dataautorizacao = DateTime.Parse(dataaut).ToString("yyyy/MM/dd HH:mm:ss") ; 


                            XmlNodeList prots       = doc.GetElementsByTagName("nProt");
                            // When nProt occurs at least twice, the second occurrence becomes
                            // PROTOCOLOEVENTO. For example, with nProt elements A then B,
                            // PROTOCOLO gets A and PROTOCOLOEVENTO gets B. With only one nProt,
                            // PROTOCOLOEVENTO is "".
                            string  protocoloevento   =  prots.Count > 1 ? doc.GetElementsByTagName("nProt")[1].InnerText : "";
                            
                            // Creation and audit times are the local clock when this row is
                            // processed, in the same text format as the event dates.
                            string datacriacao    = System.DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");

                            XmlNodeList xCondUsos   = doc.GetElementsByTagName("xCondUso");
                            string  xCondUso      =  xCondUsos.Count > 0 ? xCondUsos[0].InnerText : "";

                            
                            // Audit columns on event rows are stamped with the fixed user
                            // "importador".
                            string reccreatedby      = "importador";

                            string reccreatedon      = System.DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
                            string recmodifiedby     = "importador";
                            string recmodifiedon     = System.DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
                            // Runs the same lookup as prots again. The first nProt, or "" if there
                            // is none, becomes PROTOCOLO.
                            XmlNodeList nProts   = doc.GetElementsByTagName("nProt");
                            string protocolo     =  nProts.Count > 0 ? nProts[0].InnerText: "";

                         
                            // INSERT…SELECT without FROM yields one row when the WHERE holds and
                            // none otherwise, so an early event is skipped silently. With
                            // DATAINICIO "2023/01/01 00:00:00", an event at "2022/12/31 10:00:00"
                            // inserts nothing and stays at status 0. Both values are strings of
                            // the same fixed width, so text order matches date order. ID is one
                            // more than the current maximum, or 1 on an empty table.
                            string insert = @"INSERT INTO [dbo].[LORDEVIO_EVENTOS]
                                                       (ID
                                                       ,CHAVEACESSO
                                                       ,PROTOCOLO
                                                       ,DATAEVENTO
                                                       ,DESCEVENTO
                                                       ,JUSTIFICATIVA
                                                       ,EVENTO
                                                       ,CNPJ_DEST
                                                       ,DATAAUTORIZACAO
                                                       ,PROTOCOLOEVENTO
                                                       ,DATACRIACAO
                                                       ,CONDUSO
                                                       ,XML_TEXTO
                                                       ,ID2
                                                       ,RECCREATEDBY
                                                       ,RECCREATEDON
                                                       ,RECMODIFIEDBY
                                                       ,RECMODIFIEDON
                                                       )
                                    SELECT
                                                       (SELECT 1+ ISNULL((SELECT MAX(ID) FROM LORDEVIO_EVENTOS),0)) AS ID
                                                       ,@CHAVEACESSO
                                                       ,@PROTOCOLO
                                                       ,@DHEVENTO
                                                       ,@DESCEVENTO
                                                       ,@JUSTIFICATIVA
                                                       ,@EVENTO
                                                       ,@CNPJ_DEST
                                                       ,@DATAAUTORIZACAO
                                                       ,@PROTOCOLOEVENTO
                                                       ,@DATACRIACAO
                                                       ,@CONDUSO
                                                       ,@XML_TEXTO
                                                       ,@ID2
                                                       ,@RECCREATEDBY
                                                       ,@RECCREATEDON
                                                       ,@RECMODIFIEDBY
                                                       ,@RECMODIFIEDON
                                                       WHERE @DHEVENTO >= @DATAEMISSAOEVT ";
                                // The command is disposed after each row, together with its
                                // connection.
                                using (SqlCommand cmd1 = new SqlCommand(insert, sqlConnection2))
                            {
                                
                                // AddWithValue with string values sends every parameter as
                                // nvarchar. Any conversion to the column types happens on the
                                // server.
                                cmd1.Parameters.AddWithValue("@CHAVEACESSO", chNFe);
                                cmd1.Parameters.AddWithValue("@PROTOCOLO", protocolo);
                                cmd1.Parameters.AddWithValue("@DHEVENTO", dhevento);
                                cmd1.Parameters.AddWithValue("@DESCEVENTO", descEvento);
                                cmd1.Parameters.AddWithValue("@JUSTIFICATIVA", xJust);
                                cmd1.Parameters.AddWithValue("@EVENTO", xEvento);
                                cmd1.Parameters.AddWithValue("@CNPJ_DEST", cnpj_dest);
                                cmd1.Parameters.AddWithValue("@DATAAUTORIZACAO", dataautorizacao);
                                cmd1.Parameters.AddWithValue("@PROTOCOLOEVENTO", protocoloevento);
                                cmd1.Parameters.AddWithValue("@DATACRIACAO", datacriacao);
                                cmd1.Parameters.AddWithValue("@CONDUSO", xCondUso);
                                // The stored XML is the text after the byte-order mark was
                                // removed.
                                cmd1.Parameters.AddWithValue("@XML_TEXTO" , xml);
                                // Links the event to its source row. The UPDATE after the loop
                                // depends on this value to mark the row as processed.
                                cmd1.Parameters.AddWithValue("@ID2", id2);
                                // @DATAEMISSAOEVT appears only in the WHERE clause and is not
                                // stored in any column.
                                cmd1.Parameters.AddWithValue("@DATAEMISSAOEVT", dataInicio);
                                cmd1.Parameters.AddWithValue("@RECCREATEDBY", reccreatedby);
                                cmd1.Parameters.AddWithValue("@RECCREATEDON", reccreatedon);
                                cmd1.Parameters.AddWithValue("@RECMODIFIEDBY", recmodifiedby);
                                cmd1.Parameters.AddWithValue("@RECMODIFIEDON", recmodifiedon);
                                
                                

                                // The affected-row count is ignored. It is 0 when the date filter
                                // excluded the event.
                                cmd1.ExecuteNonQuery();
                            
                            }
                            
                        }
                    }
                    
                    }
                    catch (Exception e)
                    {
                    
                        // Log IDs use the same MAX+1 scheme as the event table, starting at 1 on
                        // an empty table.
                        string log = @"INSERT INTO LORDEVIO_LOG (ID,DATAHORA,MENSAGEM,RECCREATEDBY,RECCREATEDON,RECMODIFIEDBY,RECMODIFIEDON) 
                                                SELECT (SELECT 1+ ISNULL((SELECT MAX(ID) FROM LORDEVIO_LOG),0))
                                                      ,@DATAHORA
                                                      ,@MENSAGEM
                                                      ,@RECCREATEDBY
                                                      ,@RECCREATEDON
                                                      ,@RECMODIFIEDBY
                                                      ,@RECMODIFIEDON";
                        // The log insert runs on the reader's connection, sqlConnection1, not on a
                        // per-row connection.
                        SqlCommand cmdlog = new SqlCommand(log, sqlConnection1);
                        cmdlog.Parameters.AddWithValue("@ID", id2);
                        cmdlog.Parameters.AddWithValue("@DATAHORA", DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"));
                        // The message combines the source row ID and the exception text, for
                        // example "…ID=15-" followed by the error message.
                        cmdlog.Parameters.AddWithValue("@MENSAGEM","Erro ao incluir registro EVENTO em LORDEVIO_EVENTO ID="+id2 +"-"+ e.Message);
                        cmdlog.Parameters.AddWithValue("@RECCREATEDBY", "importador");
                        cmdlog.Parameters.AddWithValue("@RECCREATEDON", DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"));
                        cmdlog.Parameters.AddWithValue("@RECMODIFIEDBY", "importador");
                        cmdlog.Parameters.AddWithValue("@RECMODIFIEDON", DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"));
                        // This call is not inside any try block, so an exception here propagates
                        // to the caller and ends the loop.
                        cmdlog.ExecuteNonQuery();
                        


                                        
                }
            }
                   
                   // The reader is closed first so that sqlConnection1 can run the status UPDATE
                   // afterwards.
                   reader.Close();
                   // Marks a pending row as processed only if its ID appears as ID2 in
                   // LORDEVIO_EVENTOS, including IDs inserted by the other import methods or in
                   // earlier runs. Rows skipped by the root check or date filter, and rows that
                   // failed, keep status 0 and are read again on the next call.
                   string update = @"UPDATE LORDEVIO_XML SET 
                                                     STATUS = 1
                                                    ,TIPO = 'events'
                                                   
                                                WHERE STATUS = 0 AND  ID IN (SELECT ID2 FROM lordevio_eventos)";
                    SqlCommand cmd2 = new SqlCommand(update, sqlConnection1);
                  
                    cmd2.ExecuteNonQuery();
                                   
                  // The connection is closed here, after the UPDATE, on the normal path.
                  sqlConnection1.Close();
        }

        /// <summary>
        /// Imports NFS-e cancellations with the same read, insert, log and mark flow as the NF-e
        /// import. The query has no ORDER BY, so row order and therefore ID order is up to the
        /// server. Only NfseCancelamento roots are inserted, and their audit columns use "mestre",
        /// while log rows still use "importador".
        /// </summary>
        public static void Importa_LordeVio_Eventos_Cancel_NFSe(string constring)
        {   
 
                // Same pending-row query as the NF-e import, without the RECCREATEDON ordering.
                string sql = "select xml_texto,id,ISNULL((SELECT VALOR FROM LORDEVIO_CONFIG NOLOCK WHERE CHAVE = 'DATAINICIO'),'01/01/1900') AS DATAINICIO  from lordevio_xml NOLOCK where status = 0";
                System.Data.SqlClient.SqlConnection sqlConnection1 = new System.Data.SqlClient.SqlConnection(constring);
                System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand(sql, sqlConnection1);
                
                sqlConnection1.Open();
                SqlDataReader reader = cmd.ExecuteReader();

                    while (reader.Read())
                    {
                        string xml = reader.GetString(0);
                        string id2 = reader.GetSqlInt64(1).ToString();
                        // As in the NF-e import, these reads are outside the try, so their
                        // failures propagate instead of being logged.
                        string dataInicio = DateTime.Parse(reader.GetString(2)).ToString("yyyy/MM/dd HH:mm:ss");
                     try
                    {   
                         
                        // RemoveBomNFSe applies the same single-character byte-order-mark strip as
                        // RemoveBom.
                        xml = RemoveBomNFSe(xml);
                        
                        XmlDocument doc = new XmlDocument();
                        doc.LoadXml(xml);
                        XmlElement elemento = doc.DocumentElement;
                        // The match is exact on the qualified root name, and any other root leaves
                        // the row pending.
                        if (elemento.Name == "NfseCancelamento")
                        {

                        // A per-row connection, as in the NF-e import, keeps the insert off the
                        // reader's connection.
                        using (System.Data.SqlClient.SqlConnection sqlConnection2 = new System.Data.SqlClient.SqlConnection(constring))
                        {
                            sqlConnection2.Open();
                            // Numero, Cnpj, CodigoMunicipio and DataHora are read by direct index.
                            // If any one is missing, reading InnerText on the null node throws and
                            // the row is logged. Each lookup takes the first match in document
                            // order.
                            string numero                       = doc.GetElementsByTagName("Numero")[0].InnerText;
                            
                            string Cnpj                         = doc.GetElementsByTagName("Cnpj")[0].InnerText;
                            XmlNodeList incmuns                 =  doc.GetElementsByTagName("InscricaoMunicipal");
                            // InscricaoMunicipal is the only optional lookup and falls back to "".
                            string  incmun                      =  incmuns.Count > 0 ? incmuns[0].InnerText: "";
                            string CodigoMunicipio              = doc.GetElementsByTagName("CodigoMunicipio")[0].InnerText;
                            // Fixed labels: DESCEVENTO gets "CancelamentoNFSe" and EVENTO gets
                            // "Cancelamento".
                            string evento                       = "CancelamentoNFSe" ; 
                            string tipoevento                       = "Cancelamento" ; 
                            string  dhEventos  = doc.GetElementsByTagName("DataHora")[0].InnerText;
                            // DataHora goes through DateTime.Parse and the shared text format,
                            // which is what the date filter compares against DATAINICIO.
                            string                   dhEvento   =  DateTime.Parse(dhEventos).ToString("yyyy/MM/dd HH:mm:ss"); 
                           

                            string reccreatedby      =   "mestre";

                            string reccreatedon      =   System.DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
                            string recmodifiedby     =   "mestre";
                            string recmodifiedon     =   System.DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");

                         
                         
                            // Fills fewer columns than the NF-e insert. JUSTIFICATIVA,
                            // DATAAUTORIZACAO, PROTOCOLOEVENTO, DATACRIACAO and CONDUSO are left
                            // to whatever the table supplies. The WHERE clause uses the same
                            // string date filter and MAX+1 ID.
                            string insert = @"INSERT INTO [dbo].[LORDEVIO_EVENTOS]
                                                       (ID
                                                       ,CHAVEACESSO
                                                       ,PROTOCOLO
                                                       ,DATAEVENTO
                                                       ,DESCEVENTO
                                                       ,EVENTO
                                                       ,CNPJ_DEST
                                                       ,XML_TEXTO
                                                       ,ID2
                                                       ,RECCREATEDBY
                                                       ,RECCREATEDON
                                                       ,RECMODIFIEDBY
                                                       ,RECMODIFIEDON
                                                       )
                                    SELECT
                                                       (SELECT 1+ ISNULL((SELECT MAX(ID) FROM LORDEVIO_EVENTOS),0)) AS ID
                                                       ,@CHAVEACESSO
                                                       ,@PROTOCOLO
                                                       ,@DATAEVENTO
                                                       ,@DESCEVENTO
                                                       ,@EVENTO
                                                       ,@CNPJ_DEST
                                                       ,@XML_TEXTO
                                                       ,@ID2
                                                       ,@RECCREATEDBY
                                                       ,@RECCREATEDON
                                                       ,@RECMODIFIEDBY
                                                       ,@RECMODIFIEDON
                                                         WHERE @DATAEVENTO >= @DATAEMISSAOEVT ";
                                using (SqlCommand cmd1 = new SqlCommand(insert, sqlConnection2))
                            {

                                // The access key is Cnpj followed directly by Numero with no
                                // separator. For example, Cnpj "111" and Numero "22" give "11122".
                                cmd1.Parameters.AddWithValue("@CHAVEACESSO", Cnpj+numero);
                                cmd1.Parameters.AddWithValue("@PROTOCOLO", numero);
                                cmd1.Parameters.AddWithValue("@DATAEVENTO", dhEvento);
                                cmd1.Parameters.AddWithValue("@DESCEVENTO", evento);
                                cmd1.Parameters.AddWithValue("@EVENTO", tipoevento);

                                // The same first Cnpj value also fills CNPJ_DEST.
                                cmd1.Parameters.AddWithValue("@CNPJ_DEST", Cnpj);
                                cmd1.Parameters.AddWithValue("@XML_TEXTO" , xml);
                                // Carries the source row ID into ID2 so that the final UPDATE can
                                // mark this row.
                                cmd1.Parameters.AddWithValue("@ID2", id2);
                                cmd1.Parameters.AddWithValue("@DATAEMISSAOEVT", dataInicio);
                                cmd1.Parameters.AddWithValue("@RECCREATEDBY", reccreatedby);
                                cmd1.Parameters.AddWithValue("@RECCREATEDON", reccreatedon);
                                cmd1.Parameters.AddWithValue("@RECMODIFIEDBY", recmodifiedby);
                                cmd1.Parameters.AddWithValue("@RECMODIFIEDON", recmodifiedon);
                                
                                

                                cmd1.ExecuteNonQuery();
                            
                            }
                            
                        }
                    }
                    
                    }
                    catch (Exception e)
                    {
        
                        // Same log insert and MAX+1 ID as the NF-e import, with a message naming
                        // LORDEVIO_EVENTOS.
                        string log = @"INSERT INTO LORDEVIO_LOG (ID,DATAHORA,MENSAGEM,RECCREATEDBY,RECCREATEDON,RECMODIFIEDBY,RECMODIFIEDON) 
                                                SELECT (SELECT 1+ ISNULL((SELECT MAX(ID) FROM LORDEVIO_LOG),0))
                                                      ,@DATAHORA
                                                      ,@MENSAGEM
                                                      ,@RECCREATEDBY
                                                      ,@RECCREATEDON
                                                      ,@RECMODIFIEDBY
                                                      ,@RECMODIFIEDON";
                        SqlCommand cmdlog = new SqlCommand(log, sqlConnection1);
                        cmdlog.Parameters.AddWithValue("@ID", id2);
                        cmdlog.Parameters.AddWithValue("@DATAHORA", DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"));
                        cmdlog.Parameters.AddWithValue("@MENSAGEM","Erro ao incluir registro Evento em LORDEVIO_EVENTOS ID="+id2 +"-"+ e.Message);
                        cmdlog.Parameters.AddWithValue("@RECCREATEDBY", "importador");
                        cmdlog.Parameters.AddWithValue("@RECCREATEDON", DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"));
                        cmdlog.Parameters.AddWithValue("@RECMODIFIEDBY", "importador");
                        cmdlog.Parameters.AddWithValue("@RECMODIFIEDON", DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"));
                        // Not wrapped in a try, so a failure here propagates out of the method.
                        cmdlog.ExecuteNonQuery();
                        

                                        
                }
            }
                   
                   // The reader must be closed before sqlConnection1 runs the UPDATE.
                   reader.Close();
                   // Same marking rule as the NF-e import: only IDs found in ID2 become status 1.
                   string update = @"UPDATE LORDEVIO_XML SET 
                                                     STATUS = 1
                                                    ,TIPO = 'events'
                                                   
                                                WHERE STATUS = 0 AND   ID IN (SELECT ID2 FROM lordevio_eventos)";
                    SqlCommand cmd2 = new SqlCommand(update, sqlConnection1);
                  
                    cmd2.ExecuteNonQuery();
                                   
                  sqlConnection1.Close();
        }


        /// <summary>
        /// Imports CT-e events using the same flow, for procEventoCTe roots only. Rows come without
        /// ordering, and the XML is parsed without stripping a byte-order mark. Every field lookup
        /// here is mandatory.
        /// </summary>
        public static void Importa_Evento_Cte(string constring)
        {   
 
                // Same pending-row query and DATAINICIO fallback as the other imports.
                string sql = "select xml_texto,id,ISNULL((SELECT VALOR FROM LORDEVIO_CONFIG NOLOCK WHERE CHAVE = 'DATAINICIO'),'01/01/1900') AS DATAINICIO from lordevio_xml NOLOCK where status = 0";
                System.Data.SqlClient.SqlConnection sqlConnection1 = new System.Data.SqlClient.SqlConnection(constring);
                System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand(sql, sqlConnection1);
                
                sqlConnection1.Open();
                SqlDataReader reader = cmd.ExecuteReader();

                    while (reader.Read())
                    {
                        string xml = reader.GetString(0);
                        string id2 = reader.GetSqlInt64(1).ToString();
                        // Outside the try, like the matching reads in the other imports.
                        string dataInicio = DateTime.Parse(reader.GetString(2)).ToString("yyyy/MM/dd HH:mm:ss");
                        try
                    {  
                        XmlDocument doc = new XmlDocument();
                        // The raw text goes straight to LoadXml. Any exception from parsing lands
                        // in the catch and is logged.
                        doc.LoadXml(xml);
                        XmlElement elemento = doc.DocumentElement;
                        if (elemento.Name == "procEventoCTe")
                        {

                        // A per-row connection is used for the insert, as in the other imports.
                        using (System.Data.SqlClient.SqlConnection sqlConnection2 = new System.Data.SqlClient.SqlConnection(constring))
                        {
                            sqlConnection2.Open();
                            // Each tag is read by direct index, so a missing chCTe, nProt,
                            // dhEvento, xMotivo, xEvento, CNPJ or dhRegEvento throws and the row
                            // is logged. The first match in document order is taken.
                            string chave = doc.GetElementsByTagName("chCTe")[0].InnerText;
                            // The first nProt becomes PROTOCOLO.
                            string protocolo = doc.GetElementsByTagName("nProt")[0].InnerText;
                            string data = doc.GetElementsByTagName("dhEvento")[0].InnerText;
                            string dataevento = DateTime.Parse(data).ToString("yyyy/MM/dd HH:mm:ss"); 
                            // DESCEVENTO is this fixed text whatever xEvento contains.
                            string descevento = "Cancelamento CTE";
                            // The first xMotivo in the document becomes JUSTIFICATIVA.
                            string motivo = doc.GetElementsByTagName("xMotivo")[0].InnerText;
                            string evento = doc.GetElementsByTagName("xEvento")[0].InnerText;
                            // The first CNPJ element anywhere in the document fills CNPJ_DEST.
                            string cnpj = doc.GetElementsByTagName("CNPJ")[0].InnerText; 
                            string dataaut = doc.GetElementsByTagName("dhRegEvento")[0].InnerText;
                            string dataautorizacao = DateTime.Parse(dataaut).ToString("yyyy/MM/dd HH:mm:ss") ; 
                            // A second nProt is required here. With only one, index 1 yields null
                            // and the row is logged rather than stored with an empty value.
                            string protocoloevento = doc.GetElementsByTagName("nProt")[1].InnerText;
                            string datacriacao = System.DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
                            // CONDUSO is always stored as "".
                            string condicao = "";
                            string reccreatedby      = "importador";

                            string reccreatedon      = System.DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
                            string recmodifiedby     = "importador";
                            string recmodifiedon     = System.DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");

                         
                            // Same columns as the NF-e insert. Here the source row ID is bound
                            // through @ID into the ID2 column, while the ID column still gets
                            // MAX+1. The same string date filter applies.
                            string insert = @"INSERT INTO LORDEVIO_EVENTOS (  
                                                             ID
                                                            ,CHAVEACESSO
                                                            ,PROTOCOLO
                                                            ,DATAEVENTO
                                                            ,DESCEVENTO
                                                            ,JUSTIFICATIVA
                                                            ,EVENTO
                                                            ,CNPJ_DEST
                                                            ,DATAAUTORIZACAO
                                                            ,PROTOCOLOEVENTO
                                                            ,DATACRIACAO
                                                            ,CONDUSO
                                                            ,XML_TEXTO
                                                            ,ID2
                                                            ,RECCREATEDBY
                                                            ,RECCREATEDON
                                                            ,RECMODIFIEDBY
                                                            ,RECMODIFIEDON
                                                       
                                                          
                                                            )
                                     
                                     SELECT                (SELECT 1+ ISNULL((SELECT MAX(ID) FROM LORDEVIO_EVENTOS),0)) AS ID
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
                                                          ,@ID
                                                          ,@RECCREATEDBY
                                                          ,@RECCREATEDON
                                                          ,@RECMODIFIEDBY
                                                          ,@RECMODIFIEDON
                                                            WHERE @DATAEVENTO >= @DATAEMISSAOEVT
                                                          ";
                                using (SqlCommand cmd1 = new SqlCommand(insert, sqlConnection2))
                            {
                                
                                cmd1.Parameters.AddWithValue("@CHAVEACESSO", chave);
                                cmd1.Parameters.AddWithValue("@PROTOCOLO", protocolo);
                                cmd1.Parameters.AddWithValue("@DATAEVENTO", dataevento);
                                cmd1.Parameters.AddWithValue("@DESCEVENTO", descevento);
                                cmd1.Parameters.AddWithValue("@JUSTIFICATIVA", motivo);
                                cmd1.Parameters.AddWithValue("@EVENTO", evento);
                                cmd1.Parameters.AddWithValue("@CNPJ_DEST", cnpj);
                                cmd1.Parameters.AddWithValue("@DATAAUTORIZACAO", dataautorizacao);
                                cmd1.Parameters.AddWithValue("@PROTOCOLOEVENTO", protocoloevento);
                                cmd1.Parameters.AddWithValue("@DATACRIACAO", datacriacao);
                                cmd1.Parameters.AddWithValue("@CONDUSO", condicao);
                                cmd1.Parameters.AddWithValue("@XML_TEXTO" , xml);
                                // id2 goes into ID2 through this parameter, and the final UPDATE
                                // depends on it.
                                cmd1.Parameters.AddWithValue("@ID", id2);
                                // Used only by the WHERE clause to drop events dated before
                                // DATAINICIO.
                                cmd1.Parameters.AddWithValue("@DATAEMISSAOEVT", dataInicio);
                                cmd1.Parameters.AddWithValue("@RECCREATEDBY", reccreatedby);
                                cmd1.Parameters.AddWithValue("@RECCREATEDON", reccreatedon);
                                cmd1.Parameters.AddWithValue("@RECMODIFIEDBY", recmodifiedby);
                                cmd1.Parameters.AddWithValue("@RECMODIFIEDON", recmodifiedon);
                                
                                

                                cmd1.ExecuteNonQuery();
                            
                            }
                            
                        }
                    }
                    
                    }
                    catch (Exception e)
                    {
                        string log = @"INSERT INTO LORDEVIO_LOG (ID,DATAHORA,MENSAGEM,RECCREATEDBY,RECCREATEDON,RECMODIFIEDBY,RECMODIFIEDON)
                                                SELECT (SELECT 1+ ISNULL((SELECT MAX(ID) FROM LORDEVIO_LOG),0))
                                                      ,@DATAHORA
                                                      ,@MENSAGEM
                                                      ,@RECCREATEDBY
                                                      ,@RECCREATEDON
                                                      ,@RECMODIFIEDBY
                                                      ,@RECMODIFIEDON";
                        // Log insert on the reader's connection, without the extra @ID parameter
                        // the other two imports add.
                        SqlCommand cmdlog = new SqlCommand(log, sqlConnection1);
                        cmdlog.Parameters.AddWithValue("@DATAHORA", DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"));
                        // The message names CT-e and includes the source row ID and the exception
                        // text.
                        cmdlog.Parameters.AddWithValue("@MENSAGEM","Erro ao incluir registro Evento CTe em LORDEVIO_EVENTOS ID="+id2 +"-"+ e.Message);
                        cmdlog.Parameters.AddWithValue("@RECCREATEDBY", "importador");
                        cmdlog.Parameters.AddWithValue("@RECCREATEDON", DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"));
                        cmdlog.Parameters.AddWithValue("@RECMODIFIEDBY", "importador");
                        cmdlog.Parameters.AddWithValue("@RECMODIFIEDON", DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"));
                        // Not wrapped in a try, so an exception here leaves the method.
                        cmdlog.ExecuteNonQuery();
                }
            }
                   
                   // The reader is closed before the UPDATE runs on the same connection.
                   reader.Close();
                   // Marks pending rows whose ID appears in ID2, including rows inserted by the
                   // NF-e or NFS-e imports.
                   string update = @"UPDATE LORDEVIO_XML SET 
                                                     STATUS = 1
                                                    ,TIPO = 'events'
                                                   
                                                WHERE STATUS = 0 AND  ID IN (SELECT ID2 FROM lordevio_eventos)";
                    SqlCommand cmd2 = new SqlCommand(update, sqlConnection1);
                  
                    cmd2.ExecuteNonQuery();
                                   
                  // The connection is closed only after the UPDATE has run.
                  sqlConnection1.Close();
        }

        internal static string RemoveBom(string xml)
        {
            if (!string.IsNullOrEmpty(xml) && xml[0] == '\uFEFF')
            {
                return xml.Substring(1);
            }
            return xml;
        }

        /// <summary>
        /// Same logic as RemoveBom: one leading U+FEFF is removed, and null or empty input is
        /// returned as is.
        /// </summary>
        internal static string RemoveBomNFSe(string xml)
        {
            if (!string.IsNullOrEmpty(xml) && xml[0] == '\uFEFF')
            {
                return xml.Substring(1);
            }
            return xml;
        }
}           
}           
