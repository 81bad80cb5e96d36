/*
 * Imports service-invoice XML files into the LORDEVIO_NFSE table. The source folder, destination
 * folder and disposal mode all come from the LORDEVIO_CONFIG table. Two static entry points share
 * that configuration and folder but differ in the root element they accept, the tags they read and
 * what they store as the XML text. Each opens one connection for configuration and error logging,
 * then loads every *.xml file in the folder and skips files whose root does not match. It extracts
 * values by tag name or XPath and inserts one row per file through a second connection. It then
 * moves or deletes the file. Any exception while handling a file becomes a LORDEVIO_LOG row, and
 * the loop continues.
 */
using System;
using System.Data.SqlClient;
using System.Xml;
using System.IO;
using  System.Net;
using System.Security;
namespace Importacao_XML
{
    /// <summary>
    /// Holds only static routines and no state. Each call reads configuration afresh and shares
    /// nothing with the other method except the source folder. A file whose root one method rejects
    /// is left in place for the other.
    /// </summary>
    class Importa_NFSe
    {
        /// <summary>
        /// Imports every file in the configured folder whose root element is NFe. constring is used
        /// for the long-lived connection that reads configuration and writes log rows, and again
        /// per file for the insert. Per-file failures are logged and skipped. Failures before the
        /// loop, such as a bad configuration value or a missing folder, propagate to the caller.
        /// </summary>
        public static void Importa_LordeVio_NFSe (string constring)
        {
            // Scalar subqueries in a SELECT with no FROM yield exactly one row, so the Read below
            // finds a row even when keys are absent. A missing key gives NULL in its column, and a
            // key stored twice makes its subquery fail. DESTINO_XML_ARQUIVEI must hold text that
            // CONVERT can turn into an int.
            string SQLQuery = @"SELECT 
                                  (SELECT VALOR FROM LORDEVIO_CONFIG WHERE CHAVE = 'DIRETORIO_XML_ARQUIVEI') AS DIRETORIO
                                 ,(SELECT VALOR FROM LORDEVIO_CONFIG WHERE CHAVE = 'DIRETORIO_XML_DESTINO' ) AS DIRETORIO_DESTINO
                                 ,CONVERT(INT,(SELECT VALOR FROM LORDEVIO_CONFIG WHERE CHAVE = 'DESTINO_XML_ARQUIVEI'  )) AS DESTINO_XML";
            // Not in a using block: it stays open for the whole loop because the catch block
            // writes its log rows through it.
            SqlConnection sqlconn = new SqlConnection(constring);
            sqlconn.Open();

            SqlCommand sqlcommres = new SqlCommand(SQLQuery, sqlconn);
            SqlDataReader sdr = sqlcommres.ExecuteReader();

            sdr.Read(); //Chama o primeiro registro
            // GetString throws on a NULL column, which is how a missing DIRETORIO_XML_ARQUIVEI or
            // DIRETORIO_XML_DESTINO key surfaces. This happens outside the try, so it ends the
            // whole import before any file is read.
            string diretorio = sdr.GetString(0);
            string diretorio_destino = sdr.GetString(1);
            // Only 1 (move) and 0 (delete) lead to any action after an insert. Any other integer
            // leaves imported files where they are, so the next run reads and inserts them again.
            int destino_xml = sdr.GetInt32(2);

            // Lists only the top level of the folder, not subfolders, and each entry includes the
            // folder prefix. The list is taken once, so files that arrive while the loop runs wait
            // for the next call.
            string[] paths = System.IO.Directory.GetFiles(diretorio, "*.xml");
            //foreach de varredura simples
            foreach (var file in paths)
            {
                // A fresh document per file keeps lookups from seeing nodes of a previously loaded
                // file.
                XmlDocument xmlDoc = new XmlDocument();
                // Parsing, extraction, the insert and the move or delete all sit inside this try,
                // so one file's failure is logged and the loop goes on. A file that fails before
                // the move or delete stays in the source folder.
                try
                {
                    // Malformed XML or an unreadable file throws here and goes to the log.
                    xmlDoc.Load(file);
                    XmlElement raiz = xmlDoc.DocumentElement;
                    // Name is the qualified name, so a prefixed root such as ns:NFe does not
                    // match. Non-matching files are skipped without any log entry and left in the
                    // folder.
                    if (raiz.Name == "NFe")
                    {
                        // GetElementsByTagName searches the whole document in document order, so
                        // index 0 is the first CNPJ element wherever it sits. When the requested
                        // position does not exist, the list indexer yields null and reading
                        // InnerText throws. That sends the file to the log, so every tag read this
                        // way is required.
                        string ChaveAcesso_CNPJ_EMISSOR                      = xmlDoc.GetElementsByTagName("CNPJ")[0].InnerText;
                        string ChaveAcesso_NUMERONFE                         = xmlDoc.GetElementsByTagName("NumeroNFe")[0].InnerText;
                        string NOME_EMISSOR                                  = xmlDoc.GetElementsByTagName("RazaoSocialPrestador")[0].InnerText;
                        string IM_EMISSOR                                    = xmlDoc.GetElementsByTagName("InscricaoPrestador")[0].InnerText;
                        // The second CNPJ element in document order is stored as the recipient's.
                        // A file with a single CNPJ element fails here.
                        string CNPJ_DESTINATARIO                             = xmlDoc.GetElementsByTagName("CNPJ")[1].InnerText;
                        string NOME_DESTINATARIO                             = xmlDoc.GetElementsByTagName("RazaoSocialTomador")[0].InnerText;

                        string DataEmissaoNFe                                = xmlDoc.GetElementsByTagName("DataEmissaoNFe")[0].InnerText;
                        // DateTime.Parse uses the current culture. The '/' and ':' in the output
                        // pattern are replaced by that culture's date and time separators. Both
                        // the accepted input and the exact stored text therefore depend on the
                        // machine's culture settings. An unparsable date throws and is logged.
                        string DATAEMISSAO                                   = DateTime.Parse(DataEmissaoNFe).ToString("yyyy/MM/dd HH:mm:ss");

                        string CIDADE_EMISSOR                                = xmlDoc.GetElementsByTagName("Cidade")[0].InnerText;
                        string UF_EMISSOR                                    = xmlDoc.GetElementsByTagName("UF")[0].InnerText;
                        string CODIGOSERVICO                                 = xmlDoc.GetElementsByTagName("CodigoServico")[0].InnerText;
                        string VLSERVICOS                                    = xmlDoc.GetElementsByTagName("ValorServicos")[0].InnerText;
                        string VLISS                                         = xmlDoc.GetElementsByTagName("ValorISS")[0].InnerText;
                        string AliquotaServicos                              = xmlDoc.GetElementsByTagName("AliquotaServicos")[0].InnerText;
                        // An exact "0" becomes "0.0000". Any other value is right-padded with
                        // zeros to six characters: in a culture with a period as decimal
                        // separator, "0.02" becomes "0.0200". Values six or more characters long
                        // are left unchanged.
                        string ALIQUOTASERVICOS                              = AliquotaServicos == "0" ? "0.0000" : AliquotaServicos.PadRight(6, '0'); ;                            
                        // Dividing by 100 turns the padded text into a fraction. In such a culture
                        // "0.0200" parses as 0.02 and becomes 0.0002, whose text is "0.0002", and
                        // "0.0000" becomes "0". Both parsing and formatting use the current
                        // culture.
                        ALIQUOTASERVICOS                                     = Convert.ToString(Convert.ToDouble(ALIQUOTASERVICOS) / 100);
                        // A culture that formats decimals with a comma would give "0,0002". This
                        // turns it into "0.0002" before the value is stored and embedded in the
                        // XML.
                        ALIQUOTASERVICOS                                     = ALIQUOTASERVICOS.Replace(",", ".");
                        string DISCRIMINACAO                                 = xmlDoc.GetElementsByTagName("Discriminacao")[0].InnerText;

                        // Every inserted row starts with this fixed status text.
                        string STATUS_IMPORTACAO                             = "0 - Não Processado";
                        // Taken from the first CodigoVerificacao element anywhere in the file, and
                        // required like the other GetElementsByTagName reads.
                        string CODIGOVERIFICACAO                             = xmlDoc.GetElementsByTagName("CodigoVerificacao")[0].InnerText;

                        // Audit values: creator and modifier are the fixed name importador, and
                        // the three timestamps are the local time at which this file is processed.
                        // They are formatted with the same culture-dependent pattern as the
                        // emission date.
                        string reccreatedby                                 = "importador";
                        string reccreatedon                                 = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
                        string recmodifiedby                                = "importador";
                        string recmodifiedon                                = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
                        string DATACRIACAO                                  = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");

                        // The raw file text is read here, but the insert below binds the generated
                        // XML_NFSE document to the XML_TEXTO column.
                        string XML_TEXTO                                    = System.IO.File.ReadAllText(file);

                        string NUMERORPS                                    = "";
                        // XPath lookups from here on return null for a missing node instead of
                        // throwing, so optional fields fall back to the empty string. Unprefixed
                        // XPath names match only elements without a namespace. In a file that
                        // declares a default namespace, these lookups all come back empty while
                        // the GetElementsByTagName reads above still succeed.
                        XmlNode ChaveRPS_NumeroRPS                          = xmlDoc.SelectSingleNode("//ChaveRPS/NumeroRPS");
                        if (ChaveRPS_NumeroRPS != null)
                            NUMERORPS                                       = ChaveRPS_NumeroRPS.InnerText;
                        // Database value for the RPS number: the RPS number when the node exists,
                        // otherwise the NFe number. This keeps the column from being empty merely
                        // because the node is missing. The generated XML uses NUMERORPS instead,
                        // which stays empty in that case.
                        string NUMERORPS_ssemNULL = "0";
                        NUMERORPS_ssemNULL = ChaveRPS_NumeroRPS?.InnerText ?? ChaveAcesso_NUMERONFE;

                        string SERIERPS                                     = "";
                        XmlNode ChaveRPS_SerieRPS                           = xmlDoc.SelectSingleNode("//ChaveRPS/SerieRPS");
                        if (ChaveRPS_SerieRPS != null)
                            SERIERPS                                        = ChaveRPS_SerieRPS.InnerText;
                        string SERIERPS_ssemNULL = "0";
                        // Same fallback for the series, defaulting to "0" when SerieRPS is missing
                        // under ChaveRPS.
                        SERIERPS_ssemNULL = ChaveRPS_SerieRPS?.InnerText ?? "0";


                        string TIPORPS                                      = "";
                        string DATAEMISSAO_NE1                              = "";
                        // Unlike DATAEMISSAO, this keeps the emission date text exactly as written
                        // in the file. It feeds the emission-date elements of all three sections
                        // of the generated XML.
                        if (xmlDoc.SelectSingleNode("//DataEmissaoNFe") is XmlNode DataEmissaoNFe_NE1)
                            DATAEMISSAO_NE1                                 = DataEmissaoNFe_NE1.InnerText;

                        string REGIME_ESPECIAL                              = "";
                        string SIMPLESNACIONAL                              = "";
                        string INCENTIVOCULTURAL                            = "";
                        string STATUSRPS                                    = "";

                        string DATACOMPETENCIA                              = "";
                        // DataFatoGeradorNFe is read only under ChaveRPS. If it sits elsewhere, it
                        // is ignored and the competence fields stay empty.
                        if (xmlDoc.SelectSingleNode("//ChaveRPS/DataFatoGeradorNFe") is XmlNode ChaveRPS_DataFatoGeradorNFe)
                            DATACOMPETENCIA                                 = ChaveRPS_DataFatoGeradorNFe.InnerText;

                        // The same first ValorServicos node is read three times. It is reused as
                        // item value, unit value, calculation base, service value and net value,
                        // so all of these carry one identical figure in the generated XML.
                        string ITEM_VLSERVICO                               = "";
                        if (xmlDoc.SelectSingleNode("//ValorServicos") is XmlNode ValorServicos_NE1)
                            ITEM_VLSERVICO                                  = ValorServicos_NE1.InnerText;

                        string ITEM_VLUNITARIO                              = "";
                        if (xmlDoc.SelectSingleNode("//ValorServicos") is XmlNode ValorService_NE3)
                            ITEM_VLUNITARIO                                 = ValorService_NE3.InnerText;

                        string DESCRICAO_SERVICO                            = "";
                        if (xmlDoc.SelectSingleNode("//Discriminacao") is XmlNode Discriminacao)
                            DESCRICAO_SERVICO                               = Discriminacao.InnerText;
                        // InnerText is already unescaped. HtmlDecode also resolves HTML entities
                        // left in the text, and Escape then replaces &, <, >, quotes and
                        // apostrophes with XML entities. For example, an InnerText of "A &amp; B"
                        // decodes to "A & B" and is escaped back to "A &amp; B", not "A &amp;amp;
                        // B".
                        DESCRICAO_SERVICO                                   = SecurityElement.Escape(WebUtility.HtmlDecode(DESCRICAO_SERVICO));

                        string ITEM_CODIGOSERVICO                           = "";
                        if (xmlDoc.SelectSingleNode("//CodigoServico") is XmlNode CodigoServico_NE1)
                            ITEM_CODIGOSERVICO                              = CodigoServico_NE1.InnerText;

                        string TIPO_TRIBUTACAO                              = "";
                        string CIDADE_PRESTADOR                             = "";
                        // Read only from EnderecoPrestador/Cidade, unlike CIDADE_EMISSOR, which is
                        // the first Cidade element anywhere in the file. It is reused for the
                        // item, service and provider municipality fields.
                        if (xmlDoc.SelectSingleNode("//EnderecoPrestador/Cidade") is XmlNode EnderecoPrestador_Cidade)
                            CIDADE_PRESTADOR                                = EnderecoPrestador_Cidade.InnerText;

                        // The generated XML carries the rate converted above, not the raw
                        // AliquotaServicos text.
                        string ALICOTA                                      = ALIQUOTASERVICOS;

                        string ITEM_VLBASECALTULO                           = "";
                        if (xmlDoc.SelectSingleNode("//ValorServicos") is XmlNode ValorServicos_NE2)
                            ITEM_VLBASECALTULO                              = ValorServicos_NE2.InnerText;

                        string ITEM_VLISS                                   = "";
                        if (xmlDoc.SelectSingleNode("//ValorISS") is XmlNode ValorISS)
                            ITEM_VLISS                                      = ValorISS.InnerText;

                        string CTRIBUTMUN                                   = "";
                        string CNPJPRESTADOR                                = "";
                        // Read only from CPFCNPJPrestador/CNPJ, so it can differ from
                        // ChaveAcesso_CNPJ_EMISSOR, which is simply the first CNPJ element in the
                        // document.
                        if (xmlDoc.SelectSingleNode("//CPFCNPJPrestador/CNPJ") is XmlNode CPFCNPJPrestador_CNPJ)
                            CNPJPRESTADOR                                   = CPFCNPJPrestador_CNPJ.InnerText;

                        string INSCRICAO_MUNICIPAL                          = "";
                        // Read under ChaveNFe, while IM_EMISSOR is the first InscricaoPrestador
                        // element anywhere in the file.
                        if (xmlDoc.SelectSingleNode("//ChaveNFe/InscricaoPrestador") is XmlNode ChaveNFe_InscricaoPrestador)
                            INSCRICAO_MUNICIPAL                             = ChaveNFe_InscricaoPrestador.InnerText;

                        string NOME_FANTASIA_PRESTADOR                      = "";
                        if (xmlDoc.SelectSingleNode("//RazaoSocialPrestador") is XmlNode RazaoSocialPrestador_NE2)
                            NOME_FANTASIA_PRESTADOR                         = RazaoSocialPrestador_NE2.InnerText;
                        // Escaped once here. NOME_PRESTADOR is a copy of this already escaped
                        // value, so the legal name and the trade name in the XML are the same
                        // text.
                        NOME_FANTASIA_PRESTADOR                             = SecurityElement.Escape(WebUtility.HtmlDecode(NOME_FANTASIA_PRESTADOR));
                        string NOME_PRESTADOR                               = NOME_FANTASIA_PRESTADOR;

                        string ENDERECO_PRESTADOR                           = "";
                        XmlNode EnderecoPrestador_TipoLogradouro            = xmlDoc.SelectSingleNode("//EnderecoPrestador/TipoLogradouro");
                        XmlNode EnderecoPrestador_Logradouro                = xmlDoc.SelectSingleNode("//EnderecoPrestador/Logradouro");
                        // A null InnerText concatenates as an empty piece. "Rua" and "Augusta"
                        // give "Rua Augusta", a missing type gives " Augusta", and both missing
                        // give a single space.
                        ENDERECO_PRESTADOR                                  = EnderecoPrestador_TipoLogradouro?.InnerText +" "+EnderecoPrestador_Logradouro?.InnerText;
                        ENDERECO_PRESTADOR                                  = SecurityElement.Escape(WebUtility.HtmlDecode(ENDERECO_PRESTADOR));

                        string NUMERO_PRESTADOR                             = "";
                        if (xmlDoc.SelectSingleNode("//EnderecoPrestador/NumeroEndereco") is XmlNode EnderecoPrestador_NumeroEndereco)
                            NUMERO_PRESTADOR                                = EnderecoPrestador_NumeroEndereco.InnerText;

                        string COMPLEMENTO_PRESTADOR                        = "";
                        // Complement and neighbourhood are escaped without a preceding HtmlDecode,
                        // so entity text already present in them has its ampersand escaped again.
                        if (xmlDoc.SelectSingleNode("//EnderecoPrestador/ComplementoEndereco") is XmlNode EnderecoPrestador_ComplementoEndereco)
                            COMPLEMENTO_PRESTADOR                           = SecurityElement.Escape(EnderecoPrestador_ComplementoEndereco.InnerText);

                        string BAIRRO_PRESTADOR                             = "";
                        if (xmlDoc.SelectSingleNode("//EnderecoPrestador/Bairro") is XmlNode EnderecoPrestador_Bairro)
                            BAIRRO_PRESTADOR                                = SecurityElement.Escape(EnderecoPrestador_Bairro.InnerText);

                        // The provider municipality reuses the city text. The same value also
                        // becomes MUNICIPIOINCIDENCIA and CODIGOMUNICIPIONFSERPS below.
                        string MUNICIPIO_PRESTADOR                          = CIDADE_PRESTADOR;
                        string UF_PRESTADOR                                 = "";
                        if (xmlDoc.SelectSingleNode("//EnderecoPrestador/UF") is XmlNode EnderecoPrestador_UF)
                            UF_PRESTADOR                                    = EnderecoPrestador_UF.InnerText;

                        string CEP                                          = "";
                        if (xmlDoc.SelectSingleNode("//EnderecoPrestador/CEP") is XmlNode EnderecoPrestador_CEP)
                            CEP                                             = EnderecoPrestador_CEP.InnerText;

                        // Telephone and e-mail are never filled from the file, so they produce
                        // empty elements in the generated XML.
                        string NUMERO_TELEFONE                              = "";
                        string EMAIL_PRESTADOR                              = "";

                        string CNPJTOMADOR                                  = "";
                        // Read by path, independently of CNPJ_DESTINATARIO, which is the second
                        // CNPJ element in document order.
                        if (xmlDoc.SelectSingleNode("//CPFCNPJTomador/CNPJ") is XmlNode CPFCNPJTomador_CNPJ)
                            CNPJTOMADOR                                     = CPFCNPJTomador_CNPJ.InnerText;

                        string INSCRICAO_MUNICIPAL_TOMADOR                  = "";
                        string NOME_TOMADOR                                 = "";
                          if (xmlDoc.SelectSingleNode("//RazaoSocialTomador") is XmlNode RazaoSocialTomador_NE2)
                             NOME_TOMADOR                                   = RazaoSocialTomador_NE2.InnerText;
                        // Decoded and then escaped, as with the provider name.
                        NOME_TOMADOR                                        = SecurityElement.Escape(WebUtility.HtmlDecode(NOME_TOMADOR));

                        string ENDERECO_TOMADOR                             = "";
                        if (xmlDoc.SelectSingleNode("//EnderecoTomador/Logradouro") is XmlNode EnderecoTomador_Logradouro)
                            ENDERECO_TOMADOR                                = EnderecoTomador_Logradouro.InnerText;
                        // Only Logradouro is used for the taker's address; no street type is
                        // prepended as for the provider.
                        ENDERECO_TOMADOR                                    = SecurityElement.Escape(WebUtility.HtmlDecode(ENDERECO_TOMADOR));

                        string NUMERO_TOMADOR                               = "";
                        if (xmlDoc.SelectSingleNode("//EnderecoTomador/NumeroEndereco") is XmlNode EnderecoTomador_NumeroEndereco)
                            NUMERO_TOMADOR                                  = EnderecoTomador_NumeroEndereco.InnerText;

                        string COMPLEMENTO_TOMADOR                          = "";

                        string BAIRRO_TOMADOR                               = "";
                        if (xmlDoc.SelectSingleNode("//EnderecoTomador/Bairro") is XmlNode EnderecoTomador_Bairro)
                            BAIRRO_TOMADOR                                  = SecurityElement.Escape(EnderecoTomador_Bairro.InnerText);

                        string MUNICIPIO_TOMADOR                            = "";
                        if (xmlDoc.SelectSingleNode("//EnderecoTomador/Cidade") is XmlNode EnderecoTomador_Cidade)
                            MUNICIPIO_TOMADOR                               = EnderecoTomador_Cidade.InnerText;

                        string UF_TOMADOR                                   = "";
                        if (xmlDoc.SelectSingleNode("//EnderecoTomador/UF") is XmlNode EnderecoTomador_UF)
                            UF_TOMADOR                                      = EnderecoTomador_UF.InnerText;

                        string CEP_TOMADOR_NE1                              = "";
                        if (xmlDoc.SelectSingleNode("//EnderecoTomador/CEP") is XmlNode EnderecoTomador_CEP)
                            CEP_TOMADOR_NE1                                 = EnderecoTomador_CEP.InnerText;

                        string TELEFONE_TOMADOR                             = "";
                        string EMAIL_TOMADOR                                = "";
                        string PAIS_TOMADOR                                 = "";

                        // Another copy of the single ValorServicos text, used in the service
                        // section.
                        string VALORSERVICOS                                = ITEM_VLSERVICO;
                        string DEDUCOES                                     = "";

                        string PIS                                          = "";
                        string COFINS                                       = "";
                        string INSS                                         = "";
                        string IRRF                                         = "";
                        string CSLL                                         = "";

                        string ISSRETIDO                                    = "";
                        // Only the assignment from the node depends on this condition; the
                        // true/false test below always runs. An exact, case-sensitive "true"
                        // becomes "1". "false", "True" or a missing node (empty string) all become
                        // "2".
                        if (xmlDoc.SelectSingleNode("//ISSRetido") is XmlNode ISSRetido)
                            ISSRETIDO = ISSRetido.InnerText;
                            if (ISSRETIDO == "true")
                            {
                                ISSRETIDO                                   = "1";
                            }else
                            {
                                ISSRETIDO                                   = "2";
                            }

                        string ISSVALOR                                     = ITEM_VLISS;
                        string OUTRASRETENCOES                              = "";
                        // Calculation base and net value are both the service value taken
                        // verbatim, with no deductions or retentions subtracted.
                        string BASE_CALCULO                                 = ITEM_VLSERVICO;
                        string VALOR_LIQUIDO                                = ITEM_VLSERVICO;
                        string DESCONTOINCONDICIONADO                       = "";
                        string DESCONTOCONDICIONADO                         = "";
                        string ITEM_LISTA_SERVICO                           = ITEM_CODIGOSERVICO;
                        string CLASSIFICACAO_FISCAL                         = "";
                        string CODIGO_TRIBUTACAO_MUNICIPIO_NE2              = "";

                        string MUNICIPIOSERVICO                             = CIDADE_PRESTADOR;
                        string ALIQUOTA                                     = ALICOTA;

                        // These rates are fixed at "0", while the matching tax values above stay
                        // empty.
                        string ALIQUOTAPIS                                  = "0";
                        string ALIQUOTACOFINS                               = "0";
                        string ALIQUOTAIRRF                                 = "0";
                        string ALIQUOTACSLL                                 = "0";
                        string ALIQUOTAINSS                                 = "0";

                        string MUNICIPIOINCIDENCIA                          = MUNICIPIO_PRESTADOR;
                        string EXIGIBILIDADE_ISS                            = "";

                        string NUMERO_NFSE                                  = "";
                        // NUMERO_NFSE and CODIGOVERIFICACAO_NFS are read under ChaveNFe and may be
                        // empty. ChaveAcesso_NUMERONFE and CODIGOVERIFICACAO take the first
                        // element of that name anywhere and throw if there is none.
                        if (xmlDoc.SelectSingleNode("//ChaveNFe/NumeroNFe") is XmlNode ChaveNFe_NumeroNFe)
                            NUMERO_NFSE                                     = ChaveNFe_NumeroNFe.InnerText;

                        string CODIGOVERIFICACAO_NFS                        = "";
                        if (xmlDoc.SelectSingleNode("//ChaveNFe/CodigoVerificacao") is XmlNode ChaveNFe_CodigoVerificacao)
                            CODIGOVERIFICACAO_NFS                           = ChaveNFe_CodigoVerificacao.InnerText;

                        // Aliases that let the prefeitura section repeat the NFS-e number,
                        // verification code and date already read.
                        string NUMERONFSERPS                                = NUMERO_NFSE;
                        string VERIFICACAORPS                               = CODIGOVERIFICACAO_NFS;

                        // The file's raw emission date text is reused as the emission date of both
                        // the NFS-e and the RPS in the prefeitura section.
                        string DATANFSERPS                                  = DATAEMISSAO_NE1;

                        string DATAEMISSAORPS                               = DATANFSERPS;
                        string TIPORPSNFSERPS                               = "";

                        string SIMPLESNANCIONALNFSERPS                      = "";
                        // OpcaoSimples text goes into OptanteSimplesNacional only. The simplesNac
                        // element of the RPS section uses SIMPLESNACIONAL, which stays empty.
                        if (xmlDoc.SelectSingleNode("//OpcaoSimples") is XmlNode OpcaoSimples)
                            SIMPLESNANCIONALNFSERPS                         = OpcaoSimples.InnerText;

                        string INCENTIVONFSERPS                             = "";
                        string COMPETENCIANFSERPS                           = DATACOMPETENCIA;
                        string VALORSERVICOSNFSERPS                         = ITEM_VLSERVICO;

                        string UFNFSERPS2                                   = UF_PRESTADOR;
                        string CODIGOMUNICIPIONFSERPS                       = MUNICIPIO_PRESTADOR;

                        // Builds the output document by string interpolation in three sections: an
                        // RPS block, a return block with a fixed cStat of 100 and a fixed
                        // authorization message, and a prefeitura block repeating the invoice.
                        // Values are interpolated as they stand; only those passed through
                        // SecurityElement.Escape above have had &, < and > replaced. The padding
                        // spaces inside the literals become whitespace between elements. The
                        // string is not parsed before it is stored.
                        string XML_NFSE =
                        "<?xml version=\"1.0\" encoding=\"UTF-8\"?><procNeoGridNFSe tpMsg=\"retNFSe\" versao=\"2.01\">" +
                        "                   <NeoGrid>" +
                        "                     <NeoGridRPS tpMsg=\"retNFSe\" versao=\"2.01\">" +
                        "                       <RPS>" +
                        $"                           <nRPS>{NUMERORPS}</nRPS>" +
                        $"                           <nSerieRPS>{SERIERPS}</nSerieRPS>" +
                        "                           <seriePrestacao></seriePrestacao>" +
                        $"                           <tpRPS>{TIPORPS}</tpRPS>" +
                        $"                           <dtEmisNFSe>{DATAEMISSAO_NE1}</dtEmisNFSe>" +
                        "                           <natOp></natOp>" +
                        $"                           <regEspTribut>{REGIME_ESPECIAL}</regEspTribut>" +
                        $"                           <simplesNac>{SIMPLESNACIONAL}</simplesNac>" +
                        $"                           <incentCult>{INCENTIVOCULTURAL}</incentCult>" +
                        $"                           <statusRPS>{STATUSRPS}</statusRPS>" +
                        "                           <idERP/>" +
                        "                           <dtCompetencia></dtCompetencia>" +
                        "                           <incentFiscal/>" +
                        "                           <item>" +
                        $"                               <vlItem>{ITEM_VLSERVICO}</vlItem>" +
                        "                               <qtde/>" +
                        $"                               <vlUnit>{ITEM_VLUNITARIO}</vlUnit>" +
                        $"                               <disServ>{DESCRICAO_SERVICO}</disServ>" +
                        $"                               <CodigoItemListaServico>{ITEM_CODIGOSERVICO}</CodigoItemListaServico>" +
                        $"                               <cTribut>{TIPO_TRIBUTACAO}</cTribut>" +
                        "                               <vlISSRet/>" +
                        $"                               <cMunPrest>{CIDADE_PRESTADOR}</cMunPrest>" +
                        $"                               <alItemListaServico>{ALICOTA}</alItemListaServico>" +
                        "                               <unItemListaServico/>" +
                        "                               <cItemListaServico/>" +
                        $"                               <vlBaseCalculo>{ITEM_VLBASECALTULO}</vlBaseCalculo>" +
                        $"                               <vlISS>{ITEM_VLISS}</vlISS>" +
                        $"                               <cTributMun>{CTRIBUTMUN}</cTributMun>" +
                        "                           </item>" +
                        "                           <prestador>" +
                        $"                               <cnpjPrest>{CNPJPRESTADOR}</cnpjPrest>" +
                        $"                               <inMunPrest>{INSCRICAO_MUNICIPAL}</inMunPrest>" +
                        $"                               <rSocialPrest>{NOME_PRESTADOR}</rSocialPrest>" +
                        $"                               <nFantasiaPrest>{NOME_FANTASIA_PRESTADOR}</nFantasiaPrest>" +
                        $"                               <endPrest>{ENDERECO_PRESTADOR}</endPrest>" +
                        $"                               <nPrest>{NUMERO_PRESTADOR}</nPrest>" +
                        $"                               <cPrest>{COMPLEMENTO_PRESTADOR}</cPrest>" +
                        $"                               <bPrest>{BAIRRO_PRESTADOR}</bPrest>" +
                        $"                               <cMunPrest>{MUNICIPIO_PRESTADOR}</cMunPrest>" +
                        $"                               <ufPrest>{UF_PRESTADOR}</ufPrest>" +
                        $"                               <cepPrest>{CEP}</cepPrest>" +
                        "                               <dddPrest/>" +
                        $"                               <telPrest>{NUMERO_TELEFONE}</telPrest>" +
                        $"                               <emailPrest>{EMAIL_PRESTADOR}</emailPrest>" +
                        "                               <dtAdesaoSN/>" +
                        "                               <cAEDF/>" +
                        "                               <cIE/>" +
                        "                               <tpLogrPrest/>" +
                        "                           </prestador>" +
                        "                           <tomador>" +
                        $"                               <cnpjTom>{CNPJTOMADOR}</cnpjTom>" +
                        $"                               <inMunTom>{INSCRICAO_MUNICIPAL_TOMADOR}</inMunTom>" +
                        $"                               <rSocialTom>{NOME_TOMADOR}</rSocialTom>" +
                        "                               <tpLogrTom/>" +
                        $"                               <endTom>{ENDERECO_TOMADOR}</endTom>" +
                        $"                               <nTom>{NUMERO_TOMADOR}</nTom>" +
                        $"                               <cTom>{COMPLEMENTO_TOMADOR}</cTom>" +
                        $"                               <bTom>{BAIRRO_TOMADOR}</bTom>" +
                        "                               <tpBTom/>" +
                        $"                               <cMunTom>{MUNICIPIO_TOMADOR}</cMunTom>" +
                        "                               <dMunTom/>" +
                        $"                               <ufTom>{UF_TOMADOR}</ufTom>" +
                        $"                               <cepTom>{CEP_TOMADOR_NE1}</cepTom>" +
                        $"                               <telTom>{TELEFONE_TOMADOR}</telTom>" +
                        $"                               <emailTom>{EMAIL_TOMADOR}</emailTom>" +
                        "                               <cSituacaoEspTom/>" +
                        "                               <cTomEstrangeiro/>" +
                        $"                               <cPais>{PAIS_TOMADOR}</cPais>" +
                        "                               <dPais/>" +
                        "                               <cSiglaPais/>" +
                        "                           </tomador>" +
                        "                           <servico>" +
                        $"                               <vlServicos>{VALORSERVICOS}</vlServicos>" +
                        $"                               <vlDeducoes>{DEDUCOES}</vlDeducoes>" +
                        $"                               <vlPIS>{PIS}</vlPIS>" +
                        $"                               <vlCOFINS>{COFINS}</vlCOFINS>" +
                        $"                               <vlINSS>{INSS}</vlINSS>" +
                        $"                               <vlIR>{IRRF}</vlIR>" +
                        $"                               <vlCSLL>{CSLL}</vlCSLL>" +
                        $"                               <issRet>{ISSRETIDO}</issRet>" +
                        $"                               <vlISS>{ISSVALOR}</vlISS>" +
                        "                               <vlISSRet/>" +
                        $"                               <outrasRet>{OUTRASRETENCOES}</outrasRet>" +
                        $"                               <baseCalculo>{BASE_CALCULO}</baseCalculo>" +
                        $"                               <vliquiNFSe>{VALOR_LIQUIDO}</vliquiNFSe>" +
                        $"                               <descIncond>{DESCONTOINCONDICIONADO}</descIncond>" +
                        $"                               <descCond>{DESCONTOCONDICIONADO}</descCond>" +
                        $"                               <itemListaServ>{ITEM_LISTA_SERVICO}</itemListaServ>" +
                        $"                               <cnae>{CLASSIFICACAO_FISCAL}</cnae>" +
                        $"                               <cTributMun>{CODIGO_TRIBUTACAO_MUNICIPIO_NE2}</cTributMun>" +
                        $"                               <cMunServ>{MUNICIPIOSERVICO}</cMunServ>" +
                        $"                               <alISS>{ALIQUOTA}</alISS>" +
                        "                               <tribut/>" +
                        $"                               <alPIS>{ALIQUOTAPIS}</alPIS>" +
                        $"                               <alCOFINS>{ALIQUOTACOFINS}</alCOFINS>" +
                        $"                               <alIR>{ALIQUOTAIRRF}</alIR>" +
                        $"                               <alCSLL>{ALIQUOTACSLL}</alCSLL>" +
                        $"                               <alINSS>{ALIQUOTAINSS}</alINSS>" +
                        "                               <CodigoCfps/>" +
                        "                               <dMunServ/>" +
                        "                               <cTipoLancamento/>" +
                        "                               <cPais/>" +
                        $"                               <cExISS>{EXIGIBILIDADE_ISS}</cExISS>" +
                        $"                               <cMunIncidencia>{MUNICIPIOINCIDENCIA}</cMunIncidencia>" +
                        $"                               <endPrest>{ENDERECO_PRESTADOR}</endPrest>" +
                        $"                               <nPrest>{NUMERO_PRESTADOR}</nPrest>" +
                        $"                               <cPrest>{COMPLEMENTO_PRESTADOR}</cPrest>" +
                        $"                               <bPrest>{BAIRRO_PRESTADOR}</bPrest>" +
                        $"                               <cMunPrest>{MUNICIPIO_PRESTADOR}</cMunPrest>" +
                        $"                               <cUF>{UF_PRESTADOR}</cUF>" +
                        $"                               <cCep>{CEP}</cCep>" +
                        "                           </servico>" +
                        "                           <descricao>" +
                        "                               <desRPS/>" +
                        "                           </descricao>" +
                        "                       </RPS>" +
                        "                     </NeoGridRPS>" +
                        "                     <retNeoGridNFSe>" +
                        $"                       <nRPS>{NUMERORPS}</nRPS>" +
                        $"                       <nSerieRPS>{SERIERPS}</nSerieRPS>" +
                        $"                       <cnpjPrest>{CNPJPRESTADOR}</cnpjPrest>" +
                        $"                       <nNFSe>{NUMERO_NFSE}</nNFSe>" +
                        $"                       <cVerificaNFSe>{CODIGOVERIFICACAO_NFS}</cVerificaNFSe>" +
                        $"                       <dtEmisNFSe>{DATAEMISSAO_NE1}</dtEmisNFSe>" +
                        $"                       <dtCompetencia>{DATACOMPETENCIA}</dtCompetencia>" +
                        "                       <xMotivo>Autorizado uso da NFS-e</xMotivo>" +
                        "                       <cStat>100</cStat>" +
                        $"                       <tpRPS>{TIPORPS}</tpRPS>" +
                        "                     </retNeoGridNFSe>" +
                        "                   </NeoGrid>" +
                        "                   <prefeitura>" +
                        "                       <NFSe>" +
                        "                           <CompNfse>" +
                        "                               <Nfse>" +
                        "                                   <InfNfse>" +
                        $"                                       <Numero>{NUMERONFSERPS}</Numero>" +
                        $"                                       <CodigoVerificacao>{VERIFICACAORPS}</CodigoVerificacao>" +
                        $"                                       <DataEmissao>{DATANFSERPS}</DataEmissao>" +
                        "                                       <IdentificacaoRps>" +
                        $"                                           <Numero>{NUMERORPS}</Numero>" +
                        $"                                           <Serie>{SERIERPS}</Serie>" +
                        $"                                           <Tipo>{TIPORPSNFSERPS}</Tipo>" +
                        "                                       </IdentificacaoRps>" +
                        $"                                       <DataEmissaoRps>{DATAEMISSAORPS}</DataEmissaoRps>" +
                        "                                       <NaturezaOperacao/>" +
                        $"                                       <OptanteSimplesNacional>{SIMPLESNANCIONALNFSERPS}</OptanteSimplesNacional>" +
                        $"                                       <IncentivadorCultural>{INCENTIVONFSERPS}</IncentivadorCultural>" +
                        $"                                       <Competencia>{COMPETENCIANFSERPS}</Competencia>" +
                        "                                       <Servico>" +
                        "                                           <Valores>" +
                        $"                                               <ValorServicos>{VALORSERVICOSNFSERPS}</ValorServicos>" +
                        $"                                               <IssRetido>{ISSRETIDO}</IssRetido>" +
                        $"                                               <ValorIss>{ISSVALOR}</ValorIss>" +
                        $"                                               <BaseCalculo>{BASE_CALCULO}</BaseCalculo>" +
                        $"                                               <Aliquota>{ALIQUOTA}</Aliquota>" +
                        $"                                               <ValorLiquidoNfse>{VALOR_LIQUIDO}</ValorLiquidoNfse>" +
                        "                                           </Valores>" +
                        $"                                           <ItemListaServico>{ITEM_LISTA_SERVICO}</ItemListaServico>" +
                        $"                                           <CodigoTributacaoMunicipio>{CODIGO_TRIBUTACAO_MUNICIPIO_NE2}</CodigoTributacaoMunicipio>" +
                        $"                                           <Discriminacao>{DESCRICAO_SERVICO}</Discriminacao>" +
                        $"                                           <CodigoMunicipio>{MUNICIPIOSERVICO}</CodigoMunicipio>" +
                        "                                       </Servico>" +
                        "                                       <PrestadorServico>" +
                        "                                           <IdentificacaoPrestador>" +
                        $"                                               <Cnpj>{CNPJPRESTADOR}</Cnpj>" +
                        $"                                               <InscricaoMunicipal>{INSCRICAO_MUNICIPAL}</InscricaoMunicipal>" +
                        "                                           </IdentificacaoPrestador>" +
                        $"                                           <RazaoSocial>{NOME_PRESTADOR}</RazaoSocial>" +
                        $"                                           <NomeFantasia>{NOME_FANTASIA_PRESTADOR}</NomeFantasia>" +
                        "                                           <Endereco>" +
                        $"                                               <Endereco>{ENDERECO_PRESTADOR}</Endereco>" +
                        $"                                               <Numero>{NUMERO_PRESTADOR}</Numero>" +
                        $"                                               <Complemento>{COMPLEMENTO_PRESTADOR}</Complemento>" +
                        $"                                               <Bairro>{BAIRRO_PRESTADOR}</Bairro>" +
                        $"                                               <CodigoMunicipio>{MUNICIPIO_PRESTADOR}</CodigoMunicipio>" +
                        $"                                               <Uf>{UF_PRESTADOR}</Uf>" +
                        $"                                               <Cep>{CEP}</Cep>" +
                        "                                           </Endereco>" +
                        "                                           <Contato>" +
                        $"                                               <Telefone>{NUMERO_TELEFONE}</Telefone>" +
                        $"                                               <Email>{EMAIL_PRESTADOR}</Email>" +
                        "                                           </Contato>" +
                        "                                       </PrestadorServico>" +
                        "                                       <TomadorServico>" +
                        "                                           <IdentificacaoTomador>" +
                        "                                               <CpfCnpj>" +
                        $"                                                   <Cnpj>{CNPJTOMADOR}</Cnpj>" +
                        "                                               </CpfCnpj>" +
                        $"                                               <InscricaoMunicipal>{INSCRICAO_MUNICIPAL_TOMADOR}</InscricaoMunicipal>" +
                        "                                           </IdentificacaoTomador>" +
                        $"                                           <RazaoSocial>{NOME_TOMADOR}</RazaoSocial>" +
                        "                                           <Endereco>" +
                        $"                                               <Endereco>{ENDERECO_TOMADOR}</Endereco>" +
                        $"                                               <Numero>{NUMERO_TOMADOR}</Numero>" +
                        $"                                               <Bairro>{BAIRRO_TOMADOR}</Bairro>" +
                        $"                                               <CodigoMunicipio>{MUNICIPIO_TOMADOR}</CodigoMunicipio>" +
                        $"                                               <Uf>{UF_TOMADOR}</Uf>" +
                        $"                                               <Cep>{CEP_TOMADOR_NE1}</Cep>" +
                        "                                           </Endereco>" +
                        "                                           <Contato>" +
                        $"                                               <Telefone>{TELEFONE_TOMADOR}</Telefone>" +
                        $"                                               <Email>{EMAIL_TOMADOR}</Email>" +
                        "                                           </Contato>" +
                        "                                       </TomadorServico>" +
                        "                                       <OrgaoGerador>" +
                        $"                                           <CodigoMunicipio>{CODIGOMUNICIPIONFSERPS}</CodigoMunicipio>" +
                        $"                                           <Uf>{UFNFSERPS2}</Uf>" +
                        "                                       </OrgaoGerador>" +
                        "                                   </InfNfse>" +
                        "                               </Nfse>" +
                        "                           </CompNfse>" +
                        "                       </NFSe>" +
                        "                   </prefeitura>" +
                        "                </procNeoGridNFSe>";

                        // A separate connection per file, disposed at the end of the block even
                        // when the insert or file operation throws. The outer sqlconn is left
                        // untouched, so the catch can still log through it.
                        using (SqlConnection con = new SqlConnection(constring))
                        {
                            con.Open();
                            // Inserts one row per file without first checking for an existing row.
                            // A file left in the folder is inserted again on the next run unless
                            // the table itself rejects the duplicate.
                            string insertquery = @"INSERT INTO [dbo].[LORDEVIO_NFSE]
                                               ([CHAVEACESSO]
                                               ,[CNPJ_EMISSOR]
                                               ,[NOME_EMISSOR]
                                               ,[IE_EMISSOR]
                                               ,[CIDADE_EMISSOR]
                                               ,[UF_EMISSOR]
                                               ,[CNPJ_DESTINATARIO]
                                               ,[NOME_DESTINATARIO]
                                               ,[STATUS_IMPORTACAO]
                                               ,[NUMERONFE]
                                               ,[DATAEMISSAO]
                                               ,[DATACRIACAO]
                                               ,[NUMERORPS]
                                               ,[SERIERPS]
                                               ,[CODIGOSERVICO]
                                               ,[VLSERVICOS]
                                               ,[ALIQUOTASERVICOS]
                                               ,[VLISS]
                                               ,[DISCRIMINACAO]
                                               ,[CODIGOVERIFICACAO]
                                               ,[XML_TEXTO]
                                               ,[RECCREATEDBY]
                                               ,[RECCREATEDON]
                                               ,[RECMODIFIEDBY]
                                               ,[RECMODIFIEDON])
                                         VALUES
                                               (@CHAVEACESSO
                                               ,@CNPJ_EMISSOR
                                               ,@NOME_EMISSOR
                                               ,@IE_EMISSOR
                                               ,@CIDADE_EMISSOR
                                               ,@UF_EMISSOR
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
                                               ,@DISCRIMINACAO
                                               ,@CODIGOVERIFICACAO
                                               ,@XML_TEXTO
                                               ,@RECCREATEDBY
                                               ,@RECCREATEDON
                                               ,@RECMODIFIEDBY
                                               ,@RECMODIFIEDON)";
                            // Values are bound as parameters rather than concatenated into the
                            // SQL. AddWithValue infers the type from the .NET value, so every
                            // field goes out as text and any conversion to non-text column types
                            // happens on the server.
                            SqlCommand cmd = new SqlCommand(insertquery, con);
                            // The access key is the emitter CNPJ text followed directly by the NFe
                            // number text with no separator; for example, "1234" and "56" give
                            // "123456".
                            cmd.Parameters.AddWithValue("@CHAVEACESSO", ChaveAcesso_CNPJ_EMISSOR+ChaveAcesso_NUMERONFE);
                            cmd.Parameters.AddWithValue("@CNPJ_EMISSOR", ChaveAcesso_CNPJ_EMISSOR);
                            cmd.Parameters.AddWithValue("@NOME_EMISSOR", NOME_EMISSOR);
                            // The IE_EMISSOR column receives the InscricaoPrestador value.
                            cmd.Parameters.AddWithValue("@IE_EMISSOR", IM_EMISSOR);
                            // CIDADE_EMISSOR is the first Cidade element anywhere in the file, not
                            // necessarily the provider's address city.
                            cmd.Parameters.AddWithValue("@CIDADE_EMISSOR", CIDADE_EMISSOR);
                            cmd.Parameters.AddWithValue("@UF_EMISSOR", UF_EMISSOR);
                            cmd.Parameters.AddWithValue("@CNPJ_DESTINATARIO", CNPJ_DESTINATARIO);
                            cmd.Parameters.AddWithValue("@NOME_DESTINATARIO", NOME_DESTINATARIO);
                            cmd.Parameters.AddWithValue("@STATUS_IMPORTACAO", STATUS_IMPORTACAO);
                            cmd.Parameters.AddWithValue("@NUMERONFE", ChaveAcesso_NUMERONFE);
                            cmd.Parameters.AddWithValue("@DATAEMISSAO", DATAEMISSAO);
                            cmd.Parameters.AddWithValue("@DATACRIACAO", DATACRIACAO);
                            // The fallback values go to the database, not the possibly empty
                            // NUMERORPS and SERIERPS used in the XML.
                            cmd.Parameters.AddWithValue("@NUMERORPS", NUMERORPS_ssemNULL);
                            cmd.Parameters.AddWithValue("@SERIERPS", SERIERPS_ssemNULL);
                            cmd.Parameters.AddWithValue("@CODIGOSERVICO", CODIGOSERVICO);
                            cmd.Parameters.AddWithValue("@VLSERVICOS", VLSERVICOS);
                            // The rate as converted above, e.g. "0.0002" for a file value of
                            // "0.02".
                            cmd.Parameters.AddWithValue("@ALIQUOTASERVICOS", ALIQUOTASERVICOS);
                            cmd.Parameters.AddWithValue("@VLISS", VLISS);
                            cmd.Parameters.AddWithValue("@DISCRIMINACAO", DISCRIMINACAO);
                            cmd.Parameters.AddWithValue("@CODIGOVERIFICACAO", CODIGOVERIFICACAO);
                            // XML_TEXTO receives the generated document built above, not the file
                            // text.
                            cmd.Parameters.AddWithValue("@XML_TEXTO", XML_NFSE);
                            cmd.Parameters.AddWithValue("@RECCREATEDBY", reccreatedby);
                            cmd.Parameters.AddWithValue("@RECCREATEDON", reccreatedon);
                            cmd.Parameters.AddWithValue("@RECMODIFIEDBY", recmodifiedby);
                            cmd.Parameters.AddWithValue("@RECMODIFIEDON", recmodifiedon);
                            // The row is committed before the file is moved or deleted. If the
                            // file operation then throws, the row stays, the file remains for the
                            // next run and the error is logged.
                            cmd.ExecuteNonQuery();
                            
                            //VERIFICAÇÃO COM OPÇÃO DE MOVER OS ARQUIVOS PARA OUTRO DIRETORIO OU DELETAR
                            if (destino_xml == 1)
                            {
                                // GetFileName keeps only the name, so the file lands directly in
                                // the destination folder. The overwrite flag replaces an existing
                                // file of the same name there.
                                string destinationPath = Path.Combine(diretorio_destino, Path.GetFileName(file));
                                File.Move(file, destinationPath, true);                              
                            }
                            else if (destino_xml == 0)
                            {
                                // diretorio is the folder GetFiles listed, so this path points
                                // back at the file just imported and deletes it. File.Delete does
                                // not throw if the file no longer exists.
                                string destinationPath = Path.Combine(diretorio, Path.GetFileName(file));
                                File.Delete(destinationPath);
                            }

                        }
                    }

                }
                catch (Exception ex)
                {

                    // The new ID is one more than the current largest. It is 1 when the table is
                    // empty, because ISNULL turns the missing maximum into 0; with a largest ID of
                    // 41 the row gets 42. The value is computed inside the INSERT itself.
                    string SQLErro = @"INSERT INTO LORDEVIO_LOG (ID,DATAHORA,MENSAGEM,RECCREATEDBY,RECCREATEDON,RECMODIFIEDBY,RECMODIFIEDON) 
                                                SELECT ((SELECT 1+ ISNULL((SELECT MAX(ID) FROM LORDEVIO_LOG),0)))
                                                      ,@DATAHORA
                                                      ,@MENSAGEM
                                                      ,@RECCREATEDBY
                                                      ,@RECCREATEDON
                                                      ,@RECMODIFIEDBY
                                                      ,@RECMODIFIEDON";
                    // Runs on the outer connection opened before the loop, not the per-file one.
                    // An exception thrown here is not caught, so it ends the loop and leaves the
                    // method.
                    SqlCommand cmdErro = new SqlCommand(SQLErro, sqlconn);
                    cmdErro.Parameters.AddWithValue("@ID", file);
                    cmdErro.Parameters.AddWithValue("@DATAHORA", DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"));
                    // The message is a fixed prefix followed by the exception's own message.
                    cmdErro.Parameters.AddWithValue("@MENSAGEM", "Erro ao incluir registro NFSe em LORDEVIO_NFSE " + ex.Message);
                    cmdErro.Parameters.AddWithValue("@RECCREATEDBY", "importador");
                    cmdErro.Parameters.AddWithValue("@RECCREATEDON", DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"));
                    cmdErro.Parameters.AddWithValue("@RECMODIFIEDBY", "importador");
                    cmdErro.Parameters.AddWithValue("@RECMODIFIEDON", DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"));
                    cmdErro.ExecuteNonQuery();
                }

            }
            // Reached only when the loop ends without an uncaught exception.
            sqlconn.Close();
        }


        /// <summary>
        /// Import for files whose root element is Nfse. It uses the same configuration, folder,
        /// error logging and file disposal as the NFe import. It reads a different set of tags,
        /// converts only the emission date, and stores the file's own text rather than a generated
        /// document.
        /// </summary>
        public static void Importa_LordeVio_NFse2 (string constring)
        {
            // Same single-row configuration query as the NFe import, so both methods scan the same
            // folder. Each leaves the other's files alone through its root-name check.
            string SQLQuery = @"SELECT 
                                  (SELECT VALOR FROM LORDEVIO_CONFIG WHERE CHAVE = 'DIRETORIO_XML_ARQUIVEI') AS DIRETORIO
                                 ,(SELECT VALOR FROM LORDEVIO_CONFIG WHERE CHAVE = 'DIRETORIO_XML_DESTINO' ) AS DIRETORIO_DESTINO
                                 ,CONVERT(INT,(SELECT VALOR FROM LORDEVIO_CONFIG WHERE CHAVE = 'DESTINO_XML_ARQUIVEI'  )) AS DESTINO_XML";
            // Kept open across the loop so the catch block can write log rows through it, as in
            // the NFe import.
            SqlConnection sqlconn = new SqlConnection(constring);
            sqlconn.Open();

            SqlCommand sqlcommres = new SqlCommand(SQLQuery, sqlconn);
            SqlDataReader sdr = sqlcommres.ExecuteReader();

            sdr.Read(); //Chama o primeiro registro
            // As before, a NULL configuration value throws here, outside the try, and stops the
            // import.
            string diretorio = sdr.GetString(0);
            string diretorio_destino = sdr.GetString(1);
            int destino_xml = sdr.GetInt32(2);

            // Same top-level listing as in the NFe import. Files with an NFe root are skipped
            // below and stay in the folder.
            string[] paths = System.IO.Directory.GetFiles(diretorio, "*.xml");          
            //foreach de varredura simples
            foreach (var file in paths)
            {
                XmlDocument xmlDoc = new XmlDocument();
                try
                {
                    xmlDoc.Load(file);
                    XmlElement raiz = xmlDoc.DocumentElement;
                    // The comparison is case-sensitive, so only Nfse matches and a root of NFe or
                    // NFSe is skipped here.
                    if (raiz.Name == "Nfse")
                    {
                        // As in the NFe import, each tag is taken by position in document order. A
                        // missing position yields null and throws on InnerText, sending the file
                        // to the log.
                        string CNPJ_EMISSOR = xmlDoc.GetElementsByTagName("CNPJ")[0].InnerText;
                        string NOME_EMISSOR = xmlDoc.GetElementsByTagName("RazaoSocial")[0].InnerText;
                        string IM_EMISSOR = xmlDoc.GetElementsByTagName("InscricaoMunicipal")[0].InnerText;
                        string CODIGO_MUNICIPIO_EMISSOR = xmlDoc.GetElementsByTagName("CodigoMunicipio")[0].InnerText;
                        string UF_EMISSOR = xmlDoc.GetElementsByTagName("Uf")[0].InnerText;
                        // Index 2 requires at least three CNPJ elements. The third in document
                        // order is stored as the recipient's, and a file with fewer fails here.
                        string CNPJ_DESTINATARIO = xmlDoc.GetElementsByTagName("CNPJ")[2].InnerText;
                        // The second RazaoSocial element is stored as the recipient's name and the
                        // first as the emitter's.
                        string NOME_DESTINATARIO = xmlDoc.GetElementsByTagName("RazaoSocial")[1].InnerText;
                        string STATUS_IMPORTACAO = "0 - Não Processado";
                        // The first Numero element anywhere in the document becomes the invoice
                        // number and also forms the access key.
                        string NUMERONFE = xmlDoc.GetElementsByTagName("Numero")[0].InnerText;
                        string DataEmissao = xmlDoc.GetElementsByTagName("DataEmissao")[0].InnerText;
                        // Same culture-dependent parse and reformat as in the NFe import.
                        string DATAEMISSAO = DateTime.Parse(DataEmissao).ToString("yyyy/MM/dd HH:mm:ss");
                        string DATACRIACAO = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
                        // The service code is always stored empty for this format.
                        string CODIGOSERVICO = "";
                        string VLSERVICOS = xmlDoc.GetElementsByTagName("ValorServicos")[0].InnerText;
                        string VLISS = xmlDoc.GetElementsByTagName("ValorIss")[0].InnerText;
                        // Stored exactly as written in the file, without the padding and division
                        // by 100 applied in the NFe import.
                        string ALIQUOTASERVICOS = xmlDoc.GetElementsByTagName("Aliquota")[0].InnerText;
                        string DISCRIMINACAO = xmlDoc.GetElementsByTagName("Discriminacao")[0].InnerText;
                        string CODIGOVERIFICACAO = xmlDoc.GetElementsByTagName("CodigoVerificacao")[0].InnerText;
                        // Here the stored XML is the file's own text, read again from disk
                        // separately from the parsed document.
                        string XML_TEXTO = System.IO.File.ReadAllText(file);
                        string reccreatedby = "importador";
                        string reccreatedon = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
                        string recmodifiedby = "importador";
                        string recmodifiedon = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");

                        // Per-file insert connection, disposed at the end of the block as in the
                        // NFe import.
                        using (SqlConnection con = new SqlConnection(constring))
                        {
                            con.Open();
                            // Unlike the NFe insert, this one fills CODIGO_IBGE and leaves out
                            // NUMERORPS and SERIERPS.
                            string insertquery = @"INSERT INTO LORDEVIO_NFSE (CHAVEACESSO
                                                             ,CNPJ_EMISSOR
                                                             ,NOME_EMISSOR
                                                             ,IE_EMISSOR
                                                             ,CIDADE_EMISSOR
                                                             ,UF_EMISSOR
                                                             ,CODIGO_IBGE
                                                             ,CNPJ_DESTINATARIO
                                                             ,NOME_DESTINATARIO
                                                             ,STATUS_IMPORTACAO
                                                             ,NUMERONFE
                                                             ,DATAEMISSAO
                                                             ,DATACRIACAO
                                                             ,CODIGOSERVICO
                                                             ,VLSERVICOS
                                                             ,ALIQUOTASERVICOS
                                                             ,VLISS
                                                             ,DISCRIMINACAO
                                                             ,CODIGOVERIFICACAO
                                                             ,XML_TEXTO
                                                             ,RECCREATEDBY
                                                             ,RECCREATEDON
                                                             ,RECMODIFIEDBY
                                                             ,RECMODIFIEDON) 
                                     VALUES (@CHAVEACESSO
                                            ,@CNPJ_EMISSOR
                                            ,@NOME_EMISSOR
                                            ,@IE_EMISSOR
                                            ,@CIDADE_EMISSOR
                                            ,@UF_EMISSOR
                                            ,@CODIGO_IBGE
                                            ,@CNPJ_DESTINATARIO
                                            ,@NOME_DESTINATARIO
                                            ,@STATUS_IMPORTACAO
                                            ,@NUMERONFE
                                            ,@DATAEMISSAO
                                            ,@DATACRIACAO
                                            ,@CODIGOSERVICO
                                            ,@VLSERVICOS
                                            ,@ALIQUOTASERVICOS
                                            ,@VLISS
                                            ,@DISCRIMINACAO
                                            ,@CODIGOVERIFICACAO
                                            ,@XML_TEXTO
                                            ,@reccreatedby
                                            ,@reccreatedon
                                            ,@recmodifiedby
                                            ,@recmodifiedon)";
                            SqlCommand cmd = new SqlCommand(insertquery, con);
                            // Same concatenated key as in the NFe import: the CNPJ text directly
                            // followed by the number text.
                            cmd.Parameters.AddWithValue("@CHAVEACESSO", CNPJ_EMISSOR+NUMERONFE);
                            cmd.Parameters.AddWithValue("@CNPJ_EMISSOR", CNPJ_EMISSOR);
                            cmd.Parameters.AddWithValue("@NOME_EMISSOR", NOME_EMISSOR);
                            cmd.Parameters.AddWithValue("@IE_EMISSOR", IM_EMISSOR);
                            // CIDADE_EMISSOR and CODIGO_IBGE both receive the first
                            // CodigoMunicipio value.
                            cmd.Parameters.AddWithValue("@CIDADE_EMISSOR", CODIGO_MUNICIPIO_EMISSOR);
                            cmd.Parameters.AddWithValue("@UF_EMISSOR", UF_EMISSOR);
                            cmd.Parameters.AddWithValue("@CODIGO_IBGE", CODIGO_MUNICIPIO_EMISSOR);
                            cmd.Parameters.AddWithValue("@CNPJ_DESTINATARIO", CNPJ_DESTINATARIO);
                            cmd.Parameters.AddWithValue("@NOME_DESTINATARIO", NOME_DESTINATARIO);
                            cmd.Parameters.AddWithValue("@STATUS_IMPORTACAO", STATUS_IMPORTACAO);
                            cmd.Parameters.AddWithValue("@NUMERONFE", NUMERONFE);
                            cmd.Parameters.AddWithValue("@DATAEMISSAO", DATAEMISSAO);
                            cmd.Parameters.AddWithValue("@DATACRIACAO", DATACRIACAO);
                            cmd.Parameters.AddWithValue("@CODIGOSERVICO", CODIGOSERVICO);
                            cmd.Parameters.AddWithValue("@VLSERVICOS", VLSERVICOS);
                            cmd.Parameters.AddWithValue("@ALIQUOTASERVICOS", ALIQUOTASERVICOS);
                            cmd.Parameters.AddWithValue("@VLISS", VLISS);
                            cmd.Parameters.AddWithValue("@DISCRIMINACAO", DISCRIMINACAO);
                            cmd.Parameters.AddWithValue("@CODIGOVERIFICACAO", CODIGOVERIFICACAO);
                            // The raw file text, unlike the NFe import, which stores its generated
                            // document.
                            cmd.Parameters.AddWithValue("@XML_TEXTO", XML_TEXTO);
                            cmd.Parameters.AddWithValue("@reccreatedby", reccreatedby);
                            cmd.Parameters.AddWithValue("@reccreatedon", reccreatedon);
                            cmd.Parameters.AddWithValue("@recmodifiedby", recmodifiedby);
                            cmd.Parameters.AddWithValue("@recmodifiedon", recmodifiedon);
                            // As before, the row is committed before the file is moved or deleted.
                            cmd.ExecuteNonQuery();

                            //VERIFICAÇÃO COM OPÇÃO DE MOVER OS ARQUIVOS PARA OUTRO DIRETORIO OU DELETAR
                            if (destino_xml == 1)
                            {
                                string destinationPath = Path.Combine(diretorio_destino, Path.GetFileName(file));
                                // Move with overwrite into the destination folder, as in the NFe
                                // import.
                                File.Move(file, destinationPath, true);
                            }
                            else if (destino_xml == 0)
                            {
                                string destinationPath = Path.Combine(diretorio, Path.GetFileName(file));
                                // Deletes the imported file itself, since the path is rebuilt from
                                // the folder GetFiles listed.
                                File.Delete(destinationPath);
                            }

                        }
                    }

                }
                catch (Exception ex)
                {

                    // Same log insert and MAX(ID)+1 numbering as in the NFe import, with the same
                    // message prefix, so entries from the two methods cannot be told apart by that
                    // prefix.
                    string SQLErro = @"INSERT INTO LORDEVIO_LOG (ID,DATAHORA,MENSAGEM,RECCREATEDBY,RECCREATEDON,RECMODIFIEDBY,RECMODIFIEDON) 
                                                SELECT ((SELECT 1+ ISNULL((SELECT MAX(ID) FROM LORDEVIO_LOG),0)))
                                                      ,@DATAHORA
                                                      ,@MENSAGEM
                                                      ,@RECCREATEDBY
                                                      ,@RECCREATEDON
                                                      ,@RECMODIFIEDBY
                                                      ,@RECMODIFIEDON";
                    // Again on the outer connection. An exception here is not caught and ends the
                    // method.
                    SqlCommand cmdErro = new SqlCommand(SQLErro, sqlconn);
                    cmdErro.Parameters.AddWithValue("@ID", file);
                    cmdErro.Parameters.AddWithValue("@DATAHORA", DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"));
                    cmdErro.Parameters.AddWithValue("@MENSAGEM", "Erro ao incluir registro NFSe em LORDEVIO_NFSE " + ex.Message);
                    cmdErro.Parameters.AddWithValue("@RECCREATEDBY", "importador");
                    cmdErro.Parameters.AddWithValue("@RECCREATEDON", DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"));
                    cmdErro.Parameters.AddWithValue("@RECMODIFIEDBY", "importador");
                    cmdErro.Parameters.AddWithValue("@RECMODIFIEDON", DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"));
                    cmdErro.ExecuteNonQuery();
                }
            }
            // Reached only when the loop ends without an uncaught exception.
            sqlconn.Close();
        
        
        }
    }
     
}
