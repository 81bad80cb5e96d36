/*
 * Imports NFS-e documents into SQL Server. The source is a queue table that holds them as raw
 * text, and the target is a flat NFS-e table; failures go to a log table. Importa_LordeVio_NFSe
 * reads the pending rows together with three config values. It parses each text into an
 * XmlDocument and hands it to Insere_NFSe, which pulls fields out by XPath and by element name,
 * builds a second XML document by string concatenation, and inserts at most one row per note.
 * After the loop, one UPDATE marks as processed the queue rows whose ID now appears in the target
 * table. Inserts and log writes each open their own connection, because the reading connection
 * stays busy with its open reader.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Data.SqlClient;
using System.Data;
using System.Xml;
using Oracle.ManagedDataAccess.Client;

namespace Importacao_XML
{
    /// <summary>
    /// Has no fields, and both methods are static. The only thing the two methods share is the
    /// connection string passed to each call, so no state carries from one note to the next except
    /// what has already been written to the database.
    /// </summary>
    class API_CONEXAO_NFSE_SQLSERVER
    {
        /// <summary>
        /// Runs one import pass over the queue. The query returns each pending row: type NFSe,
        /// status 0, and text that starts with the literal '&lt;Nfse ' including the space, so a
        /// leading XML declaration or leading whitespace keeps a row out. Rows come oldest first by
        /// creation time. Each row is parsed and passed to Insere_NFSe, and a failure is logged
        /// before the loop moves on to the next row. Only after the last row does a single UPDATE
        /// flag the rows that reached the target table.
        /// </summary>
        public static void Importa_LordeVio_NFSe(string constring)
        {
            // The three ISNULL subqueries repeat the same config values on every row and supply
            // defaults when a key is absent. The start date defaults to '01/01/1900', which lets
            // every emission date through. The series defaults to the text 'null', which
            // Insere_NFSe reads as "no override". The note-number width defaults to 20. Each
            // subquery is used as a scalar, so a config key stored twice makes SQL Server reject
            // the whole query because the subquery returns more than one value.
            string querydados = @"
                            select xml_texto,id,
                                ISNULL((SELECT VALOR FROM LORDEVIO_CONFIG NOLOCK WHERE CHAVE = 'DATAINICIO'),'01/01/1900') AS DATAINICIO
                               ,ISNULL((SELECT VALOR FROM LORDEVIO_CONFIG NOLOCK WHERE CHAVE = 'SERIERPS'), 'null') AS SERIERPS
                               ,ISNULL((SELECT CONVERT(INT,VALOR) AS VALOR FROM LORDEVIO_CONFIG NOLOCK WHERE CHAVE = 'NUMERO_NFSE'), 20) AS NUMERO_NFSE
                             from lordevio_xml NOLOCK where tipo = 'NFSe' and status = 0 AND xml_texto like '<Nfse %' order by RECCREATEDON
                            ";
            // This connection stays open for the whole loop, holding the reader. Without MARS,
            // ADO.NET allows no other command on a connection while a reader is open on it. That
            // is why the insert, the log writes and the final update each create a connection of
            // their own from the same string.
            SqlConnection condados = new SqlConnection(constring);
            SqlCommand comandodados = new SqlCommand(querydados, condados);
            condados.Open();
            SqlDataReader dados = comandodados.ExecuteReader();
            // Columns are read by position from 0 to 4, so the SELECT list above must keep the
            // order: text, id, start date, series, width. Rows stream one at a time as Read
            // advances, and nothing is buffered.
            while (dados.Read())
            {
                // The LIKE filter in the query cannot match a NULL text, so every row that reaches
                // this line has a value, and GetString does not meet a database NULL here.
                string Xml_NFSe = dados.GetString(0);
                // GetSqlInt64 needs the id column to be a bigint. The number is turned into text
                // once and then serves as the ID parameter of the insert, as the key the final
                // UPDATE matches on, and as part of the log message.
                string Id = dados.GetSqlInt64(1).ToString();
                // The config date is parsed with the current culture and rewritten year first,
                // with every part zero-padded. Insere_NFSe gives the emission date the same shape.
                // The INSERT's WHERE compares the two as text, and because year, month, day, hour,
                // minute and second sit in that order at fixed widths, text order is the same as
                // time order.
                string DataInicio = DateTime.Parse(dados.GetString(2)).ToString("yyyy/MM/dd HH:mm:ss");
                // Kept as text. The value 'null' is a sentinel meaning "keep the document's own
                // series", not a database NULL. Any other text, even an empty string, overrides
                // the series of every note in this pass.
                string SerieRPS = dados.GetString(3);
                // Width used to left-pad note numbers with zeros, both for the NUMERONFE column
                // and for the padded number inside the access key. It is 20 when the config key is
                // missing.
                int TamanhoNumeroNFSe = dados.GetInt32(4);
                // The try wraps the parse as well as the call. Malformed text throws from LoadXml
                // and is logged by the catch below. Insere_NFSe catches its own errors, so besides
                // parse failures this handler only sees an exception thrown while Insere_NFSe was
                // writing its own log entry.
                try
                {
                    XmlDocument Xml = new XmlDocument();
                    // LoadXml takes the whole text in memory and throws XmlException unless it is
                    // well-formed. The resulting document is only read by Insere_NFSe and is not
                    // kept after this iteration.
                    Xml.LoadXml(Xml_NFSe);
                    Insere_NFSe(constring, Xml, Id, DataInicio, SerieRPS, TamanhoNumeroNFSe);
                }
                catch (Exception e)
                {
                    using SqlConnection conn_log = new SqlConnection(constring);
                    // A separate connection is required because the reading connection is still
                    // busy. The using declaration disposes it when the catch block ends, after the
                    // log row has been written.
                    conn_log.Open();
                    // The new log ID is MAX(ID)+1, worked out inside the INSERT itself: an empty
                    // log table gets ID 1, and a table whose highest ID is 41 gets 42. The audit
                    // columns are filled with the same local time, sent as text.
                    string log = @"INSERT INTO LORDEVIO_LOG (ID,DATAHORA,MENSAGEM,RECCREATEDBY,RECCREATEDON,RECMODIFIEDBY,RECMODIFIEDON)
                                                SELECT (SELECT 1+ ISNULL((SELECT MAX(ID) FROM LORDEVIO_LOG),0))
                                                      ,@DATAHORA
                                                      ,@MENSAGEM
                                                      ,@RECCREATEDBY
                                                      ,@RECCREATEDON
                                                      ,@RECMODIFIEDBY
                                                      ,@RECMODIFIEDON";
                    SqlCommand cmdlog = new SqlCommand(log, conn_log);
                    // Each timestamp is built separately with DateTime.Now, so the four values can
                    // differ by the time the calls take. AddWithValue sends them as nvarchar text
                    // in the pattern yyyy/MM/dd HH:mm:ss, not as DateTime values.
                    cmdlog.Parameters.AddWithValue("@DATAHORA", DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"));
                    // The message joins the fixed prefix, the queue ID and the exception text with
                    // a hyphen. This is the only record that a row failed: the queue row itself is
                    // not changed, so it stays at status 0 and comes up again on the next pass.
                    cmdlog.Parameters.AddWithValue("@MENSAGEM", "Erro ao incluir registro NFSe em LORDEVIO_NFSE ID=" + Id + "-" + e.Message);
                    cmdlog.Parameters.AddWithValue("@RECCREATEDBY", "importador");
                    cmdlog.Parameters.AddWithValue("@RECCREATEDON", DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"));
                    cmdlog.Parameters.AddWithValue("@RECMODIFIEDBY", "importador");
                    cmdlog.Parameters.AddWithValue("@RECMODIFIEDON", DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"));
                    // If this log insert throws, the exception escapes the catch, ends the loop
                    // and leaves the method. The status UPDATE below then does not run in that
                    // pass.
                    cmdlog.ExecuteNonQuery();
                }
            }
            // The status update runs only once the reader loop has finished. It uses yet another
            // connection because the reading connection is still open.
            SqlConnection con2 = new SqlConnection(constring);
            con2.Open();
            // Marks as done every pending row whose ID exists in the target table, whether that
            // row was inserted in this pass or in an earlier one. A pending row whose insert added
            // nothing (it threw, its emission date fell before the start date, or its access key
            // already existed) keeps status 0 and is read again next pass.
            string query = @"UPDATE LORDEVIO_XML SET 
                                                     STATUS = 1
                                                    ,TIPO = 'NFSe'
                                                   
                                                WHERE STATUS = 0 AND  ID IN (SELECT ID FROM LORDEVIO_NFSE)";
            SqlCommand cmd = new SqlCommand(query, con2);
            cmd.ExecuteNonQuery();
            con2.Close();
            // The reading connection is closed only here, after the update. Its reader was never
            // closed explicitly; closing the connection ends it.
            condados.Close();
        }

        // Parse e insert de uma NFS-e (raiz Nfse, sem namespace) em LORDEVIO_NFSE; usado também por API_ARQUIVEI_NFSE_SQLSERVER.
        internal static void Insere_NFSe(string constring, XmlDocument Xml, string Id, string DataInicio, string SerieRPS, int TamanhoNumeroNFSe)
        {
                // Every step below sits inside this one try. The first missing required node,
                // unparsable number or date, or SQL error abandons the note. The catch then writes
                // one log row and does not rethrow, so control returns normally and the caller's
                // loop carries on with the next row.
                try
                {
                    XmlElement Nfse = Xml.DocumentElement;
                    // A root element with any other name makes the method return without an insert
                    // and without a log entry. Since no row with this ID reaches the target table,
                    // the queue row stays pending and is looked at again on every pass.
                    if (Nfse.Name == "Nfse")
                    {
                        // This connection serves only the final INSERT. It is opened before all
                        // the extraction work and is disposed by the using block, either after the
                        // insert or when an exception leaves the block.
                        using (SqlConnection conn = new SqlConnection(constring))
                        {
                            conn.Open();
                            string InscEstadual = "";
                            // GetElementsByTagName searches the whole tree by element name. This
                            // therefore takes the first InscricaoMunicipal in document order,
                            // whichever party it sits under. When there is none the value is an
                            // empty string, and that empty string is what reaches the IM_EMISSOR
                            // column.
                            var InscricaoMunicipal = Xml.GetElementsByTagName("InscricaoMunicipal");
                            string Inscmuni = InscricaoMunicipal.Count > 0 ? InscricaoMunicipal[0].InnerText: "";
                            string AliquotaServicos = "";
                            // Uf and CodigoMunicipio are read the same whole-tree way but with no
                            // count check. When either name is absent, the XmlNodeList indexer
                            // returns null and .InnerText throws NullReferenceException, which the
                            // outer catch logs as a failed note.
                            string UF = Xml.GetElementsByTagName("Uf")[0].InnerText;
                            string CodigoMunicipio = Xml.GetElementsByTagName("CodigoMunicipio")[0].InnerText;
                            // Localiza o nó Tomador e seleciona o CNPJ
                            XmlNode cnpjNode = Xml.SelectSingleNode("//Tomador/IdentificacaoTomador/CpfCnpj/Cnpj");
                            // The customer CNPJ falls back to the intermediary's CNPJ. A Cpf under
                            // either CpfCnpj is not read here. When neither Cnpj node exists,
                            // CNPJTomador stays null and is later bound as DBNull. The unprefixed
                            // names in all the XPath queries match only elements that have no
                            // namespace.
                            XmlNode cnpj2Node = Xml.SelectSingleNode("//Intermediario/IdentificacaoIntermediario/CpfCnpj/Cnpj");
                            // Verifica se o nó foi encontrado
                            string cnpj = cnpjNode != null ? cnpjNode.InnerText : null;
                            if (cnpj == null)
                            {
                                cnpj = cnpj2Node != null ? cnpj2Node.InnerText : null;
                            }
                            string CNPJTomador = cnpj;
                            // The destination name follows the same fallback, from customer to
                            // intermediary. The paths here are anchored at InfNfse, while the CNPJ
                            // queries above accept Tomador and Intermediario at any depth.
                            XmlNode RSTomadorNode = Xml.SelectSingleNode("//InfNfse/DeclaracaoPrestacaoServico/InfDeclaracaoPrestacaoServico/Tomador/RazaoSocial");
                            XmlNode RSIntermediarioNode = Xml.SelectSingleNode("//InfNfse/DeclaracaoPrestacaoServico/InfDeclaracaoPrestacaoServico/Intermediario/RazaoSocial");
                            // Verifica se o nó foi encontrado
                            string rs = RSTomadorNode != null ? RSTomadorNode.InnerText : null;
                            if (rs == null)
                            {
                                rs = RSIntermediarioNode != null ? RSIntermediarioNode.InnerText : null;
                            }
                            string RazaoSocialTomador = rs;
                            // Missing or empty text becomes 'Não Informado', so the
                            // NOME_DESTINATARIO column never receives null or an empty string,
                            // even when both parties are absent.
                            if (string.IsNullOrEmpty(RazaoSocialTomador))
                            {
                                RazaoSocialTomador = "Não Informado";
                            }
                            // Every row inserted by this method starts with this status text.
                            // Nothing here changes it later.
                            string STATUS_IMPORTACAO = "Não Processado";
                            // Localiza o nó Numero
                            var Numero = Xml.GetElementsByTagName("Numero");
                            // Takes the first element named Numero anywhere in the document; which
                            // parent it sits under is not checked. PadLeft widens it to the
                            // configured width with leading zeros: '4521' at width 20 becomes
                            // sixteen zeros followed by 4521. Text already as long as the width is
                            // left unchanged. A document with no Numero at all throws here.
                            string NUMERONFE = Numero[0].InnerText;
                            NUMERONFE = NUMERONFE.PadLeft(TamanhoNumeroNFSe,'0');
                            // Localiza o nó DataEmissao
                            var DataEmissao = Xml.GetElementsByTagName("DataEmissao");
                            string DATAEMISSAO = DataEmissao[0].InnerText;
                            // The first DataEmissao in document order is parsed with the current
                            // culture and reformatted to the year-first pattern. The INSERT's
                            // WHERE compares that text with the start date. Text that does not
                            // parse throws FormatException, and the note is logged instead of
                            // inserted.
                            DateTime dt = DateTime.Parse(DATAEMISSAO);
                            DATAEMISSAO = dt.ToString("yyyy/MM/dd HH:mm:ss");
                            // The local time of this run, not a value from the document. It fills
                            // DATACRIACAO in the same pattern as the other timestamps.
                            string DATACRIACAO = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
                            string NumeroRPS = "";
                            // Localiza o nó Numero
                            XmlNode RPSNode = Xml.SelectSingleNode("//InfNfse/DeclaracaoPrestacaoServico/InfDeclaracaoPrestacaoServico/Rps/IdentificacaoRps/Numero");
                            // The RPS number prefers Rps/IdentificacaoRps/Numero and falls back to
                            // the note's own InfNfse/Numero. If both are absent, NR is null and
                            // the Trim below throws NullReferenceException, so such a note is
                            // logged rather than inserted.
                            XmlNode NRPSNode = Xml.SelectSingleNode("//InfNfse/Numero");
                            // Verifica se o nó foi encontrado
                            string NR = RPSNode != null ? RPSNode.InnerText : null;
                            if (NR == null)
                            {
                                NR = NRPSNode != null ? NRPSNode.InnerText : null;
                            }
                            NumeroRPS = NR;
                            NumeroRPS = NumeroRPS.Trim();
                            string SerieRPS2 = "";
                            // Localiza o nó Serie
                            XmlNode SerieNode = Xml.SelectSingleNode("//InfNfse/DeclaracaoPrestacaoServico/InfDeclaracaoPrestacaoServico/Rps/IdentificacaoRps/Serie");
                            // A missing series becomes '0', and any series read from the document
                            // is trimmed before the config override is applied.
                            string serie = SerieNode != null ? SerieNode.InnerText : null;
                            if (serie == null)
                            {
                                serie = "0";
                            }
                            SerieRPS2 = serie;
                            SerieRPS2 = SerieRPS2.Trim();
                            // The config series replaces the document's series whenever the config
                            // text is anything other than 'null'. For example, a config value 'A1'
                            // turns a document series of '3' into 'A1' for every note in the pass.
                            // This value feeds the SERIERPS column and all three copies in the
                            // composed XML.
                            if (SerieRPS != "null")
                            {
                                SerieRPS2 = SerieRPS;
                            }
                            string tpRPS = "";
                            // Localiza o nó Tipo
                            XmlNode TipoNode = Xml.SelectSingleNode("//InfNfse/DeclaracaoPrestacaoServico/InfDeclaracaoPrestacaoServico/Rps/IdentificacaoRps/Tipo");
                            // A missing RPS type becomes empty text. The same value appears twice
                            // in the composed XML, in the RPS block and in the return block.
                            string tipo = TipoNode != null ? TipoNode.InnerText : null;
                            if (tipo == null)
                            {
                                tipo = "";
                            }
                            tpRPS = tipo;
                            string dtEmisNFSe = "";
                            // Localiza o nó DataEmissao
                            XmlNode DataEmissaoNode = Xml.SelectSingleNode("//InfNfse/DataEmissao");
                            // Unlike DATAEMISSAO, this copy keeps the document's own date text
                            // exactly as written and is used only in the composed XML. It is empty
                            // when InfNfse/DataEmissao is absent.
                            string dataEmissao = DataEmissaoNode != null ? DataEmissaoNode.InnerText : null;
                            if (dataEmissao == null) {
                                dataEmissao = "";
                            }
                            dtEmisNFSe = dataEmissao;
                            string regEspTributNFSe = "";
                            // Localiza o nó regEspTribut
                            XmlNode RETNode = Xml.SelectSingleNode("//InfNfse/DeclaracaoPrestacaoServico/RegimeEspecialTributacao");
                            string ret = RETNode != null ? RETNode.InnerText : null;
                            if (ret == null)
                            {
                                ret = "";
                            }
                            regEspTributNFSe = ret;
                            string simplesNac = "";
                            // Localiza o nó Optante
                            XmlNode OSNNode = Xml.SelectSingleNode("//InfNfse/DeclaracaoPrestacaoServico/OptanteSimplesNacional");
                            string osn = OSNNode != null ? OSNNode.InnerText : null;
                            if (osn == null)
                            {
                                osn = "0";
                            }
                            simplesNac = osn;
                            string incentCult = "";
                            // Localiza o nó Incentivo
                            XmlNode INCNode = Xml.SelectSingleNode("//InfNfse/DeclaracaoPrestacaoServico/IncentivoFiscal");
                            string inc = INCNode != null ? INCNode.InnerText : null;
                            if (inc == null)
                            {
                                inc = "";
                            }
                            incentCult = inc;
                            string statusRPS = "";
                            // Localiza o nó Status
                            XmlNode STNode = Xml.SelectSingleNode("//InfNfse/DeclaracaoPrestacaoServico/InfDeclaracaoPrestacaoServico/Rps/Status");
                            // The RPS status is read from Rps/Status and is empty when absent. It
                            // appears only in the RPS block of the composed XML.
                            string stRPS = STNode != null ? STNode.InnerText : null;
                            if (stRPS == null)
                            {
                                stRPS = "";
                            }
                            statusRPS = stRPS;
                      
                            string dtCompetenciaNFSe = "";
                            // Localiza o nó Competencia
                            XmlNode COMPNode = Xml.SelectSingleNode("//InfNfse/DeclaracaoPrestacaoServico/InfDeclaracaoPrestacaoServico/Competencia");                           
                            // There is no default here. A missing Competencia leaves null, which
                            // concatenation turns into nothing, so the return block gets an empty
                            // dtCompetencia element.
                            dtCompetenciaNFSe = COMPNode != null ? COMPNode.InnerText : null;

                            string vlServicos = "";
                            // Localiza o nó ValorServicos
                            XmlNode VSNode = Xml.SelectSingleNode("//InfNfse/DeclaracaoPrestacaoServico/InfDeclaracaoPrestacaoServico/Servico/Valores/ValorServicos");
                            // A missing services value becomes '0'. This text is both the item
                            // amount in the composed XML and the VLSERVICOS parameter. In the
                            // INSERT's rate formulas, the exact text '0' is swapped for a divisor
                            // of 1.
                            string vlSer = VSNode != null ? VSNode.InnerText : null;
                            if (vlSer == null)
                            {
                                vlSer = "0";
                            }
                            vlServicos = vlSer;
                  
                            string vlUnit = "";
                            // Localiza o nó ValorServicos
                            XmlNode VUNode = Xml.SelectSingleNode("//InfNfse/DeclaracaoPrestacaoServico/InfDeclaracaoPrestacaoServico/Servico/Valores/ValorServicos");
                            // The same ValorServicos node is read again with no default. When it
                            // is absent the result is null, which shows up as an empty vlUnit
                            // element.
                            vlUnit = VUNode != null ? VUNode.InnerText : null;

                            string disServ = "";
                            // Localiza o nó Discriminacao
                            XmlNode DNode = Xml.SelectSingleNode("//InfNfse/DeclaracaoPrestacaoServico/InfDeclaracaoPrestacaoServico/Servico/Discriminacao");
                            string dSerNFSe = DNode != null ? DNode.InnerText : null;
                            if (dSerNFSe == null)
                            {
                                dSerNFSe = "";
                            }
                            disServ = dSerNFSe;
                            // InnerText has already resolved XML entities once, so HtmlDecode
                            // resolves only those that were escaped twice. Every '&' left after
                            // that is removed, because the composed XML is concatenated without
                            // escaping. Trace: stored '&amp;amp;' arrives as '&amp;', decodes to
                            // '&', and is then removed.
                            disServ = WebUtility.HtmlDecode(disServ);
                            disServ = disServ.Replace("&", "");

                            string cServ = "";
                            // Localiza o nó ItemListaServico
                            XmlNode SERNode = Xml.SelectSingleNode("//InfNfse/DeclaracaoPrestacaoServico/InfDeclaracaoPrestacaoServico/Servico/ItemListaServico");
                            // cServ defaults to empty, while itemListaServ, read from the same
                            // node further down, defaults to '0'. The first fills the item block
                            // of the composed XML, the second fills the service block and the
                            // inner Nfse block.
                            string serv = SERNode != null ? SERNode.InnerText : null;
                            if (serv == null)
                            {
                                serv = "";
                            }
                            cServ = serv;

                            string cTribut = "";
                            // Localiza o nó CodigoTributacaoMunicipio
                            XmlNode CTMNode = Xml.SelectSingleNode("//InfNfse/DeclaracaoPrestacaoServico/InfDeclaracaoPrestacaoServico/Servico/CodigoTributacaoMunicipio");
                            // The municipal tax code is read here with no default, so a missing
                            // node yields null and an empty cTribut element. The two later reads
                            // of the same node default to empty and to '0'.
                            cTribut = CTMNode != null ? CTMNode.InnerText : null;
                            string cMunPrest = "";
                            // Localiza o nó CodigoMunicipio
                            XmlNode CMunPrestNode = Xml.SelectSingleNode("//InfNfse/PrestadorServico/Endereco/CodigoMunicipio");
                            // The provider's municipality code feeds the item block of the
                            // composed XML and also the CIDADE_EMISSOR column. cMunPrest2 further
                            // down reads the same node again for the provider and service blocks.
                            string cMunPrestTag = CMunPrestNode != null ? CMunPrestNode.InnerText : null;
                            if (cMunPrestTag == null)
                            {
                                cMunPrestTag = "";
                            }
                            cMunPrest = cMunPrestTag;
                        
                            string alItemListaServico = "";
                            // Localiza o nó Aliquota
                            XmlNode ALIQNode = Xml.SelectSingleNode("//InfNfse/ValoresNfse/Aliquota");
                            string aliq = ALIQNode != null ? ALIQNode.InnerText : null;
                            if (aliq == null)
                            {
                                aliq = "0";
                            }
                            alItemListaServico = aliq;
                            if (alItemListaServico.Equals(".0"))
                            {
                                alItemListaServico = "0.00";
                            }
                            // A missing rate becomes '0', and the exact text '.0' becomes '0.00'
                            // before parsing. The parsed value is then rewritten with two decimals
                            // and a point. For example '2' becomes '2.00', and '2.456' rounds to
                            // '2.46' at this step, before the scaling below.
                            alItemListaServico = Double.Parse(alItemListaServico).ToString("0.00", CultureInfo.InvariantCulture);
                            double Aliquota = 0;
                            // Divide por potência de 10 até ser menor que 10
                            Aliquota = Convert.ToDouble(alItemListaServico);
                            // A value of 10 or more is divided once, by the power of ten chosen by
                            // its magnitude. Traces: 5 stays 5, 25 becomes 2.5, 200 becomes 2,
                            // 2500 becomes 2.5, 0.05 is left alone. The result is below 10 for any
                            // input under ten million. A value rounded up to '100.00' at the
                            // previous step ends as 1.
                            if (Aliquota >= 1_000_000)
                            {
                                Aliquota = Aliquota / 1_000_000;
                            }
                            else if (Aliquota >= 100_000)
                            {
                                Aliquota = Aliquota / 100_000;
                            }
                            else if (Aliquota >= 10_000)
                            {
                                Aliquota = Aliquota / 10_000;
                            }
                            else if (Aliquota >= 1000)
                            {
                                Aliquota = Aliquota / 1000;
                            }
                            else if (Aliquota >= 100)
                            {
                                Aliquota = Aliquota / 100;
                            }
                            else if (Aliquota >= 10)
                            {
                                Aliquota = Aliquota / 10;
                            }
                            // The double Aliquota itself is bound to ALIQUOTASERVICOS. This
                            // two-decimal text with a point is what appears as alItemListaServico
                            // and as alISS in the composed XML. The ISS rate is therefore the
                            // scaled document value, not a ratio worked out from amounts.
                            alItemListaServico = Aliquota.ToString("0.00", CultureInfo.InvariantCulture).Replace(",",".");

                            string vlBaseCalculo = "";
                            // Localiza o nó BaseCalculo
                            XmlNode bcalNode = Xml.SelectSingleNode("//ValoresNfse/BaseCalculo");
                            string bcal = bcalNode != null ? bcalNode.InnerText : null;
                            if (bcal == null)
                            {
                                bcal = "";
                            }
                            vlBaseCalculo = bcal;
                            string vlISS = "";
                            // Localiza o nó ValorIss
                            XmlNode VISNode = Xml.SelectSingleNode("//InfNfse/ValoresNfse/ValorIss");
                            // vlISS comes from the note's totals under ValoresNfse and feeds the
                            // VLISS column. vlISS2 further down comes from the declared service
                            // values and feeds the composed XML's service and inner blocks.
                            string vis = VISNode != null ? VISNode.InnerText : null;
                            if (vis == null)
                            {
                                vis = "0";
                            }
                            vlISS = vis;
                            string cTributMun = "";
                            // Localiza o nó CodigoTributacaoMunicipio
                            XmlNode CodTribMunNode = Xml.SelectSingleNode("//InfNfse/DeclaracaoPrestacaoServico/InfDeclaracaoPrestacaoServico/Servico/CodigoTributacaoMunicipio");
                            string codTribMun = CodTribMunNode != null ? CodTribMunNode.InnerText : null;
                            if (codTribMun == null)
                            {
                                codTribMun = "";
                            }
                            cTributMun = codTribMun;

                            string cnpjPrest = "";
                            // Localiza o nó CpfCnpj
                            XmlNode CPFCNPJNode = Xml.SelectSingleNode("//InfNfse/PrestadorServico/IdentificacaoPrestador/CpfCnpj/Cnpj");
                            XmlNode CPFNode = Xml.SelectSingleNode("//InfNfse/PrestadorServico/IdentificacaoPrestador/CpfCnpj/Cpf");
                            // The provider identifier prefers Cnpj and falls back to Cpf. With
                            // neither present it stays null. Concatenation renders null as
                            // nothing, so both the composed XML and the access key then simply
                            // leave out the provider part.
                            string cpfcnpj = CPFCNPJNode != null ? CPFCNPJNode.InnerText : null;
                            if (cpfcnpj == null)
                            {
                                cpfcnpj = CPFNode != null ? CPFNode.InnerText : null;
                            }
                            cnpjPrest = cpfcnpj;
                            string inMunPrest = "";
                            // Localiza o nó InscricaoMunicipal
                            XmlNode IMNode = Xml.SelectSingleNode("//InfNfse/PrestadorServico/IdentificacaoPrestador/InscricaoMunicipal");
                            string im = IMNode != null ? IMNode.InnerText : null;
                            if (im == null)
                            {
                                im = "";
                            }
                            inMunPrest = im;
                            string rSocialPrest = "";
                            // Localiza o nó RazaoSocial
                            XmlNode RSNode = Xml.SelectSingleNode("//InfNfse/PrestadorServico/RazaoSocial");
                            string rs1 = RSNode != null ? RSNode.InnerText : null;
                            if (rs1 == null)
                            {
                                rs1 = "";
                            }
                            rSocialPrest = rs1;
                            // The order of these steps matters: '&' becomes 'e', the text is
                            // upper-cased, and only then is HTML decoding applied. Example: 'A & B
                            // servicos' becomes 'A E B SERVICOS'. The upper-cased text is what
                            // NOME_EMISSOR stores.
                            rSocialPrest = rSocialPrest.Replace("&", "e");
                            rSocialPrest = rSocialPrest.ToUpper();
                            rSocialPrest = WebUtility.HtmlDecode(rSocialPrest);
                            string nFantasiaPrest = "";
                            // Localiza o nó NomeFantasia
                            XmlNode NFNode = Xml.SelectSingleNode("//InfNfse/PrestadorServico/NomeFantasia");
                            string nf = NFNode != null ? NFNode.InnerText : null;
                            if (nf == null)
                            {
                                nf = "";
                            }
                            nFantasiaPrest = nf;
                            // The trade name goes through the same replace, upper-case and decode
                            // steps as the corporate name. It appears only in the composed XML, in
                            // the provider block and in the inner Nfse block.
                            nFantasiaPrest = nFantasiaPrest.Replace("&", "e");
                            nFantasiaPrest = nFantasiaPrest.ToUpper();
                            nFantasiaPrest = WebUtility.HtmlDecode(nFantasiaPrest);
                            string endPrest = "";
                            // Localiza o nó Endereco
                            XmlNode ENDNode = Xml.SelectSingleNode("//InfNfse/PrestadorServico/Endereco/Endereco");
                            string endereco = ENDNode != null ? ENDNode.InnerText : null;
                            if (endereco == null)
                            {
                                endereco = "";
                            }
                            endPrest = endereco;
                            // The address is HTML-decoded but keeps its '&' characters. It appears
                            // in the provider block, the service block and the inner Nfse block.
                            // Empty when absent.
                            endPrest = WebUtility.HtmlDecode(endPrest);

                            string nPrest = "";
                            // Localiza o nó Numero
                            XmlNode NPNode = Xml.SelectSingleNode("//InfNfse/PrestadorServico/Endereco/Numero");
                            string np = NPNode != null ? NPNode.InnerText : null;
                            if (np == null)
                            {
                                np = "";
                            }
                            nPrest = np;
                            string cPrest = "";
                            // Localiza o nó Complemento
                            XmlNode CPNode = Xml.SelectSingleNode("//InfNfse/PrestadorServico/Endereco/Complemento");
                            string cp = CPNode != null ? CPNode.InnerText : null;
                            if (cp == null)
                            {
                                cp = "";
                            }
                            cPrest = cp;
                            string bPrest = "";
                            // Localiza o nó Bairro
                            XmlNode BPNode = Xml.SelectSingleNode("//InfNfse/PrestadorServico/Endereco/Bairro");
                            string bp = BPNode != null ? BPNode.InnerText : null;
                            if (bp == null)
                            {
                                bp = "";
                            }
                            bPrest = bp;
                            string cMunPrest2 = "";
                            // Localiza o nó CodigoMunicipio
                            XmlNode CMPNode = Xml.SelectSingleNode("//InfNfse/PrestadorServico/Endereco/CodigoMunicipio");
                            // Reads the same provider municipality node as cMunPrest, with the
                            // same empty default. This copy feeds the provider block, the service
                            // block and the inner Nfse block.
                            string cmp = CMPNode != null ? CMPNode.InnerText : null;
                            if (cmp == null)
                            {
                                cmp = "";
                            }
                            cMunPrest2 = cmp;
                            string ufPrest = "";
                            // Localiza o nó Uf
                            XmlNode UFPNode = Xml.SelectSingleNode("//InfNfse/PrestadorServico/Endereco/Uf");
                            // Provider state, postcode, phone and e-mail each default to empty
                            // when absent. The state and postcode also appear in the service block
                            // under different element names.
                            string ufp = UFPNode != null ? UFPNode.InnerText : null;
                            if (ufp == null)
                            {
                                ufp = "";
                            }
                            ufPrest = ufp;
                            string cepPrest = "";
                            // Localiza o nó Cep
                            XmlNode CEPPNode = Xml.SelectSingleNode("//InfNfse/PrestadorServico/Endereco/Cep");
                            string cepp = CEPPNode != null ? CEPPNode.InnerText : null;
                            if (cepp == null)
                            {
                                cepp = "";
                            }
                            cepPrest = cepp;
                            string telPrest = "";
                            // Localiza o nó Telefone
                            XmlNode TELPNode = Xml.SelectSingleNode("//InfNfse/PrestadorServico/Contato/Telefone");
                            string telp = TELPNode != null ? TELPNode.InnerText : null;
                            if (telp == null)
                            {
                                telp = "";
                            }
                            telPrest = telp;

                            string emailPrest = "";
                            // Localiza o nó Email
                            XmlNode EMAILPNode = Xml.SelectSingleNode("//InfNfse/PrestadorServico/Contato/Email");
                            string emailp = EMAILPNode != null ? EMAILPNode.InnerText : null;
                            if (emailp == null)
                            {
                                emailp = "";
                            }
                            emailPrest = emailp;
                            // Only the provider e-mail is HTML-decoded. The customer e-mail below
                            // is copied exactly as read.
                            emailPrest = WebUtility.HtmlDecode(emailPrest);

                            string cnpjTom = "";
                            // Localiza o nó CNPJ
                            XmlNode CTNode = Xml.SelectSingleNode("//InfNfse/DeclaracaoPrestacaoServico/InfDeclaracaoPrestacaoServico/Tomador/IdentificacaoTomador/CpfCnpj/Cnpj");
                            string ctTag = CTNode != null ? CTNode.InnerText : null;
                            if (ctTag == null)
                            {
                                ctTag = "";
                            }
                            cnpjTom = ctTag;

                            string inMunTom = "";
                            // Localiza o nó InscricaoMunicipal
                            XmlNode INNode = Xml.SelectSingleNode("//InfNfse/DeclaracaoPrestacaoServico/InfDeclaracaoPrestacaoServico/Tomador/IdentificacaoTomador/InscricaoMunicipal");
                            string imTag = INNode != null ? INNode.InnerText : null;
                            if (imTag == null)
                            {
                                imTag = "";
                            }
                            inMunTom = imTag;
                            string rSocialTom = "";
                            // Localiza o nó RazaoSocial
                            XmlNode RSTomNode = Xml.SelectSingleNode("//InfNfse/DeclaracaoPrestacaoServico/InfDeclaracaoPrestacaoServico/Tomador/RazaoSocial");
                            string rsTag = RSTomNode != null ? RSTomNode.InnerText : null;
                            if (rsTag == null)
                            {
                                rsTag = "";
                            }
                            rSocialTom = rsTag;
                            // The customer name and address are HTML-decoded. Both end up in the
                            // composed XML, in the customer block and in the inner Nfse block.
                            rSocialTom = WebUtility.HtmlDecode(rSocialTom);
                            string endTom = "";
                            // Localiza o nó Endereco
                            XmlNode ETOMNode = Xml.SelectSingleNode("//InfNfse/DeclaracaoPrestacaoServico/InfDeclaracaoPrestacaoServico/Tomador/Endereco/Endereco");
                            string etomTag = ETOMNode != null ? ETOMNode.InnerText : null;
                            if (etomTag == null)
                            {
                                etomTag = "";
                            }
                            endTom = etomTag;
                            endTom = WebUtility.HtmlDecode(endTom);
                            string nTom = "";
                            // Localiza o nó Numero
                            XmlNode NTOMNode = Xml.SelectSingleNode("//InfNfse/DeclaracaoPrestacaoServico/InfDeclaracaoPrestacaoServico/Tomador/Endereco/Numero");
                            string ntomTag = NTOMNode != null ? NTOMNode.InnerText : null;
                            if (ntomTag == null)
                            {
                                ntomTag = "";
                            }
                            nTom = ntomTag;
                            string cTom = "";
                            // Localiza o nó Complemento
                            XmlNode COMPNTOMNode = Xml.SelectSingleNode("//InfNfse/DeclaracaoPrestacaoServico/InfDeclaracaoPrestacaoServico/Tomador/Endereco/Complemento");
                            string complemento = COMPNTOMNode != null ? COMPNTOMNode.InnerText : null;
                            if (complemento == null)
                            {
                                // Unlike the other missing address parts, a missing complement
                                // becomes a single space. It appears only in the customer block,
                                // because the inner Nfse customer address has no complement
                                // element.
                                complemento = " ";
                            }
                            cTom = complemento;
                            string bTom = "";
                            // Localiza o nó Bairro
                            XmlNode BTOMNode = Xml.SelectSingleNode("//InfNfse/DeclaracaoPrestacaoServico/InfDeclaracaoPrestacaoServico/Tomador/Endereco/Bairro");
                            string bairro = BTOMNode != null ? BTOMNode.InnerText : null;
                            if (bairro == null)
                            {
                                bairro = "";
                            }
                            bTom = bairro;
                            string cMunTom = "";
                            // Localiza o nó CodigoMunicipio
                            XmlNode CMTOMNode = Xml.SelectSingleNode("//InfNfse/DeclaracaoPrestacaoServico/InfDeclaracaoPrestacaoServico/Tomador/Endereco/CodigoMunicipio");
                            string cmTag = CMTOMNode != null ? CMTOMNode.InnerText : null;
                            if (cmTag == null)
                            {
                                cmTag = "";
                            }
                            cMunTom = cmTag;
                            string ufTom = "";
                            // Localiza o nó Uf
                            XmlNode UFTOMNode = Xml.SelectSingleNode("//InfNfse/DeclaracaoPrestacaoServico/InfDeclaracaoPrestacaoServico/Tomador/Endereco/Uf");
                            string ufTag = UFTOMNode != null ? UFTOMNode.InnerText : null;
                            if (ufTag == null)
                            {
                                ufTag = "";
                            }
                            ufTom = ufTag;
                            string cepTom = "";
                            // Localiza o nó Cep
                            XmlNode CEPTOMNode = Xml.SelectSingleNode("//InfNfse/DeclaracaoPrestacaoServico/InfDeclaracaoPrestacaoServico/Tomador/Endereco/Cep");
                            string cepTag = CEPTOMNode != null ? CEPTOMNode.InnerText : null;
                            if (cepTag == null)
                            {
                                cepTag = "";
                            }
                            cepTom = cepTag;
                            string telTom = "";
                            // Localiza o nó Telefone
                            XmlNode TELTOMNode = Xml.SelectSingleNode("//InfNfse/DeclaracaoPrestacaoServico/InfDeclaracaoPrestacaoServico/Tomador/Contato/Telefone");
                            string telTag = TELTOMNode != null ? TELTOMNode.InnerText : null;
                            if (telTag == null)
                            {
                                telTag = "";
                            }
                            telTom = telTag;
                            string emailTom = "";
                            // Localiza o nó Email
                            XmlNode EMAILTOMNode = Xml.SelectSingleNode("//InfNfse/DeclaracaoPrestacaoServico/InfDeclaracaoPrestacaoServico/Tomador/Contato/Email");
                            string emailTag = EMAILTOMNode != null ? EMAILTOMNode.InnerText : null;
                            if (emailTag == null)
                            {
                                emailTag = "";
                            }
                            emailTom = emailTag;
                            string cPais = "";
                            // Localiza o nó Codigo Pais
                            XmlNode PAISNode = Xml.SelectSingleNode("//InfNfse/DeclaracaoPrestacaoServico/InfDeclaracaoPrestacaoServico/Tomador/Endereco/CodigoPais");
                            string paisTag = PAISNode != null ? PAISNode.InnerText : null;
                            if (paisTag == null)
                            {
                                paisTag = "";
                            }
                            cPais = paisTag;
                            string vlServicos2 = "";
                            // Localiza o nó ValorServicos
                            XmlNode vss2Node = Xml.SelectSingleNode("//InfNfse/DeclaracaoPrestacaoServico/InfDeclaracaoPrestacaoServico/Servico/Valores/ValorServicos");
                            string vss2Tag = vss2Node != null ? vss2Node.InnerText : null;
                            if (vss2Tag == null)
                            {
                                vss2Tag = "";
                            }
                            vlServicos2 = vss2Tag;
                            string vlDeducoes = "";
                            // Localiza o nó Deducoes
                            XmlNode VDEDNode = Xml.SelectSingleNode("//InfNfse/DeclaracaoPrestacaoServico/InfDeclaracaoPrestacaoServico/Servico/Valores/ValorDeducoes");
                            string vded = VDEDNode != null ? VDEDNode.InnerText : null;
                            if (vded == null)
                            {
                                vded = "0";
                            }
                            vlDeducoes = vded;
                            string vlPIS = "";
                            // Localiza o nó ValorPis
                            XmlNode VPISNode = Xml.SelectSingleNode("//InfNfse/DeclaracaoPrestacaoServico/InfDeclaracaoPrestacaoServico/Servico/Valores/ValorPis");
                            string vpis = VPISNode != null ? VPISNode.InnerText : null;
                            if (vpis == null)
                            {
                                vpis = "0";
                            }
                            vlPIS = vpis;
                            string vlCOFINS = "";
                            // Localiza o nó ValorCofins
                            XmlNode VCOFNode = Xml.SelectSingleNode("//InfNfse/DeclaracaoPrestacaoServico/InfDeclaracaoPrestacaoServico/Servico/Valores/ValorCofins");
                            string vcofin = VCOFNode != null ? VCOFNode.InnerText : null;
                            if (vcofin == null)
                            {
                                vcofin = "0";
                            }
                            vlCOFINS = vcofin;
                            string vlINSS = "";
                            // Localiza o nó ValorInss
                            XmlNode VINSSNode = Xml.SelectSingleNode("//InfNfse/DeclaracaoPrestacaoServico/InfDeclaracaoPrestacaoServico/Servico/Valores/ValorInss");
                            string vins = VINSSNode != null ? VINSSNode.InnerText : null;
                            if (vins == null)
                            {
                                vins = "0";
                            }
                            vlINSS = vins;
                            string vlIR = "";
                            // Localiza o nó ValorIr
                            XmlNode VIRNode = Xml.SelectSingleNode("//InfNfse/DeclaracaoPrestacaoServico/InfDeclaracaoPrestacaoServico/Servico/Valores/ValorIr");
                            string virTag = VIRNode != null ? VIRNode.InnerText : null;
                            if (virTag == null)
                            {
                                virTag = "0";
                            }
                            vlIR = virTag;
                            string vlCSLL = "";
                            // Localiza o nó ValorCsll
                            XmlNode VCSLLNode = Xml.SelectSingleNode("//InfNfse/DeclaracaoPrestacaoServico/InfDeclaracaoPrestacaoServico/Servico/Valores/ValorCsll");
                            string vcsll = VCSLLNode != null ? VCSLLNode.InnerText : null;
                            if (vcsll == null)
                            {
                                vcsll = "0";
                            }
                            vlCSLL = vcsll;
                            string issRet = "";
                            // Localiza o nó Iss Retido
                            XmlNode ISSRETNode = Xml.SelectSingleNode("//InfNfse/DeclaracaoPrestacaoServico/InfDeclaracaoPrestacaoServico/Servico/IssRetido");
                            string issRetidoTag = ISSRETNode != null ? ISSRETNode.InnerText : null;
                            if (issRetidoTag == null)
                            {
                                issRetidoTag = "0";
                            }
                            issRet = issRetidoTag;
                            // Only the exact text 'true' maps to '1'. Every other value, including
                            // a missing node (whose default is '0') and 'false', maps to '2'. This
                            // code goes to the RETIDO column and to both IssRetido positions in
                            // the composed XML.
                            if (issRet == "true") { issRet = "1"; } else { issRet = "2"; }
                            string vlISS2 = "";
                            // Localiza o nó Iss
                            XmlNode VISSNode2 = Xml.SelectSingleNode("//InfNfse/DeclaracaoPrestacaoServico/InfDeclaracaoPrestacaoServico/Servico/Valores/ValorIss");
                            // The ISS amount is read from the declared service values. It appears
                            // in the service block and in the inner Nfse block, while VLISS in the
                            // table uses the totals value read earlier.
                            string vlIssTag = VISSNode2 != null ? VISSNode2.InnerText : null;
                            if (vlIssTag == null)
                            {
                                vlIssTag = "0";
                            }
                            vlISS2 = vlIssTag;
                            string outrasRet = "";
                            // Localiza o nó OutrasRetencoes
                            XmlNode ORNode = Xml.SelectSingleNode("//InfNfse/DeclaracaoPrestacaoServico/InfDeclaracaoPrestacaoServico/Servico/Valores/OutrasRetencoes");
                            string outrasret = ORNode != null ? ORNode.InnerText : null;
                            if (outrasret == null)
                            {
                                outrasret = "0";
                            }
                            outrasRet = outrasret;
                            string baseCalculo = "";
                            // Localiza o nó BaseCalculo
                            XmlNode bnode = Xml.SelectSingleNode("//InfNfse/ValoresNfse/BaseCalculo");
                            string basecalc = bnode != null ? bnode.InnerText : null;
                            if (basecalc == null)
                            {
                                basecalc = "0";
                            }
                            baseCalculo = basecalc;                       

                            string vliquiNFSe = "";
                            // Localiza o nó ValorLiquidoNFSe
                            XmlNode VLIQ2Node = Xml.SelectSingleNode("//InfNfse/ValoresNfse/ValorLiquidoNfse");
                            string vlLiquidoTag = VLIQ2Node != null ? VLIQ2Node.InnerText : null;
                            if (vlLiquidoTag == null)
                            {
                                vlLiquidoTag = "0";
                            }
                            vliquiNFSe = vlLiquidoTag;
                            string descIncond = "";
                            // Localiza o nó DescontoIncondicionado
                            XmlNode VDSCNode = Xml.SelectSingleNode("//InfNfse/DeclaracaoPrestacaoServico/InfDeclaracaoPrestacaoServico/Servico/Valores/DescontoIncondicionado");
                            // Both discounts default to '0' and feed their own columns as well as
                            // the service block of the composed XML.
                            string vdsc = VDSCNode != null ? VDSCNode.InnerText : null;
                            if (vdsc == null)
                            {
                                vdsc = "0";
                            }
                            descIncond = vdsc;
                            string descCond = "";
                            // Localiza o nó DescontoCondicionado
                            XmlNode VDSNode = Xml.SelectSingleNode("//InfNfse/DeclaracaoPrestacaoServico/InfDeclaracaoPrestacaoServico/Servico/Valores/DescontoCondicionado");
                            string vds = VDSNode != null ? VDSNode.InnerText : null;
                            if (vds == null)
                            {
                                vds = "0";
                            }
                            descCond = vds;
                            string itemListaServ = "";
                            // Localiza o nó ItemListaServico
                            XmlNode ILNode = Xml.SelectSingleNode("//InfNfse/DeclaracaoPrestacaoServico/InfDeclaracaoPrestacaoServico/Servico/ItemListaServico");
                            // Defaults to '0', not empty like cServ. It fills the service block
                            // and the inner Nfse block.
                            string il = ILNode != null ? ILNode.InnerText : null;
                            if (il == null)
                            {
                                il = "0";
                            }
                            itemListaServ = il;
                            string cnae = "";
                            // Localiza o nó CodigoCnae
                            XmlNode CNode = Xml.SelectSingleNode("//InfNfse/DeclaracaoPrestacaoServico/InfDeclaracaoPrestacaoServico/Servico/CodigoCnae");
                            string cnaeTag = CNode != null ? CNode.InnerText : null;
                            if (cnaeTag == null)
                            {
                                cnaeTag = "0";
                            }
                            cnae = cnaeTag;
                            string cTributMun2 = "";
                            // Localiza o nó CodigoTributacaoMunicipio
                            XmlNode CTMNode2 = Xml.SelectSingleNode("//InfNfse/DeclaracaoPrestacaoServico/InfDeclaracaoPrestacaoServico/Servico/CodigoTributacaoMunicipio");
                            string ctm = CTMNode2 != null ? CTMNode2.InnerText : null;
                            if (ctm == null)
                            {
                                ctm = "0";
                            }
                            cTributMun2 = ctm;
                            string cmunServ = "";
                            // Localiza o nó CodigoMunicipio
                            XmlNode CMSNode = Xml.SelectSingleNode("//InfNfse/DeclaracaoPrestacaoServico/InfDeclaracaoPrestacaoServico/Servico/CodigoMunicipio");
                            string cms = CMSNode != null ? CMSNode.InnerText : null;
                            if (cms == null)
                            {
                                cms = "0";
                            }
                            cmunServ = cms;
                            //ALIQUOTA CALCULO
                            string alPIS = (Convert.ToDouble(vlPIS) /  Convert.ToDouble(baseCalculo) * 100).ToString("0.00", CultureInfo.InvariantCulture);
                            string alCOFINS = (Convert.ToDouble(vlCOFINS) /  Convert.ToDouble(baseCalculo) * 100).ToString("0.00", CultureInfo.InvariantCulture);
                            string alIR = (Convert.ToDouble(vlIR) /  Convert.ToDouble(baseCalculo) * 100).ToString("0.00", CultureInfo.InvariantCulture);
                            string alCSLL = (Convert.ToDouble(vlCSLL) /  Convert.ToDouble(baseCalculo) * 100).ToString("0.00", CultureInfo.InvariantCulture);
                            string alINSS = (Convert.ToDouble(vlINSS) /  Convert.ToDouble(baseCalculo) * 100).ToString("0.00", CultureInfo.InvariantCulture);
                            string alISS = alItemListaServico;
                            // Dividing doubles by zero does not throw; it yields infinity or NaN.
                            // That is why this check can run after the divisions and replace every
                            // such rate with '0'. The ISS rate comes from the document, not from a
                            // division, so it is left as is.
                            if (Convert.ToDouble(baseCalculo) == 0)
                            {
                                alPIS = "0";
                                alCOFINS = "0";
                                alIR = "0";
                                alCSLL = "0";
                                alINSS = "0";
                            }

                            string cExISS = "";
                            // Localiza o nó ExigibilidadeISS
                            XmlNode CEXISSNode = Xml.SelectSingleNode("//InfNfse/DeclaracaoPrestacaoServico/InfDeclaracaoPrestacaoServico/Servico/ExigibilidadeISS");
                            string ceiss = CEXISSNode != null ? CEXISSNode.InnerText : null;
                            if (ceiss == null)
                            {
                                ceiss = "0";
                            }
                            cExISS = ceiss;
                            string cMunIncidencia = "";
                            // Localiza o nó MunicipioIncidencia
                            XmlNode CMINCNode = Xml.SelectSingleNode("//InfNfse/DeclaracaoPrestacaoServico/InfDeclaracaoPrestacaoServico/Servico/MunicipioIncidencia");
                            string cminc = CMINCNode != null ? CMINCNode.InnerText : null;
                            if (cminc == null)
                            {
                                cminc = "0";
                            }
                            cMunIncidencia = cminc;
                            string numeroNFSe = "";
                            // Localiza o nó Numero
                            XmlNode NNSENode = Xml.SelectSingleNode("//InfNfse/Numero");
                            string nnse = NNSENode != null ? NNSENode.InnerText : null;
                            if (nnse == null)
                            {
                                nnse = "0";
                            }
                            numeroNFSe = nnse;
                            string codigoVer = "";
                            // Localiza o nó CodigoVerificacao
                            XmlNode CVNode = Xml.SelectSingleNode("//InfNfse/CodigoVerificacao");
                            string cv = CVNode != null ? CVNode.InnerText : null;
                            if (cv == null)
                            {
                                cv = "0";
                            }
                            codigoVer = cv;
                            string nnfse = "";
                            // Localiza o nó Numero
                            XmlNode NnfNode = Xml.SelectSingleNode("//InfNfse/Numero");
                            string nnf = NnfNode != null ? NnfNode.InnerText : null;
                            if (nnf == null)
                            {
                                nnf = "0";
                            }
                            nnfse = nnf;
                            // The same InfNfse/Numero as numeroNFSe, but padded to the configured
                            // width. The padded form appears in the inner Nfse block and forms
                            // part of the access key built before the insert.
                            nnfse = nnfse.PadLeft(TamanhoNumeroNFSe, '0');
                            string cVerificaNFSe = "";
                            // Localiza o nó CodigoVerificacao
                            XmlNode CVFNode = Xml.SelectSingleNode("//InfNfse/CodigoVerificacao");
                            string cvf = CVFNode != null ? CVFNode.InnerText : null;
                            if (cvf == null)
                            {
                                cvf = "0";
                            }
                            cVerificaNFSe = cvf;
                            string dtEmisNFSe2 = "";
                            // Localiza o nó DataEmissao
                            XmlNode DENode = Xml.SelectSingleNode("//InfNfse/DataEmissao");
                            string dene = DENode != null ? DENode.InnerText : null;
                            if (dene == null)
                            {
                                dene = "0";
                            }
                            dtEmisNFSe2 = dene;
                            string tpRPS2 = "";
                            // Localiza o nó DataEmissao
                            XmlNode DENode2 = Xml.SelectSingleNode("//InfNfse/DataEmissao");
                            string dene2 = DENode2 != null ? DENode2.InnerText : null;
                            if (dene2 == null)
                            {
                                dene2 = "0";
                            }
                            tpRPS2 = dene2;
                            string dtEmisNFSe3 = "";
                            // Localiza o nó DataEmissaoRps
                            XmlNode DEN3Node = Xml.SelectSingleNode("//InfNfse/DeclaracaoPrestacaoServico/InfDeclaracaoPrestacaoServico/Rps/DataEmissao");
                            string deri = DEN3Node != null ? DEN3Node.InnerText : null;
                            if (deri == null)
                            {
                                deri = "0";
                            }
                            dtEmisNFSe3 = deri;
                            string simplesNac2 = "";
                            // Localiza o nó Optante
                            XmlNode OSNNode2 = Xml.SelectSingleNode("//InfNfse/DeclaracaoPrestacaoServico/InfDeclaracaoPrestacaoServico/OptanteSimplesNacional");
                            string osn2 = OSNNode2 != null ? OSNNode2.InnerText : null;
                            if (osn2 == null)
                            {
                                osn2 = "0";
                            }
                            simplesNac2 = osn2;
                            string incentCult2 = "";
                            // Localiza o nó Incentivo
                            XmlNode INCF2Node = Xml.SelectSingleNode("//InfNfse/DeclaracaoPrestacaoServico/InfDeclaracaoPrestacaoServico/IncentivoFiscal");
                            string incf2 = INCF2Node != null ? INCF2Node.InnerText : null;
                            if (incf2 == null)
                            {
                                incf2 = "0";
                            }
                            incentCult2 = incf2;
                            string dtCompetenciaNFSe2 = "";
                            // Localiza o nó Competencia
                            XmlNode DCNNode = Xml.SelectSingleNode("//InfNfse/DeclaracaoPrestacaoServico/InfDeclaracaoPrestacaoServico/Competencia");
                            string dcn = DCNNode != null ? DCNNode.InnerText : null;
                            if (dcn == null)
                            {
                                dcn = "0";
                            }
                            dtCompetenciaNFSe2 = dcn;
                            string vlServicos3 = "";
                            // Localiza o nó ValorServicos
                            XmlNode VSSNode = Xml.SelectSingleNode("//InfNfse/DeclaracaoPrestacaoServico/InfDeclaracaoPrestacaoServico/Servico/Valores/ValorServicos");
                            string vss3 = VSSNode != null ? VSSNode.InnerText : null;
                            if (vss3 == null)
                            {
                                vss3 = "0";
                            }
                            vlServicos3 = vss3;
                            string cMunGerador = "";
                            // Localiza o nó CodigoMunicipio
                            XmlNode CMUNINode = Xml.SelectSingleNode("//InfNfse/OrgaoGerador/CodigoMunicipio");
                            string cmuni = CMUNINode != null ? CMUNINode.InnerText : null;
                            if (cmuni == null)
                            {
                                cmuni = "0";
                            }
                            cMunGerador = cmuni;
                            string ufGerador = "";
                            // Localiza o nó Uf
                            XmlNode UFMUNINode = Xml.SelectSingleNode("//InfNfse/OrgaoGerador/Uf");
                            string ufmuni = UFMUNINode != null ? UFMUNINode.InnerText : null;
                            if (ufmuni == null)
                            {
                                ufmuni = "0";
                            }
                            ufGerador = ufmuni;


                            // Whole-tree lookups for table columns: each takes the first matching
                            // element anywhere and is empty when none exists. Discriminacao only
                            // loses its '&' characters and, unlike disServ, is not HTML-decoded
                            // before it reaches the DISCRIMINACAO column.
                            var ITEMLST = Xml.GetElementsByTagName("ItemListaServico");
                            string CodigoServico = ITEMLST.Count > 0 ? ITEMLST[0].InnerText : "";
                            var DISCRIMINACAO = Xml.GetElementsByTagName("Discriminacao");
                            string Discriminacao = DISCRIMINACAO.Count > 0 ? DISCRIMINACAO[0].InnerText : "";
                            Discriminacao = Discriminacao.Replace("&", "");
                            // CodigoVerificacao is the first element of that name anywhere in the
                            // document. It serves both as the CODIGOVERIFICACAO column and,
                            // through its length, to pick how the access key is formed.
                            var COD_VERIFICACAO = Xml.GetElementsByTagName("CodigoVerificacao");
                            string CodigoVerificacao = COD_VERIFICACAO.Count > 0 ? COD_VERIFICACAO[0].InnerText : "";
                            //BUSCA VALOR LIQUIDO (VALOR SOMENTE VALORSERVICOS MENOS AS RETENÇÕES)
                            string VALORLIQUIDO = "";
                            // Localiza o nó ValorLiquidoNFSe
                            XmlNode VLIQNode = Xml.SelectSingleNode("//InfNfse/ValoresNfse/ValorLiquidoNfse");
                            string vlLiquido = VLIQNode != null ? VLIQNode.InnerText : null;
                            if (vlLiquido == null)
                            {
                                vlLiquido = "0";
                            }
                            VALORLIQUIDO = vlLiquido;
                            //BUSCA A ALIQUOTA DO SERVICO
                            var ALIQSERV = Xml.GetElementsByTagName("AliquotaServico");
                            string ALIQUOTA = ALIQSERV.Count > 0 ? ALIQSERV[0].InnerText : "0.00";
                            //BUSCA CHAVE ACESSO NACIONAL
                            XmlNode CAN = Xml.SelectSingleNode("//InfNfse/ChaveAcessoNacional");
                            string can = CAN != null ? CAN.InnerText : null;
                            if (can == null)
                            {
                                can = "0";
                            }
                            string ChaveAcessoNacional = can;
                            XmlNode CHAVETAG = Xml.SelectSingleNode("//InfNfse/Chave");
                            string chavetag = CHAVETAG != null ? CHAVETAG.InnerText : null;
                            if (chavetag == null)
                            {
                                chavetag = "0";
                            }
                            string chave = chavetag;
                            string ChaveAcessoNFSe = "0";
                            if (chave != "0") { ChaveAcessoNFSe = chave; }
                            if (ChaveAcessoNacional != "0") { ChaveAcessoNFSe = ChaveAcessoNacional; }
                            if (ChaveAcessoNacional == "0" & chave == "0") { ChaveAcessoNFSe = cnpjPrest + nnfse; }

                            //ISS RETIDO...
                            if (issRet == "1")
                            {
                                vlBaseCalculo = "0";
                                baseCalculo = "0";
                            }
                            // Withheld ISS is always written as '0', in both places it appears.
                            string vlISSRet = "0";

                            // The audit columns name the importer as creator and modifier and take
                            // the local time of this call, both set to the same kind of value.
                            string RECCREATEDBY = "importador";
                            string RECCREATEDON = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
                            string RECMODIFIEDBY = "importador";
                            string RECMODIFIEDON = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");

                            // Built by plain concatenation: no value is escaped, so the text is
                            // well-formed only if none of the values carries '<' or a bare '&'.
                            // That is why several fields drop or replace '&' above. The values
                            // appear up to three times: in the RPS block, in a return block with a
                            // fixed authorization text and code 100, and in an inner Nfse block.
                            // The string is stored as XML_TEXTO in place of the source text.
                            string NEOGRIDBRNFSEXML = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" +
                                "<procNeoGridNFSe tpMsg=\"retNFSe\" versao=\"2.01\">" +
                                "                   <NeoGrid>" +
                                "                     <NeoGridRPS tpMsg=\"retNFSe\" versao=\"2.01\">" +
                                "                       <RPS>" +
                                "                           <nRPS>" + NumeroRPS + "</nRPS>" +
                                "                           <nSerieRPS>" + SerieRPS2 + "</nSerieRPS>" +
                                "                           <seriePrestacao></seriePrestacao>" +
                                "                           <tpRPS>" + tpRPS + "</tpRPS>" +
                                "                           <dtEmisNFSe>" + dtEmisNFSe + "</dtEmisNFSe>" +
                                "                           <natOp></natOp>" +
                                "                           <regEspTribut>" + regEspTributNFSe + "</regEspTribut>" +
                                "                           <simplesNac>" + simplesNac + "</simplesNac>" +
                                "                           <incentCult>" + incentCult + "</incentCult>" +
                                "                           <statusRPS>" + statusRPS + "</statusRPS>" +
                                "                           <idERP/>" +
                                "                           <dtCompetencia></dtCompetencia>" +
                                "                           <incentFiscal/>" +
                                "                           <item>" +
                                "                               <vlItem>" + vlServicos + "</vlItem>" +
                                "                               <qtde/>" +
                                "                               <vlUnit>" + vlUnit + "</vlUnit>" +
                                "                               <disServ>" + disServ + "</disServ>" +
                                "                               <CodigoItemListaServico>" + cServ + "</CodigoItemListaServico>" +
                                "                               <cTribut>" + cTribut + "</cTribut>" +
                                "                               <vlISSRet>" + vlISSRet + "</vlISSRet>" +
                                "                               <cMunPrest>" + cMunPrest + "</cMunPrest>" +
                                "                               <alItemListaServico>" + alItemListaServico + "</alItemListaServico>" +
                                "                               <unItemListaServico/>" +
                                "                               <cItemListaServico/>" +
                                "                               <vlBaseCalculo>" + vlBaseCalculo + "</vlBaseCalculo>" +
                                "                               <vlISS>" + vlISS + "</vlISS>" +
                                "                               <cTributMun>" + cTributMun + "</cTributMun>" +
                                "                           </item>" +
                                "                           <prestador>" +
                                "                               <cnpjPrest>" + cnpjPrest + "</cnpjPrest>" +
                                "                               <inMunPrest>" + inMunPrest + "</inMunPrest>" +
                                "                               <rSocialPrest>" + rSocialPrest + "</rSocialPrest>" +
                                "                               <nFantasiaPrest>" + nFantasiaPrest + "</nFantasiaPrest>" +
                                "                               <endPrest>" + endPrest + "</endPrest>" +
                                "                               <nPrest>" + nPrest + "</nPrest>" +
                                "                               <cPrest>" + cPrest + "</cPrest>" +
                                "                               <bPrest>" + bPrest + "</bPrest>" +
                                "                               <cMunPrest>" + cMunPrest2 + "</cMunPrest>" +
                                "                               <ufPrest>" + ufPrest + "</ufPrest>" +
                                "                               <cepPrest>" + cepPrest + "</cepPrest>" +
                                "                               <dddPrest/>" +
                                "                               <telPrest>" + telPrest + "</telPrest>" +
                                "                               <emailPrest>" + emailPrest + "</emailPrest>" +
                                "                               <dtAdesaoSN/>" +
                                "                               <cAEDF/>" +
                                "                               <cIE/>" +
                                "                               <tpLogrPrest/>" +
                                "                           </prestador>" +
                                "                           <tomador>" +
                                "                               <cnpjTom>" + cnpjTom + "</cnpjTom>" +
                                "                               <inMunTom>" + inMunTom + "</inMunTom>" +
                                "                               <rSocialTom>" + rSocialTom + "</rSocialTom>" +
                                "                               <tpLogrTom/>" +
                                "                               <endTom>" + endTom + "</endTom>" +
                                "                               <nTom>" + nTom + "</nTom>" +
                                "                               <cTom>" + cTom + "</cTom>" +
                                "                               <bTom>" + bTom + "</bTom>" +
                                "                               <tpBTom/>" +
                                "                               <cMunTom>" + cMunTom + "</cMunTom>" +
                                "                               <dMunTom/>" +
                                "                               <ufTom>" + ufTom + "</ufTom>" +
                                "                               <cepTom>" + cepTom + "</cepTom>" +
                                "                               <telTom>" + telTom + "</telTom>" +
                                "                               <emailTom>" + emailTom + "</emailTom>" +
                                "                               <cSituacaoEspTom/>" +
                                "                               <cTomEstrangeiro/>" +
                                "                               <cPais>" + cPais + "</cPais>" +
                                "                               <dPais/>" +
                                "                               <cSiglaPais/>" +
                                "                           </tomador>" +
                                "                           <servico>" +
                                "                               <vlServicos>" + vlServicos2 + "</vlServicos>" +
                                "                               <vlDeducoes>" + vlDeducoes + "</vlDeducoes>" +
                                "                               <vlPIS>" + vlPIS + "</vlPIS>" +
                                "                               <vlCOFINS>" + vlCOFINS + "</vlCOFINS>" +
                                "                               <vlINSS>" + vlINSS + "</vlINSS>" +
                                "                               <vlIR>" + vlIR + "</vlIR>" +
                                "                               <vlCSLL>" + vlCSLL + "</vlCSLL>" +
                                "                               <issRet>" + issRet + "</issRet>" +
                                "                               <vlISS>" + vlISS2 + "</vlISS>" +
                                "                               <vlISSRet>" + vlISSRet + "</vlISSRet>" +
                                "                               <outrasRet>" + outrasRet + "</outrasRet>" +
                                "                               <baseCalculo>" + baseCalculo + "</baseCalculo>" +
                                "                               <vliquiNFSe>" + vliquiNFSe + "</vliquiNFSe>" +
                                "                               <descIncond>" + descIncond + "</descIncond>" +
                                "                               <descCond>" + descCond + "</descCond>" +
                                "                               <itemListaServ>" + itemListaServ + "</itemListaServ>" +
                                "                               <cnae>" + cnae + "</cnae>" +
                                "                               <cTributMun>" + cTributMun2 + "</cTributMun>" +
                                "                               <cMunServ>" + cmunServ + "</cMunServ>" +
                                "                               <alISS>" + alISS + "</alISS>" +
                                "                               <tribut/>" +
                                "                               <alPIS>" + alPIS + "</alPIS>" +
                                "                               <alCOFINS>" + alCOFINS + "</alCOFINS>" +
                                "                               <alIR>" + alIR + "</alIR>" +
                                "                               <alCSLL>" + alCSLL + "</alCSLL>" +
                                "                               <alINSS>" + alINSS + "</alINSS>" +
                                "                               <CodigoCfps/>" +
                                "                               <dMunServ/>" +
                                "                               <cTipoLancamento/>" +
                                "                               <cPais/>" +
                                "                               <cExISS>" + cExISS + "</cExISS>" +
                                "                               <cMunIncidencia>" + cMunIncidencia + "</cMunIncidencia>" +
                                "                               <endPrest>" + endPrest + "</endPrest>" +
                                "                               <nPrest>" + nPrest + "</nPrest>" +
                                "                               <cPrest>" + cPrest + "</cPrest>" +
                                "                               <bPrest>" + bPrest + "</bPrest>" +
                                "                               <cMunPrest>" + cMunPrest2 + "</cMunPrest>" +
                                "                               <cUF>" + ufPrest + "</cUF>" +
                                "                               <cCep>" + cepPrest + "</cCep>" +
                                "                           </servico>" +
                                "                           <descricao>" +
                                "                               <desRPS/>" +
                                "                           </descricao>" +
                                "                       </RPS>" +
                                "                     </NeoGridRPS>" +
                                "                     <retNeoGridNFSe>" +
                                "                       <nRPS>" + NumeroRPS + "</nRPS>" +
                                "                       <nSerieRPS>" + SerieRPS2 + "</nSerieRPS>" +
                                "                       <cnpjPrest>" + cnpjPrest + "</cnpjPrest>" +
                                "                       <nNFSe>" + numeroNFSe + "</nNFSe>" +
                                "                       <cVerificaNFSe>" + codigoVer + "</cVerificaNFSe>" +
                                "                       <dtEmisNFSe>" + dtEmisNFSe + "</dtEmisNFSe>" +
                                "                       <dtCompetencia>" + dtCompetenciaNFSe + "</dtCompetencia>" +
                                "                       <xMotivo>Autorizado uso da NFS-e</xMotivo>" +
                                "                       <cStat>100</cStat>" +
                                "                       <tpRPS>" + tpRPS + "</tpRPS>" +
                                "                     </retNeoGridNFSe>" +
                                "                   </NeoGrid>" +
                                "                   <prefeitura>" +
                                "                       <NFSe>" +
                                "                           <CompNfse>" +
                                "                               <Nfse>" +
                                "                                   <InfNfse>" +
                                "                                       <Numero>" + nnfse + "</Numero>" +
                                "                                       <CodigoVerificacao>" + cVerificaNFSe + "</CodigoVerificacao>" +
                                "                                       <DataEmissao>" + dtEmisNFSe2 + "</DataEmissao>" +
                                "                                       <IdentificacaoRps>" +
                                "                                           <Numero>" + NumeroRPS + "</Numero>" +
                                "                                           <Serie>" + SerieRPS2 + "</Serie>" +
                                "                                           <Tipo>" + tpRPS2 + "</Tipo>" +
                                "                                       </IdentificacaoRps>" +
                                "                                       <DataEmissaoRps>" + dtEmisNFSe3 + "</DataEmissaoRps>" +
                                "                                       <NaturezaOperacao/>" +
                                "                                       <OptanteSimplesNacional>" + simplesNac2 + "</OptanteSimplesNacional>" +
                                "                                       <IncentivadorCultural>" + incentCult2 + "</IncentivadorCultural>" +
                                "                                       <Competencia>" + dtCompetenciaNFSe2 + "</Competencia>" +
                                "                                       <Servico>" +
                                "                                           <Valores>" +
                                "                                               <ValorServicos>" + vlServicos3 + "</ValorServicos>" +
                                "                                               <IssRetido>" + issRet + "</IssRetido>" +
                                "                                               <ValorIss>" + vlISS2 + "</ValorIss>" +
                                "                                               <BaseCalculo>" + baseCalculo + "</BaseCalculo>" +
                                "                                               <Aliquota>" + alISS + "</Aliquota>" +
                                "                                               <ValorLiquidoNfse>" + vliquiNFSe + "</ValorLiquidoNfse>" +
                                "                                           </Valores>" +
                                "                                           <ItemListaServico>" + itemListaServ + "</ItemListaServico>" +
                                "                                           <CodigoTributacaoMunicipio>" + cTributMun2 + "</CodigoTributacaoMunicipio>" +
                                "                                           <Discriminacao>" + disServ + "</Discriminacao>" +
                                "                                           <CodigoMunicipio>" + cmunServ + "</CodigoMunicipio>" +
                                "                                       </Servico>" +
                                "                                       <PrestadorServico>" +
                                "                                           <IdentificacaoPrestador>" +
                                "                                               <Cnpj>" + cnpjPrest + "</Cnpj>" +
                                "                                               <InscricaoMunicipal>" + inMunPrest + "</InscricaoMunicipal>" +
                                "                                           </IdentificacaoPrestador>" +
                                "                                           <RazaoSocial>" + rSocialPrest + "</RazaoSocial>" +
                                "                                           <NomeFantasia>" + nFantasiaPrest + "</NomeFantasia>" +
                                "                                           <Endereco>" +
                                "                                               <Endereco>" + endPrest + "</Endereco>" +
                                "                                               <Numero>" + nPrest + "</Numero>" +
                                "                                               <Complemento>" + cPrest + "</Complemento>" +
                                "                                               <Bairro>" + bPrest + "</Bairro>" +
                                "                                               <CodigoMunicipio>" + cMunPrest2 + "</CodigoMunicipio>" +
                                "                                               <Uf>" + ufPrest + "</Uf>" +
                                "                                               <Cep>" + cepPrest + "</Cep>" +
                                "                                           </Endereco>" +
                                "                                           <Contato>" +
                                "                                               <Telefone>" + telPrest + "</Telefone>" +
                                "                                               <Email>" + emailPrest + "</Email>" +
                                "                                           </Contato>" +
                                "                                       </PrestadorServico>" +
                                "                                       <TomadorServico>" +
                                "                                           <IdentificacaoTomador>" +
                                "                                               <CpfCnpj>" +
                                "                                                   <Cnpj>" + cnpjTom + "</Cnpj>" +
                                "                                               </CpfCnpj>" +
                                "                                               <InscricaoMunicipal>" + inMunTom + "</InscricaoMunicipal>" +
                                "                                           </IdentificacaoTomador>" +
                                "                                           <RazaoSocial>" + rSocialTom + "</RazaoSocial>" +
                                "                                           <Endereco>" +
                                "                                               <Endereco>" + endTom + "</Endereco>" +
                                "                                               <Numero>" + nTom + "</Numero>" +
                                "                                               <Bairro>" + bTom + "</Bairro>" +
                                "                                               <CodigoMunicipio>" + cMunTom + "</CodigoMunicipio>" +
                                "                                               <Uf>" + ufTom + "</Uf>" +
                                "                                               <Cep>" + cepTom + "</Cep>" +
                                "                                           </Endereco>" +
                                "                                           <Contato>" +
                                "                                               <Telefone>" + telTom + "</Telefone>" +
                                "                                               <Email>" + emailTom + "</Email>" +
                                "                                           </Contato>" +
                                "                                       </TomadorServico>" +
                                "                                       <OrgaoGerador>" +
                                "                                           <CodigoMunicipio>" + cMunGerador + "</CodigoMunicipio>" +
                                "                                           <Uf>" + ufGerador + "</Uf>" +
                                "                                       </OrgaoGerador>" +
                                "                                   </InfNfse>" +
                                "                               </Nfse>" +
                                "                           </CompNfse>" +
                                "                       </NFSe>" +
                                "                   </prefeitura>" +
                                "                </procNeoGridNFSe>";
                            // The INSERT…SELECT with a WHERE adds at most one row and may add
                            // none. Nothing is inserted when the emission date text sorts before
                            // the start date, or when a row with this access key already exists.
                            // Both cases are silent: no error and no log entry. The stored key is
                            // cut to its first 45 characters by LEFT.
                            string query3 = @"INSERT INTO LORDEVIO_NFSE ( CHAVEACESSO
                                                            ,CNPJ_EMISSOR
                                                            ,NOME_EMISSOR
                                                            ,IE_EMISSOR
                                                            ,IM_EMISSOR
                                                            ,CIDADE_EMISSOR
                                                            ,UF_EMISSOR
                                                            ,CODIGO_IBGE
                                                            ,CNPJ_DESTINATARIO
                                                            ,NOME_DESTINATARIO
                                                            ,STATUS_IMPORTACAO
                                                            ,NUMERONFE
                                                            ,DATAEMISSAO
                                                            ,DATACRIACAO
                                                            ,NUMERORPS
                                                            ,SERIERPS
                                                            ,CODIGOSERVICO
                                                            ,VLSERVICOS
                                                            ,ALIQUOTASERVICOS
                                                            ,VLISS
                                                            ,VLPIS
                                                            ,ALIQUOTAPIS
                                                            ,VLCOFINS
                                                            ,ALIQUOTACOFINS
                                                            ,VLCSLL
                                                            ,ALIQUOTACSLL
                                                            ,VLIRRF
                                                            ,ALIQUOTAIRRF
                                                            ,VLINSS
                                                            ,ALIQUOTAINSS
                                                            ,VLRETOUTRAS
                                                            ,RETIDO
                                                            ,DESCONTOINCONDICIONADO
                                                            ,DESCONTOCONDICIONADO
                                                            ,DISCRIMINACAO
                                                            ,CODIGOVERIFICACAO
                                                            ,XML_TEXTO
                                                            ,ID
                                                            ,RECCREATEDBY
                                                            ,RECCREATEDON
                                                            ,RECMODIFIEDBY
                                                            ,RECMODIFIEDON
                                                       
                                                          
                                                            )
                                     
                                     SELECT                LEFT(@CHAVEACESSO,45)
                                                          ,@CNPJ_EMISSOR
                                                          ,@NOME_EMISSOR
                                                          ,@IE_EMISSOR
                                                          ,@IM_EMISSOR
                                                          ,@CIDADE_EMISSOR
                                                          ,@UF_EMISSOR
                                                          ,@CODIGO_IBGE
                                                          ,@CNPJ_DESTINATARIO
                                                          ,@NOME_DESTINATARIO
                                                          ,@STATUS_IMPORTACAO
                                                          ,@NUMERONFE
                                                          ,@DATAEMISSAO
                                                          ,@DATACRIACAO
                                                          ,@NUMERORPS
                                                          ,@SERIERPS
                                                          ,@CODIGOSERVICO
                                                          ,@VLSERVICOS
                                                          ,@ALIQUOTASERVICOS
                                                          ,@VLISS
                                                          ,@VLPIS
                                                          ,CONVERT(DECIMAL(15,2),(CONVERT(DECIMAL(15,4),@VLPIS)/CONVERT(DECIMAL(15,4),CASE WHEN @VLSERVICOS='0' THEN '1'  ELSE @VLSERVICOS END))*100)
                                                          ,@VLCOFINS
                                                          ,CONVERT(DECIMAL(15,2),(CONVERT(DECIMAL(15,4),@VLCOFINS)/CONVERT(DECIMAL(15,4),CASE WHEN @VLSERVICOS='0' THEN '1'  ELSE @VLSERVICOS END))*100)
                                                          ,@VLCSLL
                                                          ,CONVERT(DECIMAL(15,2),(CONVERT(DECIMAL(15,4),@VLCSLL)/CONVERT(DECIMAL(15,4),CASE WHEN @VLSERVICOS='0' THEN '1'  ELSE @VLSERVICOS END))*100)
                                                          ,@VLIRRF
                                                          ,CONVERT(DECIMAL(15,2),(CONVERT(DECIMAL(15,4),@VLIRRF)/CONVERT(DECIMAL(15,4),CASE WHEN @VLSERVICOS='0' THEN '1'  ELSE @VLSERVICOS END))*100)  
                                                          ,@VLINSS
                                                          ,CONVERT(DECIMAL(15,2),(CONVERT(DECIMAL(15,4),@VLINSS)/CONVERT(DECIMAL(15,4),CASE WHEN @VLSERVICOS='0' THEN '1'  ELSE @VLSERVICOS END))*100)
                                                          ,@VLRETOUTRAS
                                                          ,@RETIDO
                                                          ,@DESCONTOINCONDICIONADO
                                                          ,@DESCONTOCONDICIONADO
                                        
                                                          ,@DISCRIMINACAO
                                                          ,@CODIGOVERIFICACAO
                                                          ,@XML_TEXTO
                                                          ,@ID
                                                          ,@RECCREATEDBY
                                                          ,@RECCREATEDON
                                                          ,@RECMODIFIEDBY
                                                          ,@RECMODIFIEDON
                                                          
                                                    WHERE @DATAEMISSAO >= @DATAEMISSAONFSE 
                                                    AND NOT EXISTS (SELECT 1 FROM LORDEVIO_NFSE WHERE CHAVEACESSO = @CHAVEACESSO)
                                                       
                                                          
                                                            ";
                            // The rate columns are recomputed in SQL: each amount is divided by
                            // VLSERVICOS at four decimal places, multiplied by 100, and rounded to
                            // two. When VLSERVICOS is the text '0', the divisor becomes 1.
                            // Example: VLPIS '6.50' over VLSERVICOS '1000.00' stores 0.65. Amounts
                            // that SQL Server cannot convert to DECIMAL make the insert throw.
                            SqlCommand cmd3 = new SqlCommand(query3, conn);
                            // The access key is the verification code alone when it is longer than
                            // 24 characters. Otherwise the provider CNPJ, the padded note number
                            // and the code are joined: 14 + 20 + 8 characters give 42, within the
                            // 45 kept. A null cnpjPrest adds nothing to the join. The duplicate
                            // check in the NOT EXISTS uses this same key.
                            if (CodigoVerificacao.Length > 24)
                            {
                                cmd3.Parameters.AddWithValue("@CHAVEACESSO", CodigoVerificacao);
                            }
                            else
                            {
                                cmd3.Parameters.AddWithValue("@CHAVEACESSO", cnpjPrest + nnfse + CodigoVerificacao);
                            }
                            cmd3.Parameters.AddWithValue("@CNPJ_EMISSOR", cnpjPrest);
                            cmd3.Parameters.AddWithValue("@NOME_EMISSOR", rSocialPrest);
                            // IE_EMISSOR always receives an empty string, because InscEstadual is
                            // never assigned anything else. IM_EMISSOR receives the first
                            // InscricaoMunicipal found in the whole document.
                            cmd3.Parameters.AddWithValue("@IE_EMISSOR", InscEstadual);
                            cmd3.Parameters.AddWithValue("@IM_EMISSOR", Inscmuni);
                            cmd3.Parameters.AddWithValue("@CIDADE_EMISSOR", cMunPrest);
                            cmd3.Parameters.AddWithValue("@UF_EMISSOR", UF);
                            cmd3.Parameters.AddWithValue("@CODIGO_IBGE", CodigoMunicipio);
                            // ADO.NET treats a parameter whose Value is null as not supplied, and
                            // the command then fails. So a missing customer and intermediary CNPJ
                            // is sent as DBNull.Value, which stores NULL in CNPJ_DESTINATARIO.
                            cmd3.Parameters.AddWithValue("@CNPJ_DESTINATARIO", CNPJTomador ?? (object)DBNull.Value);
                            cmd3.Parameters.AddWithValue("@NOME_DESTINATARIO", RazaoSocialTomador);
                            cmd3.Parameters.AddWithValue("@STATUS_IMPORTACAO", STATUS_IMPORTACAO);
                            // NUMERONFE is the zero-padded first Numero in the document.
                            // DATAEMISSAO is the year-first text that the WHERE compares against
                            // the start date.
                            cmd3.Parameters.AddWithValue("@NUMERONFE", NUMERONFE);
                            cmd3.Parameters.AddWithValue("@DATAEMISSAO", DATAEMISSAO);
                            cmd3.Parameters.AddWithValue("@DATACRIACAO", DATACRIACAO);
                            cmd3.Parameters.AddWithValue("@NUMERORPS", NumeroRPS);
                            cmd3.Parameters.AddWithValue("@SERIERPS", SerieRPS2);
                            cmd3.Parameters.AddWithValue("@CODIGOSERVICO", CodigoServico);
                            // The services text is bound as nvarchar. The rate formulas convert it
                            // to DECIMAL(15,4), and they test it against the exact text '0'.
                            cmd3.Parameters.AddWithValue("@VLSERVICOS", vlServicos);
                            // The double Aliquota itself, after the power-of-ten scaling, is bound
                            // here, so AddWithValue infers a float parameter.
                            cmd3.Parameters.AddWithValue("@ALIQUOTASERVICOS", Aliquota);
                            cmd3.Parameters.AddWithValue("@VLISS", vlISS);
                            cmd3.Parameters.AddWithValue("@VLPIS", vlPIS);
                            cmd3.Parameters.AddWithValue("@VLCOFINS", vlCOFINS);
                            cmd3.Parameters.AddWithValue("@VLCSLL", vlCSLL);
                            cmd3.Parameters.AddWithValue("@VLIRRF", vlIR);
                            cmd3.Parameters.AddWithValue("@VLINSS", vlINSS);
                            cmd3.Parameters.AddWithValue("@DESCONTOINCONDICIONADO", descIncond);
                            cmd3.Parameters.AddWithValue("@DESCONTOCONDICIONADO", descCond);
                            cmd3.Parameters.AddWithValue("@VLRETOUTRAS", outrasRet);
                            // '1' when the document's IssRetido was exactly 'true', '2' in every
                            // other case.
                            cmd3.Parameters.AddWithValue("@RETIDO", issRet);
                            cmd3.Parameters.AddWithValue("@DISCRIMINACAO", Discriminacao);
                            cmd3.Parameters.AddWithValue("@CODIGOVERIFICACAO", CodigoVerificacao);
                            // The table stores the composed document, not the text read from the
                            // queue.
                            cmd3.Parameters.AddWithValue("@XML_TEXTO", NEOGRIDBRNFSEXML);
                            cmd3.Parameters.AddWithValue("@ID", Id);
                            // Bound as text in the same year-first pattern as DATAEMISSAO, so that
                            // the WHERE comparison orders the two correctly.
                            cmd3.Parameters.AddWithValue("@DATAEMISSAONFSE", DataInicio);
                            cmd3.Parameters.AddWithValue("@RECCREATEDBY", RECCREATEDBY);
                            cmd3.Parameters.AddWithValue("@RECCREATEDON", RECCREATEDON);
                            cmd3.Parameters.AddWithValue("@RECMODIFIEDBY", RECMODIFIEDBY);
                            cmd3.Parameters.AddWithValue("@RECMODIFIEDON", RECMODIFIEDON);
                            // Returns the number of rows affected. The value is not checked, so an
                            // insert filtered out by the date or the duplicate key ends the method
                            // the same way as a successful one.
                            cmd3.ExecuteNonQuery();
                        }
                    }
                }
                catch (Exception e)
                {
                    using SqlConnection conn_log = new SqlConnection(constring);
                    // Logs the failure on a fresh connection, since the insert connection may be
                    // the thing that failed. If this logging throws, the exception reaches the
                    // caller's handler, which tries to log once more.
                    conn_log.Open();
                    // The log ID is again MAX(ID)+1, taken inside the INSERT, and the timestamps
                    // are local time sent as text.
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
                    // The message text is the same as in the caller's handler. Only the exception
                    // message tells a failed insert apart from a failed parse.
                    cmdlog.Parameters.AddWithValue("@MENSAGEM", "Erro ao incluir registro NFSe em LORDEVIO_NFSE ID=" + Id + "-" + e.Message);
                    cmdlog.Parameters.AddWithValue("@RECCREATEDBY", "importador");
                    cmdlog.Parameters.AddWithValue("@RECCREATEDON", DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"));
                    cmdlog.Parameters.AddWithValue("@RECMODIFIEDBY", "importador");
                    cmdlog.Parameters.AddWithValue("@RECMODIFIEDON", DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"));
                    cmdlog.ExecuteNonQuery();
                }
        }
    }
}
