/*
 * Moves pending NF-e XML documents from LORDEVIO_XML into the structured table LORDEVIO_NFE, then
 * marks the copied source rows as done. Both methods run the same pipeline: a reader on one
 * connection streams every row with tipo 'NFe' and status 0, and each row's XML is parsed and
 * queried by XPath under the NF-e namespace. The extracted header fields go into one conditional
 * INSERT on a second connection. That INSERT skips notes already stored, issued before the
 * DATAINICIO setting, lacking a recipient CNPJ, or of the other direction (tpNF 1 in the first
 * method, 0 in the second). A failure on one row is written to LORDEVIO_LOG and the loop goes on,
 * and a closing UPDATE sets status 1 only on source rows whose ID now appears in LORDEVIO_NFE, so
 * skipped rows are read again on the next run.
 */
using System;
using System.Data.SqlClient;
using System.Xml;

namespace Importacao_XML
{
    /// <summary>
    /// Holds no fields; each method receives the connection string and opens every connection it
    /// uses from it.
    /// </summary>
    class API_CONEXAO_NFE_SQLSERVER
    {
        /// <summary>
        /// Imports outgoing notes: only documents whose ide/tpNF is 1 pass the INSERT filter, while
        /// the rest stay pending for Importa_LORDEVIO_NFe_Entrada or for a later run.
        /// </summary>
        public static void Importa_LORDEVIO_NFe(string constring)
        {
            // The DATAINICIO subquery gives the same value on every row, and ISNULL supplies the
            // fallback text when the config key is absent. Ordering by RECCREATEDON handles older
            // uploads first, which decides which source row is stored when two rows carry the same
            // access key, because the NOT EXISTS check in the INSERT keeps only the first one.
            string query = @"select xml_texto,id, 
                           ISNULL((SELECT VALOR FROM LORDEVIO_CONFIG NOLOCK WHERE CHAVE = 'DATAINICIO'),'01/01/1900') AS DATAINICIO 
                             from lordevio_xml NOLOCK where tipo = 'NFe' and status = 0 order by RECCREATEDON";

            // This connection stays busy with the open reader for the whole loop, which is why the
            // inserts, the log writes and the final UPDATE each open a connection of their own.
            SqlConnection connection = new SqlConnection(constring);

            SqlCommand command = new SqlCommand(query, connection);
            connection.Open();
            // Rows are streamed one at a time; every insert for a row finishes before the next
            // Read call.
            SqlDataReader reader = command.ExecuteReader();
            while (reader.Read())
            {
                // GetString throws if xml_texto is NULL; this read and the two below sit outside
                // the try, so such a failure ends the whole run instead of being logged.
                string xml_texto = reader.GetString(0);
                // GetSqlInt64 expects a bigint column; the text form is bound as @ID and also
                // quoted in any log message for this row.
                string id = reader.GetSqlInt64(1).ToString();
                // Rewrites the configured start date into the same fixed-width, year-first text
                // layout used for the emission date, so comparing the two as strings in SQL orders
                // them by time. DateTime.Parse reads the config text with the current culture, so
                // the stored value must be in a form that culture understands.
                string datainicio = DateTime.Parse(reader.GetString(2)).ToString("yyyy/MM/dd HH:mm:ss");

                // Any exception from parsing, a missing emission date or the INSERT itself lands
                // in the catch below, which logs it and moves on to the next row.
                try
                {
                    XmlDocument doc = new XmlDocument();
                    // Malformed text makes LoadXml throw an XmlException, which is logged like any
                    // other failure for this row.
                    doc.LoadXml(xml_texto);

                    //NAMESPACE
                    XmlNamespaceManager nsmgr = new XmlNamespaceManager(doc.NameTable);
                    // The NF-e elements sit in this namespace as the default, so every XPath below
                    // needs the nfe prefix; unprefixed paths would match nothing.
                    nsmgr.AddNamespace("nfe", "http://www.portalfiscal.inf.br/nfe");

                    XmlElement root = doc.DocumentElement;

                    // Only documents wrapped in nfeProc, which holds both the note and its
                    // protocol, are imported; any other root is skipped with no log entry, and its
                    // source row keeps status 0.
                    if (root.Name == "nfeProc")
                    {
                        using SqlConnection conn2 = new SqlConnection(constring);
                        // A fresh connection per row; the using declaration disposes it when the
                        // if block ends, even if the INSERT throws.
                        conn2.Open();

                        // The access key is read from the protocol part; a missing node yields an
                        // empty string, which still takes part in the duplicate check of the
                        // INSERT.
                        var chave = doc.SelectSingleNode("/nfe:nfeProc/nfe:protNFe/nfe:infProt/nfe:chNFe", nsmgr)?.InnerText ?? "";
                        var protocolo = doc.SelectSingleNode("/nfe:nfeProc/nfe:protNFe/nfe:infProt/nfe:nProt", nsmgr)?.InnerText ?? "";

                        // Emitter fields fall back to empty text when absent, so a missing node
                        // never stops the import.
                        var cnpjemi = doc.SelectSingleNode("/nfe:nfeProc/nfe:NFe/nfe:infNFe/nfe:emit/nfe:CNPJ", nsmgr)?.InnerText ?? "";
                        var nomeemi = doc.SelectSingleNode("/nfe:nfeProc/nfe:NFe/nfe:infNFe/nfe:emit/nfe:xNome", nsmgr)?.InnerText ?? "";
                        var ieemi = doc.SelectSingleNode("/nfe:nfeProc/nfe:NFe/nfe:infNFe/nfe:emit/nfe:IE", nsmgr)?.InnerText ?? "";

                        // "EX" marks a missing recipient CNPJ; the INSERT's WHERE clause rejects
                        // that value, so a note whose dest element has no CNPJ child is never
                        // stored.
                        var cnpj_d = doc.SelectSingleNode("/nfe:nfeProc/nfe:NFe/nfe:infNFe/nfe:dest/nfe:CNPJ", nsmgr)?.InnerText ?? "EX";
                        var destinatario = doc.SelectSingleNode("/nfe:nfeProc/nfe:NFe/nfe:infNFe/nfe:dest/nfe:xNome", nsmgr)?.InnerText ?? "";

                        var statusimportacao = "Não processado"; //sempre será NÃO PROCESSADO e utilizado apenas para controle

                        var numeronfe = doc.SelectSingleNode("/nfe:nfeProc/nfe:NFe/nfe:infNFe/nfe:ide/nfe:nNF", nsmgr)?.InnerText ?? "";
                        var serie = doc.SelectSingleNode("/nfe:nfeProc/nfe:NFe/nfe:infNFe/nfe:ide/nfe:serie", nsmgr)?.InnerText ?? "";
                        // tpNF is kept as text and SQL Server converts it to int for the @TipoNF =
                        // 1 test, so "1" passes here and "0" is left for the entry import; a
                        // non-numeric value makes the INSERT raise a conversion error that is
                        // logged.
                        var tipo = doc.SelectSingleNode("/nfe:nfeProc/nfe:NFe/nfe:infNFe/nfe:ide/nfe:tpNF", nsmgr)?.InnerText ?? "";
                        var natop = doc.SelectSingleNode("/nfe:nfeProc/nfe:NFe/nfe:infNFe/nfe:ide/nfe:natOp", nsmgr)?.InnerText ?? "";

                        // Newer layouts carry dhEmi with date, time and offset, while older ones
                        // carry only the date in dEmi. If neither node exists, dhemi is null and
                        // the Parse below throws, which routes the row to the log.
                        var dhemi = doc.SelectSingleNode("/nfe:nfeProc/nfe:NFe/nfe:infNFe/nfe:ide/nfe:dhEmi", nsmgr)?.InnerText ?? doc.SelectSingleNode("/nfe:nfeProc/nfe:NFe/nfe:infNFe/nfe:ide/nfe:dEmi", nsmgr)?.InnerText ;

                        // DateTime.Parse converts a dhEmi that has an offset into local time
                        // before formatting, and a dEmi date gets midnight. Example: a dhEmi at
                        // 10:00 with offset -03:00, parsed on a machine whose clock runs on UTC,
                        // is stored as 13:00.
                        var emitidono = DateTime.Parse(dhemi).ToString("yyyy/MM/dd HH:mm:ss");

                        // Processing time on the importing machine, not a value taken from the
                        // XML.
                        var datacriacao = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");

                        // Totals fall back to "0", so an absent ICMSTot field is stored as zero
                        // instead of failing; every value is passed on as the raw XML text.
                        var vlnftotal = doc.SelectSingleNode("/nfe:nfeProc/nfe:NFe/nfe:infNFe/nfe:total/nfe:ICMSTot/nfe:vNF", nsmgr)?.InnerText ?? "0";
                        var vlicms = doc.SelectSingleNode("/nfe:nfeProc/nfe:NFe/nfe:infNFe/nfe:total/nfe:ICMSTot/nfe:vICMS", nsmgr)?.InnerText ?? "0";
                        var vlii = doc.SelectSingleNode("/nfe:nfeProc/nfe:NFe/nfe:infNFe/nfe:total/nfe:ICMSTot/nfe:vII", nsmgr)?.InnerText ?? "0";
                        var vlipi = doc.SelectSingleNode("/nfe:nfeProc/nfe:NFe/nfe:infNFe/nfe:total/nfe:ICMSTot/nfe:vIPI", nsmgr)?.InnerText ?? "0";
                        var vlpis = doc.SelectSingleNode("/nfe:nfeProc/nfe:NFe/nfe:infNFe/nfe:total/nfe:ICMSTot/nfe:vPIS", nsmgr)?.InnerText ?? "0";
                        var vlcofins = doc.SelectSingleNode("/nfe:nfeProc/nfe:NFe/nfe:infNFe/nfe:total/nfe:ICMSTot/nfe:vCOFINS", nsmgr)?.InnerText ?? "0";
                        var vltrbtotal = doc.SelectSingleNode("/nfe:nfeProc/nfe:NFe/nfe:infNFe/nfe:total/nfe:ICMSTot/nfe:vTotTrib", nsmgr)?.InnerText ?? "0";
                        var frete = doc.SelectSingleNode("/nfe:nfeProc/nfe:NFe/nfe:infNFe/nfe:total/nfe:ICMSTot/nfe:vFrete", nsmgr)?.InnerText ?? "0";
                        var desconto = doc.SelectSingleNode("/nfe:nfeProc/nfe:NFe/nfe:infNFe/nfe:total/nfe:ICMSTot/nfe:vDesc", nsmgr)?.InnerText ?? "0";
                        var vlprodutos = doc.SelectSingleNode("/nfe:nfeProc/nfe:NFe/nfe:infNFe/nfe:total/nfe:ICMSTot/nfe:vProd", nsmgr)?.InnerText ?? "0";
                        var vloutros = doc.SelectSingleNode("/nfe:nfeProc/nfe:NFe/nfe:infNFe/nfe:total/nfe:ICMSTot/nfe:vOutro", nsmgr)?.InnerText ?? "0";
                        // infCpl is optional free text; notes without it get a fixed placeholder
                        // rather than an empty value.
                        var inf_comp = doc.SelectSingleNode("/nfe:nfeProc/nfe:NFe/nfe:infNFe/nfe:infAdic/nfe:infCpl", nsmgr)?.InnerText ?? "Nenhuma Informação";

                        // Audit columns: creator and modifier are the fixed text "importador" and
                        // both timestamps are the local processing time.
                        var reccreatedby = "importador";
                        var reccreatedon = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
                        var recmodifiedby = "importador";
                        var recmodifiedon = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");




                        //INSERINDO CABEÇALHO

                        string insert = @"INSERT INTO LORDEVIO_NFE (
                                                             CHAVEACESSO
                                                            ,PROTOCOLO
                                                            ,CNPJ_EMISSOR
                                                            ,NOME_EMISSOR 
                                                            ,IE_EMISSOR
                                                            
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
                                                            ,VLTRBTOTAL
                                                            ,VLFRETE
                                                            ,VLDESCONTO
                                                            ,VLPRODUTOS
                                                            ,VLOUTROS
                                                            ,INF_COMPL
                                                            ,TipoNF
                                                            ,XML_TEXTO
                                                            ,ID
                                                            ,RECCREATEDBY
                                                            ,RECCREATEDON
                                                            ,RECMODIFIEDBY
                                                            ,RECMODIFIEDON
                                                            )
                                     
                                     SELECT                 @CHAVEACESSO
                                                           ,LEFT(@PROTOCOLO,50) 
                                                           ,LEFT(@CNPJ_EMISSOR,20)
                                                           ,LEFT(@NOME_EMISSOR,255) 
                                                           ,LEFT(@IE_EMISSOR,50)
                                                           ,LEFT(@CNPJ_DESTINATARIO,20)
                                                           ,LEFT(@NOME_DESTINATARIO,255)
                                                           ,LEFT(@STATUS_IMPORTACAO,50)
                                                           ,LEFT(@NUMERONFE,50)
                                                           ,LEFT(@SERIE,20)
                                                           ,LEFT(@NATOPER,255)
                                                           ,@DATAEMISSAO
                                                           ,@DATACRIACAO
                                                           ,@VLNFTOTAL
                                                           ,@VLICMS
                                                           ,@VLII
                                                           ,@VLIPI
                                                           ,@VLPIS
                                                           ,@VLCOFINS
                                                           ,@VLTRBTOTAL
                                                           ,@VLFRETE
                                                           ,@VLDESCONTO
                                                           ,@VLPRODUTOS
                                                           ,@VLOUTROS
                                                           ,@INF_COMPL
                                                           ,@TipoNF
                                                           ,@XML_TEXTO
                                                           ,@ID
                                                           ,@RECCREATEDBY
                                                           ,@RECCREATEDON
                                                           ,@RECMODIFIEDBY
                                                           ,@RECMODIFIEDON
                                                           
                                    WHERE NOT EXISTS (SELECT 1 FROM LORDEVIO_NFE WHERE CHAVEACESSO = @CHAVEACESSO ) 
                                       AND @DATAEMISSAO >= @DATAEMISSAONFE 
                                       AND @CNPJ_DESTINATARIO <> 'EX'
                                       AND @TipoNF = 1
                                                            ";

                        // The INSERT ... SELECT with a WHERE clause adds zero or one row. It adds
                        // nothing when the access key already exists, when the emission text sorts
                        // before the start date, when the recipient CNPJ is the EX marker, or when
                        // tpNF is not 1; none of these cases raises an error or writes a log. The
                        // date test works as a string comparison because both sides are
                        // fixed-width year-first text, so text order equals time order. The LEFT
                        // calls cut long text to 20, 50 or 255 characters before it reaches the
                        // columns.
                        SqlCommand insert_command = new SqlCommand(insert, conn2);

                        // Each placeholder in the statement needs a parameter with the same name,
                        // and the order of the Add calls does not matter; AddWithValue sends every
                        // one of these strings as nvarchar.
                        insert_command.Parameters.AddWithValue("@CHAVEACESSO", chave);
                        insert_command.Parameters.AddWithValue("@PROTOCOLO", protocolo);
                        insert_command.Parameters.AddWithValue("@CNPJ_EMISSOR", cnpjemi);
                        insert_command.Parameters.AddWithValue("@NOME_EMISSOR", nomeemi);
                        insert_command.Parameters.AddWithValue("@IE_EMISSOR", ieemi);
                        insert_command.Parameters.AddWithValue("@CNPJ_DESTINATARIO", cnpj_d);
                        insert_command.Parameters.AddWithValue("@NOME_DESTINATARIO",destinatario);
                        insert_command.Parameters.AddWithValue("@STATUS_IMPORTACAO", statusimportacao);
                        insert_command.Parameters.AddWithValue("@NUMERONFE", numeronfe);
                        insert_command.Parameters.AddWithValue("@SERIE", serie);
                        insert_command.Parameters.AddWithValue("@NATOPER", natop);
                        // Both the emission date and the creation date are bound as text in the
                        // yyyy/MM/dd HH:mm:ss layout, which the WHERE clause compares as strings.
                        insert_command.Parameters.AddWithValue("@DATAEMISSAO", emitidono);
                        insert_command.Parameters.AddWithValue("@DATACRIACAO", datacriacao);
                        insert_command.Parameters.AddWithValue("@VLNFTOTAL", vlnftotal);
                        insert_command.Parameters.AddWithValue("@VLICMS", vlicms);
                        insert_command.Parameters.AddWithValue("@VLII", vlii);
                        insert_command.Parameters.AddWithValue("@VLIPI", vlipi);
                        insert_command.Parameters.AddWithValue("@VLPIS", vlpis);
                        insert_command.Parameters.AddWithValue("@VLCOFINS", vlcofins);
                        insert_command.Parameters.AddWithValue("@VLFRETE", frete);
                        insert_command.Parameters.AddWithValue("@VLDESCONTO", desconto);
                        insert_command.Parameters.AddWithValue("@VLPRODUTOS", vlprodutos);
                        insert_command.Parameters.AddWithValue("@VLOUTROS", vloutros);
                        insert_command.Parameters.AddWithValue("@VLTRBTOTAL", vltrbtotal);
                        insert_command.Parameters.AddWithValue("@INF_COMPL", inf_comp);
                        insert_command.Parameters.AddWithValue("@TipoNF", tipo);
                        // The full XML is stored with the source row id; the closing UPDATE
                        // matches on this ID to mark the LORDEVIO_XML row as imported.
                        insert_command.Parameters.AddWithValue("@XML_TEXTO", xml_texto);
                        insert_command.Parameters.AddWithValue("@ID", id);
                        // Used only by the WHERE filter; it is not written to any column.
                        insert_command.Parameters.AddWithValue("@DATAEMISSAONFE", datainicio);
                        insert_command.Parameters.AddWithValue("@RECCREATEDBY",reccreatedby);
                        insert_command.Parameters.AddWithValue("@RECCREATEDON", reccreatedon);
                        insert_command.Parameters.AddWithValue("@RECMODIFIEDBY", recmodifiedby);
                        insert_command.Parameters.AddWithValue("@RECMODIFIEDON", recmodifiedon);
                        // The affected-row count (0 or 1) is discarded, so here a filtered note
                        // looks the same as an inserted one.
                        insert_command.ExecuteNonQuery();

                        conn2.Close();
                    }
                }
                catch (Exception ex)
                {
                    using SqlConnection conn_log = new SqlConnection(constring);
                    // A separate connection again, because the reader connection is still busy
                    // with the loop.
                    conn_log.Open();
                    // The new ID is one more than the current maximum, or 1 when the table is
                    // empty, computed inside the same statement as the insert. Example: with IDs
                    // up to 41 the entry gets 42.
                    string log = @"INSERT INTO LORDEVIO_LOG (ID,DATAHORA,MENSAGEM,RECCREATEDBY,RECCREATEDON,RECMODIFIEDBY,RECMODIFIEDON)
                                                SELECT (SELECT 1+ ISNULL((SELECT MAX(ID) FROM LORDEVIO_LOG),0))
                                                      ,@DATAHORA
                                                      ,@MENSAGEM
                                                      ,@RECCREATEDBY
                                                      ,@RECCREATEDON
                                                      ,@RECMODIFIEDBY
                                                      ,@RECMODIFIEDON";
                    SqlCommand cmdlog = new SqlCommand(log, conn_log);
                    cmdlog.Parameters.AddWithValue("@DATAHORA", DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"));
                    // The source row id is placed before the exception text so the failing
                    // LORDEVIO_XML row can be found. An exception thrown while logging is not
                    // caught and ends the run.
                    cmdlog.Parameters.AddWithValue("@MENSAGEM", "Erro ao incluir registro NFe em LORDEVIO_NFE ID=" + id + "-" + ex.Message);
                    cmdlog.Parameters.AddWithValue("@RECCREATEDBY", "importador");
                    cmdlog.Parameters.AddWithValue("@RECCREATEDON", DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"));
                    cmdlog.Parameters.AddWithValue("@RECMODIFIEDBY", "importador");
                    cmdlog.Parameters.AddWithValue("@RECMODIFIEDON", DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"));
                    cmdlog.ExecuteNonQuery();
                }
            }

            //ATUALIZANDO STATUS PARA <CONCLUIDO>
            SqlConnection conn1 = new SqlConnection(constring);
            // Runs once, after the reader is exhausted; the reader connection is still open, so
            // the UPDATE goes through its own connection.
            conn1.Open();

            // Flags every pending row whose ID exists in LORDEVIO_NFE, which includes rows stored
            // by earlier runs or by the other method. Rows that were filtered out, skipped by root
            // name or logged as errors keep status 0 and will be read again on the next call. TIPO
            // is set to the same value the selection already required.
            string update = @"UPDATE LORDEVIO_XML SET 
                                                     STATUS = 1
                                                    ,TIPO = 'NFe'
                                                   
                                                WHERE  STATUS = 0 AND ID IN (SELECT ID FROM LORDEVIO_NFE)";
            SqlCommand upd = new SqlCommand(update, conn1);
            upd.ExecuteNonQuery();

            conn1.Close();
            // Closing this connection also releases the reader opened on it.
            connection.Close();
        }

        /// <summary>
        /// Same pipeline as Importa_LORDEVIO_NFe, except that the INSERT keeps only notes with tpNF
        /// 0 and the log text names them as entries. Both read the same pending rows, so each note
        /// is stored by whichever method accepts its tpNF, and the other method leaves it alone.
        /// </summary>
        public static void Importa_LORDEVIO_NFe_Entrada(string constring)
        {
            // Selects every pending NFe row, of either direction; notes of the other direction
            // pass through parsing here but are rejected by the INSERT filter.
            string query = @"select xml_texto,id, 
                           ISNULL((SELECT VALOR FROM LORDEVIO_CONFIG NOLOCK WHERE CHAVE = 'DATAINICIO'),'01/01/1900') AS DATAINICIO 
                             from lordevio_xml NOLOCK where tipo = 'NFe' and status = 0 order by RECCREATEDON";

            SqlConnection connection = new SqlConnection(constring);

            SqlCommand command = new SqlCommand(query, connection);
            connection.Open();
            // The reader keeps this connection busy until the loop ends, so all writes inside it
            // use other connections.
            SqlDataReader reader = command.ExecuteReader();
            while (reader.Read())
            {
                string xml_texto = reader.GetString(0);
                string id = reader.GetSqlInt64(1).ToString();
                // The start date is normalized to the fixed-width text layout so that it can be
                // compared as a string with the emission date; a config value the current culture
                // cannot parse throws here, outside the try, and ends the run.
                string datainicio = DateTime.Parse(reader.GetString(2)).ToString("yyyy/MM/dd HH:mm:ss");

                try
                {
                    XmlDocument doc = new XmlDocument();
                    doc.LoadXml(xml_texto);

                    //NAMESPACE
                    XmlNamespaceManager nsmgr = new XmlNamespaceManager(doc.NameTable);
                    nsmgr.AddNamespace("nfe", "http://www.portalfiscal.inf.br/nfe");

                    XmlElement root = doc.DocumentElement;

                    // Any root other than nfeProc is skipped without a log entry, leaving its
                    // source row pending.
                    if (root.Name == "nfeProc")
                    {
                        using SqlConnection conn2 = new SqlConnection(constring);
                        // Disposed by the using declaration at the end of the if block, even when
                        // the INSERT fails.
                        conn2.Open();

                        var chave = doc.SelectSingleNode("/nfe:nfeProc/nfe:protNFe/nfe:infProt/nfe:chNFe", nsmgr)?.InnerText ?? "";
                        var protocolo = doc.SelectSingleNode("/nfe:nfeProc/nfe:protNFe/nfe:infProt/nfe:nProt", nsmgr)?.InnerText ?? "";

                        var cnpjemi = doc.SelectSingleNode("/nfe:nfeProc/nfe:NFe/nfe:infNFe/nfe:emit/nfe:CNPJ", nsmgr)?.InnerText ?? "";
                        var nomeemi = doc.SelectSingleNode("/nfe:nfeProc/nfe:NFe/nfe:infNFe/nfe:emit/nfe:xNome", nsmgr)?.InnerText ?? "";
                        var ieemi = doc.SelectSingleNode("/nfe:nfeProc/nfe:NFe/nfe:infNFe/nfe:emit/nfe:IE", nsmgr)?.InnerText ?? "";

                        // The EX fallback is the value the INSERT rejects, so entries without a
                        // recipient CNPJ are never stored.
                        var cnpj_d = doc.SelectSingleNode("/nfe:nfeProc/nfe:NFe/nfe:infNFe/nfe:dest/nfe:CNPJ", nsmgr)?.InnerText ?? "EX";
                        var destinatario = doc.SelectSingleNode("/nfe:nfeProc/nfe:NFe/nfe:infNFe/nfe:dest/nfe:xNome", nsmgr)?.InnerText ?? "";

                        var statusimportacao = "Não processado"; //sempre será NÃO PROCESSADO e utilizado apenas para controle

                        var numeronfe = doc.SelectSingleNode("/nfe:nfeProc/nfe:NFe/nfe:infNFe/nfe:ide/nfe:nNF", nsmgr)?.InnerText ?? "";
                        var serie = doc.SelectSingleNode("/nfe:nfeProc/nfe:NFe/nfe:infNFe/nfe:ide/nfe:serie", nsmgr)?.InnerText ?? "";
                        // For this method the INSERT requires tpNF to convert to 0; "1" is left
                        // for Importa_LORDEVIO_NFe.
                        var tipo = doc.SelectSingleNode("/nfe:nfeProc/nfe:NFe/nfe:infNFe/nfe:ide/nfe:tpNF", nsmgr)?.InnerText ?? "";
                        var natop = doc.SelectSingleNode("/nfe:nfeProc/nfe:NFe/nfe:infNFe/nfe:ide/nfe:natOp", nsmgr)?.InnerText ?? "";

                        // Falls back from dhEmi to the older dEmi element; with neither present
                        // the Parse below throws and the row is logged.
                        var dhemi = doc.SelectSingleNode("/nfe:nfeProc/nfe:NFe/nfe:infNFe/nfe:ide/nfe:dhEmi", nsmgr)?.InnerText ?? doc.SelectSingleNode("/nfe:nfeProc/nfe:NFe/nfe:infNFe/nfe:ide/nfe:dEmi", nsmgr)?.InnerText;

                        // An offset in dhEmi is converted to the machine's local time before the
                        // value is rewritten in the comparable text layout.
                        var emitidono = DateTime.Parse(dhemi).ToString("yyyy/MM/dd HH:mm:ss");

                        var datacriacao = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");

                        // Absent totals become "0"; values are passed on as the text found in the
                        // XML.
                        var vlnftotal = doc.SelectSingleNode("/nfe:nfeProc/nfe:NFe/nfe:infNFe/nfe:total/nfe:ICMSTot/nfe:vNF", nsmgr)?.InnerText ?? "0";
                        var vlicms = doc.SelectSingleNode("/nfe:nfeProc/nfe:NFe/nfe:infNFe/nfe:total/nfe:ICMSTot/nfe:vICMS", nsmgr)?.InnerText ?? "0";
                        var vlii = doc.SelectSingleNode("/nfe:nfeProc/nfe:NFe/nfe:infNFe/nfe:total/nfe:ICMSTot/nfe:vII", nsmgr)?.InnerText ?? "0";
                        var vlipi = doc.SelectSingleNode("/nfe:nfeProc/nfe:NFe/nfe:infNFe/nfe:total/nfe:ICMSTot/nfe:vIPI", nsmgr)?.InnerText ?? "0";
                        var vlpis = doc.SelectSingleNode("/nfe:nfeProc/nfe:NFe/nfe:infNFe/nfe:total/nfe:ICMSTot/nfe:vPIS", nsmgr)?.InnerText ?? "0";
                        var vlcofins = doc.SelectSingleNode("/nfe:nfeProc/nfe:NFe/nfe:infNFe/nfe:total/nfe:ICMSTot/nfe:vCOFINS", nsmgr)?.InnerText ?? "0";
                        var vltrbtotal = doc.SelectSingleNode("/nfe:nfeProc/nfe:NFe/nfe:infNFe/nfe:total/nfe:ICMSTot/nfe:vTotTrib", nsmgr)?.InnerText ?? "0";
                        var frete = doc.SelectSingleNode("/nfe:nfeProc/nfe:NFe/nfe:infNFe/nfe:total/nfe:ICMSTot/nfe:vFrete", nsmgr)?.InnerText ?? "0";
                        var desconto = doc.SelectSingleNode("/nfe:nfeProc/nfe:NFe/nfe:infNFe/nfe:total/nfe:ICMSTot/nfe:vDesc", nsmgr)?.InnerText ?? "0";
                        var vlprodutos = doc.SelectSingleNode("/nfe:nfeProc/nfe:NFe/nfe:infNFe/nfe:total/nfe:ICMSTot/nfe:vProd", nsmgr)?.InnerText ?? "0";
                        var vloutros = doc.SelectSingleNode("/nfe:nfeProc/nfe:NFe/nfe:infNFe/nfe:total/nfe:ICMSTot/nfe:vOutro", nsmgr)?.InnerText ?? "0";
                        var inf_comp = doc.SelectSingleNode("/nfe:nfeProc/nfe:NFe/nfe:infNFe/nfe:infAdic/nfe:infCpl", nsmgr)?.InnerText ?? "Nenhuma Informação";

                        // Fixed creator and modifier names with local processing timestamps, as in
                        // the outgoing import.
                        var reccreatedby = "importador";
                        var reccreatedon = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
                        var recmodifiedby = "importador";
                        var recmodifiedon = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");




                        //INSERINDO CABEÇALHO

                        string insert = @"INSERT INTO LORDEVIO_NFE (
                                                             CHAVEACESSO
                                                            ,PROTOCOLO
                                                            ,CNPJ_EMISSOR
                                                            ,NOME_EMISSOR 
                                                            ,IE_EMISSOR
                                                            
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
                                                            ,VLTRBTOTAL
                                                            ,VLFRETE
                                                            ,VLDESCONTO
                                                            ,VLPRODUTOS
                                                            ,VLOUTROS
                                                            ,INF_COMPL
                                                            ,TipoNF
                                                            ,XML_TEXTO
                                                            ,ID
                                                            ,RECCREATEDBY
                                                            ,RECCREATEDON
                                                            ,RECMODIFIEDBY
                                                            ,RECMODIFIEDON
                                                            )
                                     
                                     SELECT                 @CHAVEACESSO
                                                           ,LEFT(@PROTOCOLO,50) 
                                                           ,LEFT(@CNPJ_EMISSOR,20)
                                                           ,LEFT(@NOME_EMISSOR,255) 
                                                           ,LEFT(@IE_EMISSOR,50)
                                                           ,LEFT(@CNPJ_DESTINATARIO,20)
                                                           ,LEFT(@NOME_DESTINATARIO,255)
                                                           ,LEFT(@STATUS_IMPORTACAO,50)
                                                           ,LEFT(@NUMERONFE,50)
                                                           ,LEFT(@SERIE,20)
                                                           ,LEFT(@NATOPER,255)
                                                           ,@DATAEMISSAO
                                                           ,@DATACRIACAO
                                                           ,@VLNFTOTAL
                                                           ,@VLICMS
                                                           ,@VLII
                                                           ,@VLIPI
                                                           ,@VLPIS
                                                           ,@VLCOFINS
                                                           ,@VLTRBTOTAL
                                                           ,@VLFRETE
                                                           ,@VLDESCONTO
                                                           ,@VLPRODUTOS
                                                           ,@VLOUTROS
                                                           ,@INF_COMPL
                                                           ,@TipoNF
                                                           ,@XML_TEXTO
                                                           ,@ID
                                                           ,@RECCREATEDBY
                                                           ,@RECCREATEDON
                                                           ,@RECMODIFIEDBY
                                                           ,@RECMODIFIEDON
                                                           
                                    WHERE NOT EXISTS (SELECT 1 FROM LORDEVIO_NFE WHERE CHAVEACESSO = @CHAVEACESSO ) 
                                       AND @DATAEMISSAO >= @DATAEMISSAONFE 
                                       AND @CNPJ_DESTINATARIO <> 'EX'
                                       AND @TipoNF = 0
                                                            ";

                        // Same conditional INSERT as the outgoing import except for the final
                        // @TipoNF = 0 test; a note that fails any condition is left out without an
                        // error.
                        SqlCommand insert_command = new SqlCommand(insert, conn2);

                        insert_command.Parameters.AddWithValue("@CHAVEACESSO", chave);
                        insert_command.Parameters.AddWithValue("@PROTOCOLO", protocolo);
                        insert_command.Parameters.AddWithValue("@CNPJ_EMISSOR", cnpjemi);
                        insert_command.Parameters.AddWithValue("@NOME_EMISSOR", nomeemi);
                        insert_command.Parameters.AddWithValue("@IE_EMISSOR", ieemi);
                        insert_command.Parameters.AddWithValue("@CNPJ_DESTINATARIO", cnpj_d);
                        insert_command.Parameters.AddWithValue("@NOME_DESTINATARIO", destinatario);
                        insert_command.Parameters.AddWithValue("@STATUS_IMPORTACAO", statusimportacao);
                        insert_command.Parameters.AddWithValue("@NUMERONFE", numeronfe);
                        insert_command.Parameters.AddWithValue("@SERIE", serie);
                        insert_command.Parameters.AddWithValue("@NATOPER", natop);
                        insert_command.Parameters.AddWithValue("@DATAEMISSAO", emitidono);
                        insert_command.Parameters.AddWithValue("@DATACRIACAO", datacriacao);
                        insert_command.Parameters.AddWithValue("@VLNFTOTAL", vlnftotal);
                        insert_command.Parameters.AddWithValue("@VLICMS", vlicms);
                        insert_command.Parameters.AddWithValue("@VLII", vlii);
                        insert_command.Parameters.AddWithValue("@VLIPI", vlipi);
                        insert_command.Parameters.AddWithValue("@VLPIS", vlpis);
                        insert_command.Parameters.AddWithValue("@VLCOFINS", vlcofins);
                        insert_command.Parameters.AddWithValue("@VLFRETE", frete);
                        insert_command.Parameters.AddWithValue("@VLDESCONTO", desconto);
                        insert_command.Parameters.AddWithValue("@VLPRODUTOS", vlprodutos);
                        insert_command.Parameters.AddWithValue("@VLOUTROS", vloutros);
                        insert_command.Parameters.AddWithValue("@VLTRBTOTAL", vltrbtotal);
                        insert_command.Parameters.AddWithValue("@INF_COMPL", inf_comp);
                        insert_command.Parameters.AddWithValue("@TipoNF", tipo);
                        insert_command.Parameters.AddWithValue("@XML_TEXTO", xml_texto);
                        // The source row id stored here is what lets the closing UPDATE mark the
                        // LORDEVIO_XML row as imported.
                        insert_command.Parameters.AddWithValue("@ID", id);
                        insert_command.Parameters.AddWithValue("@DATAEMISSAONFE", datainicio);
                        insert_command.Parameters.AddWithValue("@RECCREATEDBY", reccreatedby);
                        insert_command.Parameters.AddWithValue("@RECCREATEDON", reccreatedon);
                        insert_command.Parameters.AddWithValue("@RECMODIFIEDBY", recmodifiedby);
                        insert_command.Parameters.AddWithValue("@RECMODIFIEDON", recmodifiedon);
                        // The affected count is ignored, so a filtered note is not reported
                        // anywhere.
                        insert_command.ExecuteNonQuery();

                        conn2.Close();
                    }
                }
                catch (Exception ex)
                {
                    using SqlConnection conn_log = new SqlConnection(constring);
                    // Log writes open their own connection because the reader connection is still
                    // in use.
                    conn_log.Open();
                    // Next ID is the current maximum plus one, or 1 on an empty table, worked out
                    // within the insert statement.
                    string log = @"INSERT INTO LORDEVIO_LOG (ID,DATAHORA,MENSAGEM,RECCREATEDBY,RECCREATEDON,RECMODIFIEDBY,RECMODIFIEDON)
                                                SELECT (SELECT 1+ ISNULL((SELECT MAX(ID) FROM LORDEVIO_LOG),0))
                                                      ,@DATAHORA
                                                      ,@MENSAGEM
                                                      ,@RECCREATEDBY
                                                      ,@RECCREATEDON
                                                      ,@RECMODIFIEDBY
                                                      ,@RECMODIFIEDON";
                    SqlCommand cmdlog = new SqlCommand(log, conn_log);
                    cmdlog.Parameters.AddWithValue("@DATAHORA", DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"));
                    // The message names the entry import and the source row id, followed by the
                    // exception text.
                    cmdlog.Parameters.AddWithValue("@MENSAGEM", "Erro ao incluir registro NFe de entrada em LORDEVIO_NFE ID=" + id + "-" + ex.Message);
                    cmdlog.Parameters.AddWithValue("@RECCREATEDBY", "importador");
                    cmdlog.Parameters.AddWithValue("@RECCREATEDON", DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"));
                    cmdlog.Parameters.AddWithValue("@RECMODIFIEDBY", "importador");
                    cmdlog.Parameters.AddWithValue("@RECMODIFIEDON", DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"));
                    cmdlog.ExecuteNonQuery();
                }
            }

            //ATUALIZANDO STATUS PARA <CONCLUIDO>
            SqlConnection conn1 = new SqlConnection(constring);
            // Opened after the loop; the reader's connection is still open, so the UPDATE cannot
            // run on it.
            conn1.Open();

            // Marks as done every pending row whose ID now exists in LORDEVIO_NFE, whichever
            // method inserted it; filtered or failed rows keep status 0 and are retried on the
            // next call.
            string update = @"UPDATE LORDEVIO_XML SET 
                                                     STATUS = 1
                                                    ,TIPO = 'NFe'
                                                   
                                                WHERE  STATUS = 0 AND ID IN (SELECT ID FROM LORDEVIO_NFE)";
            SqlCommand upd = new SqlCommand(update, conn1);
            upd.ExecuteNonQuery();

            conn1.Close();
            // Closing this connection also releases the reader that was opened on it.
            connection.Close();
        }
    }
}
