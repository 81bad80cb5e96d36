/*
 * Moves invoice XML from the LORDEVIO_XML source table into rows: NFe headers go to LORDEVIO_NFE,
 * NFCe headers go to LORDEVIO_NFCE, and tax totals go to LORDEVIO_TRIBUTO_NFE, read back from the
 * XML stored in LORDEVIO_NFE. Each import streams pending rows (STATUS 0) through one open reader,
 * strips a leading byte order mark with RemoveBom, parses the text, and inserts on a second
 * connection opened per row, guarded by NOT EXISTS on the access key. Afterwards the reader is
 * closed and a batched UPDATE on the first connection sets STATUS 1 on source rows whose ID
 * reached the target table. Failed rows stay pending for the next run.
 */
using System;
using System.Data.SqlClient;
using System.Xml;

namespace Importacao_XML
{
    /// <summary>
    /// Static-only holder for the import routines. It keeps no fields, so each call takes its state
    /// only from the connection string it is given and from the database tables.
    /// </summary>
    internal class API_ARQUIVEI_NFE_SQLSERVER
    {

        /// <summary>
        /// Imports pending 'NFe' rows whose tpNF is 1 into LORDEVIO_NFE, then marks as processed
        /// every 'NFe' source row whose ID exists there. The caller supplies only the connection
        /// string, and the method opens its own connections. A row whose tpNF is not 1 is read but
        /// not inserted, and neither is one whose emission date is before the configured start.
        /// Such a row keeps STATUS 0, so Importa_LordeVio_NFe_Entrada, which reads the same rows,
        /// can still take it.
        /// </summary>
        public static void Importa_LordeVio_NFe(string constring)
        {
            // Each row carries the XML text, its ID and the DATAINICIO setting from
            // LORDEVIO_CONFIG. The scalar subquery falls back to '01/01/1900' when the key is
            // missing, so without a setting the date filter in the insert lets practically every
            // emission date through. The subquery must return at most one row, or SQL Server fails
            // the whole read. WITH (NOLOCK) reads without taking shared locks, so rows that other
            // sessions are still writing can be seen or missed.
            string sql = @"select xml_texto,id,
                                ISNULL((SELECT VALOR FROM LORDEVIO_CONFIG WHERE CHAVE = 'DATAINICIO'),'01/01/1900') AS DATAINICIO 
                                from lordevio_xml  with (nolock) where status = 0 and tipo = 'NFe'";

            // Criando uma conexão com o banco de dados SQL Server
            SqlConnection connection = new SqlConnection(constring);
            SqlCommand command = new SqlCommand(sql, connection);

            connection.Open();  // Abrindo a conexão inicialmente para a consulta dos registros

            // The reader is forward-only and keeps this connection busy until reader.Close runs.
            // Unless the connection string enables multiple active result sets, no other command
            // can run on this connection meanwhile. That is why inserts use a separate connection
            // and why the STATUS update waits until after the loop.
            SqlDataReader reader = command.ExecuteReader();

            // Each Read advances to the next pending row. An exception inside the try below only
            // abandons the current row. One thrown before the try ends the loop, for example while
            // reading the columns or parsing DATAINICIO, and then the closing STATUS update never
            // runs.
            while (reader.Read())
            {
                string xmlTexto = reader.GetString(0);
                // GetSqlInt64 requires the id column to be a bigint. The value is turned into its
                // decimal text and later sent as the @ID string parameter.
                string id = reader.GetSqlInt64(1).ToString();
                // DATAINICIO is parsed with the current culture and rewritten as 'yyyy/MM/dd
                // HH:mm:ss', the same layout as the emission date. This lets the two strings be
                // compared in the insert's WHERE. In a .NET format string '/' stands for the
                // current culture's date separator, and both values go through the same
                // formatting, so they stay comparable. A value DateTime.Parse cannot read throws
                // here, outside the try.
                string dataInicio = DateTime.Parse(reader.GetString(2)).ToString("yyyy/MM/dd HH:mm:ss");

                // Processamento de cada registro XML em Xml e insert na tabela final
                try
                {
                    // Antes de processar o XML
                    xmlTexto = RemoveBom(xmlTexto);

                    // Processando o XML e inserindo na tabela de destino no SQL Server
                    XmlDocument xmlDoc = new XmlDocument();
                    // LoadXml throws on malformed text. The catch then skips this row, which stays
                    // at STATUS 0 and is read again on the next call.
                    xmlDoc.LoadXml(xmlTexto);

                    // Criando o namespace para XPath
                    XmlNamespaceManager nsmgr = new XmlNamespaceManager(xmlDoc.NameTable);
                    // Registers the nfe prefix for the invoice namespace. The XPath queries below
                    // need a prefix because the elements sit in that default namespace, and
                    // unprefixed paths would match nothing.
                    nsmgr.AddNamespace("nfe", "http://www.portalfiscal.inf.br/nfe");

                    // Identificando o root node de acordo com o tipo de XML
                    XmlElement root = xmlDoc.DocumentElement;

                    // Para XMLs de NFe completos
                    if (root.Name == "nfeProc")
                    {
                        // GetElementsByTagName matches the element's qualified name anywhere in
                        // the document, ignoring the namespace, and index 0 is the first match in
                        // document order. When no element has the tag, the indexer returns null
                        // and reading InnerText throws, which sends the row to the catch.
                        string chNFe = xmlDoc.GetElementsByTagName("chNFe")[0].InnerText;
                        string nProt = xmlDoc.GetElementsByTagName("nProt")[0].InnerText;
                        // The first CNPJ in document order is stored as the issuer's. This relies
                        // on the issuer's block coming before any other CNPJ in the XML.
                        string CNPJ = xmlDoc.GetElementsByTagName("CNPJ")[0].InnerText;
                        // The recipient's CNPJ is read by its full path under dest. A missing
                        // recipient or missing CNPJ therefore gives an empty string instead of an
                        // exception.
                        string CNPJDest = xmlDoc.SelectSingleNode("/nfe:nfeProc/nfe:NFe/nfe:infNFe/nfe:dest/nfe:CNPJ", nsmgr)?.InnerText ?? "";

                        // Verifica se o CPF do destinatário está presente e atribui
                        if (CNPJDest == "")
                        {
                            // With neither a CNPJ nor a CPF under dest, CNPJ_DESTINATARIO is
                            // stored as an empty string.
                            CNPJDest = xmlDoc.SelectSingleNode("/nfe:nfeProc/nfe:NFe/nfe:infNFe/nfe:dest/nfe:CPF", nsmgr)?.InnerText ?? "";
                        }


                        // Like the CNPJ, the issuer's IE is the first IE tag in the document. If
                        // there is no IE anywhere, the read throws and the row is skipped. The
                        // recipient's IE and UF on the next lines are read by path and default to
                        // empty strings instead.
                        string IE = xmlDoc.GetElementsByTagName("IE")[0].InnerText;
                        string IEDest = xmlDoc.SelectSingleNode("/nfe:nfeProc/nfe:NFe/nfe:infNFe/nfe:dest/nfe:IE", nsmgr)?.InnerText ?? "";
                        string UFDest = xmlDoc.SelectSingleNode("/nfe:nfeProc/nfe:NFe/nfe:infNFe/nfe:dest/nfe:enderDest/nfe:UF", nsmgr)?.InnerText ?? "";
                        string xNome = xmlDoc.GetElementsByTagName("xNome")[0].InnerText;
                        // The second xNome in document order is taken as the recipient's name. If
                        // the invoice has only one xNome, the indexer returns null and the row
                        // goes to the catch.
                        string NomeDest = xmlDoc.GetElementsByTagName("xNome")[1].InnerText;
                        // Every inserted row starts with STATUS_IMPORTACAO set to 'Não
                        // processado'. Nothing in this class changes that column afterwards.
                        string statusImportacao = "Não processado";
                        string nNF = xmlDoc.GetElementsByTagName("nNF")[0].InnerText;
                        string serie = xmlDoc.GetElementsByTagName("serie")[0].InnerText;
                        string natOp = xmlDoc.GetElementsByTagName("natOp")[0].InnerText;

                        // Modificação para tentar buscar tanto dEmi quanto dhEmi
                        XmlNodeList dEmiNodes = xmlDoc.GetElementsByTagName("dEmi");
                        // dEmi is used when the document has one, otherwise dhEmi. With neither,
                        // the fallback's indexer returns null and the row is skipped by the catch.
                        string dEmi = dEmiNodes.Count > 0 ? dEmiNodes[0].InnerText : xmlDoc.GetElementsByTagName("dhEmi")[0].InnerText;
                        // DateTime.Parse accepts both a plain date and a date-time with a UTC
                        // offset. When an offset is present, the value is shifted to the machine's
                        // local time before formatting, so DATAEMISSAO holds local time. A plain
                        // date becomes midnight, ending in ' 00:00:00'.
                        string dataEmissao = DateTime.Parse(dEmi).ToString("yyyy/MM/dd HH:mm:ss");

                        // The creation time is the local clock when this row is processed.
                        // RECCREATEDON comes from a separate DateTime.Now call a few lines later,
                        // so the two can differ slightly.
                        string dataCriacao = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
                        // Totals are read as text from total/ICMSTot by absolute path and default
                        // to the string '0' when absent. They are passed to SQL as strings, so any
                        // conversion to the column's type happens on the server.
                        string vlNFTotal = xmlDoc.SelectSingleNode("/nfe:nfeProc/nfe:NFe/nfe:infNFe/nfe:total/nfe:ICMSTot/nfe:vNF", nsmgr)?.InnerText ?? "0";
                        string vlICMS = xmlDoc.SelectSingleNode("/nfe:nfeProc/nfe:NFe/nfe:infNFe/nfe:total/nfe:ICMSTot/nfe:vICMS", nsmgr)?.InnerText ?? "0";
                        string vlII = xmlDoc.SelectSingleNode("/nfe:nfeProc/nfe:NFe/nfe:infNFe/nfe:total/nfe:ICMSTot/nfe:vII", nsmgr)?.InnerText ?? "0";
                        string vlIPI = xmlDoc.SelectSingleNode("/nfe:nfeProc/nfe:NFe/nfe:infNFe/nfe:total/nfe:ICMSTot/nfe:vIPI", nsmgr)?.InnerText ?? "0";
                        string vlPIS = xmlDoc.SelectSingleNode("/nfe:nfeProc/nfe:NFe/nfe:infNFe/nfe:total/nfe:ICMSTot/nfe:vPIS", nsmgr)?.InnerText ?? "0";
                        string vlCOFINS = xmlDoc.SelectSingleNode("/nfe:nfeProc/nfe:NFe/nfe:infNFe/nfe:total/nfe:ICMSTot/nfe:vCOFINS", nsmgr)?.InnerText ?? "0";
                        string vlTRBTOTAL = xmlDoc.SelectSingleNode("/nfe:nfeProc/nfe:NFe/nfe:infNFe/nfe:total/nfe:ICMSTot/nfe:vTotTrib", nsmgr)?.InnerText ?? "0";
                        XmlNodeList infCplNodes = xmlDoc.GetElementsByTagName("infCpl");
                        // infCpl is optional. An empty node list yields an empty string, and only
                        // the first occurrence in the document is kept.
                        string infCompl = infCplNodes.Count > 0 ? infCplNodes[0].InnerText : "";

                        // Obtenção da tag <xPed> dentro de <infAdic>
                        XmlNodeList xPedNodes = xmlDoc.GetElementsByTagName("xPed");
                        // Only the first xPed in the document becomes PEDIDO, even when the XML
                        // contains several.
                        string pedido = xPedNodes.Count > 0 ? xPedNodes[0].InnerText : "";

                        string vlFrete = xmlDoc.SelectSingleNode("/nfe:nfeProc/nfe:NFe/nfe:infNFe/nfe:total/nfe:ICMSTot/nfe:vFrete", nsmgr)?.InnerText ?? "0";
                        string vlDesconto = xmlDoc.SelectSingleNode("/nfe:nfeProc/nfe:NFe/nfe:infNFe/nfe:total/nfe:ICMSTot/nfe:vDesc", nsmgr)?.InnerText ?? "0";
                        string vlPRODUTOS = xmlDoc.SelectSingleNode("/nfe:nfeProc/nfe:NFe/nfe:infNFe/nfe:total/nfe:ICMSTot/nfe:vProd", nsmgr)?.InnerText ?? "0";
                        // tpNF stays text. The insert compares it with the number 1 on the server,
                        // and that comparison decides which invoices this method stores.
                        string tipoNF = xmlDoc.SelectSingleNode("/nfe:nfeProc/nfe:NFe/nfe:infNFe/nfe:ide/nfe:tpNF", nsmgr)?.InnerText ?? ""; // Adicionado para tipoNF
                        // vOutro is read by tag name, not by the ICMSTot path, so it is the first
                        // vOutro anywhere in the document. If the tag is absent, the read throws
                        // and the row is skipped instead of defaulting to '0' like the other
                        // totals.
                        string vlOutro = xmlDoc.GetElementsByTagName("vOutro")[0].InnerText;

                        // Definição das variáveis para o insert
                        string recCreatedBy = "importador";
                        string recCreatedOn = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");

                        // A new connection is opened for each row because the first one is still
                        // held by the open reader. It is disposed at the end of the using block,
                        // and ADO.NET connection pooling normally reuses the underlying physical
                        // connection.
                        using (SqlConnection insertConnection = new SqlConnection(constring))
                        {
                            insertConnection.Open();

                            // Verifica se as colunas ie_destinatario e uf_destinatario existem na tabela
                            bool columnExistsIE = false;
                            bool columnExistsUF = false;
                            // The two optional recipient columns are looked up in
                            // INFORMATION_SCHEMA on every row. This lets the same code run against
                            // a LORDEVIO_NFE table with or without IE_DESTINATARIO and
                            // UF_DESTINATARIO. The lookup matches only on table and column name,
                            // not on schema.
                            using (SqlCommand checkColumnIE = new SqlCommand(@"
                                            SELECT COUNT(*) 
                                            FROM INFORMATION_SCHEMA.COLUMNS 
                                            WHERE TABLE_NAME = 'LORDEVIO_NFE' 
                                              AND COLUMN_NAME = 'IE_DESTINATARIO'", insertConnection))
                            {
                                // COUNT(*) comes back boxed as an int, so the cast to int holds.
                                // Any count above zero means the column exists.
                                columnExistsIE = (int)checkColumnIE.ExecuteScalar() > 0;
                            }

                            using (SqlCommand checkColumnUF = new SqlCommand(@"
                                                SELECT COUNT(*) 
                                                FROM INFORMATION_SCHEMA.COLUMNS 
                                                WHERE TABLE_NAME = 'LORDEVIO_NFE' 
                                                  AND COLUMN_NAME = 'UF_DESTINATARIO'", insertConnection))
                            {
                                columnExistsUF = (int)checkColumnUF.ExecuteScalar() > 0;
                            }

                            // Montando o comando SQL dinamicamente com base na existência das colunas
                            string insertSql = $@"
                                                INSERT INTO LORDEVIO_NFE (
                                                    CHAVEACESSO
                                                   ,PROTOCOLO
                                                   ,CNPJ_EMISSOR
                                                   ,IE_EMISSOR
                                                   ,NOME_EMISSOR
                                                   ,CNPJ_DESTINATARIO
                                                    {(columnExistsIE ? ", IE_DESTINATARIO" : "")}
                                                    {(columnExistsUF ? ", UF_DESTINATARIO" : "")}
                                                   ,NOME_DESTINATARIO
                                                   ,STATUS_IMPORTACAO
                                                   ,NUMERONFE
                                                   ,SERIE
                                                   ,NATOPER
                                                   ,DATAEMISSAO, DATACRIACAO, VLNFTOTAL, VLICMS,
                                                    VLII, VLIPI, VLPIS, VLCOFINS, VLFRETE,
                                                    VLDESCONTO, VLPRODUTOS, VLOUTROS, VLTRBTOTAL, INF_COMPL,
                                                    PEDIDO, TIPONF, XML_TEXTO, ID, RECCREATEDBY, RECCREATEDON)
                                                SELECT
                                                    @CHAVEACESSO, @PROTOCOLO, @CNPJ_EMISSOR, @IE_EMISSOR, @NOME_EMISSOR
                                                   ,@CNPJ_DESTINATARIO
                                                    {(columnExistsIE ? ", @IE_DESTINATARIO" : "")}
                                                    {(columnExistsUF ? ", @UF_DESTINATARIO" : "")}
                                                   ,@NOME_DESTINATARIO,
                                                    @STATUS_IMPORTACAO, @NUMERONFE, @SERIE,
                                                    @NATOPER, @DATAEMISSAO, @DATACRIACAO, @VLNFTOTAL, @VLICMS,
                                                    @VLII, @VLIPI, @VLPIS, @VLCOFINS, @VLFRETE,
                                                    @VLDESCONTO, @VLPRODUTOS, @VLOUTROS, @VLTRBTOTAL, @INF_COMPL,
                                                    @PEDIDO, @TIPONF, @XML_TEXTO, @ID, @RECCREATEDBY, @RECCREATEDON
                                                WHERE
                                                    @DATAEMISSAO >= @DATAEMISSAONFE 
                                                    AND NOT EXISTS (SELECT 1 FROM LORDEVIO_NFE WITH (NOLOCK) WHERE CHAVEACESSO = @CHAVEACESSO)
                                                    AND @TIPONF = 1"; // Filtro: Apenas tipoNF = 1

                            // The INSERT ... SELECT ... WHERE form inserts one row or none. It
                            // inserts nothing when the emission date text sorts before the start
                            // date, when LORDEVIO_NFE already holds the access key, or when tpNF
                            // is not 1. Both dates are zero-padded and year-first, so comparing
                            // them as text orders them by time. Each optional column is spliced in
                            // with a leading comma, which keeps the column list aligned with the
                            // SELECT values.
                            using (SqlCommand insertCommand = new SqlCommand(insertSql, insertConnection))
                            {
                                insertCommand.Parameters.AddWithValue("@CHAVEACESSO", chNFe);
                                insertCommand.Parameters.AddWithValue("@PROTOCOLO", nProt);
                                insertCommand.Parameters.AddWithValue("@CNPJ_EMISSOR", CNPJ);
                                insertCommand.Parameters.AddWithValue("@IE_EMISSOR", IE);
                                insertCommand.Parameters.AddWithValue("@NOME_EMISSOR", xNome);
                                insertCommand.Parameters.AddWithValue("@CNPJ_DESTINATARIO", CNPJDest);
                                // @IE_DESTINATARIO and @UF_DESTINATARIO are added even when the
                                // SQL leaves those columns out. An unreferenced parameter is
                                // declared for the batch and never used.
                                insertCommand.Parameters.AddWithValue("@IE_DESTINATARIO", IEDest);
                                insertCommand.Parameters.AddWithValue("@UF_DESTINATARIO", UFDest);
                                insertCommand.Parameters.AddWithValue("@NOME_DESTINATARIO", NomeDest);
                                insertCommand.Parameters.AddWithValue("@STATUS_IMPORTACAO", statusImportacao);
                                insertCommand.Parameters.AddWithValue("@NUMERONFE", nNF);
                                insertCommand.Parameters.AddWithValue("@SERIE", serie);
                                insertCommand.Parameters.AddWithValue("@NATOPER", natOp);
                                insertCommand.Parameters.AddWithValue("@DATAEMISSAO", dataEmissao);
                                insertCommand.Parameters.AddWithValue("@DATACRIACAO", dataCriacao);
                                insertCommand.Parameters.AddWithValue("@VLNFTOTAL", vlNFTotal);
                                insertCommand.Parameters.AddWithValue("@VLICMS", vlICMS);
                                insertCommand.Parameters.AddWithValue("@VLII", vlII);
                                insertCommand.Parameters.AddWithValue("@VLIPI", vlIPI);
                                insertCommand.Parameters.AddWithValue("@VLPIS", vlPIS);
                                insertCommand.Parameters.AddWithValue("@VLCOFINS", vlCOFINS);
                                insertCommand.Parameters.AddWithValue("@VLFRETE", vlFrete);
                                insertCommand.Parameters.AddWithValue("@VLDESCONTO", vlDesconto);
                                insertCommand.Parameters.AddWithValue("@VLPRODUTOS", vlPRODUTOS);
                                insertCommand.Parameters.AddWithValue("@VLOUTROS", vlOutro);
                                insertCommand.Parameters.AddWithValue("@VLTRBTOTAL", vlTRBTOTAL);
                                insertCommand.Parameters.AddWithValue("@INF_COMPL", infCompl);
                                insertCommand.Parameters.AddWithValue("@PEDIDO", pedido);
                                insertCommand.Parameters.AddWithValue("@TIPONF", tipoNF);
                                insertCommand.Parameters.AddWithValue("@XML_TEXTO", xmlTexto);
                                insertCommand.Parameters.AddWithValue("@ID", id);
                                // @DATAEMISSAONFE holds the configured start date from the reader
                                // row, not a value from the XML. It serves only the date filter.
                                insertCommand.Parameters.AddWithValue("@DATAEMISSAONFE", dataInicio);
                                insertCommand.Parameters.AddWithValue("@RECCREATEDBY", recCreatedBy);
                                insertCommand.Parameters.AddWithValue("@RECCREATEDON", recCreatedOn);

                                // No transaction wraps the insert, so each row commits as it runs.
                                // Rows inserted before a later failure remain. A row rejected by
                                // the WHERE affects zero rows and raises no error. A second source
                                // row with an access key already stored inserts nothing, so its ID
                                // never reaches LORDEVIO_NFE and it stays at STATUS 0.
                                insertCommand.ExecuteNonQuery();
                            }
                        }
                    }
                }
                catch (Exception)
                {
                }
            }

            // Atualiza o processado para 1

            // Verifica que a chave de id já existe na tabela de destino preenchida
            // depois atualiza a tabela de origem

            string updateProcessed = $@"WHILE 1=1
                                BEGIN
                                    UPDATE TOP (1000) LORDEVIO_XML
                                    SET STATUS = 1
                                    WHERE EXISTS (
                                        SELECT 1
                                        FROM LORDEVIO_NFE WITH (NOLOCK)
                                        WHERE LORDEVIO_NFE.ID = LORDEVIO_XML.ID
                                    )
                                    AND TIPO = 'NFe'
                                    AND STATUS <> 1;

                                    IF @@ROWCOUNT = 0 BREAK;
                                END";

            // The reader must be closed before the update runs on the same connection. Any row
            // skipped by the filters or by the catch is left unmarked here and is read again on
            // every later call.
            reader.Close();
            // The T-SQL loop updates at most 1000 rows per statement and repeats until an UPDATE
            // changes none, so no single statement touches more than 1000 rows. It marks any 'NFe'
            // source row whose ID is in LORDEVIO_NFE. That includes rows inserted by
            // Importa_LordeVio_NFe_Entrada or by earlier runs, not just this one.
            using (SqlCommand updateCommand = new SqlCommand(updateProcessed, connection))
            {
                updateCommand.ExecuteNonQuery();
            }

            connection.Close();  // Fechando a conexão após o processamento


        }

        /// <summary>
        /// Follows the same flow as Importa_LordeVio_NFe over the same pending 'NFe' rows, but
        /// inserts only invoices whose tpNF is 0. Both methods read STATUS 0 rows, and each closing
        /// update marks any row whose ID reached LORDEVIO_NFE, so the two can run in either order.
        /// A row that matches neither filter stays pending. Field extraction differs in a few
        /// places noted below.
        /// </summary>
        public static void Importa_LordeVio_NFe_Entrada(string constring)
        {
            // This is the same query as in Importa_LordeVio_NFe, so both methods see the same
            // pending rows and the same DATAINICIO fallback.
            string sql = @"select xml_texto,id,
                                ISNULL((SELECT VALOR FROM LORDEVIO_CONFIG WHERE CHAVE = 'DATAINICIO'),'01/01/1900') AS DATAINICIO 
                                from lordevio_xml with (nolock) where status = 0 and tipo = 'NFe'";

            // Criando uma conexão com o banco de dados SQL Server
            SqlConnection connection = new SqlConnection(constring);
            SqlCommand command = new SqlCommand(sql, connection);

            connection.Open();  // Abrindo a conexão inicialmente para a consulta dos registros

            SqlDataReader reader = command.ExecuteReader();

            while (reader.Read())
            {
                string xmlTexto = reader.GetString(0);
                string id = reader.GetSqlInt64(1).ToString();
                // The start date is normalized exactly as in Importa_LordeVio_NFe, so the text
                // comparison in the insert lines up with the emission date. Like there, an
                // unreadable value throws before the try.
                string dataInicio = DateTime.Parse(reader.GetString(2)).ToString("yyyy/MM/dd HH:mm:ss");
                // Processamento de cada registro XML em Xml e insert na tabela final
                try
                {
                    XmlDocument xmlDoc = new XmlDocument();
                    // Parsing uses a copy with the byte order mark removed. The later assignment
                    // also strips xmlTexto itself, so XML_TEXTO is stored without the mark as
                    // well.
                    xmlDoc.LoadXml(RemoveBom(xmlTexto));
                    XmlNamespaceManager nsmgr = new XmlNamespaceManager(xmlDoc.NameTable);
                    // The nfe prefix is required because the recipient and totals paths below are
                    // namespace-qualified.
                    nsmgr.AddNamespace("nfe", "http://www.portalfiscal.inf.br/nfe");
                    // Antes de processar o XML
                    xmlTexto = RemoveBom(xmlTexto);

                    // Identificando o root node de acordo com o tipo de XML
                    XmlElement root = xmlDoc.DocumentElement;

                    // Para XMLs de NFe completos
                    if (root.Name == "nfeProc")
                    {
                        string chNFe = xmlDoc.GetElementsByTagName("chNFe")[0].InnerText;
                        string nProt = xmlDoc.GetElementsByTagName("nProt")[0].InnerText;
                        string CNPJ = xmlDoc.GetElementsByTagName("CNPJ")[0].InnerText;
                        // As in Importa_LordeVio_NFe, the issuer's CNPJ, name and IE are the first
                        // matching tags in document order. Any of them missing throws and skips
                        // the row.
                        string xNome = xmlDoc.GetElementsByTagName("xNome")[0].InnerText;
                        string IE = xmlDoc.GetElementsByTagName("IE")[0].InnerText;

                        // Dados do destinatário
                        string CNPJDest = "";
                        // Verifica se o CNPJ do destinatário está presente e atribui

                        XmlNode CNPJDestNode = xmlDoc.SelectSingleNode("/nfe:nfeProc/nfe:NFe/nfe:infNFe/nfe:dest/nfe:CNPJ", nsmgr);
                        // Unlike Importa_LordeVio_NFe there is no CPF fallback. A recipient
                        // without a CNPJ leaves CNPJDest null rather than empty.
                        CNPJDest = CNPJDestNode != null ? CNPJDestNode.InnerText : null;

                        XmlNode IEDestNode = xmlDoc.SelectSingleNode("/nfe:nfeProc/nfe:NFe/nfe:infNFe/nfe:dest/nfe:IE", nsmgr);
                        // The recipient's IE and UF default to empty strings when absent. Whether
                        // they are stored at all depends on the column lookup further down.
                        string IEDest = IEDestNode != null ? IEDestNode.InnerText : "";

                        XmlNode UFDestNode = xmlDoc.SelectSingleNode("/nfe:nfeProc/nfe:NFe/nfe:infNFe/nfe:dest/nfe:enderDest/nfe:UF", nsmgr);
                        string UFDest = UFDestNode != null ? UFDestNode.InnerText : "";

                        // The recipient's name is the second xNome in the document. With fewer
                        // than two, the indexer returns null and the row falls to the catch.
                        string NomeDest = xmlDoc.GetElementsByTagName("xNome")[1].InnerText;
                        string statusImportacao = "Não processado";
                        string nNF = xmlDoc.GetElementsByTagName("nNF")[0].InnerText;
                        string serie = xmlDoc.GetElementsByTagName("serie")[0].InnerText;
                        string natOp = xmlDoc.GetElementsByTagName("natOp")[0].InnerText;

                        // Captura da data de emissão com fallback para dhEmi
                        XmlNodeList dEmiNodes = xmlDoc.GetElementsByTagName("dEmi");
                        string dEmi = dEmiNodes.Count > 0 ? dEmiNodes[0].InnerText : xmlDoc.GetElementsByTagName("dhEmi")[0].InnerText;
                        // A dhEmi with a UTC offset is converted to the machine's local time. The
                        // result is then written as zero-padded, year-first text for the date
                        // filter.
                        string dataEmissao = DateTime.Parse(dEmi).ToString("yyyy/MM/dd HH:mm:ss");

                        string dataCriacao = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");

                        XmlNode vlNFTotalNode = xmlDoc.SelectSingleNode("/nfe:nfeProc/nfe:NFe/nfe:infNFe/nfe:total/nfe:ICMSTot/nfe:vNF", nsmgr);
                        // Each ICMSTot total falls back to the text '0' when its node is missing,
                        // the same as in Importa_LordeVio_NFe.
                        string vlNFTotal = vlNFTotalNode != null ? vlNFTotalNode.InnerText : "0";

                        XmlNode vlICMSNode = xmlDoc.SelectSingleNode("/nfe:nfeProc/nfe:NFe/nfe:infNFe/nfe:total/nfe:ICMSTot/nfe:vICMS", nsmgr);
                        string vlICMS = vlICMSNode != null ? vlICMSNode.InnerText : "0";

                        XmlNode vlIINode = xmlDoc.SelectSingleNode("/nfe:nfeProc/nfe:NFe/nfe:infNFe/nfe:total/nfe:ICMSTot/nfe:vII", nsmgr);
                        string vlII = vlIINode != null ? vlIINode.InnerText : "0";

                        XmlNode vlIPINode = xmlDoc.SelectSingleNode("/nfe:nfeProc/nfe:NFe/nfe:infNFe/nfe:total/nfe:ICMSTot/nfe:vIPI", nsmgr);
                        string vlIPI = vlIPINode != null ? vlIPINode.InnerText : "0";

                        XmlNode vlPISNode = xmlDoc.SelectSingleNode("/nfe:nfeProc/nfe:NFe/nfe:infNFe/nfe:total/nfe:ICMSTot/nfe:vPIS", nsmgr);
                        string vlPIS = vlPISNode != null ? vlPISNode.InnerText : "0";

                        XmlNode vlCOFINSNode = xmlDoc.SelectSingleNode("/nfe:nfeProc/nfe:NFe/nfe:infNFe/nfe:total/nfe:ICMSTot/nfe:vCOFINS", nsmgr);
                        string vlCOFINS = vlCOFINSNode != null ? vlCOFINSNode.InnerText : "0";

                        XmlNode vlTRBTOTALNode = xmlDoc.SelectSingleNode("/nfe:nfeProc/nfe:NFe/nfe:infNFe/nfe:total/nfe:ICMSTot/nfe:vTotTrib", nsmgr);
                        string vlTRBTOTAL = vlTRBTOTALNode != null ? vlTRBTOTALNode.InnerText : "0";

                        // Obtenção da tag <infCpl> com fallback
                        XmlNodeList infCplNodes = xmlDoc.GetElementsByTagName("infCpl");
                        string infCompl = infCplNodes.Count > 0 ? infCplNodes[0].InnerText : "";

                        // Obtenção da tag <xPed> dentro de <infAdic>
                        XmlNodeList xPedNodes = xmlDoc.GetElementsByTagName("xPed");
                        string pedido = xPedNodes.Count > 0 ? xPedNodes[0].InnerText : "";

                        XmlNode vlFreteNode = xmlDoc.SelectSingleNode("/nfe:nfeProc/nfe:NFe/nfe:infNFe/nfe:total/nfe:ICMSTot/nfe:vFrete", nsmgr);
                        string vlFrete = vlFreteNode != null ? vlFreteNode.InnerText : "0";

                        XmlNode vlDescontoNode = xmlDoc.SelectSingleNode("/nfe:nfeProc/nfe:NFe/nfe:infNFe/nfe:total/nfe:ICMSTot/nfe:vDesc", nsmgr);
                        string vlDesconto = vlDescontoNode != null ? vlDescontoNode.InnerText : "0";

                        XmlNode vlPRODUTOSNode = xmlDoc.SelectSingleNode("/nfe:nfeProc/nfe:NFe/nfe:infNFe/nfe:total/nfe:ICMSTot/nfe:vProd", nsmgr);
                        string vlPRODUTOS = vlPRODUTOSNode != null ? vlPRODUTOSNode.InnerText : "0";

                        XmlNode tipoNFNode = xmlDoc.SelectSingleNode("/nfe:nfeProc/nfe:NFe/nfe:infNFe/nfe:ide/nfe:tpNF", nsmgr);
                        // tpNF stays text. The insert compares it with 0 on the server, and that
                        // comparison picks this method's invoices.
                        string tipoNF = tipoNFNode != null ? tipoNFNode.InnerText : "";

                        // vOutro is the first such tag anywhere in the document and has no
                        // default. Without one, the row is skipped by the catch.
                        string vlOutro = xmlDoc.GetElementsByTagName("vOutro")[0].InnerText;

                        // Definição das variáveis para o insert
                        string recCreatedBy = "importador";


                        // A separate connection is needed per row because the reader still holds
                        // the first connection.
                        using (SqlConnection insertConnection = new SqlConnection(constring))
                        {
                            insertConnection.Open();

                            // Verifica se as colunas ie_destinatario e uf_destinatario existem na tabela
                            bool columnExistsIE = false;
                            bool columnExistsUF = false;
                            using (SqlCommand checkColumnIE = new SqlCommand(@"SELECT COUNT(*) 
                                                                    FROM INFORMATION_SCHEMA.COLUMNS 
                                                                    WHERE TABLE_NAME = 'LORDEVIO_NFE' 
                                                                      AND COLUMN_NAME = 'IE_DESTINATARIO'", insertConnection))
                            {
                                // This is the same per-row lookup of the two optional recipient
                                // columns as in Importa_LordeVio_NFe.
                                columnExistsIE = (int)checkColumnIE.ExecuteScalar() > 0;
                            }

                            using (SqlCommand checkColumnUF = new SqlCommand(@"SELECT COUNT(*) 
                                                                    FROM INFORMATION_SCHEMA.COLUMNS 
                                                                    WHERE TABLE_NAME = 'LORDEVIO_NFE' 
                                                                      AND COLUMN_NAME = 'UF_DESTINATARIO'", insertConnection))
                            {
                                columnExistsUF = (int)checkColumnUF.ExecuteScalar() > 0;
                            }

                            // Montando o comando SQL dinamicamente com base na existência das colunas
                            string insertSql = $@"
                                                INSERT INTO LORDEVIO_NFE (
                                                    CHAVEACESSO, PROTOCOLO, CNPJ_EMISSOR, IE_EMISSOR, NOME_EMISSOR,
                                                    CNPJ_DESTINATARIO
                                                    {(columnExistsIE ? ", IE_DESTINATARIO" : "")}
                                                    {(columnExistsUF ? ", UF_DESTINATARIO" : "")},
                                                    NOME_DESTINATARIO,
                                                    STATUS_IMPORTACAO, NUMERONFE, SERIE,
                                                    NATOPER, DATAEMISSAO, DATACRIACAO, VLNFTOTAL, VLICMS,
                                                    VLII, VLIPI, VLPIS, VLCOFINS, VLFRETE,
                                                    VLDESCONTO, VLPRODUTOS, VLOUTROS, VLTRBTOTAL, INF_COMPL,
                                                    PEDIDO, TIPONF, XML_TEXTO, ID, RECCREATEDBY, RECCREATEDON)
                                                SELECT
                                                    @CHAVEACESSO, @PROTOCOLO, @CNPJ_EMISSOR, @IE_EMISSOR, @NOME_EMISSOR,
                                                    @CNPJ_DESTINATARIO
                                                    {(columnExistsIE ? ", @IE_DESTINATARIO" : "")}
                                                    {(columnExistsUF ? ", @UF_DESTINATARIO" : "")},
                                                    @NOME_DESTINATARIO,
                                                    @STATUS_IMPORTACAO, @NUMERONFE, @SERIE,
                                                    @NATOPER, @DATAEMISSAO, @DATACRIACAO, @VLNFTOTAL, @VLICMS,
                                                    @VLII, @VLIPI, @VLPIS, @VLCOFINS, @VLFRETE,
                                                    @VLDESCONTO, @VLPRODUTOS, @VLOUTROS, @VLTRBTOTAL, @INF_COMPL,
                                                    @PEDIDO, @TIPONF, @XML_TEXTO, @ID, @RECCREATEDBY, @RECCREATEDON
                                                WHERE
                                                    @DATAEMISSAO >= @DATAEMISSAONFE 
                                                    AND NOT EXISTS (SELECT 1 FROM LORDEVIO_NFE WITH (NOLOCK) WHERE CHAVEACESSO = @CHAVEACESSO)
                                                    AND @TIPONF = 0"; // Filtro: Apenas tipoNF = 0

                            // The SELECT ... WHERE inserts nothing unless three things hold: the
                            // emission date is not before the start date, the access key is new in
                            // LORDEVIO_NFE, and tpNF equals 0. The comma before NOME_DESTINATARIO
                            // is placed after both optional placeholders. This keeps the column
                            // list valid whether zero, one or two optional columns are present.
                            using (SqlCommand insertCommand = new SqlCommand(insertSql, insertConnection))
                            {
                                insertCommand.Parameters.AddWithValue("@CHAVEACESSO", chNFe);
                                insertCommand.Parameters.AddWithValue("@PROTOCOLO", nProt);
                                insertCommand.Parameters.AddWithValue("@CNPJ_EMISSOR", CNPJ);
                                insertCommand.Parameters.AddWithValue("@IE_EMISSOR", IE);
                                insertCommand.Parameters.AddWithValue("@NOME_EMISSOR", xNome);
                                insertCommand.Parameters.AddWithValue("@CNPJ_DESTINATARIO", CNPJDest);
                                insertCommand.Parameters.AddWithValue("@IE_DESTINATARIO", IEDest);
                                insertCommand.Parameters.AddWithValue("@UF_DESTINATARIO", UFDest);
                                insertCommand.Parameters.AddWithValue("@NOME_DESTINATARIO", NomeDest);
                                insertCommand.Parameters.AddWithValue("@STATUS_IMPORTACAO", statusImportacao);
                                insertCommand.Parameters.AddWithValue("@NUMERONFE", nNF);
                                insertCommand.Parameters.AddWithValue("@SERIE", serie);
                                insertCommand.Parameters.AddWithValue("@NATOPER", natOp);
                                insertCommand.Parameters.AddWithValue("@DATAEMISSAO", dataEmissao);
                                insertCommand.Parameters.AddWithValue("@DATACRIACAO", dataCriacao);
                                insertCommand.Parameters.AddWithValue("@VLNFTOTAL", vlNFTotal);
                                insertCommand.Parameters.AddWithValue("@VLICMS", vlICMS);
                                insertCommand.Parameters.AddWithValue("@VLII", vlII);
                                insertCommand.Parameters.AddWithValue("@VLIPI", vlIPI);
                                insertCommand.Parameters.AddWithValue("@VLPIS", vlPIS);
                                insertCommand.Parameters.AddWithValue("@VLCOFINS", vlCOFINS);
                                insertCommand.Parameters.AddWithValue("@VLFRETE", vlFrete);
                                insertCommand.Parameters.AddWithValue("@VLDESCONTO", vlDesconto);
                                insertCommand.Parameters.AddWithValue("@VLPRODUTOS", vlPRODUTOS);
                                insertCommand.Parameters.AddWithValue("@VLOUTROS", vlOutro);
                                insertCommand.Parameters.AddWithValue("@VLTRBTOTAL", vlTRBTOTAL);
                                insertCommand.Parameters.AddWithValue("@INF_COMPL", infCompl);
                                insertCommand.Parameters.AddWithValue("@PEDIDO", pedido);
                                insertCommand.Parameters.AddWithValue("@TIPONF", tipoNF);
                                insertCommand.Parameters.AddWithValue("@XML_TEXTO", xmlTexto);
                                insertCommand.Parameters.AddWithValue("@ID", id);
                                insertCommand.Parameters.AddWithValue("@DATAEMISSAONFE", dataInicio);
                                insertCommand.Parameters.AddWithValue("@RECCREATEDBY", recCreatedBy);
                                // RECCREATEDON is taken at this moment, slightly after DATACRIACAO
                                // was computed.
                                insertCommand.Parameters.AddWithValue("@RECCREATEDON", DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"));
                                // Each insert commits on its own, and zero affected rows is not an
                                // error.
                                insertCommand.ExecuteNonQuery();
                            }
                        }
                    }
                }
                catch (Exception)
                {
                }
            }

            // Atualiza o processado para 1
            // Verifica que a chave de id já existe na tabela de destino preenchida 
            // depois atualiza a tabela de origem
            string updateProcessed = $@"WHILE 1=1
                                BEGIN
                                    UPDATE TOP (1000) LORDEVIO_XML
                                    SET STATUS = 1
                                    WHERE EXISTS (
                                        SELECT 1
                                        FROM LORDEVIO_NFE WITH (NOLOCK)
                                        WHERE LORDEVIO_NFE.ID = LORDEVIO_XML.ID
                                    )
                                    AND TIPO = 'NFe'
                                    AND STATUS <> 1;

                                    IF @@ROWCOUNT = 0 BREAK;
                                END";

            // Closing the reader frees the connection for the batched update. Rows skipped by the
            // filters or by the catch keep STATUS 0.
            reader.Close();
            // Marks every 'NFe' source row whose ID is in LORDEVIO_NFE, 1000 at a time, until none
            // is left. This applies whether the row was inserted here or by Importa_LordeVio_NFe.
            using (SqlCommand updateCommand = new SqlCommand(updateProcessed, connection))
            {
                updateCommand.ExecuteNonQuery();
            }

            connection.Close();  // Fechando a conexão após o processamento
        }


        /// <summary>
        /// Fills LORDEVIO_TRIBUTO_NFE with one row of decimal totals for each invoice in
        /// LORDEVIO_NFE that has none yet. It reads the stored XML_TEXTO rather than the source
        /// table. No STATUS column is involved, because the NOT EXISTS in the select keeps finished
        /// invoices from being read again. Unlike the other methods, the reader connection and the
        /// reader are in using blocks, so they are disposed even if an exception leaves the loop.
        /// </summary>
        public static void Importa_LORDEVIO_TRIBUTO_NFE(string constring)
        {
            // en-US is used only to format the creation time, so the '/' separators come out as
            // slashes whatever the machine's culture.
            System.Globalization.CultureInfo culture = new System.Globalization.CultureInfo("en-US");
            // Invoices are matched on CHAVEACESSO. One whose XML fails to parse or has no key
            // never gets a tax row and is read again on every call.
            string selectSql = @"SELECT XML_TEXTO 
                                     FROM LORDEVIO_NFE 
                                     WHERE NOT EXISTS (
                                         SELECT 1 
                                         FROM LORDEVIO_TRIBUTO_NFE with (nolock)
                                         WHERE CHAVEACESSO = LORDEVIO_NFE.CHAVEACESSO
                                     )";
            using (SqlConnection connection = new SqlConnection(constring))
            {
                connection.Open();
                using (SqlCommand command = new SqlCommand(selectSql, connection))
                {
                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // XML_TEXTO is read before the try, so a null value throws out of the
                            // loop instead of skipping a single invoice.
                            string xmlTexto = reader.GetString(0);
                            try
                            {
                                // Antes de processar o XML
                                xmlTexto = RemoveBom(xmlTexto);

                                XmlDocument xmlDoc = new XmlDocument();
                                xmlDoc.LoadXml(xmlTexto);
                                XmlElement root = xmlDoc.DocumentElement;
                                // Only documents whose root is nfeProc are processed. Continue
                                // skips the row without inserting anything.
                                if (root.Name != "nfeProc")
                                    continue;

                                XmlNamespaceManager nsmgr = new XmlNamespaceManager(xmlDoc.NameTable);
                                nsmgr.AddNamespace("nfe", "http://www.portalfiscal.inf.br/nfe");

                                // Captura a chave de acesso a partir de protNFe/infProt
                                XmlNode chNFeNode = xmlDoc.SelectSingleNode("//nfe:protNFe/nfe:infProt/nfe:chNFe", nsmgr);
                                // The key is found with a descendant search into the protocol
                                // block. A missing or empty key skips the row rather than
                                // inserting a tax row without a key.
                                string chNFe = chNFeNode?.InnerText ?? "";
                                if (string.IsNullOrEmpty(chNFe))
                                    continue;

                                // Tag total/ICMSTot
                                decimal vBC, vICMS, vICMSDeson, vFCPUFDest, vICMSUFDest, vICMSUFRemet, vFCP, vBCST, vST, vFCPST, vFCPSTRet;
                                decimal vICMSMono, qBCMonoReten, vICMSMonoReten, qBCMonoRet, vICMSMonoRet;
                                decimal vProd, vFrete, vSeg, vDesc, vII, vIPI, vIPIDevol, vPIS, vCOFINS, vOutro, vNF, vTotTrib;

                                // Every total follows one pattern. The node's text, or null when
                                // the node is missing, goes to decimal.TryParse with
                                // NumberStyles.Any and the invariant culture, so '.' is the
                                // decimal point on any machine. A missing node or unreadable text
                                // yields 0. For example, '1234.50' becomes 1234.50 and an absent
                                // vSeg becomes 0. The // prefix searches the whole document and
                                // uses the first total element found.
                                vBC = decimal.TryParse(xmlDoc.SelectSingleNode("//nfe:total/nfe:ICMSTot/nfe:vBC", nsmgr)?.InnerText, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal tmpVBC) ? tmpVBC : 0;
                                vICMS = decimal.TryParse(xmlDoc.SelectSingleNode("//nfe:total/nfe:ICMSTot/nfe:vICMS", nsmgr)?.InnerText, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal tmpVICMS) ? tmpVICMS : 0;
                                vICMSDeson = decimal.TryParse(xmlDoc.SelectSingleNode("//nfe:total/nfe:ICMSTot/nfe:vICMSDeson", nsmgr)?.InnerText, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal tmpVICMSDeson) ? tmpVICMSDeson : 0;
                                vFCPUFDest = decimal.TryParse(xmlDoc.SelectSingleNode("//nfe:total/nfe:ICMSTot/nfe:vFCPUFDest", nsmgr)?.InnerText, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal tmpVFCPUFDest) ? tmpVFCPUFDest : 0;
                                vICMSUFDest = decimal.TryParse(xmlDoc.SelectSingleNode("//nfe:total/nfe:ICMSTot/nfe:vICMSUFDest", nsmgr)?.InnerText, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal tmpVICMSUFDest) ? tmpVICMSUFDest : 0;
                                vICMSUFRemet = decimal.TryParse(xmlDoc.SelectSingleNode("//nfe:total/nfe:ICMSTot/nfe:vICMSUFRemet", nsmgr)?.InnerText, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal tmpVICMSUFRemet) ? tmpVICMSUFRemet : 0;
                                vFCP = decimal.TryParse(xmlDoc.SelectSingleNode("//nfe:total/nfe:ICMSTot/nfe:vFCP", nsmgr)?.InnerText, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal tmpVFCP) ? tmpVFCP : 0;
                                vBCST = decimal.TryParse(xmlDoc.SelectSingleNode("//nfe:total/nfe:ICMSTot/nfe:vBCST", nsmgr)?.InnerText, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal tmpVBCST) ? tmpVBCST : 0;
                                vST = decimal.TryParse(xmlDoc.SelectSingleNode("//nfe:total/nfe:ICMSTot/nfe:vST", nsmgr)?.InnerText, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal tmpVST) ? tmpVST : 0;
                                vFCPST = decimal.TryParse(xmlDoc.SelectSingleNode("//nfe:total/nfe:ICMSTot/nfe:vFCPST", nsmgr)?.InnerText, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal tmpVFCPST) ? tmpVFCPST : 0;
                                vFCPSTRet = decimal.TryParse(xmlDoc.SelectSingleNode("//nfe:total/nfe:ICMSTot/nfe:vFCPSTRet", nsmgr)?.InnerText, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal tmpVFCPSTRet) ? tmpVFCPSTRet : 0;
                                // Totals missing from a given XML are stored as 0. This lets one
                                // insert serve documents that have these tags and documents that
                                // lack them.
                                vICMSMono = decimal.TryParse(xmlDoc.SelectSingleNode("//nfe:total/nfe:ICMSTot/nfe:vICMSMono", nsmgr)?.InnerText, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal tmpVICMSMono) ? tmpVICMSMono : 0;
                                qBCMonoReten = decimal.TryParse(xmlDoc.SelectSingleNode("//nfe:total/nfe:ICMSTot/nfe:qBCMonoReten", nsmgr)?.InnerText, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal tmpQBCMonoReten) ? tmpQBCMonoReten : 0;
                                vICMSMonoReten = decimal.TryParse(xmlDoc.SelectSingleNode("//nfe:total/nfe:ICMSTot/nfe:vICMSMonoReten", nsmgr)?.InnerText, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal tmpVICMSMonoReten) ? tmpVICMSMonoReten : 0;
                                qBCMonoRet = decimal.TryParse(xmlDoc.SelectSingleNode("//nfe:total/nfe:ICMSTot/nfe:qBCMonoRet", nsmgr)?.InnerText, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal tmpQBCMonoRet) ? tmpQBCMonoRet : 0;
                                vICMSMonoRet = decimal.TryParse(xmlDoc.SelectSingleNode("//nfe:total/nfe:ICMSTot/nfe:vICMSMonoRet", nsmgr)?.InnerText, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal tmpVICMSMonoRet) ? tmpVICMSMonoRet : 0;
                                vProd = decimal.TryParse(xmlDoc.SelectSingleNode("//nfe:total/nfe:ICMSTot/nfe:vProd", nsmgr)?.InnerText, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal tmpVProd) ? tmpVProd : 0;
                                vFrete = decimal.TryParse(xmlDoc.SelectSingleNode("//nfe:total/nfe:ICMSTot/nfe:vFrete", nsmgr)?.InnerText, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal tmpVFrete) ? tmpVFrete : 0;
                                vSeg = decimal.TryParse(xmlDoc.SelectSingleNode("//nfe:total/nfe:ICMSTot/nfe:vSeg", nsmgr)?.InnerText, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal tmpVSeg) ? tmpVSeg : 0;
                                vDesc = decimal.TryParse(xmlDoc.SelectSingleNode("//nfe:total/nfe:ICMSTot/nfe:vDesc", nsmgr)?.InnerText, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal tmpVDesc) ? tmpVDesc : 0;
                                vII = decimal.TryParse(xmlDoc.SelectSingleNode("//nfe:total/nfe:ICMSTot/nfe:vII", nsmgr)?.InnerText, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal tmpVII) ? tmpVII : 0;
                                vIPI = decimal.TryParse(xmlDoc.SelectSingleNode("//nfe:total/nfe:ICMSTot/nfe:vIPI", nsmgr)?.InnerText, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal tmpVIPI) ? tmpVIPI : 0;
                                vIPIDevol = decimal.TryParse(xmlDoc.SelectSingleNode("//nfe:total/nfe:ICMSTot/nfe:vIPIDevol", nsmgr)?.InnerText, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal tmpVIPIDevol) ? tmpVIPIDevol : 0;
                                vPIS = decimal.TryParse(xmlDoc.SelectSingleNode("//nfe:total/nfe:ICMSTot/nfe:vPIS", nsmgr)?.InnerText, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal tmpVPIS) ? tmpVPIS : 0;
                                vCOFINS = decimal.TryParse(xmlDoc.SelectSingleNode("//nfe:total/nfe:ICMSTot/nfe:vCOFINS", nsmgr)?.InnerText, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal tmpVCOFINS) ? tmpVCOFINS : 0;
                                vOutro = decimal.TryParse(xmlDoc.SelectSingleNode("//nfe:total/nfe:ICMSTot/nfe:vOutro", nsmgr)?.InnerText, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal tmpVOutro) ? tmpVOutro : 0;
                                vNF = decimal.TryParse(xmlDoc.SelectSingleNode("//nfe:total/nfe:ICMSTot/nfe:vNF", nsmgr)?.InnerText, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal tmpVNF) ? tmpVNF : 0;
                                vTotTrib = decimal.TryParse(xmlDoc.SelectSingleNode("//nfe:total/nfe:ICMSTot/nfe:vTotTrib", nsmgr)?.InnerText, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal tmpVTotTrib) ? tmpVTotTrib : 0;

                                // Tag total/ISTot
                                decimal vIS = decimal.TryParse(xmlDoc.SelectSingleNode("//nfe:total/nfe:ISTot/nfe:vIS", nsmgr)?.InnerText ?? "", System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal tmpVIS) ? tmpVIS : 0;

                                decimal vBCIBSCBS = decimal.TryParse(xmlDoc.SelectSingleNode("//nfe:total/nfe:IBSCBSTot/nfe:vBCIBSCBS", nsmgr)?.InnerText ?? "", System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal tmpVBCIBSCBS) ? tmpVBCIBSCBS : 0;

                                // gIBSUF and gIBSMun each have their own vDif and vDevTrib. The
                                // paths include the parent group so the two pairs stay apart. Each
                                // out variable needs its own name because they all share one
                                // scope.
                                decimal gIBSUF_vDif = decimal.TryParse(xmlDoc.SelectSingleNode("//nfe:total/nfe:IBSCBSTot/nfe:gIBS/nfe:gIBSUF/nfe:vDif", nsmgr)?.InnerText ?? "", System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal tmpVDifUF) ? tmpVDifUF : 0;
                                decimal gIBSUF_vDevTrib = decimal.TryParse(xmlDoc.SelectSingleNode("//nfe:total/nfe:IBSCBSTot/nfe:gIBS/nfe:gIBSUF/nfe:vDevTrib", nsmgr)?.InnerText ?? "", System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal tmpVDevTribUF) ? tmpVDevTribUF : 0;
                                decimal gIBSUF_vIBSUF = decimal.TryParse(xmlDoc.SelectSingleNode("//nfe:total/nfe:IBSCBSTot/nfe:gIBS/nfe:gIBSUF/nfe:vIBSUF", nsmgr)?.InnerText ?? "", System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal tmpVIBSUF) ? tmpVIBSUF : 0;

                                // Tag gIBSMun
                                decimal gIBSMun_vDif = decimal.TryParse(xmlDoc.SelectSingleNode("//nfe:total/nfe:IBSCBSTot/nfe:gIBS/nfe:gIBSMun/nfe:vDif", nsmgr)?.InnerText ?? "", System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal tmpVDifMun) ? tmpVDifMun : 0;
                                decimal gIBSMun_vDevTrib = decimal.TryParse(xmlDoc.SelectSingleNode("//nfe:total/nfe:IBSCBSTot/nfe:gIBS/nfe:gIBSMun/nfe:vDevTrib", nsmgr)?.InnerText ?? "", System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal tmpVDevTribMun) ? tmpVDevTribMun : 0;
                                decimal gIBSMun_vIBSMun = decimal.TryParse(xmlDoc.SelectSingleNode("//nfe:total/nfe:IBSCBSTot/nfe:gIBS/nfe:gIBSMun/nfe:vIBSMun", nsmgr)?.InnerText ?? "", System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal tmpVIBSMun) ? tmpVIBSMun : 0;

                                // Tag gIBS
                                decimal vIBS = decimal.TryParse(xmlDoc.SelectSingleNode("//nfe:total/nfe:IBSCBSTot/nfe:gIBS/nfe:vIBS", nsmgr)?.InnerText ?? "", System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal tmpVIBS) ? tmpVIBS : 0;
                                decimal vCredPres = decimal.TryParse(xmlDoc.SelectSingleNode("//nfe:total/nfe:IBSCBSTot/nfe:gIBS/nfe:vCredPres", nsmgr)?.InnerText ?? "", System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal tmpVCredPres) ? tmpVCredPres : 0;
                                decimal vCredPresCondSus = decimal.TryParse(xmlDoc.SelectSingleNode("//nfe:total/nfe:IBSCBSTot/nfe:gIBS/nfe:vCredPresCondSus", nsmgr)?.InnerText ?? "", System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal tmpVCredPresCondSus) ? tmpVCredPresCondSus : 0;

                                // Tag gCBS
                                decimal gCBS_vDif = decimal.TryParse(xmlDoc.SelectSingleNode("//nfe:total/nfe:IBSCBSTot/nfe:gCBS/nfe:vDif", nsmgr)?.InnerText ?? "", System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal tmpVDifCBS) ? tmpVDifCBS : 0;
                                decimal gCBS_vDevTrib = decimal.TryParse(xmlDoc.SelectSingleNode("//nfe:total/nfe:IBSCBSTot/nfe:gCBS/nfe:vDevTrib", nsmgr)?.InnerText ?? "", System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal tmpVDevTribCBS) ? tmpVDevTribCBS : 0;
                                decimal gCBS_vCBS = decimal.TryParse(xmlDoc.SelectSingleNode("//nfe:total/nfe:IBSCBSTot/nfe:gCBS/nfe:vCBS", nsmgr)?.InnerText ?? "", System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal tmpVCBS) ? tmpVCBS : 0;
                                decimal gCBS_vCredPres = decimal.TryParse(xmlDoc.SelectSingleNode("//nfe:total/nfe:IBSCBSTot/nfe:gCBS/nfe:vCredPres", nsmgr)?.InnerText ?? "", System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal tmpCredPresCBS) ? tmpCredPresCBS : 0;
                                decimal gCBS_vCredPresCondSus = decimal.TryParse(xmlDoc.SelectSingleNode("//nfe:total/nfe:IBSCBSTot/nfe:gCBS/nfe:vCredPresCondSus", nsmgr)?.InnerText ?? "", System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal tmpCredPresCondSusCBS) ? tmpCredPresCondSusCBS : 0;

                                // Tag gMono
                                decimal gMono_vIBSMono = decimal.TryParse(xmlDoc.SelectSingleNode("//nfe:total/nfe:IBSCBSTot/nfe:gMono/nfe:vIBSMono", nsmgr)?.InnerText ?? "", System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal tmpVIBSMono) ? tmpVIBSMono : 0;
                                decimal gMono_vCBSMono = decimal.TryParse(xmlDoc.SelectSingleNode("//nfe:total/nfe:IBSCBSTot/nfe:gMono/nfe:vCBSMono", nsmgr)?.InnerText ?? "", System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal tmpVCBSMono) ? tmpVCBSMono : 0;
                                decimal gMono_vIBSMonoReten = decimal.TryParse(xmlDoc.SelectSingleNode("//nfe:total/nfe:IBSCBSTot/nfe:gMono/nfe:vIBSMonoReten", nsmgr)?.InnerText ?? "", System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal tmpVIBSMonoReten) ? tmpVIBSMonoReten : 0;
                                decimal gMono_vCBSMonoReten = decimal.TryParse(xmlDoc.SelectSingleNode("//nfe:total/nfe:IBSCBSTot/nfe:gMono/nfe:vCBSMonoReten", nsmgr)?.InnerText ?? "", System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal tmpVCBSMonoReten) ? tmpVCBSMonoReten : 0;
                                decimal gMono_vIBSMonoRet = decimal.TryParse(xmlDoc.SelectSingleNode("//nfe:total/nfe:IBSCBSTot/nfe:gMono/nfe:vIBSMonoRet", nsmgr)?.InnerText ?? "", System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal tmpVIBSMonoRet) ? tmpVIBSMonoRet : 0;
                                decimal gMono_vCBSMonoRet = decimal.TryParse(xmlDoc.SelectSingleNode("//nfe:total/nfe:IBSCBSTot/nfe:gMono/nfe:vCBSMonoRet", nsmgr)?.InnerText ?? "", System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal tmpVCBSMonoRet) ? tmpVCBSMonoRet : 0;

                                // Tag vNFTot
                                decimal vNFTot = decimal.TryParse(xmlDoc.SelectSingleNode("//nfe:total/nfe:vNFTot", nsmgr)?.InnerText ?? "", System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal tmpVNFTot) ? tmpVNFTot : 0;

                                string recCreatedBy = "importador";
                                string recCreatedOn = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss", culture);

                                // A new connection is opened per invoice because the select's
                                // reader is still open on the outer connection.
                                using (SqlConnection insertConnection = new SqlConnection(constring))
                                {
                                    insertConnection.Open();
                                    string insertSql = @"
                            INSERT INTO LORDEVIO_TRIBUTO_NFE (
                                 CHAVEACESSO
                                ,ICMSTot_vBC
                                ,ICMSTot_vICMS
                                ,ICMSTot_vICMSDeson
                                ,ICMSTot_vFCPUFDest
                                ,ICMSTot_vICMSUFDest
                                ,ICMSTot_vICMSUFRemet
                                ,ICMSTot_vFCP
                                ,ICMSTot_vBCST
                                ,ICMSTot_vST
                                ,ICMSTot_vFCPST
                                ,ICMSTot_vFCPSTRet
                                ,ICMSTot_vICMSMono
                                ,ICMSTot_qBCMonoReten
                                ,ICMSTot_vICMSMonoReten
                                ,ICMSTot_qBCMonoRet
                                ,ICMSTot_vICMSMonoRet
                                ,ICMSTot_vProd
                                ,ICMSTot_vFrete
                                ,ICMSTot_vSeg
                                ,ICMSTot_vDesc
                                ,ICMSTot_vII
                                ,ICMSTot_vIPI
                                ,ICMSTot_vIPIDevol
                                ,ICMSTot_vPIS
                                ,ICMSTot_vCOFINS
                                ,ICMSTot_vOutro
                                ,ICMSTot_vNF
                                ,ICMSTot_vTotTrib

                                ,ISTot_vIS
                                ,IBSCBSTot_vBCIBSCBS

                                ,gIBSUF_vDif
                                ,gIBSUF_vDevTrib
                                ,gIBSUF_vIBSUF
                                ,gIBSMun_vDif
                                ,gIBSMun_vDevTrib
                                ,gIBSMun_vIBSMun

                                ,vIBS
                                ,vCredPres
                                ,vCredPresCondSus

                                ,gCBS_vDif
                                ,gCBS_vDevTrib
                                ,gCBS_vCBS
                                ,gCBS_vCredPres
                                ,gCBS_vCredPresCondSus

                                ,gMono_vIBSMono
                                ,gMono_vCBSMono
                                ,gMono_vIBSMonoReten
                                ,gMono_vCBSMonoReten
                                ,gMono_vIBSMonoRet
                                ,gMono_vCBSMonoRet
                                ,vNFTot
                                ,reccreatedby
                                ,reccreatedon
                            )
                            SELECT 
                                 @chNFe
                                ,@ICMSTot_vBC
                                ,@ICMSTot_vICMS
                                ,@ICMSTot_vICMSDeson
                                ,@ICMSTot_vFCPUFDest
                                ,@ICMSTot_vICMSUFDest
                                ,@ICMSTot_vICMSUFRemet
                                ,@ICMSTot_vFCP
                                ,@ICMSTot_vBCST
                                ,@ICMSTot_vST
                                ,@ICMSTot_vFCPST
                                ,@ICMSTot_vFCPSTRet
                                ,@ICMSTot_vICMSMono
                                ,@ICMSTot_qBCMonoReten
                                ,@ICMSTot_vICMSMonoReten
                                ,@ICMSTot_qBCMonoRet
                                ,@ICMSTot_vICMSMonoRet
                                ,@ICMSTot_vProd
                                ,@ICMSTot_vFrete
                                ,@ICMSTot_vSeg
                                ,@ICMSTot_vDesc
                                ,@ICMSTot_vII
                                ,@ICMSTot_vIPI
                                ,@ICMSTot_vIPIDevol
                                ,@ICMSTot_vPIS
                                ,@ICMSTot_vCOFINS
                                ,@ICMSTot_vOutro
                                ,@ICMSTot_vNF
                                ,@ICMSTot_vTotTrib
                                ,@ISTot_vIS
                                ,@IBSCBSTot_vBCIBSCBS

                                ,@gIBSUF_vDif
                                ,@gIBSUF_vDevTrib
                                ,@gIBSUF_vIBSUF
                                ,@gIBSMun_vDif
                                ,@gIBSMun_vDevTrib
                                ,@gIBSMun_vIBSMun

                                ,@vIBS
                                ,@vCredPres
                                ,@vCredPresCondSus  

                                ,@gCBS_vDif
                                ,@gCBS_vDevTrib
                                ,@gCBS_vCBS
                                ,@gCBS_vCredPres
                                ,@gCBS_vCredPresCondSus

                                ,@gMono_vIBSMono
                                ,@gMono_vCBSMono
                                ,@gMono_vIBSMonoReten
                                ,@gMono_vCBSMonoReten
                                ,@gMono_vIBSMonoRet
                                ,@gMono_vCBSMonoRet
                                ,@vNFTot

                                ,@reccreatedby
                                ,@reccreatedon

                            WHERE NOT EXISTS (
                                SELECT 1 
                                FROM LORDEVIO_TRIBUTO_NFE  with (nolock)
                                WHERE CHAVEACESSO = @chNFe
                            )";
                                    // The insert repeats the NOT EXISTS check on CHAVEACESSO. A
                                    // tax row that appears after the select ran therefore stops
                                    // this statement from adding a second one.
                                    using (SqlCommand insertCommand = new SqlCommand(insertSql, insertConnection))
                                    {
                                        // The values are decimals, so AddWithValue sends typed
                                        // numbers rather than the strings used in the header
                                        // imports.
                                        insertCommand.Parameters.AddWithValue("@chNFe", chNFe);
                                        insertCommand.Parameters.AddWithValue("@ICMSTot_vBC", vBC);
                                        insertCommand.Parameters.AddWithValue("@ICMSTot_vICMS", vICMS);
                                        insertCommand.Parameters.AddWithValue("@ICMSTot_vICMSDeson", vICMSDeson);
                                        insertCommand.Parameters.AddWithValue("@ICMSTot_vFCPUFDest", vFCPUFDest);
                                        insertCommand.Parameters.AddWithValue("@ICMSTot_vICMSUFDest", vICMSUFDest);
                                        insertCommand.Parameters.AddWithValue("@ICMSTot_vICMSUFRemet", vICMSUFRemet);
                                        insertCommand.Parameters.AddWithValue("@ICMSTot_vFCP", vFCP);
                                        insertCommand.Parameters.AddWithValue("@ICMSTot_vBCST", vBCST);
                                        insertCommand.Parameters.AddWithValue("@ICMSTot_vST", vST);
                                        insertCommand.Parameters.AddWithValue("@ICMSTot_vFCPST", vFCPST);
                                        insertCommand.Parameters.AddWithValue("@ICMSTot_vFCPSTRet", vFCPSTRet);
                                        insertCommand.Parameters.AddWithValue("@ICMSTot_vICMSMono", vICMSMono);
                                        insertCommand.Parameters.AddWithValue("@ICMSTot_qBCMonoReten", qBCMonoReten);
                                        insertCommand.Parameters.AddWithValue("@ICMSTot_vICMSMonoReten", vICMSMonoReten);
                                        insertCommand.Parameters.AddWithValue("@ICMSTot_qBCMonoRet", qBCMonoRet);
                                        insertCommand.Parameters.AddWithValue("@ICMSTot_vICMSMonoRet", vICMSMonoRet);
                                        insertCommand.Parameters.AddWithValue("@ICMSTot_vProd", vProd);
                                        insertCommand.Parameters.AddWithValue("@ICMSTot_vFrete", vFrete);
                                        insertCommand.Parameters.AddWithValue("@ICMSTot_vSeg", vSeg);
                                        insertCommand.Parameters.AddWithValue("@ICMSTot_vDesc", vDesc);
                                        insertCommand.Parameters.AddWithValue("@ICMSTot_vII", vII);
                                        insertCommand.Parameters.AddWithValue("@ICMSTot_vIPI", vIPI);
                                        insertCommand.Parameters.AddWithValue("@ICMSTot_vIPIDevol", vIPIDevol);
                                        insertCommand.Parameters.AddWithValue("@ICMSTot_vPIS", vPIS);
                                        insertCommand.Parameters.AddWithValue("@ICMSTot_vCOFINS", vCOFINS);
                                        insertCommand.Parameters.AddWithValue("@ICMSTot_vOutro", vOutro);
                                        insertCommand.Parameters.AddWithValue("@ICMSTot_vNF", vNF);
                                        insertCommand.Parameters.AddWithValue("@ICMSTot_vTotTrib", vTotTrib);
                                        insertCommand.Parameters.AddWithValue("@ISTot_vIS", vIS);
                                        insertCommand.Parameters.AddWithValue("@IBSCBSTot_vBCIBSCBS", vBCIBSCBS);
                                        insertCommand.Parameters.AddWithValue("@gIBSUF_vDif", gIBSUF_vDif);
                                        insertCommand.Parameters.AddWithValue("@gIBSUF_vDevTrib", gIBSUF_vDevTrib);
                                        insertCommand.Parameters.AddWithValue("@gIBSUF_vIBSUF", gIBSUF_vIBSUF);
                                        insertCommand.Parameters.AddWithValue("@gIBSMun_vDif", gIBSMun_vDif);
                                        insertCommand.Parameters.AddWithValue("@gIBSMun_vDevTrib", gIBSMun_vDevTrib);
                                        insertCommand.Parameters.AddWithValue("@gIBSMun_vIBSMun", gIBSMun_vIBSMun);
                                        insertCommand.Parameters.AddWithValue("@vIBS", vIBS);
                                        insertCommand.Parameters.AddWithValue("@vCredPres", vCredPres);
                                        insertCommand.Parameters.AddWithValue("@vCredPresCondSus", vCredPresCondSus);
                                        insertCommand.Parameters.AddWithValue("@gCBS_vDif", gCBS_vDif);
                                        insertCommand.Parameters.AddWithValue("@gCBS_vDevTrib", gCBS_vDevTrib);
                                        insertCommand.Parameters.AddWithValue("@gCBS_vCBS", gCBS_vCBS);
                                        insertCommand.Parameters.AddWithValue("@gCBS_vCredPres", gCBS_vCredPres);
                                        insertCommand.Parameters.AddWithValue("@gCBS_vCredPresCondSus", gCBS_vCredPresCondSus);
                                        insertCommand.Parameters.AddWithValue("@gMono_vIBSMono", gMono_vIBSMono);
                                        insertCommand.Parameters.AddWithValue("@gMono_vCBSMono", gMono_vCBSMono);
                                        insertCommand.Parameters.AddWithValue("@gMono_vIBSMonoReten", gMono_vIBSMonoReten);
                                        insertCommand.Parameters.AddWithValue("@gMono_vCBSMonoReten", gMono_vCBSMonoReten);
                                        insertCommand.Parameters.AddWithValue("@gMono_vIBSMonoRet", gMono_vIBSMonoRet);
                                        insertCommand.Parameters.AddWithValue("@gMono_vCBSMonoRet", gMono_vCBSMonoRet);
                                        insertCommand.Parameters.AddWithValue("@vNFTot", vNFTot);
                                        insertCommand.Parameters.AddWithValue("@reccreatedby", recCreatedBy);
                                        insertCommand.Parameters.AddWithValue("@reccreatedon", recCreatedOn);

                                        // Each insert commits by itself. An exception here only
                                        // abandons this invoice, and it is tried again on the next
                                        // call.
                                        insertCommand.ExecuteNonQuery();
                                    }
                                }
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                }
            }

        }



        /// <summary>
        /// Imports pending 'NFCe' source rows into LORDEVIO_NFCE, then marks as processed those
        /// whose ID reached that table. It applies no emission date or tpNF filter; the only
        /// condition is that the access key is new. Most fields are read by absolute XPath, so an
        /// absent field becomes an empty string or '0' instead of throwing.
        /// </summary>
        public static void Importa_LordeVio_NFCe(string constring)
        {

            // Only rows with tipo 'NFCe' are read. DATAINICIO is selected the same way as in the
            // NFe queries.
            string sql = @"select xml_texto,id,
                                ISNULL((SELECT VALOR FROM LORDEVIO_CONFIG WHERE CHAVE = 'DATAINICIO'),'01/01/1900') AS DATAINICIO 
                                from lordevio_xml  with (nolock) where status = 0 and tipo = 'NFCe'";

            // Criando uma conexão com o banco de dados SQL Server
            SqlConnection connection = new SqlConnection(constring);
            SqlCommand command = new SqlCommand(sql, connection);

            connection.Open();  // Abrindo a conexão inicialmente para a consulta dos registros

            SqlDataReader reader = command.ExecuteReader();

            while (reader.Read())
            {
                string xmlTexto = reader.GetString(0);
                string id = reader.GetSqlInt64(1).ToString();
                // A DATAINICIO that DateTime.Parse cannot read throws here, outside the try, and
                // ends the method before the STATUS update.
                string dataInicio = DateTime.Parse(reader.GetString(2)).ToString("yyyy/MM/dd HH:mm:ss");

                // Processamento de cada registro XML em Xml e insert na tabela final
                try
                {

                    // Antes de processar o XML
                    xmlTexto = RemoveBom(xmlTexto);

                    // Processando o XML e inserindo na tabela de destino no SQL Server
                    XmlDocument xmlDoc = new XmlDocument();
                    xmlDoc.LoadXml(xmlTexto);

                    // Criando o namespace para XPath
                    XmlNamespaceManager nsmgr = new XmlNamespaceManager(xmlDoc.NameTable);
                    nsmgr.AddNamespace("nfe", "http://www.portalfiscal.inf.br/nfe");

                    // Identificando o root node de acordo com o tipo de XML
                    XmlElement root = xmlDoc.DocumentElement;

                    // Para XMLs de NFe completos
                    if (root.Name == "nfeProc")
                    {
                        // The key, protocol, issuer CNPJ, name and IE are still taken as the first
                        // matching tags in document order. Their absence throws and skips the row.
                        string chNFe = xmlDoc.GetElementsByTagName("chNFe")[0].InnerText;
                        string nProt = xmlDoc.GetElementsByTagName("nProt")[0].InnerText;
                        string CNPJ = xmlDoc.GetElementsByTagName("CNPJ")[0].InnerText;
                        string xNome = xmlDoc.GetElementsByTagName("xNome")[0].InnerText;
                        string IE = xmlDoc.GetElementsByTagName("IE")[0].InnerText;
                        string CNPJDest = xmlDoc.SelectSingleNode("/nfe:nfeProc/nfe:NFe/nfe:infNFe/nfe:dest/nfe:CNPJ", nsmgr)?.InnerText ?? "";

                        // Verifica se o CPF do destinatário está presente e atribui
                        if (CNPJDest == "")
                        {
                            // The recipient document is the CNPJ, or the CPF when there is no
                            // CNPJ. It is empty when the XML has neither.
                            CNPJDest = xmlDoc.SelectSingleNode("/nfe:nfeProc/nfe:NFe/nfe:infNFe/nfe:dest/nfe:CPF", nsmgr)?.InnerText ?? "";
                        }
                        // The recipient's name is read by path under dest. An NFCe without a named
                        // recipient stores an empty name.
                        string NomeDest = xmlDoc.SelectSingleNode("/nfe:nfeProc/nfe:NFe/nfe:infNFe/nfe:dest/nfe:xNome", nsmgr)?.InnerText ?? "";
                        string statusImportacao = "Não processado";
                        string nNF = xmlDoc.SelectSingleNode("/nfe:nfeProc/nfe:NFe/nfe:infNFe/nfe:ide/nfe:nNF", nsmgr)?.InnerText ?? "";
                        string serie = xmlDoc.SelectSingleNode("/nfe:nfeProc/nfe:NFe/nfe:infNFe/nfe:ide/nfe:serie", nsmgr)?.InnerText ?? "";
                        string natOp = xmlDoc.SelectSingleNode("/nfe:nfeProc/nfe:NFe/nfe:infNFe/nfe:ide/nfe:natOp", nsmgr)?.InnerText ?? "";
                        string dEmi = xmlDoc.SelectSingleNode("/nfe:nfeProc/nfe:NFe/nfe:infNFe/nfe:ide/nfe:dhEmi", nsmgr)?.InnerText ?? "";
                        // Only dhEmi is read. If it is missing, the empty fallback cannot be
                        // parsed, so the row falls to the catch and stays at STATUS 0. An offset
                        // in dhEmi shifts the time to the machine's local zone.
                        string dataEmissao = DateTime.Parse(dEmi).ToString("yyyy/MM/dd HH:mm:ss");
                        string dataCriacao = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
                        string vlNFTotal = xmlDoc.SelectSingleNode("/nfe:nfeProc/nfe:NFe/nfe:infNFe/nfe:total/nfe:ICMSTot/nfe:vNF", nsmgr)?.InnerText ?? "0";
                        string vlICMS = xmlDoc.SelectSingleNode("/nfe:nfeProc/nfe:NFe/nfe:infNFe/nfe:total/nfe:ICMSTot/nfe:vICMS", nsmgr)?.InnerText ?? "0";
                        string vlII = xmlDoc.SelectSingleNode("/nfe:nfeProc/nfe:NFe/nfe:infNFe/nfe:total/nfe:ICMSTot/nfe:vII", nsmgr)?.InnerText ?? "0";
                        string vlIPI = xmlDoc.SelectSingleNode("/nfe:nfeProc/nfe:NFe/nfe:infNFe/nfe:total/nfe:ICMSTot/nfe:vIPI", nsmgr)?.InnerText ?? "0";
                        string vlPIS = xmlDoc.SelectSingleNode("/nfe:nfeProc/nfe:NFe/nfe:infNFe/nfe:total/nfe:ICMSTot/nfe:vPIS", nsmgr)?.InnerText ?? "0";
                        string vlCOFINS = xmlDoc.SelectSingleNode("/nfe:nfeProc/nfe:NFe/nfe:infNFe/nfe:total/nfe:ICMSTot/nfe:vCOFINS", nsmgr)?.InnerText ?? "0";
                        string vlTRBTOTAL = xmlDoc.SelectSingleNode("/nfe:nfeProc/nfe:NFe/nfe:infNFe/nfe:total/nfe:ICMSTot/nfe:vTotTrib", nsmgr)?.InnerText ?? "0";
                        string vlFrete = xmlDoc.SelectSingleNode("/nfe:nfeProc/nfe:NFe/nfe:infNFe/nfe:total/nfe:ICMSTot/nfe:vFrete", nsmgr)?.InnerText ?? "0";
                        string vlDesconto = xmlDoc.SelectSingleNode("/nfe:nfeProc/nfe:NFe/nfe:infNFe/nfe:total/nfe:ICMSTot/nfe:vDesc", nsmgr)?.InnerText ?? "0";
                        string vlPRODUTOS = xmlDoc.SelectSingleNode("/nfe:nfeProc/nfe:NFe/nfe:infNFe/nfe:total/nfe:ICMSTot/nfe:vProd", nsmgr)?.InnerText ?? "0";
                        // vOutro is read by its ICMSTot path here, so a missing value defaults to
                        // '0'.
                        string vlOutro = xmlDoc.SelectSingleNode("/nfe:nfeProc/nfe:NFe/nfe:infNFe/nfe:total/nfe:ICMSTot/nfe:vOutro", nsmgr)?.InnerText ?? "0";
                        // infCpl defaults to the text '0' when the XML has no infAdic/infCpl.
                        string infCompl = xmlDoc.SelectSingleNode("/nfe:nfeProc/nfe:NFe/nfe:infNFe/nfe:infAdic/nfe:infCpl", nsmgr)?.InnerText ?? "0";
                        string recCreatedBy = "importador";
                        string recCreatedOn = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");

                        // A separate connection is opened per row because the reader still holds
                        // the outer connection.
                        using (SqlConnection insertConnection = new SqlConnection(constring))
                        {
                            insertConnection.Open();
                            // This insert has no optional columns and stores the source ID next to
                            // the key. A second source row with a key already present inserts
                            // nothing, so its ID never reaches LORDEVIO_NFCE and it stays at
                            // STATUS 0.
                            string insertSql = @"INSERT INTO LORDEVIO_NFCE (
                                             CHAVEACESSO,PROTOCOLO, ID,CNPJ_EMISSOR,IE_EMISSOR,NOME_EMISSOR
                                             ,CNPJ_DESTINATARIO,NOME_DESTINATARIO,STATUS_IMPORTACAO,NUMERONFCE,SERIE
                                             ,NATOPER,DATAEMISSAO,DATACRIACAO,VLNFTOTAL,VLICMS,VLII,VLIPI,VLPIS,VLCOFINS
                                             ,VLTRBTOTAL,VLFRETE,VLDESCONTO,VLPRODUTOS,VLOUTROS,INF_COMPL
                                             ,RECCREATEDBY,RECCREATEDON
                                                )
                                         SELECT
                                             @CHAVEACESSO,@PROTOCOLO, @ID,@CNPJ_EMISSOR,@IE_EMISSOR,@NOME_EMISSOR
                                            ,@CNPJ_DESTINATARIO,@NOME_DESTINATARIO,@STATUS_IMPORTACAO,@NUMERONFCE,@SERIE
                                            ,@NATOPER,@DATAEMISSAO,@DATACRIACAO,@VLNFTOTAL,@VLICMS,@VLII,@VLIPI,@VLPIS,@VLCOFINS
                                            ,@VLTRBTOTAL,@VLFRETE,@VLDESCONTO,@VLPRODUTOS,@VLOUTROS,@INF_COMPL
                                            ,@RECCREATEDBY,@RECCREATEDON

                                         WHERE 
                                           
                                             NOT EXISTS (SELECT 1 FROM LORDEVIO_NFCE with (nolock) WHERE CHAVEACESSO = @CHAVEACESSO)
                                            ";
                            using (SqlCommand insertCommand = new SqlCommand(insertSql, insertConnection))
                            {
                                insertCommand.Parameters.AddWithValue("@CHAVEACESSO", chNFe);
                                insertCommand.Parameters.AddWithValue("@PROTOCOLO", nProt);
                                insertCommand.Parameters.AddWithValue("@CNPJ_EMISSOR", CNPJ);
                                insertCommand.Parameters.AddWithValue("@IE_EMISSOR", IE);
                                insertCommand.Parameters.AddWithValue("@NOME_EMISSOR", xNome);
                                insertCommand.Parameters.AddWithValue("@CNPJ_DESTINATARIO", CNPJDest);
                                insertCommand.Parameters.AddWithValue("@NOME_DESTINATARIO", NomeDest);
                                insertCommand.Parameters.AddWithValue("@STATUS_IMPORTACAO", statusImportacao);
                                insertCommand.Parameters.AddWithValue("@NUMERONFCE", nNF);
                                insertCommand.Parameters.AddWithValue("@SERIE", serie);
                                insertCommand.Parameters.AddWithValue("@NATOPER", natOp);
                                insertCommand.Parameters.AddWithValue("@DATAEMISSAO", dataEmissao);
                                insertCommand.Parameters.AddWithValue("@DATACRIACAO", dataCriacao);
                                insertCommand.Parameters.AddWithValue("@VLNFTOTAL", vlNFTotal);
                                insertCommand.Parameters.AddWithValue("@VLICMS", vlICMS);
                                insertCommand.Parameters.AddWithValue("@VLII", vlII);
                                insertCommand.Parameters.AddWithValue("@VLIPI", vlIPI);
                                insertCommand.Parameters.AddWithValue("@VLPIS", vlPIS);
                                insertCommand.Parameters.AddWithValue("@VLCOFINS", vlCOFINS);
                                insertCommand.Parameters.AddWithValue("@VLTRBTOTAL", vlTRBTOTAL);
                                insertCommand.Parameters.AddWithValue("@VLFRETE", vlFrete);
                                insertCommand.Parameters.AddWithValue("@VLDESCONTO", vlDesconto);
                                insertCommand.Parameters.AddWithValue("@VLPRODUTOS", vlPRODUTOS);
                                insertCommand.Parameters.AddWithValue("@VLOUTROS", vlOutro);
                                insertCommand.Parameters.AddWithValue("@INF_COMPL", infCompl);
                                // @ID is added after the other parameters, but SqlClient matches
                                // parameters by name, so their order in the collection does not
                                // matter.
                                insertCommand.Parameters.AddWithValue("@ID", id);
                                insertCommand.Parameters.AddWithValue("@RECCREATEDBY", recCreatedBy);
                                insertCommand.Parameters.AddWithValue("@RECCREATEDON", recCreatedOn);

                                // No transaction is used, so each row commits as it runs, and zero
                                // affected rows raises no error.
                                insertCommand.ExecuteNonQuery();
                            }
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
            // This is the same batched STATUS update as in the NFe imports, but it checks against
            // LORDEVIO_NFCE and touches only 'NFCe' rows.
            string updateProcessed = $@"WHILE 1=1
                                BEGIN
                                    UPDATE TOP (1000) LORDEVIO_XML
                                    SET STATUS = 1
                                    WHERE EXISTS (
                                        SELECT 1
                                        FROM LORDEVIO_NFCE WITH (NOLOCK)
                                        WHERE LORDEVIO_NFCE.ID = LORDEVIO_XML.ID
                                    )
                                    AND TIPO = 'NFCe'
                                    AND STATUS <> 1;

                                    IF @@ROWCOUNT = 0 BREAK;
                                END";

            // The reader is closed first because the update reuses the reader's connection.
            reader.Close();
            using (SqlCommand updateCommand = new SqlCommand(updateProcessed, connection))
            {
                updateCommand.ExecuteNonQuery();
            }

            // The connection is closed explicitly because it is not in a using block.
            connection.Close();


        }


        // Método para tratar o XML, removendo o BOM se presente
        private static string RemoveBom(string xml)
        {
            // Removes a single leading U+FEFF byte order mark character. Null or empty input is
            // returned unchanged, and a second mark, or one anywhere else, is left in place. Every
            // import method calls it before LoadXml. The two NFe imports also store the stripped
            // text in XML_TEXTO.
            if (!string.IsNullOrEmpty(xml) && xml[0] == '\uFEFF')
            {
                // Substring(1) drops only the first character. For example, U+FEFF followed by
                // '<nfeProc>' becomes '<nfeProc>'.
                return xml.Substring(1);
            }
            return xml;
        }

    }
}
