/*
 * Reads pending NFS-e XML documents from a staging table, turns each into one row in LORDEVIO_NFSE
 * plus a rebuilt wrapper XML document, and then marks the imported staging rows as processed. One
 * query on an outer connection streams the pending rows, and each row carries the same three
 * configuration values. Each row is parsed with XPath inside its own try block, its values are
 * normalised and escaped into a new XML string, and a per-record PL/SQL block inserts it
 * conditionally and commits. Failures are written to a log table and the loop moves on. The final
 * status update runs only after the loop, on the same outer connection.
 */
using Oracle.ManagedDataAccess.Client;
using System;
using System.Data;
using System.Globalization;
using System.Text;
using System.Xml;
using System.Net;
using System.Security;


namespace Importacao_XML.Oracle
{
    /// <summary>
    /// Holds one static entry point and its escaping helper with no instance state, so each call
    /// works only from the connection string and the database contents.
    /// </summary>
    class Oracle_Qive_NFSe
    {
        /// <summary>
        /// Needs a valid Oracle connection string and returns nothing; its results show only as
        /// inserted rows, log rows and staging status changes. A failure while opening the
        /// connection, running the first query, reading the configuration columns or running the
        /// final update is not caught here and goes to the caller.
        /// </summary>
        public static void Oracle_Importa_LordeVio_NFse(String constring)
        {
            // Picks staging rows with status 0 and type 'NFSe' in id order. The three scalar
            // subqueries repeat on every row, so each row carries the same configuration. NVL
            // supplies defaults: a fixed early start date when none is set, the literal text
            // 'null' when no series is set (the loop reads that as "keep the series from the
            // XML"), and a number width of 20. A key stored twice in the config table makes its
            // subquery return more than one row, and Oracle then fails the whole query.
            String sql = @"SELECT xml_texto,
                                           id,
                                           NVL((SELECT VALOR FROM LORDEVIO_CONFIG WHERE CHAVE = 'DATAINICIO'), TO_DATE('01/01/1900', 'DD/MM/YYYY')) AS DATAINICIO,
                                           NVL((SELECT VALOR FROM LORDEVIO_CONFIG WHERE CHAVE = 'SERIERPS'), 'null') AS SERIERPS,
                                           NVL((SELECT TO_NUMBER(VALOR) FROM LORDEVIO_CONFIG WHERE CHAVE = 'NUMERO_NFSE'), 20) AS NUMERO_NFSE
                                    FROM lordevio_xml
                                    WHERE status = 0
                                      AND tipo = 'NFSe'
                                    ORDER BY id
                                    ";

            // This connection must stay open for the whole loop because the reader streams rows
            // from it, and the closing status update reuses it; the Close at the end of the method
            // is its only release.
            OracleConnection con = new OracleConnection(constring);
            con.Open();
            OracleCommand dCmd = new OracleCommand(sql, con);
            // Columns are read by index below, so indexes 0 to 4 must keep matching the order of
            // the SELECT list.
            OracleDataReader reader = dCmd.ExecuteReader();

            while (reader.Read())
            {
                string xmlT = reader.GetString(0);
                // Kept as text and bound to :ID later; the final status update matches staging
                // rows to imported rows through this value.
                string id = reader.GetInt64(1).ToString();

                // The start date is read as text, reparsed with the current culture and
                // reformatted to the same pattern used for every date bound below. This line is
                // outside the per-record try, so text that cannot be parsed here stops the whole
                // method.
                string dataIni = DateTime.Parse(reader.GetString(2)).ToString("yyyy/MM/dd HH:mm:ss");
                // Holds either a configured series or the sentinel text 'null' from the query's
                // NVL default.
                string serieRpsConfig = reader.GetString(3);

                // Fixed width for the invoice number: shorter numbers get leading zeros and longer
                // ones keep only their last digits.
                int tamanho = reader.GetInt32(4);

                XmlDocument doc1 = new XmlDocument();

                // Each record gets its own try. Any exception from parsing, conversion or the
                // insert goes to the catch, which logs it, and the while loop then continues with
                // the next row. The failed staging row keeps status 0.
                try
                {
                    // Malformed XML text throws here, so the record is logged and skipped.
                    doc1.LoadXml(xmlT);
                    System.Xml.XmlElement xroot = doc1.DocumentElement;

                    // Only a root whose qualified Name is exactly "CompNfse" is processed, and
                    // Name includes any prefix, so a root such as "x:CompNfse" does not match.
                    // Other documents are skipped without a log entry and are never inserted, so
                    // they keep status 0.
                    if (xroot.Name == "CompNfse")
                    {
                        // A second connection is opened per record because the outer one is busy
                        // with the open reader. The using block closes it at the end of the
                        // record, even when an exception jumps to the catch.
                        using (OracleConnection con2 = new OracleConnection(constring))
                        {
                            con2.Open();
                            var queryInsert = "";

                            // =================
                            // STATUS
                            // =================
                            string statusImportacao = "Não processado";

                            // The three timestamps are taken from separate DateTime.Now calls, so
                            // they can differ slightly. They use the same text pattern as the
                            // emission date before being bound to Date parameters.
                            string dataCriacao = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
                            string createdby = "importador";
                            string createddata = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
                            string changedby = "importador";
                            string changeddata = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
                            // Parsear XML
                            XmlNamespaceManager nsmgr = new XmlNamespaceManager(doc1.NameTable);
                            // Every XPath below uses the ns prefix bound to the ABRASF NFS-e
                            // namespace. Elements in any other namespace or in no namespace do not
                            // match, and each lookup then falls back to its ?? default.
                            nsmgr.AddNamespace("ns", "http://www.abrasf.org.br/nfse.xsd");

                            // The leading // selects the first InfNfse anywhere in the document.
                            // If it has no Numero, the text "0" is used and then padded like any
                            // other number.
                            string numeroRps = doc1.SelectSingleNode("//ns:InfNfse/ns:Numero", nsmgr)?.InnerText ?? "0";

                            // Ajuste do número da NFS-e de acordo com o tamanho passado pela tabela
                            numeroRps = numeroRps.PadLeft(tamanho, '0');
                            // Pad then cut to exactly tamanho characters. With width 8, "1234"
                            // becomes "00001234". With width 6, "123456789" is not padded and
                            // Substring(9 - 6) keeps "456789". A width of 0 gives an empty string,
                            // and a negative width makes PadLeft throw, which logs the record.
                            numeroRps = numeroRps.Substring(numeroRps.Length - tamanho);


                            // The series in the XML is used only when the configuration has no
                            // SERIERPS entry; otherwise the configured value replaces it for every
                            // record.
                            string serieRPS = doc1.SelectSingleNode("//ns:InfNfse/ns:DeclaracaoPrestacaoServico/ns:InfDeclaracaoPrestacaoServico/ns:Rps/ns:IdentificacaoRps/ns:Serie", nsmgr)?.InnerText ?? "0";
                            if (serieRpsConfig != "null")
                            {
                                serieRPS = serieRpsConfig;
                            }

                            string tipoRps = doc1.SelectSingleNode("//ns:InfNfse/ns:DeclaracaoPrestacaoServico/ns:InfDeclaracaoPrestacaoServico/ns:Rps/ns:IdentificacaoRps/ns:Tipo", nsmgr)?.InnerText ?? "";
                            // When DataEmissao is absent, a fixed default date text is used. The
                            // next statement reparses the value with the current culture and
                            // reformats it as yyyy/MM/dd HH:mm:ss; text that cannot be parsed
                            // throws and sends the record to the log.
                            string dataEmissao = doc1.SelectSingleNode("//ns:InfNfse/ns:DataEmissao", nsmgr)?.InnerText ?? "2000/01/01";

                            // Converter data para o formato correto
                            dataEmissao = DateTime.Parse(dataEmissao).ToString("yyyy/MM/dd HH:mm:ss");
                            string regimaEspeciaTributacao = doc1.SelectSingleNode("//ns:InfNfse/ns:DeclaracaoPrestacaoServico/ns:InfDeclaracaoPrestacaoServico/ns:RegimeEspecialTributacao", nsmgr)?.InnerText ?? "";
                            string simplesNacional = doc1.SelectSingleNode("//ns:InfNfse/ns:DeclaracaoPrestacaoServico/ns:InfDeclaracaoPrestacaoServico/ns:OptanteSimplesNacional", nsmgr)?.InnerText ?? "0";
                            string incentivadorCultural = doc1.SelectSingleNode("//ns:InfNfse/ns:DeclaracaoPrestacaoServico/ns:InfDeclaracaoPrestacaoServico/ns:IncentivoFiscal", nsmgr)?.InnerText ?? "";
                            string statusrps = doc1.SelectSingleNode("//ns:InfNfse/ns:DeclaracaoPrestacaoServico/ns:InfDeclaracaoPrestacaoServico/ns:Rps/ns:Status", nsmgr)?.InnerText ?? "";
                            // No default here, so an absent Competencia stays null; EscapeXml
                            // turns it into an empty dtCompetencia element.
                            string dtCompetencia = doc1.SelectSingleNode("//ns:InfNfse/ns:DeclaracaoPrestacaoServico/ns:InfDeclaracaoPrestacaoServico/ns:Competencia", nsmgr)?.InnerText;
                            string item_vlItem = doc1.SelectSingleNode("//ns:InfNfse/ns:DeclaracaoPrestacaoServico/ns:InfDeclaracaoPrestacaoServico/ns:Servico/ns:Valores/ns:ValorServicos", nsmgr)?.InnerText ?? "0";
                            // The same node as item_vlItem but with no fallback, so when
                            // ValorServicos is absent, vlUnit becomes an empty element while
                            // vlItem becomes "0".
                            string item_vlUnit = doc1.SelectSingleNode("//ns:InfNfse/ns:DeclaracaoPrestacaoServico/ns:InfDeclaracaoPrestacaoServico/ns:Servico/ns:Valores/ns:ValorServicos", nsmgr)?.InnerText;
                            string item_disServ = doc1.SelectSingleNode("//ns:InfNfse/ns:DeclaracaoPrestacaoServico/ns:InfDeclaracaoPrestacaoServico/ns:Servico/ns:Discriminacao", nsmgr)?.InnerText ?? "";

                            // Decode, then escape once. InnerText has already resolved XML
                            // entities, and HtmlDecode also resolves HTML entities still present
                            // as text. For example, source text "&amp;amp;" gives InnerText
                            // "&amp;", decodes to "&" and is escaped back to a single "&amp;"
                            // instead of a doubled one. The decoded item_disServ goes to the
                            // DISCRIMINACAO column; the escaped copy goes into the XML.
                            item_disServ = WebUtility.HtmlDecode($"{item_disServ}");
                            string item_disServF = EscapeXml(item_disServ);

                            string item_itensLisSer = doc1.SelectSingleNode("//ns:InfNfse/ns:DeclaracaoPrestacaoServico/ns:InfDeclaracaoPrestacaoServico/ns:Servico/ns:ItemListaServico", nsmgr)?.InnerText ?? "";
                            string item_cTribut = doc1.SelectSingleNode("//ns:InfNfse/ns:DeclaracaoPrestacaoServico/ns:InfDeclaracaoPrestacaoServico/ns:Servico/ns:CodigoTributacaoMunicipio", nsmgr)?.InnerText;
                            string cMunPrestD = doc1.SelectSingleNode("//ns:InfNfse/ns:DeclaracaoPrestacaoServico/ns:InfDeclaracaoPrestacaoServico/ns:Servico/ns:CodigoMunicipio", nsmgr)?.InnerText ?? "";

                            // Parsed with the current culture and turned into invariant text with
                            // two decimals, so a value like "5" becomes "5.00" before the scaling
                            // below.
                            string rawItemAliquota = doc1.SelectSingleNode("//ns:InfNfse/ns:DeclaracaoPrestacaoServico/ns:InfDeclaracaoPrestacaoServico/ns:Servico/ns:Valores/ns:Aliquota", nsmgr)?.InnerText ?? "0";
                            rawItemAliquota = double.Parse(rawItemAliquota).ToString("0.00", CultureInfo.InvariantCulture);
                            double itemAliquota = 0;
                            itemAliquota = Convert.ToDouble(rawItemAliquota);
                            // Brings any rate of 10 or more below 10 by dividing by the matching
                            // power of ten. For example, 2500 → 2.5, 250 → 2.5, 50 → 5 and 12 →
                            // 1.2, while values under 10 such as 5 or 0.05 stay as they are. A
                            // value of 10,000,000 or more is divided only by 1,000,000, so
                            // 25,000,000 becomes 25. The result feeds only the XML rate tags; the
                            // database rates are computed in SQL from the amounts.
                            if (itemAliquota >= 1000000)
                            {
                                itemAliquota = itemAliquota / 1000000;
                            }
                            else if (itemAliquota >= 100000)
                            {
                                itemAliquota = itemAliquota / 100000;
                            }
                            else if (itemAliquota >= 10000)
                            {
                                itemAliquota = itemAliquota / 10000;
                            }
                            else if (itemAliquota >= 1000)
                            {
                                itemAliquota = itemAliquota / 1000;
                            }
                            else if (itemAliquota >= 100)
                            {
                                itemAliquota = itemAliquota / 100;
                            }
                            else if (itemAliquota >= 10)
                            {
                                itemAliquota = itemAliquota / 10;
                            }
                            // Final rate text with two decimals and a dot separator, for example
                            // "2.50". It is placed in the XML without EscapeXml because it
                            // contains only digits and a dot.
                            rawItemAliquota = itemAliquota.ToString("0.00", CultureInfo.InvariantCulture).Replace(",", ".");


                            // Defaults to empty text, unlike the other reads of ValorServicos that
                            // default to "0", so vlBaseCalculo is empty when the node is missing
                            // and no fallback applies.
                            string item_baseCalc = doc1.SelectSingleNode("//ns:InfNfse/ns:DeclaracaoPrestacaoServico/ns:InfDeclaracaoPrestacaoServico/ns:Servico/ns:Valores/ns:ValorServicos", nsmgr)?.InnerText ?? "";
                            string vlIssNfse = doc1.SelectSingleNode("//ns:InfNfse/ns:ValoresNfse/ns:ValorIss", nsmgr)?.InnerText ?? "0";
                            // Parsed with the current culture; text that is not numeric throws
                            // here and the record goes to the log before anything is inserted.
                            Decimal VlIss = Convert.ToDecimal(vlIssNfse);
                            // The retained ISS is the same ValorIss text, written to both vlISSRet
                            // tags in the generated XML.
                            string itemvlIssRet = vlIssNfse;
                            string item_cTributMun = doc1.SelectSingleNode("//ns:InfNfse/ns:DeclaracaoPrestacaoServico/ns:InfDeclaracaoPrestacaoServico/ns:Servico/ns:CodigoTributacaoMunicipio", nsmgr)?.InnerText ?? "";

                            // Only the Cnpj child is read. A provider identified by another child
                            // of CpfCnpj gets an empty value, and the access key built later then
                            // consists of the number alone.
                            string prest_cpfCnpj = doc1.SelectSingleNode("//ns:InfNfse/ns:PrestadorServico/ns:IdentificacaoPrestador/ns:CpfCnpj/ns:Cnpj", nsmgr)?.InnerText ?? "";
                            string prest_inMunPrest = doc1.SelectSingleNode("//ns:InfNfse/ns:PrestadorServico/ns:IdentificacaoPrestador/ns:InscricaoMunicipal", nsmgr)?.InnerText ?? "";
                            string prest_rSocialPrest = doc1.SelectSingleNode("//ns:InfNfse/ns:PrestadorServico/ns:RazaoSocial", nsmgr)?.InnerText ?? "";
                            prest_rSocialPrest = WebUtility.HtmlDecode($"{prest_rSocialPrest}");
                            // The F suffix marks the escaped copy used in the XML; the unescaped
                            // prest_rSocialPrest is the one bound to NOME_EMISSOR.
                            string prest_rSocialPrestF = EscapeXml(prest_rSocialPrest);

                            // The trade name is read from the same RazaoSocial node as the legal
                            // name. It is escaped in place, so this variable already holds escaped
                            // text and goes into the template without another EscapeXml call.
                            string prest_nFantasiaPrest = doc1.SelectSingleNode("//ns:InfNfse/ns:PrestadorServico/ns:RazaoSocial", nsmgr)?.InnerText ?? "";
                            prest_nFantasiaPrest = WebUtility.HtmlDecode($"{prest_nFantasiaPrest}");
                            prest_nFantasiaPrest = EscapeXml(prest_nFantasiaPrest);

                            string prest_endPrest = doc1.SelectSingleNode("//ns:InfNfse/ns:PrestadorServico/ns:Endereco/ns:Endereco", nsmgr)?.InnerText ?? "";

                            prest_endPrest = WebUtility.HtmlDecode($"{prest_endPrest}");
                            string prest_endPrestF = EscapeXml(prest_endPrest);

                            string prest_nPrest = doc1.SelectSingleNode("//ns:InfNfse/ns:PrestadorServico/ns:Endereco/ns:Numero", nsmgr)?.InnerText ?? "";
                            string prest_cPrest = doc1.SelectSingleNode("//ns:InfNfse/ns:PrestadorServico/ns:Endereco/ns:Complemento", nsmgr)?.InnerText ?? "";
                            // Complemento is escaped but not HTML-decoded, unlike the address line
                            // above it, so an HTML entity left as text stays in its escaped form.
                            string prest_cPrestF = EscapeXml(prest_cPrest);

                            string prest_bPrest = doc1.SelectSingleNode("//ns:InfNfse/ns:PrestadorServico/ns:Endereco/ns:Bairro", nsmgr)?.InnerText ?? "";

                            string prest_cMunPrest = doc1.SelectSingleNode("//ns:InfNfse/ns:PrestadorServico/ns:Endereco/ns:CodigoMunicipio", nsmgr)?.InnerText ?? "";
                            string prest_ufPrest = doc1.SelectSingleNode("//ns:InfNfse/ns:PrestadorServico/ns:Endereco/ns:Uf", nsmgr)?.InnerText ?? "";
                            string prest_cepPrest = doc1.SelectSingleNode("//ns:InfNfse/ns:PrestadorServico/ns:Endereco/ns:Cep", nsmgr)?.InnerText ?? "";
                            string prest_telPrest = doc1.SelectSingleNode("//ns:InfNfse/ns:PrestadorServico/ns:Contato/ns:Telefone", nsmgr)?.InnerText ?? "";
                            string prest_emailPrest = doc1.SelectSingleNode("//ns:InfNfse/ns:PrestadorServico/ns:Contato/ns:Email", nsmgr)?.InnerText ?? "";

                            prest_emailPrest = WebUtility.HtmlDecode($"{prest_emailPrest}");
                            string prest_emailPrestF = EscapeXml(prest_emailPrest);

                            // As for the provider, only the Cnpj child of the service taker is
                            // read; another identifier leaves CNPJ_DESTINATARIO and the cnpjTom
                            // tags empty.
                            string tom_cpfCnpj = doc1.SelectSingleNode("//ns:InfNfse/ns:DeclaracaoPrestacaoServico/ns:InfDeclaracaoPrestacaoServico/ns:Tomador/ns:IdentificacaoTomador/ns:CpfCnpj/ns:Cnpj", nsmgr)?.InnerText ?? "";
                            string tom_inMunTont = doc1.SelectSingleNode("//ns:InfNfse/ns:DeclaracaoPrestacaoServico/ns:InfDeclaracaoPrestacaoServico/ns:Tomador/ns:IdentificacaoTomador/ns:InscricaoMunicipal", nsmgr)?.InnerText ?? "";
                            string tom_rSocialTom = doc1.SelectSingleNode("//ns:InfNfse/ns:DeclaracaoPrestacaoServico/ns:InfDeclaracaoPrestacaoServico/ns:Tomador/ns:RazaoSocial", nsmgr)?.InnerText ?? "";
                            tom_rSocialTom = WebUtility.HtmlDecode($"{tom_rSocialTom}");
                            string tom_rSocialTomF = EscapeXml(tom_rSocialTom);

                            string tom_endTom = doc1.SelectSingleNode("//ns:InfNfse/ns:DeclaracaoPrestacaoServico/ns:InfDeclaracaoPrestacaoServico/ns:Tomador/ns:Endereco/ns:Endereco", nsmgr)?.InnerText ?? "";
                            tom_endTom = WebUtility.HtmlDecode($"{tom_endTom}");
                            string tom_endTomF = EscapeXml(tom_endTom);

                            string tom_nTom = doc1.SelectSingleNode("//ns:InfNfse/ns:DeclaracaoPrestacaoServico/ns:InfDeclaracaoPrestacaoServico/ns:Tomador/ns:Endereco/ns:Numero", nsmgr)?.InnerText ?? "";
                            // Falls back to a single space rather than empty text, so cTom and
                            // Complemento are never empty elements.
                            string tom_cTom = doc1.SelectSingleNode("//ns:InfNfse/ns:DeclaracaoPrestacaoServico/ns:InfDeclaracaoPrestacaoServico/ns:Tomador/ns:Endereco/ns:Complemento", nsmgr)?.InnerText ?? " ";
                            string tom_cTomF = EscapeXml(tom_cTom);

                            string tom_bTom = doc1.SelectSingleNode("//ns:InfNfse/ns:DeclaracaoPrestacaoServico/ns:InfDeclaracaoPrestacaoServico/ns:Tomador/ns:Endereco/ns:Bairro", nsmgr)?.InnerText ?? "";
                            // Bairro is escaped once into the F copy here; the template uses that
                            // copy directly, because escaping it again would turn "&amp;" into
                            // "&amp;amp;".
                            string tom_bTomF = EscapeXml(tom_bTom);

                            string tom_cMunTom = doc1.SelectSingleNode("//ns:InfNfse/ns:DeclaracaoPrestacaoServico/ns:InfDeclaracaoPrestacaoServico/ns:Tomador/ns:Endereco/ns:CodigoMunicipio", nsmgr)?.InnerText ?? "";
                            string tom_ufTom = doc1.SelectSingleNode("//ns:InfNfse/ns:DeclaracaoPrestacaoServico/ns:InfDeclaracaoPrestacaoServico/ns:Tomador/ns:Endereco/ns:Uf", nsmgr)?.InnerText ?? "";
                            string tom_cepTom = doc1.SelectSingleNode("//ns:InfNfse/ns:DeclaracaoPrestacaoServico/ns:InfDeclaracaoPrestacaoServico/ns:Tomador/ns:Endereco/ns:Cep", nsmgr)?.InnerText ?? "";
                            string tom_telTom = doc1.SelectSingleNode("//ns:InfNfse/ns:DeclaracaoPrestacaoServico/ns:InfDeclaracaoPrestacaoServico/ns:Tomador/ns:Contato/ns:Telefone", nsmgr)?.InnerText ?? "";
                            string tom_emailTom = doc1.SelectSingleNode("//ns:InfNfse/ns:DeclaracaoPrestacaoServico/ns:InfDeclaracaoPrestacaoServico/ns:Tomador/ns:Contato/ns:Email", nsmgr)?.InnerText ?? "";
                            string tom_cPaisTomD = doc1.SelectSingleNode("//ns:InfNfse/ns:DeclaracaoPrestacaoServico/ns:InfDeclaracaoPrestacaoServico/ns:Tomador/ns:Endereco/ns:CodigoPais", nsmgr)?.InnerText ?? "";

                            // ==============================
                            // SERVIÇO
                            // ==============================
                            string vlServicos = doc1.SelectSingleNode("//ns:InfNfse/ns:DeclaracaoPrestacaoServico/ns:InfDeclaracaoPrestacaoServico/ns:Servico/ns:Valores/ns:ValorServicos", nsmgr)?.InnerText ?? "0";
                            // ValorDeducoes appears only in the vlDeducoes tag of the generated
                            // XML; no column of the insert receives it.
                            string vlDeducoes = doc1.SelectSingleNode("//ns:InfNfse/ns:DeclaracaoPrestacaoServico/ns:InfDeclaracaoPrestacaoServico/ns:Servico/ns:Valores/ns:ValorDeducoes", nsmgr)?.InnerText ?? "0";

                            // Pis, passar o número para Real com dois casas decimais
                            string vlPIS = doc1.SelectSingleNode("//ns:InfNfse/ns:DeclaracaoPrestacaoServico/ns:InfDeclaracaoPrestacaoServico/ns:Servico/ns:Valores/ns:ValorPis", nsmgr)?.InnerText ?? "0";
                            double vlPISF = 0;
                            vlPISF = Convert.ToDouble(vlPIS) / 100;

                            // Cofins, passar o número para Real com dois casas decimais
                            string vlCOFINS = doc1.SelectSingleNode("//ns:InfNfse/ns:DeclaracaoPrestacaoServico/ns:InfDeclaracaoPrestacaoServico/ns:Servico/ns:Valores/ns:ValorCofins", nsmgr)?.InnerText ?? "0";
                            double vlCOFINSF = 0;
                            // Same conversion as for PIS; here too the COFINS text, not the
                            // quotient, goes to the XML and to VLCOFINS.
                            vlCOFINSF = Convert.ToDouble(vlCOFINS) / 100;

                            // Inss, passar o número para Real com dois casas decimais
                            string vlINSS = doc1.SelectSingleNode("//ns:InfNfse/ns:DeclaracaoPrestacaoServico/ns:InfDeclaracaoPrestacaoServico/ns:Servico/ns:Valores/ns:ValorInss", nsmgr)?.InnerText ?? "0";
                            double vlINSSF = 0;
                            vlINSSF = Convert.ToDouble(vlINSS) / 100;

                            // Ir, passar o número para Real com dois casas decimais
                            string vlIR = doc1.SelectSingleNode("//ns:InfNfse/ns:DeclaracaoPrestacaoServico/ns:InfDeclaracaoPrestacaoServico/ns:Servico/ns:Valores/ns:ValorIr", nsmgr)?.InnerText ?? "0";
                            double vlIRF = 0;
                            vlIRF = Convert.ToDouble(vlIR) / 100;

                            // CsLL, passar o número para Real com dois casas decimais
                            string vlCSLL = doc1.SelectSingleNode("//ns:InfNfse/ns:DeclaracaoPrestacaoServico/ns:InfDeclaracaoPrestacaoServico/ns:Servico/ns:Valores/ns:ValorCsll", nsmgr)?.InnerText ?? "0";
                            double vlCSLLF = 0;
                            // The five conversions run in sequence, so the first non-numeric tax
                            // value among PIS, COFINS, INSS, IR and CSLL ends the record before
                            // the insert.
                            vlCSLLF = Convert.ToDouble(vlCSLL) / 100;

                            // Falls back to the text "2" when IssRetido is absent. The value goes
                            // to the RETIDO column and to the issRet and IssRetido tags.
                            string issRet = doc1.SelectSingleNode("//ns:InfNfse/ns:DeclaracaoPrestacaoServico/ns:InfDeclaracaoPrestacaoServico/ns:Servico/ns:IssRetido", nsmgr)?.InnerText ?? "2";
                            string vlIss = doc1.SelectSingleNode("//ns:InfNfse/ns:DeclaracaoPrestacaoServico/ns:InfDeclaracaoPrestacaoServico/ns:Servico/ns:Valores/ns:ValorIss", nsmgr)?.InnerText ?? "0";
                            string outrasRet = doc1.SelectSingleNode("//ns:InfNfse/ns:DeclaracaoPrestacaoServico/ns:InfDeclaracaoPrestacaoServico/ns:Servico/ns:Valores/ns:OutrasRetencoes", nsmgr)?.InnerText ?? "0";
                            string baseCalc = doc1.SelectSingleNode("//ns:InfNfse/ns:DeclaracaoPrestacaoServico/ns:InfDeclaracaoPrestacaoServico/ns:Servico/ns:Valores/ns:ValorServicos", nsmgr)?.InnerText ?? "0";
                            string vLiquidoNFse = doc1.SelectSingleNode("//ns:InfNfse/ns:DeclaracaoPrestacaoServico/ns:InfDeclaracaoPrestacaoServico/ns:Servico/ns:Valores/ns:ValorServicos", nsmgr)?.InnerText ?? "0";
                            // ValorTotalRecebido is read only as a substitute amount for the case
                            // where ValorServicos is missing or zero.
                            string vLiquidoNFseV2 = doc1.SelectSingleNode("//ns:InfNfse/ns:DeclaracaoPrestacaoServico/ns:InfDeclaracaoPrestacaoServico/ns:Servico/ns:Valores/ns:ValorTotalRecebido", nsmgr)?.InnerText ?? "0";
                            // ValorLiquidoNfse is read from ValoresNfse and is used only as the
                            // last fallback for the item value.
                            string vLiquid = doc1.SelectSingleNode("//ns:InfNfse/ns:ValoresNfse/ns:ValorLiquidoNfse", nsmgr)?.InnerText ?? "0";


                            // The comparison is on text, so only a missing node, which defaults to
                            // "0", or a literal "0" switches the five service amounts to
                            // ValorTotalRecebido; "0.00" does not. For example, with no
                            // ValorServicos and ValorTotalRecebido "150.00", vlServicos, vlItem,
                            // vlUnit, the base and the net value all become "150.00".
                            if (vLiquidoNFse == "0")
                            {
                                vLiquidoNFse = vLiquidoNFseV2;
                                item_vlItem = vLiquidoNFseV2;
                                vlServicos = vLiquidoNFseV2;
                                item_vlUnit = vLiquidoNFseV2;
                                item_baseCalc = vLiquidoNFseV2;
                            }
                            // If the item value is still the text "0" after the first fallback,
                            // ValorLiquidoNfse is used. It only changes item_vlItem, which is what
                            // the insert binds to VLSERVICOS.
                            if (item_vlItem == "0")
                            {
                                item_vlItem = vLiquid;
                            }

                            string descCond = doc1.SelectSingleNode("//ns:InfNfse/ns:DeclaracaoPrestacaoServico/ns:InfDeclaracaoPrestacaoServico/ns:Servico/ns:Valores/ns:DescontoCondicionado", nsmgr)?.InnerText ?? "0";
                            string descIncond = doc1.SelectSingleNode("//ns:InfNfse/ns:DeclaracaoPrestacaoServico/ns:InfDeclaracaoPrestacaoServico/ns:Servico/ns:Valores/ns:DescontoIncondicionado", nsmgr)?.InnerText ?? "0";
                            string itemListaServi = doc1.SelectSingleNode("//ns:InfNfse/ns:DeclaracaoPrestacaoServico/ns:InfDeclaracaoPrestacaoServico/ns:Servico/ns:ItemListaServico", nsmgr)?.InnerText ?? "0";
                            string cnae = doc1.SelectSingleNode("//ns:InfNfse/ns:DeclaracaoPrestacaoServico/ns:InfDeclaracaoPrestacaoServico/ns:Servico/ns:CodigoCnae", nsmgr)?.InnerText ?? "0";
                            string cTributMun = doc1.SelectSingleNode("//ns:InfNfse/ns:DeclaracaoPrestacaoServico/ns:InfDeclaracaoPrestacaoServico/ns:Servico/ns:CodigoTributacaoMunicipio", nsmgr)?.InnerText ?? "0";
                            string cMunServ = doc1.SelectSingleNode("//ns:InfNfse/ns:DeclaracaoPrestacaoServico/ns:InfDeclaracaoPrestacaoServico/ns:Servico/ns:CodigoMunicipio", nsmgr)?.InnerText ?? "0";
                            // Only the ISS rate comes from the XML after the scaling above; the
                            // other rates in the generated XML are fixed at "0", while the insert
                            // computes real rates from the amounts.
                            string aliquotaISS = rawItemAliquota;
                            string aliquotaPIS = "0";
                            string aliquotaCOFINS = "0";
                            string aliquotaIR = "0";
                            string aliquotaCSLL = "0";
                            string aliquotaINSS = "0";
                            string cExISS = doc1.SelectSingleNode("//ns:InfNfse/ns:DeclaracaoPrestacaoServico/ns:InfDeclaracaoPrestacaoServico/ns:Servico/ns:ExigibilidadeISS", nsmgr)?.InnerText ?? "0";
                            string cMunIncidencia = doc1.SelectSingleNode("//ns:InfNfse/ns:DeclaracaoPrestacaoServico/ns:InfDeclaracaoPrestacaoServico/ns:Servico/ns:MunicipioIncidencia", nsmgr)?.InnerText ?? "0";


                            // Read from the same node and cut to the same width as numeroRps, so
                            // both hold equal text. This copy feeds nNFSe, Numero in the rebuilt
                            // document and the access key.
                            string numeroValido = doc1.SelectSingleNode("//ns:InfNfse/ns:Numero", nsmgr)?.InnerText ?? "0";
                            numeroValido = numeroValido.PadLeft(tamanho, '0');
                            numeroValido = numeroValido.Substring(numeroValido.Length - tamanho);
                            string codVerifica = doc1.SelectSingleNode("//ns:InfNfse/ns:CodigoVerificacao", nsmgr)?.InnerText ?? "0";

                            // Código de verificação acima de 44 caracteres: usa a junção do CNPJ com o número
                            string numeroValido2 = doc1.SelectSingleNode("//ns:InfNfse/ns:Numero", nsmgr)?.InnerText ?? "0";
                            numeroValido2 = numeroValido2.PadLeft(tamanho, '0');
                            numeroValido2 = numeroValido2.Substring(numeroValido2.Length - tamanho);
                            string codVerificaN = doc1.SelectSingleNode("//ns:InfNfse/ns:CodigoVerificacao", nsmgr)?.InnerText ?? "0";
                            // A verification code longer than 44 characters is replaced by the
                            // provider CNPJ followed by the padded number. For example, CNPJ text
                            // C with number "00001234" gives C00001234, which also equals the
                            // access key.
                            if (codVerificaN.Length > 44)
                            {
                                codVerifica = prest_cpfCnpj + (numeroValido2);
                            }

                            // Raw DataEmissao text with no reformatting. The rebuilt DataEmissao
                            // element keeps the original format, while the dtEmisNFSe tags use the
                            // reformatted dataEmissao.
                            string dtEmis = doc1.SelectSingleNode("//ns:InfNfse/ns:DataEmissao", nsmgr)?.InnerText ?? "0";
                            string dtEmis2 = doc1.SelectSingleNode("//ns:InfNfse/ns:DataEmissao", nsmgr)?.InnerText ?? "0";
                            string dataEmissaoRps = doc1.SelectSingleNode("//ns:InfNfse/ns:DeclaracaoPrestacaoServico/ns:InfDeclaracaoPrestacaoServico/ns:Rps/ns:DataEmissao", nsmgr)?.InnerText ?? "0";
                            string optanteSimples = doc1.SelectSingleNode("//ns:InfNfse/ns:DeclaracaoPrestacaoServico/ns:InfDeclaracaoPrestacaoServico/ns:OptanteSimplesNacional", nsmgr)?.InnerText ?? "0";
                            string incentivador = doc1.SelectSingleNode("//ns:InfNfse/ns:DeclaracaoPrestacaoServico/ns:InfDeclaracaoPrestacaoServico/ns:IncentivoFiscal", nsmgr)?.InnerText ?? "0";
                            string competenci = doc1.SelectSingleNode("//ns:InfNfse/ns:DeclaracaoPrestacaoServico/ns:InfDeclaracaoPrestacaoServico/ns:Competencia", nsmgr)?.InnerText ?? "0";
                            string vlBaseCalc = doc1.SelectSingleNode("//ns:InfNfse/ns:DeclaracaoPrestacaoServico/ns:InfDeclaracaoPrestacaoServico/ns:Servico/ns:Valores/ns:ValorServicos", nsmgr)?.InnerText ?? "0";
                            // The generating body's municipality and state come from OrgaoGerador,
                            // unlike CODIGO_IBGE in the insert, which takes the provider's
                            // municipality.
                            string codIBGE = doc1.SelectSingleNode("//ns:InfNfse/ns:OrgaoGerador/ns:CodigoMunicipio", nsmgr)?.InnerText ?? "0";
                            string uF = doc1.SelectSingleNode("//ns:InfNfse/ns:OrgaoGerador/ns:Uf", nsmgr)?.InnerText ?? "0";

                            // Three parts: an RPS block with item, provider, taker and service
                            // data; a return block with fixed authorization text and status code;
                            // and a rebuilt CompNfse under prefeitura. Interpolated text goes
                            // through EscapeXml except formatted dates, rate numbers and the
                            // already escaped values (F variables and prest_nFantasiaPrest). The
                            // leading spaces inside each literal end up as whitespace text between
                            // elements.
                            String xmlTextNew = $@"<?xml version=""1.0"" encoding=""UTF-8""?><procNeoGridNFSe tpMsg=""retNFSe"" versao=""2.01"">" +
                                $@"                   <NeoGrid>" +
                                $@"                     <NeoGridRPS tpMsg=""retNFSe"" versao=""2.01"">" +
                                $@"                       <RPS>" +
                                $@"                           <nRPS>{EscapeXml(numeroRps)}</nRPS>" +
                                $@"                           <nSerieRPS>{EscapeXml(serieRPS)}</nSerieRPS>" +
                                $@"                           <seriePrestacao></seriePrestacao>" +
                                $@"                           <tpRPS>{EscapeXml(tipoRps)}</tpRPS>" +
                                $@"                           <dtEmisNFSe>{dataEmissao}</dtEmisNFSe>" +
                                $@"                           <natOp></natOp>" +
                                $@"                           <regEspTribut>{EscapeXml(regimaEspeciaTributacao)}</regEspTribut>" +
                                $@"                           <simplesNac>{EscapeXml(simplesNacional)}</simplesNac>" +
                                $@"                           <incentCult>{EscapeXml(incentivadorCultural)}</incentCult>" +
                                $@"                           <statusRPS>{EscapeXml(statusrps)}</statusRPS>" +
                                $@"                           <idERP/>" +
                                $@"                           <dtCompetencia></dtCompetencia>" +
                                $@"                           <incentFiscal/>" +
                                $@"                           <item>" +
                                $@"                               <vlItem>{EscapeXml(item_vlItem)}</vlItem>" +
                                $@"                               <qtde/>" +
                                $@"                               <vlUnit>{EscapeXml(item_vlUnit)}</vlUnit>" +
                                $@"                               <disServ>{item_disServF}</disServ>" +
                                $@"                               <CodigoItemListaServico>{EscapeXml(item_itensLisSer)}</CodigoItemListaServico>" +
                                $@"                               <cTribut>{EscapeXml(item_cTribut)}</cTribut>" +
                                $@"                               <vlISSRet>{EscapeXml(itemvlIssRet)}</vlISSRet>" +
                                $@"                               <cMunPrest>{EscapeXml(cMunPrestD)}</cMunPrest>" +
                                $@"                               <alItemListaServico>{rawItemAliquota}</alItemListaServico>" +
                                $@"                               <unItemListaServico/>" +
                                $@"                               <cItemListaServico/>" +
                                $@"                               <vlBaseCalculo>{EscapeXml(item_baseCalc)}</vlBaseCalculo>" +
                                $@"                               <vlISS>{EscapeXml(vlIssNfse)}</vlISS>" +
                                $@"                               <cTributMun>{EscapeXml(item_cTributMun)}</cTributMun>" +
                                $@"                           </item>" +
                                $@"                           <prestador>" +
                                $@"                               <cnpjPrest>{EscapeXml(prest_cpfCnpj)}</cnpjPrest>" +
                                $@"                               <inMunPrest>{EscapeXml(prest_inMunPrest)}</inMunPrest>" +
                                $@"                               <rSocialPrest>{prest_rSocialPrestF}</rSocialPrest>" +
                                $@"                               <nFantasiaPrest>{prest_nFantasiaPrest}</nFantasiaPrest>" +
                                $@"                               <endPrest>{prest_endPrestF}</endPrest>" +
                                $@"                               <nPrest>{EscapeXml(prest_nPrest)}</nPrest>" +
                                $@"                               <cPrest>{prest_cPrestF}</cPrest>" +
                                $@"                               <bPrest>{EscapeXml(prest_bPrest)}</bPrest>" +
                                $@"                               <cMunPrest>{EscapeXml(prest_cMunPrest)}</cMunPrest>" +
                                $@"                               <ufPrest>{EscapeXml(prest_ufPrest)}</ufPrest>" +
                                $@"                               <cepPrest>{EscapeXml(prest_cepPrest)}</cepPrest>" +
                                $@"                               <dddPrest/>" +
                                $@"                               <telPrest>{EscapeXml(prest_telPrest)}</telPrest>" +
                                $@"                               <emailPrest>{prest_emailPrestF}</emailPrest>" +
                                $@"                               <dtAdesaoSN/>" +
                                $@"                               <cAEDF/>" +
                                $@"                               <cIE/>" +
                                $@"                               <tpLogrPrest/>" +
                                $@"                           </prestador>" +
                                $@"                           <tomador>" +
                                $@"                               <cnpjTom>{EscapeXml(tom_cpfCnpj)}</cnpjTom>" +
                                $@"                               <inMunTom>{EscapeXml(tom_inMunTont)}</inMunTom>" +
                                $@"                               <rSocialTom>{tom_rSocialTomF}</rSocialTom>" +
                                $@"                               <tpLogrTom/>" +
                                $@"                               <endTom>{tom_endTomF}</endTom>" +
                                $@"                               <nTom>{EscapeXml(tom_nTom)}</nTom>" +
                                $@"                               <cTom>{tom_cTomF}</cTom>" +
                                $@"                               <bTom>{tom_bTomF}</bTom>" +
                                $@"                               <tpBTom/>" +
                                $@"                               <cMunTom>{EscapeXml(tom_cMunTom)}</cMunTom>" +
                                $@"                               <dMunTom/>" +
                                $@"                               <ufTom>{EscapeXml(tom_ufTom)}</ufTom>" +
                                $@"                               <cepTom>{EscapeXml(tom_cepTom)}</cepTom>" +
                                $@"                               <telTom>{EscapeXml(tom_telTom)}</telTom>" +
                                $@"                               <emailTom>{EscapeXml(tom_emailTom)}</emailTom>" +
                                $@"                               <cSituacaoEspTom/>" +
                                $@"                               <cTomEstrangeiro/>" +
                                $@"                               <cPais>{EscapeXml(tom_cPaisTomD)}</cPais>" +
                                $@"                               <dPais/>" +
                                $@"                               <cSiglaPais/>" +
                                $@"                           </tomador>" +
                                $@"                           <servico>" +
                                $@"                               <vlServicos>{EscapeXml(vlServicos)}</vlServicos>" +
                                $@"                               <vlDeducoes>{EscapeXml(vlDeducoes)}</vlDeducoes>" +
                                $@"                               <vlPIS>{EscapeXml(vlPIS)}</vlPIS>" +
                                $@"                               <vlCOFINS>{EscapeXml(vlCOFINS)}</vlCOFINS>" +
                                $@"                               <vlINSS>{EscapeXml(vlINSS)}</vlINSS>" +
                                $@"                               <vlIR>{EscapeXml(vlIR)}</vlIR>" +
                                $@"                               <vlCSLL>{EscapeXml(vlCSLL)}</vlCSLL>" +
                                $@"                               <issRet>{EscapeXml(issRet)}</issRet>" +
                                $@"                               <vlISS>{EscapeXml(vlIss)}</vlISS>" +
                                $@"                               <vlISSRet>{EscapeXml(itemvlIssRet)}</vlISSRet>" +
                                $@"                               <outrasRet>{EscapeXml(outrasRet)}</outrasRet>" +
                                $@"                               <baseCalculo>{EscapeXml(baseCalc)}</baseCalculo>" +
                                $@"                               <vliquiNFSe>{EscapeXml(vLiquidoNFse)}</vliquiNFSe>" +
                                $@"                               <descIncond>{EscapeXml(descIncond)}</descIncond>" +
                                $@"                               <descCond>{EscapeXml(descCond)}</descCond>" +
                                $@"                               <itemListaServ>{EscapeXml(itemListaServi)}</itemListaServ>" +
                                $@"                               <cnae>{EscapeXml(cnae)}</cnae>" +
                                $@"                               <cTributMun>{EscapeXml(cTributMun)}</cTributMun>" +
                                $@"                               <cMunServ>{EscapeXml(cMunServ)}</cMunServ>" +
                                $@"                               <alISS>{aliquotaISS}</alISS>" +
                                $@"                               <tribut/>" +
                                $@"                               <alPIS>{aliquotaPIS}</alPIS>" +
                                $@"                               <alCOFINS>{aliquotaCOFINS}</alCOFINS>" +
                                $@"                               <alIR>{aliquotaIR}</alIR>" +
                                $@"                               <alCSLL>{aliquotaCSLL}</alCSLL>" +
                                $@"                               <alINSS>{aliquotaINSS}</alINSS>" +
                                $@"                               <CodigoCfps/>" +
                                $@"                               <dMunServ/>" +
                                $@"                               <cTipoLancamento/>" +
                                $@"                               <cPais/>" +
                                $@"                               <cExISS>{EscapeXml(cExISS)}</cExISS>" +
                                $@"                               <cMunIncidencia>{EscapeXml(cMunIncidencia)}</cMunIncidencia>" +
                                $@"                               <endPrest>{prest_endPrestF}</endPrest>" +
                                $@"                               <nPrest>{EscapeXml(prest_nPrest)}</nPrest>" +
                                $@"                               <cPrest>{prest_cPrestF}</cPrest>" +
                                $@"                               <bPrest>{EscapeXml(prest_bPrest)}</bPrest>" +
                                $@"                               <cMunPrest>{EscapeXml(prest_cMunPrest)}</cMunPrest>" +
                                $@"                               <cUF>{EscapeXml(prest_ufPrest)}</cUF>" +
                                $@"                               <cCep>{EscapeXml(prest_cepPrest)}</cCep>" +
                                $@"                           </servico>" +
                                $@"                           <descricao>" +
                                $@"                               <desRPS/>" +
                                $@"                           </descricao>" +
                                $@"                       </RPS>" +
                                $@"                     </NeoGridRPS>" +
                                $@"                     <retNeoGridNFSe>" +
                                $@"                       <nRPS>{EscapeXml(numeroRps)}</nRPS>" +
                                $@"                       <nSerieRPS>{EscapeXml(serieRPS)}</nSerieRPS>" +
                                $@"                       <cnpjPrest>{EscapeXml(prest_cpfCnpj)}</cnpjPrest>" +
                                $@"                       <nNFSe>{EscapeXml(numeroValido)}</nNFSe>" +
                                $@"                       <cVerificaNFSe>{EscapeXml(codVerifica)}</cVerificaNFSe>" +
                                $@"                       <dtEmisNFSe>{dataEmissao}</dtEmisNFSe>" +
                                $@"                       <dtCompetencia>{EscapeXml(dtCompetencia)}</dtCompetencia>" +
                                $@"                       <xMotivo>Autorizado uso da NFS-e</xMotivo>" +
                                $@"                       <cStat>100</cStat>" +
                                $@"                       <tpRPS>{EscapeXml(tipoRps)}</tpRPS>" +
                                $@"                     </retNeoGridNFSe>" +
                                $@"                   </NeoGrid>" +
                                $@"                   <prefeitura>" +
                                $@"                       <NFSe>" +
                                $@"                           <CompNfse>" +
                                $@"                               <Nfse>" +
                                $@"                                   <InfNfse>" +
                                $@"                                       <Numero>{EscapeXml(numeroValido)}</Numero>" +
                                $@"                                       <CodigoVerificacao>{EscapeXml(codVerifica)}</CodigoVerificacao>" +
                                $@"                                       <DataEmissao>{EscapeXml(dtEmis)}</DataEmissao>" +
                                $@"                                       <IdentificacaoRps>" +
                                $@"                                           <Numero>{EscapeXml(numeroRps)}</Numero>" +
                                $@"                                           <Serie>{EscapeXml(serieRPS)}</Serie>" +
                                $@"                                           <Tipo>{EscapeXml(tipoRps)}</Tipo>" +
                                $@"                                       </IdentificacaoRps>" +
                                $@"                                       <DataEmissaoRps>{EscapeXml(dataEmissaoRps)}</DataEmissaoRps>" +
                                $@"                                       <NaturezaOperacao/>" +
                                $@"                                       <OptanteSimplesNacional>{EscapeXml(optanteSimples)}</OptanteSimplesNacional>" +
                                $@"                                       <IncentivadorCultural>{EscapeXml(incentivador)}</IncentivadorCultural>" +
                                $@"                                       <Competencia>{EscapeXml(competenci)}</Competencia>" +
                                $@"                                       <Servico>" +
                                $@"                                           <Valores>" +
                                $@"                                               <ValorServicos>{EscapeXml(vlBaseCalc)}</ValorServicos>" +
                                $@"                                               <IssRetido>{EscapeXml(issRet)}</IssRetido>" +
                                $@"                                               <ValorIss>{EscapeXml(vlIss)}</ValorIss>" +
                                $@"                                               <BaseCalculo>{EscapeXml(baseCalc)}</BaseCalculo>" +
                                $@"                                               <Aliquota>{rawItemAliquota}</Aliquota>" +
                                $@"                                               <ValorLiquidoNfse>{EscapeXml(vLiquidoNFse)}</ValorLiquidoNfse>" +
                                $@"                                           </Valores>" +
                                $@"                                           <ItemListaServico>{EscapeXml(itemListaServi)}</ItemListaServico>" +
                                $@"                                           <CodigoTributacaoMunicipio>{EscapeXml(cTributMun)}</CodigoTributacaoMunicipio>" +
                                $@"                                           <Discriminacao>{item_disServF}</Discriminacao>" +
                                $@"                                           <CodigoMunicipio>{EscapeXml(cMunServ)}</CodigoMunicipio>" +
                                $@"                                       </Servico>" +
                                $@"                                       <PrestadorServico>" +
                                $@"                                           <IdentificacaoPrestador>" +
                                $@"                                               <Cnpj>{EscapeXml(prest_cpfCnpj)}</Cnpj>" +
                                $@"                                               <InscricaoMunicipal>{EscapeXml(prest_inMunPrest)}</InscricaoMunicipal>" +
                                $@"                                           </IdentificacaoPrestador>" +
                                $@"                                           <RazaoSocial>{prest_rSocialPrestF}</RazaoSocial>" +
                                $@"                                           <NomeFantasia>{prest_nFantasiaPrest}</NomeFantasia>" +
                                $@"                                           <Endereco>" +
                                $@"                                               <Endereco>{prest_endPrestF}</Endereco>" +
                                $@"                                               <Numero>{EscapeXml(prest_nPrest)}</Numero>" +
                                $@"                                               <Complemento>{prest_cPrestF}</Complemento>" +
                                $@"                                               <Bairro>{EscapeXml(prest_bPrest)}</Bairro>" +
                                $@"                                               <CodigoMunicipio>{EscapeXml(prest_cMunPrest)}</CodigoMunicipio>" +
                                $@"                                               <Uf>{EscapeXml(prest_ufPrest)}</Uf>" +
                                $@"                                               <Cep>{EscapeXml(prest_cepPrest)}</Cep>" +
                                $@"                                           </Endereco>" +
                                $@"                                           <Contato>" +
                                $@"                                               <Telefone>{EscapeXml(prest_telPrest)}</Telefone>" +
                                $@"                                               <Email>{prest_emailPrestF}</Email>" +
                                $@"                                           </Contato>" +
                                $@"                                       </PrestadorServico>" +
                                $@"                                       <TomadorServico>" +
                                $@"                                           <IdentificacaoTomador>" +
                                $@"                                               <CpfCnpj>" +
                                $@"                                                   <Cnpj>{EscapeXml(tom_cpfCnpj)}</Cnpj>" +
                                $@"                                               </CpfCnpj>" +
                                $@"                                               <InscricaoMunicipal>{EscapeXml(tom_inMunTont)}</InscricaoMunicipal>" +
                                $@"                                           </IdentificacaoTomador>" +
                                $@"                                           <RazaoSocial>{tom_rSocialTomF}</RazaoSocial>" +
                                $@"                                           <Endereco>" +
                                $@"                                               <Endereco>{tom_endTomF}</Endereco>" +
                                $@"                                               <Numero>{EscapeXml(tom_nTom)}</Numero>" +
                                $@"                                               <Bairro>{tom_bTomF}</Bairro>" +
                                $@"                                               <CodigoMunicipio>{EscapeXml(tom_cMunTom)}</CodigoMunicipio>" +
                                $@"                                               <Uf>{EscapeXml(tom_ufTom)}</Uf>" +
                                $@"                                               <Cep>{EscapeXml(tom_cepTom)}</Cep>" +
                                $@"                                           </Endereco>" +
                                $@"                                           <Contato>" +
                                $@"                                               <Telefone>{EscapeXml(tom_telTom)}</Telefone>" +
                                $@"                                               <Email>{EscapeXml(tom_emailTom)}</Email>" +
                                $@"                                           </Contato>" +
                                $@"                                       </TomadorServico>" +
                                $@"                                       <OrgaoGerador>" +
                                $@"                                           <CodigoMunicipio>{EscapeXml(codIBGE)}</CodigoMunicipio>" +
                                $@"                                           <Uf>{EscapeXml(uF)}</Uf>" +
                                $@"                                       </OrgaoGerador>" +
                                $@"                                   </InfNfse>" +
                                $@"                               </Nfse>" +
                                $@"                           </CompNfse>" +
                                $@"                       </NFSe>" +
                                $@"                   </prefeitura>" +
                                $@"                </procNeoGridNFSe>";



                            // INSERT … SELECT FROM DUAL adds at most one row. It adds nothing,
                            // without raising an error, when the emission date is before the
                            // configured start date or when the access key already exists. Each
                            // rate is ROUND(amount / NULLIF(services, 0) * 100, 2); for example
                            // ISS 50 on services 1000 gives 5.00, and services of 0 give NULL
                            // instead of a division error. The COMMIT inside the block commits
                            // each record on its own.
                            queryInsert = @"BEGIN
                     INSERT INTO LORDEVIO_NFSE (
                          CHAVEACESSO, CNPJ_EMISSOR, NOME_EMISSOR, IE_EMISSOR, IM_EMISSOR, CIDADE_EMISSOR,
                          UF_EMISSOR, CODIGO_IBGE, CNPJ_DESTINATARIO, NOME_DESTINATARIO, STATUS_IMPORTACAO,
                          NUMERONFE, DATAEMISSAO, DATACRIACAO, NUMERORPS, SERIERPS, CODIGOSERVICO,
                          VLSERVICOS, ALIQUOTASERVICOS, VLISS, VLPIS, ALIQUOTAPIS, VLCOFINS,
                          ALIQUOTACOFINS, VLCSLL, ALIQUOTACSLL, VLIRRF, ALIQUOTAIRRF, VLINSS,
                          ALIQUOTAINSS, VLRETOUTRAS, RETIDO, DESCONTOCONDICIONADO, DESCONTOINCONDICIONADO,
                          DISCRIMINACAO, CODIGOVERIFICACAO, XML_TEXTO, ID, RECCREATEDBY, RECCREATEDON,
                          RECMODIFIEDBY, RECMODIFIEDON
                     ) SELECT
                          :CHAVEACESSO, :CNPJ_EMISSOR, :NOME_EMISSOR, :IE_EMISSOR, :IM_EMISSOR, :CIDADE_EMISSOR,
                          :UF_EMISSOR, :CODIGO_IBGE, :CNPJ_DESTINATARIO, :NOME_DESTINATARIO, :STATUS_IMPORTACAO,
                          :NUMERONFE, :DATAEMISSAO, :DATACRIACAO, :NUMERORPS, :SERIERPS, :CODIGOSERVICO,
                          :VLSERVICOS,
                          ROUND(:VLISS / NULLIF(:VLSERVICOS, 0) * 100, 2) AS ALIQUOTASERVICOS,
                          :VLISS, :VLPIS,
                          ROUND(:VLPIS / NULLIF(:VLSERVICOS, 0) * 100, 2) AS ALIQUOTAPIS,
                          :VLCOFINS,
                          ROUND(:VLCOFINS / NULLIF(:VLSERVICOS, 0) * 100, 2) AS ALIQUOTACOFINS,
                          :VLCSLL,
                          ROUND(:VLCSLL / NULLIF(:VLSERVICOS, 0) * 100, 2) AS ALIQUOTACSLL,
                          :VLIR,
                          ROUND(:VLIR / NULLIF(:VLSERVICOS, 0) * 100, 2) AS ALIQUOTAIRRF,
                          :VLINSS,
                          ROUND(:VLINSS / NULLIF(:VLSERVICOS, 0) * 100, 2) AS ALIQUOTAINSS,
                          :VLRETOUTRAS, :RETIDO, :DESCONTOCONDICIONADO, :DESCONTOINCONDICIONADO, :DISCRIMINACAO,
                          :CODIGOVERIFICACAO, :XML_TEXTO, :ID, :RECCREATEDBY, :RECCREATEDON, :RECMODIFIEDBY, :RECMODIFIEDON
                     FROM DUAL
                     WHERE :DATAEMISSAO >= :DATAEMISSAONFSE
                     AND NOT EXISTS (SELECT 1 FROM LORDEVIO_NFSE WHERE CHAVEACESSO = :CHAVEACESSO);
                   COMMIT;
                   END;";

                            var cmd2 = new OracleCommand(queryInsert, con2);
                            // Binding by name is required because placeholders repeat (:VLSERVICOS
                            // seven times, :CHAVEACESSO and :DATAEMISSAO twice) and the Add calls
                            // below are not in SQL order; bound by position, values would land in
                            // the wrong slots.
                            cmd2.BindByName = true;

                            // The duplicate check uses this key, provider CNPJ plus padded number.
                            // A second document from the same provider with the same number is
                            // skipped. A change to tamanho changes the key, so numbers already
                            // imported at the old width are no longer seen as duplicates.
                            cmd2.Parameters.Add("CHAVEACESSO", OracleDbType.Varchar2).Value = prest_cpfCnpj + (numeroValido);
                            cmd2.Parameters.Add("CNPJ_EMISSOR", OracleDbType.Varchar2).Value = prest_cpfCnpj;
                            // Decoded but unescaped text goes to the database; only the XML copies
                            // are escaped.
                            cmd2.Parameters.Add("NOME_EMISSOR", OracleDbType.Varchar2).Value = prest_rSocialPrest;
                            cmd2.Parameters.Add("IE_EMISSOR", OracleDbType.Varchar2).Value = "";
                            cmd2.Parameters.Add("IM_EMISSOR", OracleDbType.Varchar2).Value = prest_inMunPrest;
                            cmd2.Parameters.Add("CIDADE_EMISSOR", OracleDbType.Varchar2).Value = prest_cMunPrest;
                            cmd2.Parameters.Add("UF_EMISSOR", OracleDbType.Varchar2).Value = prest_ufPrest;
                            // CIDADE_EMISSOR and CODIGO_IBGE both receive the provider's
                            // municipality code.
                            cmd2.Parameters.Add("CODIGO_IBGE", OracleDbType.Varchar2).Value = prest_cMunPrest;
                            cmd2.Parameters.Add("CNPJ_DESTINATARIO", OracleDbType.Varchar2).Value = tom_cpfCnpj;
                            cmd2.Parameters.Add("NOME_DESTINATARIO", OracleDbType.Varchar2).Value = tom_rSocialTom;
                            cmd2.Parameters.Add("STATUS_IMPORTACAO", OracleDbType.Varchar2).Value = statusImportacao;
                            // NUMERONFE and NUMERORPS both receive the padded InfNfse number, not
                            // the RPS number inside IdentificacaoRps.
                            cmd2.Parameters.Add("NUMERONFE", OracleDbType.Varchar2).Value = numeroRps;
                            // Compared in the WHERE clause against :DATAEMISSAONFSE. Both sides
                            // are text in the same yyyy/MM/dd HH:mm:ss pattern before binding as
                            // Date.
                            cmd2.Parameters.Add("DATAEMISSAO", OracleDbType.Date).Value = dataEmissao;
                            cmd2.Parameters.Add("DATACRIACAO", OracleDbType.Date).Value = dataCriacao;
                            cmd2.Parameters.Add("NUMERORPS", OracleDbType.Varchar2).Value = numeroRps;
                            cmd2.Parameters.Add("SERIERPS", OracleDbType.Varchar2).Value = serieRPS;
                            cmd2.Parameters.Add("CODIGOSERVICO", OracleDbType.Varchar2).Value = item_itensLisSer;
                            // After the two fallbacks above, this may be ValorServicos,
                            // ValorTotalRecebido or ValorLiquidoNfse, and every computed rate in
                            // the insert divides by it.
                            cmd2.Parameters.Add("VLSERVICOS", OracleDbType.Decimal).Value = item_vlItem;
                            cmd2.Parameters.Add("VLISS", OracleDbType.Decimal).Value = vlIssNfse;
                            cmd2.Parameters.Add("VLPIS", OracleDbType.Decimal).Value = vlPIS;
                            cmd2.Parameters.Add("VLCOFINS", OracleDbType.Decimal).Value = vlCOFINS;
                            cmd2.Parameters.Add("VLCSLL", OracleDbType.Decimal).Value = vlCSLL;
                            cmd2.Parameters.Add("VLIR", OracleDbType.Decimal).Value = vlIR;
                            cmd2.Parameters.Add("VLINSS", OracleDbType.Decimal).Value = vlINSS;
                            cmd2.Parameters.Add("DESCONTOCONDICIONADO", OracleDbType.Decimal).Value = descCond;
                            cmd2.Parameters.Add("DESCONTOINCONDICIONADO", OracleDbType.Decimal).Value = descIncond;
                            cmd2.Parameters.Add("VLRETOUTRAS", OracleDbType.Decimal).Value = outrasRet;
                            cmd2.Parameters.Add("RETIDO", OracleDbType.Varchar2).Value = issRet;
                            cmd2.Parameters.Add("DISCRIMINACAO", OracleDbType.Varchar2).Value = item_disServ;
                            cmd2.Parameters.Add("CODIGOVERIFICACAO", OracleDbType.Varchar2).Value = codVerifica;
                            // Stores the rebuilt wrapper document, not the original text read from
                            // the staging row.
                            cmd2.Parameters.Add("XML_TEXTO", OracleDbType.Clob).Value = xmlTextNew;
                            cmd2.Parameters.Add("ID", OracleDbType.Int32).Value = id;
                            // The configured start date read before the try. It is bound only for
                            // the date filter and is not stored.
                            cmd2.Parameters.Add("DATAEMISSAONFSE", OracleDbType.Date).Value = dataIni;
                            cmd2.Parameters.Add("RECCREATEDBY", OracleDbType.Varchar2).Value = createdby;
                            cmd2.Parameters.Add("RECCREATEDON", OracleDbType.Date).Value = createddata;
                            cmd2.Parameters.Add("RECMODIFIEDBY", OracleDbType.Varchar2).Value = changedby;
                            cmd2.Parameters.Add("RECMODIFIEDON", OracleDbType.Date).Value = changeddata;

                            // Runs the whole block, including its COMMIT. Skipped inserts and real
                            // inserts both return without an exception.
                            cmd2.ExecuteNonQuery();
                        }
                    }
                }
                catch (Exception error)
                {
                    // Opens a fresh connection for each failure. The log id is the current maximum
                    // plus one, and the message gets the routine's name as a prefix. If this
                    // logging itself throws, the exception leaves the catch and ends the method.
                    var connectionerro = new OracleConnection(constring);
                    connectionerro.Open();
                    string queryinsertlog = @"BEGIN
                                        INSERT INTO LORDEVIO_LOG (ID, DATAHORA, MENSAGEM)
                                        VALUES ((SELECT NVL(MAX(ID), 0) + 1 FROM LORDEVIO_LOG), SYSDATE, 'Problema na rotina Oracle_Qive_NFSe.Oracle_Importa_LordeVio_NFse ' || :MENSAGEM);

                                        COMMIT;
                                    END;";
                    var cmderro = new OracleCommand(queryinsertlog, connectionerro);
                    // The command binds by position, which is the default here, and has a single
                    // placeholder, so the '@' in the parameter name plays no part in matching.
                    cmderro.Parameters.Add("@MENSAGEM", OracleDbType.Varchar2).Value = error.Message;
                    cmderro.ExecuteNonQuery();
                    connectionerro.Close();
                }
            }

            // Atualizar status no XML para 1
            sql = @"BEGIN
                      UPDATE LORDEVIO_XML
                      SET STATUS = 1
                      WHERE STATUS = 0
                        AND ID IN (SELECT ID FROM LORDEVIO_NFSE)
                        AND TIPO = 'NFSe';

                      COMMIT;
                    END;";

            // Sets status 1 only for staging rows whose ID exists in LORDEVIO_NFSE. Rows that
            // failed, had another root element, were filtered out by the start date or had a
            // duplicate key stay at 0 and are read again on the next run. It uses the outer
            // connection after the loop has finished with the reader.
            OracleCommand dCmd2 = new OracleCommand(sql, con);
            dCmd2.ExecuteNonQuery();

            // Releases the outer connection; the reader and commands created on it are not
            // disposed separately.
            con.Close();
        }

        /// <summary>
        /// SecurityElement.Escape replaces &amp;, &lt;, &gt;, " and ' with XML entities, so
        /// "A&lt;B" becomes "A&amp;lt;B". Null becomes empty text, so absent optional nodes give
        /// empty elements in the generated XML.
        /// </summary>
        private static string EscapeXml(string value)
        {
            return SecurityElement.Escape(value ?? "");
        }
    }
}
