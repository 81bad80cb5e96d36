/*
 * Copies CT-e XML documents from a staging table into a table with one column per field in SQL
 * Server. Importa_LordeVio_CTe reads each LORDEVIO_XML row with status 0 in creation order,
 * together with a configured start date, and passes each XML string to Insere_CTe. Insere_CTe
 * parses a cteProc document and pulls out its identifiers, route, parties, values and cargo data.
 * It then inserts one LORDEVIO_CTE row unless the emission date is before the start date or the
 * access key is already stored. An exception raised while parsing or inserting is written to
 * LORDEVIO_LOG and not rethrown. After the read loop ends, one UPDATE marks as processed the
 * staging rows whose ID reached LORDEVIO_CTE.
 */
using System;
using System.Linq;
using System.Data.SqlClient;
using System.Xml;

namespace Importacao_XML
{
    /// <summary>
    /// Holds only static methods and no fields. The two methods share nothing but the connection
    /// string and the tables they read and write.
    /// </summary>
    class API_CONEXAO_CTE_SQLSERVER
    {
        /// <summary>
        /// Runs one import pass. First every pending row is offered to Insere_CTe. Then the staging
        /// rows are marked in bulk by matching IDs against LORDEVIO_CTE, so the marking depends on
        /// the inserts having finished.
        /// </summary>
        public static void Importa_LordeVio_CTe(string constring)
        {
            // The DATAINICIO subquery returns the configured start date, or '01/01/1900' when no
            // config row exists. It is repeated on every row, so each row carries the same lower
            // bound.
            string query_Cte = @"select xml_texto,id,ISNULL((SELECT VALOR FROM LORDEVIO_CONFIG NOLOCK WHERE CHAVE = 'DATAINICIO'),'01/01/1900') AS DATAINICIO 
                                from lordevio_xml NOLOCK where status = 0 order by RECCREATEDON";
            SqlConnection conn = new SqlConnection(constring);
            SqlCommand command = new SqlCommand(query_Cte, conn);
            conn.Open();
            SqlDataReader reader = command.ExecuteReader();
            // Each row is handled while the reader is still open. Insere_CTe opens its own
            // connections, so the busy reader connection does not block its inserts or log writes.
            while (reader.Read())
            {
                string textoXml = reader.GetString(0);
                // GetSqlInt64 needs the ID column to be bigint. Its text form, for example "42",
                // is what Insere_CTe binds to @ID and writes into log messages.
                string ID = reader.GetSqlInt64(1).ToString();
                // The date is normalised to a fixed-width, zero-padded text form so that it can be
                // compared as a string in the insert filter. For example, the default '01/01/1900'
                // becomes "1900/01/01 00:00:00".
                string dataInicio = DateTime.Parse(reader.GetString(2)).ToString("yyyy/MM/dd HH:mm:ss");
                Insere_CTe(constring, textoXml, ID, dataInicio);
            }
            conn.Close();
            // Only staging rows whose ID now appears in LORDEVIO_CTE are marked. A row that was
            // skipped stays at status 0 and is read again on the next run. Rows are skipped for a
            // non-cteProc root, an emission date before the start date, an access key already
            // stored under another ID, or a logged exception.
            SqlConnection conn_UPDATE = new SqlConnection(constring);
            conn_UPDATE.Open();
            string upgQuery = @"UPDATE LORDEVIO_XML SET 
                                                     STATUS = 1
                                                    ,TIPO = 'CTe'
                                                   
                                                WHERE STATUS = 0 AND  ID IN (SELECT ID FROM LORDEVIO_CTE)";
            SqlCommand command_upg = new SqlCommand(upgQuery, conn_UPDATE);
            command_upg.ExecuteNonQuery();
            conn_UPDATE.Close();
        }

        // Parse e insert de um CT-e (cteProc) em LORDEVIO_CTE; usado também por API_ARQUIVEI_CTE_SQLSERVER.
        // statusImportacaoInicial: STATUS_IMPORTACAO dos registros novos (null = "Cliente não cadastrado").
        internal static void Insere_CTe(string constring, string textoXml, string ID, string dataInicio, string statusImportacaoInicial = null)
        {
                // Everything from XML parsing to the insert sits in this try. A malformed
                // document, a missing emission date or a database error therefore ends up as a log
                // row that names the staging ID.
                try {
                    XmlDocument xmlCte = new XmlDocument();
                    xmlCte.LoadXml(textoXml);
                    XmlNamespaceManager nsmgr = new XmlNamespaceManager(xmlCte.NameTable);
                    // The cte prefix must be mapped because XPath 1.0 names without a prefix match
                    // only elements that are in no namespace. Without it, every SelectSingleNode
                    // below would return null and every field would fall back to "".
                    nsmgr.AddNamespace("cte", "http://www.portalfiscal.inf.br/cte");


                    XmlElement root = xmlCte.DocumentElement;
                    // Only a document whose root element is cteProc is imported. Any other root
                    // returns without an insert and without a log entry.
                    if (root.Name == "cteProc")
                    {
                        int papel = 3;
                        using SqlConnection conn_insert = new SqlConnection(constring);
                        conn_insert.Open();
                        // Every SelectSingleNode lookup falls back to "" when the node is absent.
                        // A CT-e without chCTe is stored with an empty access key, and the NOT
                        // EXISTS check then lets only one such row in.
                        XmlNode xmlData = xmlCte.SelectSingleNode("//cte:cteProc/cte:protCTe/cte:infProt/cte:chCTe", nsmgr);
                        string chaveacesso = (xmlData != null ? xmlData.InnerText : "");

                        // toma3 and toma4 hold the toma code from whichever of the two groups is
                        // present. The toma4 value drives the branch further down, where the
                        // tomador replaces the destination party.
                        xmlData = xmlCte.SelectSingleNode("//cte:cteProc/cte:CTe/cte:infCte/cte:ide/cte:toma3/cte:toma", nsmgr);
                        string toma3 = (xmlData != null ? xmlData.InnerText : "");
                        xmlData = xmlCte.SelectSingleNode("//cte:cteProc/cte:CTe/cte:infCte/cte:ide/cte:toma4/cte:toma", nsmgr);
                        string toma4 = (xmlData != null ? xmlData.InnerText : "");
                        xmlData = xmlCte.SelectSingleNode("//cte:cteProc/cte:protCTe/cte:infProt/cte:nProt", nsmgr);
                        string protocolo = (xmlData != null ? xmlData.InnerText : "");
                        xmlData = xmlCte.SelectSingleNode("//cte:cteProc/cte:CTe/cte:infCte/cte:ide/cte:nCT", nsmgr);
                        string numero = (xmlData != null ? xmlData.InnerText : "");
                        xmlData = xmlCte.SelectSingleNode("//cte:cteProc/cte:CTe/cte:infCte/cte:ide/cte:CFOP", nsmgr);
                        string cfop = (xmlData != null ? xmlData.InnerText : "");
                        xmlData = xmlCte.SelectSingleNode("//cte:cteProc/cte:CTe/cte:infCte/cte:ide/cte:natOp", nsmgr);
                        string natop = (xmlData != null ? xmlData.InnerText : "");
                        xmlData = xmlCte.SelectSingleNode("//cte:cteProc/cte:CTe/cte:infCte/cte:ide/cte:mod", nsmgr);
                        string modelo = (xmlData != null ? xmlData.InnerText : "");
                        xmlData = xmlCte.SelectSingleNode("//cte:cteProc/cte:CTe/cte:infCte/cte:ide/cte:serie", nsmgr);
                        string serie = (xmlData != null ? xmlData.InnerText : "");
                        xmlData = xmlCte.SelectSingleNode("//cte:cteProc/cte:CTe/cte:infCte/cte:ide/cte:dhEmi", nsmgr);
                        string dataEmissaoXML = (xmlData != null ? xmlData.InnerText : "");
                        xmlData = xmlCte.SelectSingleNode("//cte:cteProc/cte:CTe/cte:infCte/cte:ide/cte:dhEmif", nsmgr);
                        string dataEmissaoXML_secundaria = (xmlData != null ? xmlData.InnerText : "");
                        // dhEmi takes priority, and dhEmif is used only when dhEmi is absent or
                        // empty. If both are empty, DateTime.Parse("") throws and the document is
                        // logged instead of inserted.
                        if (dataEmissaoXML != "")
                        {
                            dataEmissaoXML_secundaria = dataEmissaoXML;
                        }
                        // A dhEmi that carries a UTC offset is turned into the machine's local
                        // time by DateTime.Parse before it is formatted into the same "yyyy/MM/dd
                        // HH:mm:ss" text as dataInicio.
                        dataEmissaoXML_secundaria = DateTime.Parse(dataEmissaoXML_secundaria).ToString("yyyy/MM/dd HH:mm:ss");

                        xmlData = xmlCte.SelectSingleNode("//cte:cteProc/cte:CTe/cte:infCte/cte:ide/cte:tpAmb", nsmgr);
                        string tipoAmbiente = (xmlData != null ? xmlData.InnerText : "");
                        xmlData = xmlCte.SelectSingleNode("//cte:cteProc/cte:CTe/cte:infCte/cte:ide/cte:xMunEnv", nsmgr);
                        string munEnvio = (xmlData != null ? xmlData.InnerText : "");
                        xmlData = xmlCte.SelectSingleNode("//cte:cteProc/cte:CTe/cte:infCte/cte:ide/cte:UFEnv", nsmgr);
                        string ufEnvio = (xmlData != null ? xmlData.InnerText : "");
                        xmlData = xmlCte.SelectSingleNode("//cte:cteProc/cte:CTe/cte:infCte/cte:ide/cte:xMunIni", nsmgr);
                        string munOrigem = (xmlData != null ? xmlData.InnerText : "");
                        xmlData = xmlCte.SelectSingleNode("//cte:cteProc/cte:CTe/cte:infCte/cte:ide/cte:UFIni", nsmgr);
                        string ufOrigem = (xmlData != null ? xmlData.InnerText : "");
                        xmlData = xmlCte.SelectSingleNode("//cte:cteProc/cte:CTe/cte:infCte/cte:ide/cte:xMunFim", nsmgr);
                        string munDestino = (xmlData != null ? xmlData.InnerText : "");
                        xmlData = xmlCte.SelectSingleNode("//cte:cteProc/cte:CTe/cte:infCte/cte:ide/cte:UFFim", nsmgr);
                        string ufDestino = (xmlData != null ? xmlData.InnerText : "");
                        xmlData = xmlCte.SelectSingleNode("//cte:cteProc/cte:CTe/cte:infCte/cte:compl/cte:xObs", nsmgr);
                        string observacao = (xmlData != null ? xmlData.InnerText : "");

                        xmlData = xmlCte.SelectSingleNode("//cte:cteProc/cte:CTe/cte:infCte/cte:emit/cte:CNPJ", nsmgr);
                        string cnpj_transp = (xmlData != null ? xmlData.InnerText : "");
                        xmlData = xmlCte.SelectSingleNode("//cte:cteProc/cte:CTe/cte:infCte/cte:emit/cte:xNome", nsmgr);
                        string nome_transp = (xmlData != null ? xmlData.InnerText : "");
                        //dest
                        XmlNodeList xListDest = xmlCte.GetElementsByTagName("dest");
                        string cnpj_dest = "";
                        string nome_dest = "";
                        if (xListDest.Count > 0)
                        {
                            XmlNode cnpj = xListDest[0]["CNPJ"];
                            XmlNode cpf = xListDest[0]["CPF"];
                            if (cnpj != null)
                            {
                                cnpj_dest = cnpj.InnerText;
                            }
                            else
                            {
                                cnpj_dest = cpf.InnerText;
                            }
                            XmlNode nome = xListDest[0]["xNome"];
                            nome_dest = nome.InnerText;
                        }
                        //remet
                        XmlNodeList xList_remet = xmlCte.GetElementsByTagName("rem");
                        string cnpj_remet = "";
                        string nome_remet = "";
                        if (xList_remet.Count > 0)
                        {
                            XmlNode cnpj = xList_remet[0]["CNPJ"];
                            XmlNode cpf = xList_remet[0]["CPF"];
                            if (cnpj != null)
                            {
                                cnpj_remet = cnpj.InnerText;
                            }
                            else
                            {
                                cnpj_remet = cpf.InnerText;
                            }
                            XmlNode nome = xList_remet[0]["xNome"];
                            nome_remet = nome.InnerText;
                        }
                        //exped
                        XmlNodeList xList_exped = xmlCte.GetElementsByTagName("exped");
                        string cnpj_exped = "";
                        string nome_exped = "";
                        if (xList_exped.Count > 0)
                        {
                            XmlNode cnpj = xList_exped[0]["CNPJ"];
                            XmlNode cpf = xList_exped[0]["CPF"];
                            if (cnpj != null)
                            {
                                cnpj_exped = cnpj.InnerText;
                            }
                            else
                            {
                                cnpj_exped = cpf.InnerText;
                            }
                            XmlNode nome = xList_exped[0]["xNome"];
                            nome_exped = nome.InnerText;
                        }
                        //receb
                        XmlNodeList xList_receb = xmlCte.GetElementsByTagName("receb");
                        string cnpj_receb = "";
                        string nome_receb = "";
                        if (xList_receb.Count > 0)
                        {
                            XmlNode cnpj = xList_receb[0]["CNPJ"];
                            XmlNode cpf = xList_receb[0]["CPF"];
                            if (cnpj != null)
                            {
                                cnpj_receb = cnpj.InnerText;
                            }
                            else
                            {
                                cnpj_receb = cpf.InnerText;
                            }
                            XmlNode nome = xList_receb[0]["xNome"];
                            nome_receb = nome.InnerText;
                        }
                        // Monetary values are kept as the XML text and bound as strings. Any
                        // conversion to the column types happens in SQL Server during the insert.
                        xmlData = xmlCte.SelectSingleNode("//cte:cteProc/cte:CTe/cte:infCte/cte:vPrest/cte:vTPrest", nsmgr);
                        string vt_prest = (xmlData != null ? xmlData.InnerText : "");
                        xmlData = xmlCte.SelectSingleNode("//cte:cteProc/cte:CTe/cte:infCte/cte:vPrest/cte:vRec", nsmgr);
                        string vlrec = (xmlData != null ? xmlData.InnerText : "");
                        // These lookups search the whole document and keep only the first match.
                        // The tax total and the cargo fields default to "0" when absent, while
                        // RNTRC defaults to "". When a tag such as qCarga occurs several times,
                        // later occurrences are ignored.
                        XmlNodeList xListTotTrib = xmlCte.GetElementsByTagName("vTotTrib");
                        string vTotTributos = (xListTotTrib.Count > 0 ? xListTotTrib[0].InnerText : "0");
                        XmlNodeList xListValorCarga = xmlCte.GetElementsByTagName("vCarga");
                        string valorCarga = (xListValorCarga.Count > 0 ? xListValorCarga[0].InnerText : "0");
                        XmlNodeList xListProdPred = xmlCte.GetElementsByTagName("proPred");
                        string produtoPredominante = (xListProdPred.Count > 0 ? xListProdPred[0].InnerText : "0");
                        XmlNodeList xListUniCarga = xmlCte.GetElementsByTagName("cUnid");
                        string unidadeMedida = (xListUniCarga.Count > 0 ? xListUniCarga[0].InnerText : "0");
                        XmlNodeList xListTpMed = xmlCte.GetElementsByTagName("tpMed");
                        string tipoMedida = (xListTpMed.Count > 0 ? xListTpMed[0].InnerText : "0");
                        XmlNodeList xListQtCarga = xmlCte.GetElementsByTagName("qCarga");
                        string qCarga = (xListQtCarga.Count > 0 ? xListQtCarga[0].InnerText : "0");
                        XmlNodeList xListRNTRC = xmlCte.GetElementsByTagName("RNTRC");
                        string RNTRC = (xListRNTRC.Count > 0 ? xListRNTRC[0].InnerText : "");
                        XmlNodeList xListTomador3 = xmlCte.GetElementsByTagName("toma3");
                        string toma3_toma = (xListTomador3.Count > 0 ? xListTomador3[0].InnerText : "");
                        string statusImportacao = "Cliente não cadastrado";
                        // A caller may pass an initial status, and null keeps the default text.
                        // Every row this method inserts gets the same value.
                        if (statusImportacaoInicial != null) { statusImportacao = statusImportacaoInicial; }

                        string usuario = "importador";
                        // The same timestamp fills DATACRIACAO and RECCREATEDON. RECMODIFIEDON
                        // uses datahora, taken separately below.
                        string data = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");

                        //TRATANDO TOMADOR 4

                        //SE O PAPEL FOR IGUAL A TOMADOR 4 ENTÃO ATUALIZA O DESTINATÁRIO COM AS INFORMAÇÕES DO TOMADOR DO XML
                        //PARA PODER DAR O INSERT NA TABELA DE SQL
                        string datahora = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");

                        // When the tomador code is "4", the destination columns are overwritten
                        // with the toma4 CNPJ and xNome, and TOMA3 is stored as "4" too. Only CNPJ
                        // is read here, so a toma4 party identified by CPF leaves CNPJ_DEST as "".
                        if (toma4 == "4")
                        {
                            XmlNode xmlToma4CNPJ = xmlCte.SelectSingleNode("//cte:cteProc/cte:CTe/cte:infCte/cte:ide/cte:toma4/cte:CNPJ", nsmgr);
                            cnpj_dest = (xmlToma4CNPJ != null ? xmlToma4CNPJ.InnerText : "");
                            XmlNode xmlToma4xNome = xmlCte.SelectSingleNode("//cte:cteProc/cte:CTe/cte:infCte/cte:ide/cte:toma4/cte:xNome", nsmgr);
                            nome_dest = (xmlToma4xNome != null ? xmlToma4xNome.InnerText : "");
                            toma3 = toma4;
                        }

                        // INSERT ... SELECT with a WHERE clause inserts either one row or nothing.
                        // A row is added only when the emission date is not earlier than the
                        // configured start and the access key is not already present. For example,
                        // "2023/05/10 08:00:00" >= "1900/01/01 00:00:00" passes and the row is
                        // inserted unless CHAVEACESSO already exists.
                        string insertQuery = @"INSERT INTO [dbo].[LORDEVIO_CTE]
                                       ([CHAVEACESSO]
                                       ,[PROTOCOLO]
                                       ,[NCT]
                                       ,[CFOP]
                                       ,[NATOP]
                                       ,[MODELO]
                                       ,[SERIE]
                                       ,[DATAEMISSAO]
                                       ,[DATACRIACAO]
                                       ,[TIPO_AMBIENTE]
                                       ,[MUNIC_ENV]
                                       ,[UF_ENV]
                                       ,[MUNIC_INI]
                                       ,[UF_INI]
                                       ,[MUNIC_FIM]
                                       ,[UF_FIM]
                                       ,[OBS]
                                       ,[CNPJ_TRANSP]
                                       ,[NOME_TRANSP]
                                       ,[CNPJ_REMET]
                                       ,[NOME_REMET]
                                       ,[CNPJ_DEST]
                                       ,[NOME_DEST]
                                       ,[CNPJ_EXPED]
                                       ,[NOME_EXPED]
                                       ,[CNPJ_RECEB]
                                       ,[NOME_RECEB]
                                       ,[VTPREST]
                                       ,[VLRECEB]
                                       ,[VTTRIB]
                                       ,[VTCARGA]
                                       ,[PRODUTO]
                                       ,[UNIDADE]
                                       ,[TPMED]
                                       ,[QTD_CARGA]
                                       ,[RNTRC]
                                       ,[TOMA3]
                                       ,[TOMA4]
                                       ,[STATUS_IMPORTACAO]
                                       ,[XML_TEXTO]
                                       ,[ID]
                                       ,[RECCREATEDBY]
                                       ,[RECCREATEDON]
                                       ,[RECMODIFIEDBY]
                                       ,[RECMODIFIEDON]
                                       )
                                     SELECT
                                        @CHAVEACESSO
                                       ,@PROTOCOLO
                                       ,@NCT
                                       ,@CFOP
                                       ,@NATOP
                                       ,@MODELO
                                       ,@SERIE
                                       ,@DATAEMISSAO
                                       ,@DATACRIACAO
                                       ,@TIPO_AMBIENTE
                                       ,@MUNIC_ENV
                                       ,@UF_ENV
                                       ,@MUNIC_INI
                                       ,@UF_INI
                                       ,@MUNIC_FIM
                                       ,@UF_FIM
                                       ,@OBS
                                       ,@CNPJ_TRANSP
                                       ,@NOME_TRANSP
                                       ,@CNPJ_REMET
                                       ,@NOME_REMET
                                       ,@CNPJ_DEST
                                       ,@NOME_DEST
                                       ,@CNPJ_EXPED
                                       ,@NOME_EXPED
                                       ,@CNPJ_RECEB
                                       ,@NOME_RECEB
                                       ,@VTPREST
                                       ,@VLRECEB
                                       ,@VTTRIB
                                       ,@VTCARGA
                                       ,@PRODUTO
                                       ,@UNIDADE
                                       ,@TPMED
                                       ,@QTD_CARGA
                                       ,@RNTRC
                                       ,@TOMA3
                                       ,@TOMA4
                                       ,@STATUS_IMPORTACAO
                                       ,@XML_TEXTO
                                       ,@ID
                                       ,@RECCREATEDBY
                                       ,@RECCREATEDON
                                       ,@RECMODIFIEDBY
                                       ,@RECMODIFIEDON
                                         WHERE @DATAEMISSAO >= @DATAEMISSAOCTE AND NOT EXISTS (SELECT 1 FROM LORDEVIO_CTE WHERE CHAVEACESSO = @CHAVEACESSO)";



                        // Every value is bound as a string, and AddWithValue infers an nvarchar
                        // parameter. The comparison between @DATAEMISSAO and @DATAEMISSAOCTE is
                        // therefore a text comparison. It matches date order only because both
                        // sides use the same zero-padded year-first format.
                        SqlCommand command_insert = new SqlCommand(insertQuery, conn_insert);
                        command_insert.Parameters.AddWithValue("@CHAVEACESSO", chaveacesso);
                        command_insert.Parameters.AddWithValue("@PROTOCOLO", protocolo);
                        command_insert.Parameters.AddWithValue("@NCT", numero);
                        command_insert.Parameters.AddWithValue("@CFOP", cfop);
                        command_insert.Parameters.AddWithValue("@NATOP", natop);
                        command_insert.Parameters.AddWithValue("@MODELO", modelo);
                        command_insert.Parameters.AddWithValue("@SERIE", serie);
                        command_insert.Parameters.AddWithValue("@DATAEMISSAO", dataEmissaoXML_secundaria);
                        command_insert.Parameters.AddWithValue("@DATACRIACAO", data);
                        command_insert.Parameters.AddWithValue("@TIPO_AMBIENTE", tipoAmbiente);
                        command_insert.Parameters.AddWithValue("@MUNIC_ENV", munEnvio);
                        command_insert.Parameters.AddWithValue("@UF_ENV", ufEnvio);
                        command_insert.Parameters.AddWithValue("@MUNIC_INI", munOrigem);
                        command_insert.Parameters.AddWithValue("@UF_INI", ufOrigem);
                        command_insert.Parameters.AddWithValue("@MUNIC_FIM", munDestino);
                        command_insert.Parameters.AddWithValue("@UF_FIM", ufDestino);
                        command_insert.Parameters.AddWithValue("@OBS", observacao);
                        command_insert.Parameters.AddWithValue("@CNPJ_TRANSP", cnpj_transp);
                        command_insert.Parameters.AddWithValue("@NOME_TRANSP", nome_transp);
                        command_insert.Parameters.AddWithValue("@CNPJ_REMET", cnpj_remet);
                        command_insert.Parameters.AddWithValue("@NOME_REMET", nome_remet);
                        command_insert.Parameters.AddWithValue("@CNPJ_DEST", cnpj_dest);
                        command_insert.Parameters.AddWithValue("@NOME_DEST", nome_dest);
                        command_insert.Parameters.AddWithValue("@CNPJ_EXPED", cnpj_exped);
                        command_insert.Parameters.AddWithValue("@NOME_EXPED", nome_exped);
                        command_insert.Parameters.AddWithValue("@CNPJ_RECEB", cnpj_receb);
                        command_insert.Parameters.AddWithValue("@NOME_RECEB", nome_receb);
                        command_insert.Parameters.AddWithValue("@VTPREST", vt_prest);
                        command_insert.Parameters.AddWithValue("@VLRECEB", vlrec);
                        command_insert.Parameters.AddWithValue("@VTTRIB", vTotTributos);
                        command_insert.Parameters.AddWithValue("@VTCARGA", valorCarga);
                        command_insert.Parameters.AddWithValue("@PRODUTO", produtoPredominante);
                        command_insert.Parameters.AddWithValue("@UNIDADE", unidadeMedida);
                        command_insert.Parameters.AddWithValue("@TPMED", tipoMedida);
                        command_insert.Parameters.AddWithValue("@QTD_CARGA", qCarga);
                        command_insert.Parameters.AddWithValue("@RNTRC", RNTRC);
                        command_insert.Parameters.AddWithValue("@TOMA3", toma3);
                        command_insert.Parameters.AddWithValue("@TOMA4", toma4);
                        command_insert.Parameters.AddWithValue("@STATUS_IMPORTACAO", statusImportacao);
                        command_insert.Parameters.AddWithValue("@XML_TEXTO", textoXml);
                        command_insert.Parameters.AddWithValue("@ID", ID);
                        // @DATAEMISSAOCTE appears only in the WHERE filter and is not stored in
                        // any column.
                        command_insert.Parameters.AddWithValue("@DATAEMISSAOCTE", dataInicio);
                        command_insert.Parameters.AddWithValue("@RECCREATEDBY", usuario);
                        command_insert.Parameters.AddWithValue("@RECCREATEDON", data);
                        command_insert.Parameters.AddWithValue("@RECMODIFIEDBY", usuario);
                        command_insert.Parameters.AddWithValue("@RECMODIFIEDON", datahora);
                        // When the filter excludes the row, the command affects zero rows and
                        // raises no error. The caller's later UPDATE relies on the missing
                        // LORDEVIO_CTE row to leave the staging row unmarked.
                        command_insert.ExecuteNonQuery();
                        conn_insert.Close();
                    }
                }
                catch (Exception e) {
                    using SqlConnection conn_log = new SqlConnection(constring);
                    conn_log.Open();
                    // The log ID is computed as one more than the current maximum, or 1 when
                    // LORDEVIO_LOG is empty.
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
                    // The message joins the staging ID and the exception text, for example
                    // "...LORDEVIO_CTE ID=42-" followed by e.Message.
                    cmdlog.Parameters.AddWithValue("@MENSAGEM", "Erro ao incluir registro CTe em LORDEVIO_CTE ID=" + ID + "-" + e.Message);
                    cmdlog.Parameters.AddWithValue("@RECCREATEDBY", "importador");
                    cmdlog.Parameters.AddWithValue("@RECCREATEDON", DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"));
                    cmdlog.Parameters.AddWithValue("@RECMODIFIEDBY", "importador");
                    cmdlog.Parameters.AddWithValue("@RECMODIFIEDON", DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"));
                    // An exception thrown while writing the log is not caught here. It leaves
                    // Insere_CTe, and when called from Importa_LordeVio_CTe it ends the read loop
                    // before the status UPDATE runs.
                    cmdlog.ExecuteNonQuery();
                }
        }
    }
}
