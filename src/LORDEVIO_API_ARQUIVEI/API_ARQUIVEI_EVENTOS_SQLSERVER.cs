/*
 * Moves fiscal event XML documents staged in LORDEVIO_XML into three typed event tables: one
 * method each for procEventoNFe, NFS-e evento and procEventoCTe documents. Each method reads the
 * pending rows of its tipo (status 0) over one connection, parses each row's XML with XmlDocument
 * and namespace-qualified XPath, and inserts the extracted fields through a second connection
 * opened per row. Once the reader is closed, the first connection runs a batched update that sets
 * status 1 on every staged row whose ID now appears in the target table. The three methods share
 * no state, and each needs only the connection string.
 */
using Oracle.ManagedDataAccess.Client;
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Xml;

namespace Importacao_XML.LORDEVIO_API_ARQUIVEI
{
    /// <summary>
    /// All members are static and stateless, so each import method can be called on its own and in
    /// any order.
    /// </summary>
    class API_ARQUIVEI_EVENTOS_SQLSERVER
    {



        /// <summary>
        /// Runs one import pass for staged rows of tipo 'events'. Rows whose XML fails to parse, or
        /// whose insert fails, are skipped without notice. Those rows keep status 0 because no
        /// event row carries their ID, so the next call reads them again.
        /// </summary>
        public static void Importa_LordeVio_Eventos(String constring)
        {

            // The DATAINICIO subquery repeats the same configured start date on every row,
            // defaulting to '01/01/1900' when the key is absent. NOLOCK lets this read proceed
            // past uncommitted writes to the staging table.
            String sql = @"select xml_texto,id,ISNULL((SELECT VALOR FROM LORDEVIO_CONFIG WHERE CHAVE = 'DATAINICIO'),'01/01/1900') AS DATAINICIO
                          from lordevio_xml with (nolock) where status = 0 and tipo = 'events'";
            // This connection is held by the open reader for the whole loop. Inserts therefore go
            // through a separate connection below, and the status update reuses this one only
            // after the reader is closed.
            SqlConnection conexaodb = new SqlConnection(constring);
            SqlCommand cmd = new SqlCommand(sql, conexaodb);
            conexaodb.Open();
            SqlDataReader reader = cmd.ExecuteReader();

            while (reader.Read())
            {

                String xml_texto = reader.GetString(0);

                // The id is turned into text and later bound as a string parameter for the ID
                // column.
                String id = Convert.ToString(reader.GetSqlInt64(1));

                String dataInicio = reader.GetString(2);
                // The start date is normalised into a 'yyyy/MM/dd HH:mm:ss' string; in a .NET
                // custom format, '/' is the current culture's date separator. The default
                // '01/01/1900' becomes '1900/01/01 00:00:00' under a '/' separator. This parse
                // sits outside the try block, so an unparseable DATAINICIO value leaves the method
                // with an exception.
                dataInicio = DateTime.Parse(dataInicio).ToString("yyyy/MM/dd HH:mm:ss");

                try
                {
                    // Carrega o conteúdo do XML
                    XmlDocument xmlgeral = new XmlDocument();
                    xmlgeral.LoadXml(xml_texto);

                    // Verifica se o elemento raiz é <procEventoNFe>
                    XmlElement root = xmlgeral.DocumentElement;
                    // Name is the qualified name, so this match depends on the root having no
                    // prefix. Any other root skips the row silently, and that row stays at status
                    // 0.
                    if (root.Name == "procEventoNFe")
                    {
                        // Cria um gerenciador de namespaces (NameTable), do contrário ele não encontra os elementos abaixo.
                        XmlNamespaceManager ns = new XmlNamespaceManager(xmlgeral.NameTable);
                        ns.AddNamespace("nfe", "http://www.portalfiscal.inf.br/nfe");

                        // Obtém os valores dos elementos necessários
                        String chNFe = xmlgeral.SelectSingleNode("//nfe:chNFe", ns)?.InnerText ?? "";
                        String nProt = xmlgeral.SelectSingleNode("//nfe:nProt", ns)?.InnerText ?? "";
                        String dhEvento = xmlgeral.SelectSingleNode("//nfe:dhEvento", ns)?.InnerText ?? "";


                        // An empty or malformed dhEvento throws here. The catch below swallows it,
                        // so the row is not inserted. A value carrying a UTC offset is converted
                        // to local time.
                        DateTime data_evento = Convert.ToDateTime(dhEvento);
                        String descEvento = xmlgeral.SelectSingleNode("//nfe:descEvento", ns)?.InnerText ?? "";
                        String xMotivo = xmlgeral.SelectSingleNode("//nfe:xMotivo", ns)?.InnerText ?? "";
                        String tpEvento = xmlgeral.SelectSingleNode("//nfe:tpEvento", ns)?.InnerText ?? "";
                        String CNPJDest = xmlgeral.SelectSingleNode("//nfe:CNPJDest", ns)?.InnerText ?? "";

                        // When the registration timestamp is absent, the event timestamp stands in
                        // for it, so DATAAUTORIZACAO then equals DATAEVENTO.
                        String dhRegEvento = xmlgeral.SelectSingleNode("//nfe:dhRegEvento", ns)?.InnerText ?? dhEvento;

                        DateTime datautorizacao = Convert.ToDateTime(dhRegEvento);

                        string dataCriacao = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
                        string reccreatedby = "importador";

                        // A fresh connection per row is needed because the outer connection is
                        // busy with the open reader.
                        using (SqlConnection conn = new SqlConnection(constring))
                        {
                            conn.Open();

                            // INSERT…SELECT with a WHERE writes the row only if no event with the
                            // same PROTOCOLO exists and the event date is on or after the start
                            // date. With the default start date every event passes the date test.
                            // If nProt is missing, the first such event is stored with an empty
                            // PROTOCOLO, and every later one without a protocol is then treated as
                            // a duplicate. A filtered-out row inserts nothing, so its staging row
                            // keeps status 0.
                            string queryInsert = @"
                                                INSERT INTO LORDEVIO_EVENTOS (
                                                    CHAVEACESSO,
                                                    PROTOCOLO,
                                                    DATAEVENTO,
                                                    DESCEVENTO,
                                                    JUSTIFICATIVA,
                                                    EVENTO,
                                                    CNPJ_DEST,
                                                    DATAAUTORIZACAO,
                                                    PROTOCOLOEVENTO,
                                                    DATACRIACAO,
                                                    XML_TEXTO,
                                                    ID,
                                                    RECCREATEDBY,
                                                    RECCREATEDON
                                                )
                                                SELECT
                                                    @CHAVEACESSO,
                                                    @PROTOCOLO,
                                                    @DATAEVENTO,
                                                    @DESCEVENTO,
                                                    @JUSTIFICATIVA,
                                                    @EVENTO,
                                                    @CNPJ_DEST,
                                                    @DATAAUTORIZACAO,
                                                    @PROTOCOLOEVENTO,
                                                    @DATACRIACAO,
                                                    @XML_TEXTO,
                                                    @ID,
                                                    @RECCREATEDBY,
                                                    @RECCREATEDON
                                                WHERE 
                                                NOT EXISTS (SELECT 1 FROM LORDEVIO_EVENTOS WHERE PROTOCOLO=@PROTOCOLO)
                                                AND @DATAEVENTO >= @DATAEMISSAOEVT
                                                
                                          ";

                            // AddWithValue infers SQL types from the .NET values. DateTime values
                            // go as datetime, and the string timestamps go as nvarchar, which SQL
                            // Server converts where the column or comparison needs a date.
                            using (SqlCommand cmdInsert = new SqlCommand(queryInsert, conn))
                            {




                                cmdInsert.Parameters.AddWithValue("@CHAVEACESSO", chNFe);
                                cmdInsert.Parameters.AddWithValue("@PROTOCOLO", nProt);
                                cmdInsert.Parameters.AddWithValue("@DATAEVENTO", data_evento);
                                cmdInsert.Parameters.AddWithValue("@DESCEVENTO", descEvento);
                                cmdInsert.Parameters.AddWithValue("@JUSTIFICATIVA", xMotivo);
                                cmdInsert.Parameters.AddWithValue("@EVENTO", tpEvento);
                                cmdInsert.Parameters.AddWithValue("@CNPJ_DEST", CNPJDest);
                                cmdInsert.Parameters.AddWithValue("@DATAAUTORIZACAO", datautorizacao);
                                // PROTOCOLOEVENTO receives the same nProt value as PROTOCOLO.
                                cmdInsert.Parameters.AddWithValue("@PROTOCOLOEVENTO", nProt);
                                cmdInsert.Parameters.AddWithValue("@DATACRIACAO", dataCriacao);
                                cmdInsert.Parameters.AddWithValue("@XML_TEXTO", xml_texto);
                                cmdInsert.Parameters.AddWithValue("@ID", id);
                                // The start date is bound as a string. The date comparison in the
                                // WHERE clause converts it against the datetime @DATAEVENTO.
                                cmdInsert.Parameters.AddWithValue("@DATAEMISSAOEVT", dataInicio);
                                cmdInsert.Parameters.AddWithValue("@RECCREATEDBY", reccreatedby);
                                cmdInsert.Parameters.AddWithValue("@RECCREATEDON", DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"));


                                cmdInsert.ExecuteNonQuery();
                            }



                        }
                    }

                }
                catch (Exception erroOutroXML) { }
            }
            // The reader must be closed before this connection can run another command. Without
            // Multiple Active Result Sets, executing the update while the reader is open throws.
            reader.Close();

            // The update marks staging rows in batches of 1000 and loops until a batch changes
            // nothing, for example three passes for 2,500 pending matches (1000, 1000, 500, then 0
            // to break). A row is marked only when its ID exists in LORDEVIO_EVENTOS. Duplicates
            // skipped by the protocol check are not marked unless another event row already has
            // their ID.
            String sqlupdate = @"WHILE 1=1
                                BEGIN
                                    UPDATE TOP (1000) LORDEVIO_XML
                                    SET STATUS = 1
                                    WHERE EXISTS (
                                        SELECT 1
                                        FROM LORDEVIO_EVENTOS WITH (NOLOCK)
                                        WHERE LORDEVIO_EVENTOS.ID = LORDEVIO_XML.ID
                                    )
                                    AND TIPO = 'events'
                                    AND STATUS <> 1;

                                    IF @@ROWCOUNT = 0 BREAK;
                                END";
            // Runs on the original connection, which is free now that the reader is closed. An
            // exception here leaves the method before Close is reached.
            using (SqlCommand updateCmd = new SqlCommand(sqlupdate, conexaodb))
            {
                updateCmd.ExecuteNonQuery();
            }
            conexaodb.Close();
        }



        /// <summary>
        /// Same flow as the NF-e import, but for tipo 'events-nfse': it reads the XML with the
        /// NFS-e namespace and writes to LORDEVIO_EVENTOS_NFSE.
        /// </summary>
        public static void Importa_LordeVio_Eventos_NFSe(String constring)
        {

            String sql = @"select xml_texto,id,ISNULL((SELECT VALOR FROM LORDEVIO_CONFIG WHERE CHAVE = 'DATAINICIO'),'01/01/1900') AS DATAINICIO
                          from lordevio_xml with (nolock) where status = 0 and tipo = 'events-nfse'";
            SqlConnection conexaodb = new SqlConnection(constring);
            SqlCommand cmd = new SqlCommand(sql, conexaodb);
            conexaodb.Open();
            SqlDataReader reader = cmd.ExecuteReader();

            while (reader.Read())
            {

                String xml_texto = reader.GetString(0);

                String id = Convert.ToString(reader.GetSqlInt64(1));

                String dataInicio = reader.GetString(2);
                // The normalised start date is computed as in the other methods, but the NFS-e
                // insert below does not bind it.
                dataInicio = DateTime.Parse(dataInicio).ToString("yyyy/MM/dd HH:mm:ss");

                try
                {
                    // Carrega o conteúdo do XML
                    XmlDocument xmlgeral = new XmlDocument();
                    xmlgeral.LoadXml(xml_texto);

                    // Verifica se o elemento raiz é <evento>
                    XmlElement root = xmlgeral.DocumentElement;
                    // LocalName ignores any namespace prefix, so a root written as, say, a
                    // prefixed evento element still matches here.
                    if (root.LocalName == "evento")
                    {
                        // Cria um gerenciador de namespaces (NameTable), do contrário ele não encontra os elementos abaixo.
                        XmlNamespaceManager ns = new XmlNamespaceManager(xmlgeral.NameTable);
                        // The prefix 'nfse' is local to these queries; it only has to map to the
                        // URI the documents use.
                        ns.AddNamespace("nfse", "http://www.sped.fazenda.gov.br/nfse");

                        // Obtém os valores dos elementos necessários
                        String chNFSe = xmlgeral.SelectSingleNode("//nfse:chNFSe", ns)?.InnerText ?? "";
                        String xDesc = xmlgeral.SelectSingleNode("//nfse:xDesc", ns)?.InnerText ?? "";
                        // cMotivo is kept as text and bound as-is to IDMOTIVO; an absent element
                        // yields an empty string.
                        var cMotivo = xmlgeral.SelectSingleNode("//nfse:cMotivo", ns)?.InnerText ?? "";

                        String xMotivo = xmlgeral.SelectSingleNode("//nfse:xMotivo", ns)?.InnerText ?? "";

                        String dhEvento = xmlgeral.SelectSingleNode("//nfse:dhEvento", ns)?.InnerText ?? "";

                        // As in the NF-e import, a missing or malformed dhEvento throws, and the
                        // catch skips the row.
                        DateTime data_evento = Convert.ToDateTime(dhEvento);





                        string dataCriacao = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
                        string reccreatedby = "importador";

                        using (SqlConnection conn = new SqlConnection(constring))
                        {
                            conn.Open();

                            // This INSERT has no WHERE clause, so every row that parses is
                            // written. Repeat imports are kept out only because the status update
                            // below marks the staging row once its ID is present.
                            string queryInsert = @"
                                                INSERT INTO LORDEVIO_EVENTOS_NFSE (
                                                    CHAVEACESSO,
                                                   DATAHORAEVT,
                                                    DESCRICAO,
                                                    ID,
                                                    IDMOTIVO,
                                                    MOTIVO,
                                                    RECCREATEDBY,
                                                    RECCREATEDON
                                                )
                                                SELECT
                                                    @CHAVEACESSO,
                                                   @DATAHORAEVT,
                                                    @DESCRICAO,
                                                    @ID,
                                                    @IDMOTIVO,
                                                    @MOTIVO,
                                                    @RECCREATEDBY,
                                                    @RECCREATEDON
                                               
                                                
                                          ";

                            using (SqlCommand cmdInsert = new SqlCommand(queryInsert, conn))
                            {




                                cmdInsert.Parameters.AddWithValue("@CHAVEACESSO", chNFSe);
                                cmdInsert.Parameters.AddWithValue("@ID", id);
                                cmdInsert.Parameters.AddWithValue("@MOTIVO", xMotivo);
                                cmdInsert.Parameters.AddWithValue("@IDMOTIVO", cMotivo);
                                cmdInsert.Parameters.AddWithValue("@DESCRICAO", xDesc);
                                cmdInsert.Parameters.AddWithValue("@DATAHORAEVT", data_evento);
                                cmdInsert.Parameters.AddWithValue("@RECCREATEDBY", reccreatedby);
                                // RECCREATEDON is sent as a formatted string taken at insert time,
                                // separate from the unused dataCriacao.
                                cmdInsert.Parameters.AddWithValue("@RECCREATEDON", DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"));


                                cmdInsert.ExecuteNonQuery();
                            }



                        }
                    }

                }
                catch (Exception erroOutroXML) { }
            }
            // The reader is closed first, for the same reason as in the NF-e import.
            reader.Close();

            // Same batched marking as in the NF-e import, matched against LORDEVIO_EVENTOS_NFSE
            // and tipo 'events-nfse'.
            String sqlupdate = @"WHILE 1=1
                                BEGIN
                                    UPDATE TOP (1000) LORDEVIO_XML
                                    SET STATUS = 1
                                    WHERE EXISTS (
                                        SELECT 1
                                        FROM LORDEVIO_EVENTOS_NFSE WITH (NOLOCK)
                                        WHERE LORDEVIO_EVENTOS_NFSE.ID = LORDEVIO_XML.ID
                                    )
                                    AND TIPO = 'events-nfse'
                                    AND STATUS <> 1;

                                    IF @@ROWCOUNT = 0 BREAK;
                                END";
            using (SqlCommand updateCmd = new SqlCommand(sqlupdate, conexaodb))
            {
                updateCmd.ExecuteNonQuery();
            }
            conexaodb.Close();
        }



        /// <summary>
        /// Same flow as the NF-e import, for tipo 'events-cte' and table LORDEVIO_EVENTOS_CTE. Rows
        /// are read in id order, and a failure in the status update is ignored so the connection
        /// still gets closed.
        /// </summary>
        public static void Importa_LordeVio_Eventos_CTe(String constring)
        {

            // Ordering by id makes the first-stored row win when several staged rows share a
            // protocol, because the NOT EXISTS check below skips the later ones.
            String sql = @"select xml_texto,id,ISNULL((SELECT VALOR FROM LORDEVIO_CONFIG WHERE CHAVE = 'DATAINICIO'),'01/01/1900') AS DATAINICIO 
                 from lordevio_xml with (nolock) where status = 0 and tipo = 'events-cte'  order by id";
            SqlConnection conexaodb = new SqlConnection(constring);
            SqlCommand cmd = new SqlCommand(sql, conexaodb);
            conexaodb.Open();
            SqlDataReader reader = cmd.ExecuteReader();

            while (reader.Read())
            {

                String xml_texto = reader.GetString(0);

                // GetInt64 keeps the id numeric, so it is bound as bigint rather than as text as
                // in the other two methods. It throws if the column is not bigint.
                long id = reader.GetInt64(1);

                String dataInicio = reader.GetString(2);
                dataInicio = DateTime.Parse(dataInicio).ToString("yyyy/MM/dd HH:mm:ss");

                try
                {
                    // Carrega o conteúdo do XML
                    XmlDocument xmlgeral = new XmlDocument();
                    xmlgeral.LoadXml(xml_texto);

                    // Verifica se o elemento raiz é <procEventoCTe>
                    XmlElement root = xmlgeral.DocumentElement;
                    // The null-conditional test lets a document without a root element fall
                    // through as a non-match instead of throwing.
                    if (root?.Name == "procEventoCTe")
                    {
                        // Cria um gerenciador de namespaces (NameTable), do contrário ele não encontra os elementos abaixo.
                        XmlNamespaceManager ns = new XmlNamespaceManager(xmlgeral.NameTable);
                        ns.AddNamespace("cte", "http://www.portalfiscal.inf.br/cte");

                        // Obtém os valores dos elementos necessários
                        String chCTe = xmlgeral.SelectSingleNode("//cte:chCTe", ns)?.InnerText ?? "";
                        String nProt = xmlgeral.SelectSingleNode("//cte:nProt", ns)?.InnerText ?? "";
                        String dhEvento = xmlgeral.SelectSingleNode("//cte:dhEvento", ns)?.InnerText ?? "";


                        DateTime data_evento = Convert.ToDateTime(dhEvento);
                        String descEvento = xmlgeral.SelectSingleNode("//cte:descEvento", ns)?.InnerText ?? "";
                        String xMotivo = xmlgeral.SelectSingleNode("//cte:xMotivo", ns)?.InnerText ?? "";
                        String tpEvento = xmlgeral.SelectSingleNode("//cte:tpEvento", ns)?.InnerText ?? "";
                        String CNPJDest = xmlgeral.SelectSingleNode("//cte:CNPJDest", ns)?.InnerText ?? "";

                        // The fallback mirrors the NF-e import: when dhRegEvento is absent, the
                        // authorisation date equals the event date.
                        String dhRegEvento = xmlgeral.SelectSingleNode("//cte:dhRegEvento", ns)?.InnerText ?? dhEvento;

                        DateTime datautorizacao = Convert.ToDateTime(dhRegEvento);

                        string dataCriacao = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
                        string reccreatedby = "importador";

                        using (SqlConnection conn = new SqlConnection(constring))
                        {
                            conn.Open();

                            // @PROTOCOLO fills both PROTOCOLO and PROTOCOLOEVENTO, so no separate
                            // parameter is bound for the latter. The guard matches the NF-e
                            // import: skip on an existing protocol, or on an event dated before
                            // the start date. Here the existence check reads with NOLOCK.
                            string queryInsert = @"
                                    INSERT INTO LORDEVIO_EVENTOS_CTE (
                                            CHAVEACESSO,
                                            PROTOCOLO,
                                            DATAEVENTO,
                                            DESCEVENTO,
                                            JUSTIFICATIVA,
                                            EVENTO,
                                            CNPJ_DEST,
                                            DATAAUTORIZACAO,
                                            PROTOCOLOEVENTO,
                                            DATACRIACAO,
                                            ID,
                                            RECCREATEDBY,
                                            RECCREATEDON
                                        )
                                        SELECT
                                            @CHAVEACESSO,
                                            @PROTOCOLO,
                                            @DATAEVENTO,
                                            @DESCEVENTO,
                                            @JUSTIFICATIVA,
                                            @EVENTO,
                                            @CNPJ_DEST,
                                            @DATAAUTORIZACAO,
                                            @PROTOCOLO,
                                            @DATACRIACAO,
                                            @ID,
                                            @RECCREATEDBY,
                                            @RECCREATEDON
                                                WHERE 
                                                NOT EXISTS (SELECT 1 FROM LORDEVIO_EVENTOS_CTE with (nolock) WHERE PROTOCOLO=@PROTOCOLO)
                                                AND @DATAEVENTO >= @DATAEMISSAOEVT
                                       ";

                            using (SqlCommand cmdInsert = new SqlCommand(queryInsert, conn))
                            {




                                cmdInsert.Parameters.AddWithValue("@CHAVEACESSO", chCTe);
                                cmdInsert.Parameters.AddWithValue("@PROTOCOLO", nProt);
                                cmdInsert.Parameters.AddWithValue("@DATAEVENTO", data_evento);
                                cmdInsert.Parameters.AddWithValue("@DESCEVENTO", descEvento);
                                cmdInsert.Parameters.AddWithValue("@JUSTIFICATIVA", xMotivo);
                                cmdInsert.Parameters.AddWithValue("@EVENTO", tpEvento);
                                cmdInsert.Parameters.AddWithValue("@CNPJ_DEST", CNPJDest);
                                cmdInsert.Parameters.AddWithValue("@DATAAUTORIZACAO", datautorizacao);
                                cmdInsert.Parameters.AddWithValue("@DATACRIACAO", dataCriacao);
                                cmdInsert.Parameters.AddWithValue("@ID", id);
                                // Bound as a formatted string and compared with @DATAEVENTO inside
                                // SQL, as in the NF-e import.
                                cmdInsert.Parameters.AddWithValue("@DATAEMISSAOEVT", dataInicio);
                                cmdInsert.Parameters.AddWithValue("@RECCREATEDBY", reccreatedby);
                                cmdInsert.Parameters.AddWithValue("@RECCREATEDON", DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"));


                                cmdInsert.ExecuteNonQuery();
                            }



                        }
                    }

                }
                catch (Exception erroOutroXML) { }
            }
            // The reader is closed before the update reuses this connection.
            reader.Close();

            // Any exception from the marking update is swallowed, so rows already inserted stay at
            // status 0 and are re-read next time. There the protocol check prevents them from
            // being inserted twice.
            try
            {
                String sqlupdate = @"WHILE 1=1
                                BEGIN
                                    UPDATE TOP (1000) LORDEVIO_XML
                                    SET STATUS = 1
                                    WHERE EXISTS (
                                        SELECT 1
                                        FROM LORDEVIO_EVENTOS_CTE WITH (NOLOCK)
                                        WHERE LORDEVIO_EVENTOS_CTE.ID = LORDEVIO_XML.ID
                                    )
                                    AND TIPO = 'events-cte'
                                    AND STATUS <> 1;

                                    IF @@ROWCOUNT = 0 BREAK;
                                END";
                using (SqlCommand updateCmd = new SqlCommand(sqlupdate, conexaodb))
                {
                    updateCmd.ExecuteNonQuery();
                }
            }
            catch (Exception erroAtualizaID) {

            }
            // Reached even when the update fails, because of the catch above.
            conexaodb.Close();
        }

    }
}
