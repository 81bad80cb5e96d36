/*
 * Imports service invoice XML files from a configured folder into SQL Server. A single static
 * method first reads three settings from LORDEVIO_CONFIG: the source folder, the destination
 * folder and a disposal mode. For each *.xml whose root element is CompNfse, it pulls fields in
 * two ways: by tag-name position for the flat columns, and by XPath for a rebuilt wrapper XML
 * document. It then inserts one row into LORDEVIO_NFSE and finally moves or deletes the file. An
 * exception while handling a file is logged to LORDEVIO_LOG over the settings connection, and the
 * loop goes on with the next file.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Xml;
using System.Net;
using System.Security;
using System.Dynamic;
using System.Globalization;

namespace Importacao_XML
{
    /// <summary>
    /// Holds only the static import routine; it has no fields, so all state lives in locals of one
    /// call.
    /// </summary>
    class Importa_CompNFSe
    {
        /// <summary>
        /// Runs one full pass over the source folder using the given connection string for every
        /// database call. It returns nothing; the results are the inserted rows, the log rows and
        /// the moved or deleted files.
        /// </summary>
        public static void Importa_LordeVio_CompNFSe(string constring)
        {

            // The SELECT has no FROM, so it yields exactly one row. Each column comes from a
            // scalar subquery on LORDEVIO_CONFIG by CHAVE, and DESTINO_XML is converted to INT so
            // GetInt32 can read it below.
            string PESQUISA_AL = $@"SELECT 
                                  (SELECT VALOR FROM LORDEVIO_CONFIG WHERE CHAVE = 'DIRETORIO_XML_ARQUIVEI') AS DIRETORIO
                                 ,(SELECT VALOR FROM LORDEVIO_CONFIG WHERE CHAVE = 'DIRETORIO_XML_DESTINO' ) AS DIRETORIO_DESTINO
                                 ,CONVERT(INT,(SELECT VALOR FROM LORDEVIO_CONFIG WHERE CHAVE = 'DESTINO_XML_ARQUIVEI'  )) AS DESTINO_XML"; 
            // This connection stays open for the whole loop and is reused by the catch block to
            // write log rows. It is closed only after every file has been handled.
            SqlConnection cn1 = new SqlConnection(constring);
            cn1.Open();
            SqlCommand cmd1 = new SqlCommand(PESQUISA_AL, cn1);
            SqlDataReader dr1 = cmd1.ExecuteReader();
            // The return value of Read is not checked, because the query always produces one row.
            // A key missing from LORDEVIO_CONFIG gives a NULL column, and GetString or GetInt32
            // then throws outside the per-file try, stopping the run before any file is touched.
            dr1.Read();
            string DIRETORIO = dr1.GetString(0);
            string DIRETORIO_DESTINO = dr1.GetString(1);
            // Disposal mode used after a successful insert. 1 moves the file to DIRETORIO_DESTINO,
            // 0 deletes it from DIRETORIO, and any other value leaves the file where it is.
            int DESTINO_XML = dr1.GetInt32(2);
            // Lists only the top level of the folder (no subfolders), matching the .xml extension.
            string[] arquivos = Directory.GetFiles(DIRETORIO, "*.xml");
            // Each file gets its own try/catch, so one bad file is logged and skipped without
            // stopping the rest.
            foreach (var arquivo in arquivos)
            {
                // A fresh XmlDocument per file keeps no state from one file to the next.
                XmlDocument doc = new XmlDocument();
                try
                {
                    // A file that is not well-formed XML throws here and goes straight to the
                    // catch, so it is logged and stays in the source folder.
                    doc.Load(arquivo);
                    // DECLARAÇÕES DAS VARIÁVEIS
                    //NOTA FISCAL
                    XmlElement xsdRoot = doc.DocumentElement;
                    // Only documents whose root is named CompNfse are processed. Any other XML
                    // file is skipped without a log entry and is neither moved nor deleted.
                    if (xsdRoot.Name == "CompNfse")
                    {
                    // These locals feed the flat columns of LORDEVIO_NFSE. They are read with
                    // GetElementsByTagName, which matches by element name anywhere in the
                    // document, in document order.
                    XmlNodeList elemList;
                    XmlElement element_CNPJ;
                    XmlElement element_NUMERO;
                    XmlElement element_IM;
                    XmlElement element_NOME;
                    XmlElement element_CNPJ_INT;
                    XmlElement element_NOME_INT;
                    XmlElement element_DATAEMISSAO;
                    XmlElement element_CIDADE;
                    XmlElement element_UF;
                    XmlElement element_CODIGO_SERVICO;
                    XmlElement element_DISCRIMINACAO;
                    XmlElement element_VLSERVICOS;
                    XmlElement element_VLISS;
                    // Holds the emission date reformatted for the DATAEMISSAO column; the raw text
                    // is parsed further down.
                    string DATAEMISSAO = "";
                    
                    // CNPJ EMISSOR
                    elemList = doc.GetElementsByTagName("Cnpj");
                    // Takes the first Cnpj in document order as the issuer. If the tag is absent,
                    // the indexer gives no node and the InnerText read throws, so the file ends in
                    // the catch.
                    element_CNPJ = (XmlElement)elemList[0];
                    string CNPJ_EMISSOR = element_CNPJ.InnerText;

                    // Numero
                    elemList = doc.GetElementsByTagName("Numero");
                    // The first Numero element in document order, which also becomes half of
                    // CHAVEACESSO below.
                    element_NUMERO = (XmlElement)elemList[0];
                    string NUMERO = element_NUMERO.InnerText;

                    // NOME
                    elemList = doc.GetElementsByTagName("RazaoSocial");
                    // First RazaoSocial in document order, stored as the issuer name.
                    element_NOME = (XmlElement)elemList[0];
                    string NOME = element_NOME.InnerText;

                    // INSCRIÇÃO MUNICIPAL M
                    elemList = doc.GetElementsByTagName("InscricaoMunicipal");
                    // First InscricaoMunicipal in document order; it goes into the IE_EMISSOR
                    // column.
                    element_IM = (XmlElement)elemList[0];
                    string IM = element_IM.InnerText;

                    // CNPJ DESTINATARIO
                    elemList = doc.GetElementsByTagName("Cnpj");
                    // The recipient CNPJ is taken purely by position: it is the third Cnpj element
                    // in the document. A file with fewer than three Cnpj elements makes the next
                    // line throw and is logged.
                    element_CNPJ_INT = (XmlElement)elemList[2];
                    string CNPJ_DESTINATARIO = element_CNPJ_INT.InnerText;

                    // NOME DESTINATARIO
                    elemList = doc.GetElementsByTagName("RazaoSocial");
                    // The recipient name is the second RazaoSocial element by position. A file
                    // with only one RazaoSocial fails here and goes to the catch.
                    element_NOME_INT = (XmlElement)elemList[1];
                    string NOME_DESTINATARIO = element_NOME_INT.InnerText;

                    // DATA EMISSÃO NFSe
                    elemList = doc.GetElementsByTagName("DataEmissao");
                    // First DataEmissao element; its text must be parseable by DateTime.Parse or
                    // the file goes to the catch.
                    element_DATAEMISSAO = (XmlElement)elemList[0];
                    string DATA_PRE = element_DATAEMISSAO.InnerText;
                    // Parses with the current culture, then formats as year/month/day with 24-hour
                    // time. In a custom format the '/' is replaced by the current culture's date
                    // separator.
                    DATAEMISSAO = DateTime.Parse(DATA_PRE).ToString("yyyy/MM/dd HH:mm:ss");


                    // CIDADE
                    elemList = doc.GetElementsByTagName("CodigoMunicipio");
                    // First CodigoMunicipio in document order, stored as the issuer's city column.
                    element_CIDADE = (XmlElement)elemList[0];
                    string CIDADE = element_CIDADE.InnerText;

                    // UF
                    elemList = doc.GetElementsByTagName("Uf");
                    // First Uf in document order, stored as UF_EMISSOR.
                    element_UF = (XmlElement)elemList[0];
                    string UF = element_UF.InnerText;

                    // COD SERVIÇOS
                    elemList = doc.GetElementsByTagName("ItemListaServico");
                    // First ItemListaServico, used for the CODIGOSERVICO column.
                    element_CODIGO_SERVICO = (XmlElement)elemList[0];
                    string CODIGO_SERVICO = element_CODIGO_SERVICO.InnerText;

                    // DISCRIMINAÇÃO
                    elemList = doc.GetElementsByTagName("Discriminacao");
                    // Raw first Discriminacao text for the DISCRIMINACAO column; unlike the XPath
                    // copy further down, it is not decoded or escaped.
                    element_DISCRIMINACAO = (XmlElement)elemList[0];
                    string DISCRIMINACAO = element_DISCRIMINACAO.InnerText;

                    // Valor Serviço
                    elemList = doc.GetElementsByTagName("ValorServicos");
                    // First ValorServicos text, stored as-is in VLSERVICOS.
                    element_VLSERVICOS = (XmlElement)elemList[0];
                    string VLSERVICOS = element_VLSERVICOS.InnerText;

                    // Valor do Iss
                    elemList = doc.GetElementsByTagName("ValorIss");
                    // First ValorIss text, stored as-is in VLISS.
                    element_VLISS = (XmlElement)elemList[0];
                    string VLISS = element_VLISS.InnerText;

                    //CRIAÇÃO E MODIFICAÇÃO
                    string DATACRIACAO = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");

                    //LEITURA DO XML
                    string XML_TEXTO = File.ReadAllText(arquivo);
                    // Every imported row starts with this fixed import status text.
                    string STATUS = "0 - Não Processado";
                    // Reads the first CodigoVerificacao by tag name. If the element is absent, the
                    // indexer yields no node and the property access throws into the catch.
                    string CODIGOVERIFICACAO = doc.GetElementsByTagName("CodigoVerificacao")[0].InnerText;

                    //CRIAÇÃO E MODIFICAÇÃO
                    string RECCREATEDBY = "importador";
                    // Creation and modification audit fields get the same fixed user name and the
                    // current local time.
                    string RECCREATEDON = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
                    string RECMODIFIEDBY = "importador";
                    string RECMODIFIEDON = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");

                    // The XPath section starts here. It gathers values for the rebuilt XML in
                    // XML_NFSE. Unprefixed XPath names only match elements with no namespace, so
                    // in a file whose elements carry a namespace these lookups return null. Each
                    // missing node gives a null string, which string concatenation later writes as
                    // an empty element.
                    string _numero = "";
                    XmlNode numero = doc.SelectSingleNode("//InfNfse/Numero");
                    _numero = numero == null? null : numero.InnerText;

                    // Series is fixed to "0"; the other fields initialised here to "" are never
                    // filled from the file and end up as empty elements.
                    string _Serie = "0";
                    string _tpRPS = "";
                    string _dtEmissao = "";


                    // The raw DataEmissao text, unformatted; it is reused for several date
                    // elements in the output.
                    XmlNode dataEmissao = doc.SelectSingleNode("//InfNfse/DataEmissao");
                    _dtEmissao = dataEmissao == null? null : dataEmissao.InnerText;

                    string _regimeEspecialTributacao = "";
                    string _optanteSimplesNacional = "";
                    string _incentivadorCultural = "";
                    string _status = "";

                    string _competencia = "";
                    // Competencia feeds only dtCompetencia in retNeoGridNFSe. The prefeitura
                    // section uses the emission date instead.
                    XmlNode competencia = doc.SelectSingleNode("//InfNfse/DeclaracaoPrestacaoServico/InfDeclaracaoPrestacaoServico/Competencia");
                    _competencia = competencia == null? null : competencia.InnerText;

                    // Servico/Valores
                    string _vlServicos = "";
                    // This ValorServicos value also serves as the divisor of the ISS ratio
                    // computed further down.
                    XmlNode valorServicos = doc.SelectSingleNode("//InfNfse/DeclaracaoPrestacaoServico/InfDeclaracaoPrestacaoServico/Servico/Valores/ValorServicos");
                    _vlServicos = valorServicos == null? null : valorServicos.InnerText;

                    string _vlUnit = "";
                    // Reads the same ValorServicos node again, so vlUnit always equals vlItem in
                    // the output.
                    XmlNode valorServicos_1 = doc.SelectSingleNode("//InfNfse/DeclaracaoPrestacaoServico/InfDeclaracaoPrestacaoServico/Servico/Valores/ValorServicos");
                    _vlUnit = valorServicos_1 == null? null : valorServicos_1.InnerText;

                    string _discriminacao = "";
                    XmlNode discriminacao = doc.SelectSingleNode("//InfNfse/DeclaracaoPrestacaoServico/InfDeclaracaoPrestacaoServico/Servico/Discriminacao");
                    _discriminacao = discriminacao == null? null : discriminacao.InnerText;
                    // Decodes HTML entities first, then escapes the XML special characters. This
                    // lets the text be pasted into the hand-built XML string without breaking its
                    // markup, and avoids double-escaping an existing &amp;.
                    _discriminacao = SecurityElement.Escape(WebUtility.HtmlDecode(_discriminacao));

                    string _CodigoItemListaServico = "";
                    XmlNode itemListaServico = doc.SelectSingleNode("//InfNfse/DeclaracaoPrestacaoServico/InfDeclaracaoPrestacaoServico/Servico/ItemListaServico");
                    // The same ItemListaServico path is read again later into _itemListaServ.
                    _CodigoItemListaServico = itemListaServico == null? null : itemListaServico.InnerText;

                    string _cTribut = "";

                    string _cMunPrest = "";
                    XmlNode codigoMunicipio = doc.SelectSingleNode("//InfNfse/DeclaracaoPrestacaoServico/InfDeclaracaoPrestacaoServico/Servico/CodigoMunicipio");
                    // The service municipality code. It is copied into the provider's cMunPrest,
                    // the prefeitura Endereco and OrgaoGerador, in addition to the item's
                    // cMunPrest.
                    _cMunPrest = codigoMunicipio == null? null : codigoMunicipio.InnerText;

                    string _alItemListaServico = "";
                    XmlNode aliquota = doc.SelectSingleNode("//InfNfse/DeclaracaoPrestacaoServico/InfDeclaracaoPrestacaoServico/Servico/Valores/Aliquota");
                    // A missing Aliquota is treated as "0" so the parse below still succeeds.
                    _alItemListaServico = aliquota == null? "0" : aliquota.InnerText;
                    // Turns the rate into a fraction with two decimals using invariant culture.
                    // For example, "5" becomes 0.05 and is written as "0.05", and a missing value
                    // gives "0.00". Text that is not a number throws and sends the file to the
                    // catch.
                    _alItemListaServico = (double.Parse(_alItemListaServico, CultureInfo.InvariantCulture)/100).ToString("0.00", CultureInfo.InvariantCulture);

                    string _vlBaseCalculo = "";
                    XmlNode baseCalculo = doc.SelectSingleNode("//InfNfse/ValoresNfse/BaseCalculo");
                    // BaseCalculo comes from ValoresNfse, not from the Servico/Valores block, and
                    // is reused as baseCalculo and BaseCalculo.
                    _vlBaseCalculo = baseCalculo == null? null : baseCalculo.InnerText;

                    string _vlISS = "";
                    XmlNode valorIss = doc.SelectSingleNode("//InfNfse/ValoresNfse/ValorIss");
                    // The ISS from ValoresNfse feeds both the item vlISS and the numerator of the
                    // ISS ratio; the servico block uses the Servico/Valores ValorIss instead.
                    _vlISS = valorIss == null? null : valorIss.InnerText;

                    string _cTributMun = "";

                    // Prestador de Serviço	
                    string _cnpjPrest = "";
                    XmlNode cnpj_1 = doc.SelectSingleNode("//InfNfse/PrestadorServico/IdentificacaoPrestador/CpfCnpj/Cnpj");
                    // The provider CNPJ is read from the PrestadorServico block. In the rebuilt
                    // prefeitura section it is written without the CpfCnpj wrapper.
                    _cnpjPrest = cnpj_1 == null? null : cnpj_1.InnerText;

                    string _inMunPrest = "";
                    XmlNode inscricaoMunicipal = doc.SelectSingleNode("//InfNfse/PrestadorServico/IdentificacaoPrestador/InscricaoMunicipal");
                    _inMunPrest = inscricaoMunicipal == null? null : inscricaoMunicipal.InnerText;

                    string _rSocialPrest = "";
                    XmlNode razaoSocial = doc.SelectSingleNode("//InfNfse/PrestadorServico/RazaoSocial");
                    _rSocialPrest = razaoSocial == null? null : razaoSocial.InnerText;
                    // Same decode-then-escape step as the description, so names containing & or <
                    // survive inside the generated XML.
                    _rSocialPrest = SecurityElement.Escape(WebUtility.HtmlDecode(_rSocialPrest));

                    string _nFantasiaPrest = "";
                    XmlNode nomeFantasia = doc.SelectSingleNode("//InfNfse/PrestadorServico/NomeFantasia");
                    _nFantasiaPrest = nomeFantasia == null? null : nomeFantasia.InnerText;
                    // Trade name gets the same decode-then-escape treatment.
                    _nFantasiaPrest = SecurityElement.Escape(WebUtility.HtmlDecode(_nFantasiaPrest));

                    string  _endPrest = "";
                    XmlNode endPrest = doc.SelectSingleNode("//InfNfse/PrestadorServico/Endereco/Endereco");
                    _endPrest = endPrest == null? null : endPrest.InnerText;
                    // The provider street is escaped because it is written twice into the
                    // generated XML, once in prestador and once in servico.
                    _endPrest = SecurityElement.Escape(WebUtility.HtmlDecode(_endPrest));

                    string _nPrest = "";
                    XmlNode nPrest = doc.SelectSingleNode("//InfNfse/PrestadorServico/Endereco/Numero");
                    // The provider street number is inserted as-is, with no escaping.
                    _nPrest = nPrest == null? null : nPrest.InnerText;

                    string _cPrest ="";

                    string _bPrest = "";
                    XmlNode bPrest = doc.SelectSingleNode("//InfNfse/PrestadorServico/Endereco/Bairro");
                    // Neighbourhood is escaped but not HTML-decoded, unlike the name and street
                    // fields.
                    _bPrest = bPrest == null? null : SecurityElement.Escape(bPrest.InnerText);
                    // This is not read from the provider address: it reuses the service
                    // municipality code read from Servico/CodigoMunicipio.
                    string _cMunPrest1 = _cMunPrest;
                    string _ufPrest = "";
                    XmlNode ufPrest = doc.SelectSingleNode("//InfNfse/PrestadorServico/Endereco/Uf");
                    _ufPrest = ufPrest == null? null : ufPrest.InnerText;

                    string _cepPrest = "";
                    XmlNode cepPrest = doc.SelectSingleNode("//InfNfse/PrestadorServico/Endereco/Cep");
                    _cepPrest = cepPrest == null? null : cepPrest.InnerText;

                    string _telPrest = "";
                    XmlNode telPrest = doc.SelectSingleNode("//InfNfse/PrestadorServico/Contato/Telefone");
                    _telPrest = telPrest == null? null : telPrest.InnerText;

                    string _emailPrest = "";
                    XmlNode _emailPrest1 = doc.SelectSingleNode("//InfNfse/PrestadorServico/Contato/Email");
                    _emailPrest = _emailPrest1 == null? null : _emailPrest1.InnerText;
                    // Provider email gets the decode-then-escape step; the tomador email below
                    // does not.
                    _emailPrest = SecurityElement.Escape(WebUtility.HtmlDecode(_emailPrest));

                    // Tomador de Serviço	
                    string _cnpjTom = "";
                    XmlNode cnpjTom = doc.SelectSingleNode("//InfNfse/DeclaracaoPrestacaoServico/InfDeclaracaoPrestacaoServico/Tomador/IdentificacaoTomador/CpfCnpj/Cnpj");
                    // Tomador fields come from inside DeclaracaoPrestacaoServico, not from a
                    // TomadorServico element. In the output they are written back under
                    // TomadorServico.
                    _cnpjTom = cnpjTom == null? null : cnpjTom.InnerText;
                    
                    string _inMunTom = "";
                    XmlNode _inMunTom1 = doc.SelectSingleNode("//InfNfse/DeclaracaoPrestacaoServico/InfDeclaracaoPrestacaoServico/Tomador/IdentificacaoTomador/InscricaoMunicipal");
                    _inMunTom = _inMunTom1 == null? null : _inMunTom1.InnerText;

                    string _rSocialTom = "";
                    XmlNode rSocialTom = doc.SelectSingleNode("//InfNfse/DeclaracaoPrestacaoServico/InfDeclaracaoPrestacaoServico/Tomador/RazaoSocial");
                    _rSocialTom = rSocialTom == null? null : rSocialTom.InnerText;
                    // Tomador company name is decoded and escaped like the provider name.
                    _rSocialTom = SecurityElement.Escape(WebUtility.HtmlDecode(_rSocialTom));

                    string _endTom = "";
                    XmlNode _endTom1 = doc.SelectSingleNode("//InfNfse/DeclaracaoPrestacaoServico/InfDeclaracaoPrestacaoServico/Tomador/Endereco/Endereco");
                    _endTom = _endTom1 == null? null : _endTom1.InnerText;
                    // Tomador street is decoded and escaped before insertion.
                    _endTom = SecurityElement.Escape(WebUtility.HtmlDecode(_endTom));

                    string _nTom = "";
                    XmlNode _nTom1 = doc.SelectSingleNode("//InfNfse/DeclaracaoPrestacaoServico/InfDeclaracaoPrestacaoServico/Tomador/Endereco/Numero");
                    _nTom = _nTom1 == null? null : _nTom1.InnerText;

                    string _cTom = "";
                    XmlNode _cTom1 = doc.SelectSingleNode("//InfNfse/DeclaracaoPrestacaoServico/InfDeclaracaoPrestacaoServico/Tomador/Endereco/Complemento");
                    // Complemento is escaped only, and it appears only in the NeoGridRPS tomador
                    // block; the prefeitura tomador address has no Complemento element.
                    _cTom = _cTom1 == null? null : SecurityElement.Escape(_cTom1.InnerText);

                    string _bTom = "";
                    XmlNode _bTom1 = doc.SelectSingleNode("//InfNfse/DeclaracaoPrestacaoServico/InfDeclaracaoPrestacaoServico/Tomador/Endereco/Bairro");
                    // Bairro for the tomador is escaped without HTML decoding.
                    _bTom = _bTom1 == null? null : SecurityElement.Escape(_bTom1.InnerText);

                    string _cMunTom = "";
                    XmlNode _cMunTom1 = doc.SelectSingleNode("//InfNfse/DeclaracaoPrestacaoServico/InfDeclaracaoPrestacaoServico/Tomador/Endereco/CodigoMunicipio");
                    // The tomador municipality also becomes cMunServ and the prefeitura Servico
                    // CodigoMunicipio.
                    _cMunTom = _cMunTom1 == null? null : _cMunTom1.InnerText;

                    string _ufTom = "";  
                    XmlNode _ufTom1 = doc.SelectSingleNode("//InfNfse/DeclaracaoPrestacaoServico/InfDeclaracaoPrestacaoServico/Tomador/Endereco/Uf");
                    _ufTom = _ufTom1 == null? null : _ufTom1.InnerText;

                    string _cepTom = "";
                    XmlNode _cepTom1 = doc.SelectSingleNode("//InfNfse/DeclaracaoPrestacaoServico/InfDeclaracaoPrestacaoServico/Tomador/Endereco/Cep");
                    _cepTom = _cepTom1 == null? null : _cepTom1.InnerText;

                    string _telTom = "";
                    XmlNode _telTom1 = doc.SelectSingleNode("//InfNfse/DeclaracaoPrestacaoServico/InfDeclaracaoPrestacaoServico/Tomador/Contato/Telefone");
                    _telTom = _telTom1 == null? null : _telTom1.InnerText;

                    string _emailTom = "";
                    XmlNode _emailTom1 = doc.SelectSingleNode("//InfNfse/DeclaracaoPrestacaoServico/InfDeclaracaoPrestacaoServico/Tomador/Contato/Email");
                    // The tomador email is inserted without escaping, so its text is written into
                    // the XML exactly as read.
                    _emailTom = _emailTom1 == null? null : _emailTom1.InnerText;

                    string _cPais = "";

                    // Valores
                    string _vlServicos2 = "";
                    XmlNode _vlServicos1 = doc.SelectSingleNode("//InfNfse/DeclaracaoPrestacaoServico/InfDeclaracaoPrestacaoServico/Servico/Valores/ValorServicos");
                    // Third read of Servico/Valores/ValorServicos; this copy fills vlServicos and
                    // the prefeitura ValorServicos.
                    _vlServicos2 = _vlServicos1 == null? null : _vlServicos1.InnerText;

                    string _vlDeducoes = "";
                    XmlNode _vlDedducoes = doc.SelectSingleNode("//InfNfse/DeclaracaoPrestacaoServico/InfDeclaracaoPrestacaoServico/Servico/Valores/ValorDeducoes");
                    // Deductions appear only in the servico block of the output.
                    _vlDeducoes = _vlDedducoes == null? null : _vlDedducoes.InnerText;

                    // Federal tax values are fixed to "0" rather than read from the file.
                    string _vlPIS = "0";
                    string _vlCOFINS = "0";
                    string _vlINSS = "0";
                    string _vlIR = "0";
                    string _vlCSLL = "0";

                    string _issRet = "";
                    XmlNode _issRet1 = doc.SelectSingleNode("//InfNfse/DeclaracaoPrestacaoServico/InfDeclaracaoPrestacaoServico/Servico/IssRetido");
                    // IssRetido text is copied into both issRet and the prefeitura IssRetido.
                    _issRet = _issRet1 == null? null : _issRet1.InnerText;

                    string _vlISSServico = "";
                    XmlNode _vlISSServico1 = doc.SelectSingleNode("//InfNfse/DeclaracaoPrestacaoServico/InfDeclaracaoPrestacaoServico/Servico/Valores/ValorIss");
                    // ISS from Servico/Valores, distinct from the ValoresNfse ISS held in _vlISS;
                    // the two may differ in a given file.
                    _vlISSServico = _vlISSServico1 == null? null : _vlISSServico1.InnerText;

                    string _outrasRet = "";

                    // An alias of the ValoresNfse base, used for baseCalculo and BaseCalculo.
                    string _vlBaseCalculo1 = _vlBaseCalculo;

                    string _vliquiNFSe = "";
                    XmlNode _vlliqNFSe = doc.SelectSingleNode("//InfNfse/ValoresNfse/ValorLiquidoNfse");
                    // Net invoice value from ValoresNfse, written to vliquiNFSe and
                    // ValorLiquidoNfse.
                    _vliquiNFSe = _vlliqNFSe == null? null : _vlliqNFSe.InnerText;

                    string _desIncond = "";
                    XmlNode _desincond = doc.SelectSingleNode("//InfNfse/DeclaracaoPrestacaoServico/InfDeclaracaoPrestacaoServico/Servico/Valores/DescontoIncondicionado");
                    // Unconditional discount; absent means an empty descIncond element.
                    _desIncond = _desincond == null? null : _desincond.InnerText;

                    string _desCond = "";
                    XmlNode _desCond1 = doc.SelectSingleNode("//InfNfse/DeclaracaoPrestacaoServico/InfDeclaracaoPrestacaoServico/Servico/Valores/DescontoCondicionado");
                    // Conditional discount; absent means an empty descCond element.
                    _desCond = _desCond1 == null? null : _desCond1.InnerText;

                    string _itemListaServ = "";
                    XmlNode _itemListaServ1 = doc.SelectSingleNode("//InfNfse/DeclaracaoPrestacaoServico/InfDeclaracaoPrestacaoServico/Servico/ItemListaServico");
                    // A second read of ItemListaServico, used in the servico block and the
                    // prefeitura Servico.
                    _itemListaServ = _itemListaServ1 == null? null : _itemListaServ1.InnerText;

                    string _cnae = "";
                    string _cTributMun1 = "";
                    // The service municipality here is the tomador's municipality code, not the
                    // one read from Servico.
                    string _cMunServ = _cMunTom;
                    // The ISS rate reuses the already converted fraction, e.g. "0.05", not the raw
                    // Aliquota text.
                    string _alISS = _alItemListaServico;
                    // Federal rates are fixed to "0", mirroring the fixed federal values above.
                    string _alPIS = "0";
                    string _alCOFINS = "0";
                    string _alIR = "0";
                    string _alCSLL = "0";
                    string _alINSS = "0";

                    
                    // The ratio of ValoresNfse ISS to Servico ValorServicos, as a fraction with
                    // two decimals. For example, 50.00 / 1000.00 gives 0.05, written as "0.05". A
                    // null string converts to 0, so a missing ISS gives "0.00". A missing or zero
                    // ValorServicos divides by zero and yields a non-finite double instead of an
                    // exception.
                    string _aliquotaServicos = (Convert.ToDouble(_vlISS, CultureInfo.InvariantCulture) / Convert.ToDouble(_vlServicos, CultureInfo.InvariantCulture)).ToString("0.00", CultureInfo.InvariantCulture);

                    string _cExISS = "";
                    XmlNode _cExISS1 = doc.SelectSingleNode("//InfNfse/DeclaracaoPrestacaoServico/InfDeclaracaoPrestacaoServico/Servico/ExigibilidadeISS");
                    // ExigibilidadeISS is copied into cExISS only.
                    _cExISS = _cExISS1 == null? null : _cExISS1.InnerText;

                    string _cMunIncidencia = "";
                    XmlNode _cMunIncid = doc.SelectSingleNode("//InfNfse/DeclaracaoPrestacaoServico/InfDeclaracaoPrestacaoServico/Servico/MunicipioIncidencia");
                    // MunicipioIncidencia is copied into cMunIncidencia only.
                    _cMunIncidencia = _cMunIncid == null? null : _cMunIncid.InnerText;

                    // The invoice number doubles as both the RPS number and the NFS-e number in
                    // the output.
                    string _nNFSe = _numero;
                    string _cVerificaNFSe = "";
                    XmlNode _cVerificaNFSe1 = doc.SelectSingleNode("//InfNfse/CodigoVerificacao");
                    // This is the XPath copy of the verification code for the XML; the column
                    // value comes from the tag-name read above.
                    _cVerificaNFSe = _cVerificaNFSe1 == null? null : _cVerificaNFSe1.InnerText;

                    string _Numero = _numero;
                    string _CodigoVerificacao = _cVerificaNFSe;
                    // The raw emission date fills DataEmissao and DataEmissaoRps, and below also
                    // Competencia.
                    string _DataEmissao = _dtEmissao;
                    string _IdentificacaoRps_Tipo = "";
                    string _DataEmissaoRps = _dtEmissao;

                    string _OptanteSimplesNacional = "";
                    XmlNode _optanteSimples = doc.SelectSingleNode("//InfNfse/DeclaracaoPrestacaoServico/InfDeclaracaoPrestacaoServico/OptanteSimplesNacional");
                    // OptanteSimplesNacional is written only to the prefeitura section; simplesNac
                    // in the RPS block uses the always-empty _optanteSimplesNacional.
                    _OptanteSimplesNacional = _optanteSimples == null? null : _optanteSimples.InnerText;

                    string _IncentivadorCultural = "";
                    XmlNode _incentivoFiscal = doc.SelectSingleNode("//InfNfse/DeclaracaoPrestacaoServico/InfDeclaracaoPrestacaoServico/IncentivoFiscal");
                    // IncentivoFiscal from the file is written as IncentivadorCultural in the
                    // prefeitura section.
                    _IncentivadorCultural = _incentivoFiscal == null? null : _incentivoFiscal.InnerText;

                    // The prefeitura Competencia element gets the emission date, not the
                    // Competencia node read earlier.
                    string _Competencia = _dtEmissao;

                    // Builds the stored XML by string concatenation. It has an RPS block, a return
                    // block with a fixed cStat 100 and message, and a rebuilt CompNfse under
                    // prefeitura. Only the fields escaped above are protected; other values are
                    // inserted exactly as read.
                    string XML_NFSE = $@"<?xml version=""1.0"" encoding=""UTF-8""?>" +
                    @"<procNeoGridNFSe tpMsg=""retNFSe"" versao=""2.01"">
                      <NeoGrid>
                        <NeoGridRPS tpMsg=""retNFSe"" versao=""2.01"">
                            <RPS>
                                <nRPS>" + _numero + @"</nRPS>
                                <nSerieRPS>" + _Serie + @"</nSerieRPS>
                                <seriePrestacao></seriePrestacao>
                                <tpRPS>" + _tpRPS + @"</tpRPS>
                                <dtEmisNFSe>" + _dtEmissao + @"</dtEmisNFSe>
                                <natOp></natOp>
                                <regEspTribut>" + _regimeEspecialTributacao + @"</regEspTribut>
                                <simplesNac>" + _optanteSimplesNacional + @"</simplesNac>
                                <incentCult>" + _incentivadorCultural + @"</incentCult>
                                <statusRPS>" + _status + @"</statusRPS>
                                <idERP/>
                                <dtCompetencia></dtCompetencia>
                                <incentFiscal/>
                                <item>
                                    <vlItem>" + _vlServicos + @"</vlItem>
                                    <qtde/>
                                    <vlUnit>" + _vlUnit + @"</vlUnit>
                                    <disServ>" + _discriminacao + @"</disServ>
                                    <CodigoItemListaServico>" + _CodigoItemListaServico + @"</CodigoItemListaServico>
                                    <cTribut>" + _cTribut + @"</cTribut>
                                    <vlISSRet/>
                                    <cMunPrest>" + _cMunPrest + @"</cMunPrest>
                                    <alItemListaServico>" + _alItemListaServico + @"</alItemListaServico>
                                    <unItemListaServico/>
                                    <cItemListaServico/>
                                    <vlBaseCalculo>" + _vlBaseCalculo + @"</vlBaseCalculo>
                                    <vlISS>" + _vlISS + @"</vlISS>
                                    <cTributMun>" + _cTributMun + @"</cTributMun>
                                </item>
                                <prestador>
                                    <cnpjPrest>" + _cnpjPrest + @"</cnpjPrest>
                                    <inMunPrest>" + _inMunPrest + @"</inMunPrest>
                                    <rSocialPrest>" + _rSocialPrest + @"</rSocialPrest>
                                    <nFantasiaPrest>" + _nFantasiaPrest + @"</nFantasiaPrest>
                                    <endPrest>" + _endPrest + @"</endPrest>
                                    <nPrest>" + _nPrest + @"</nPrest>
                                    <cPrest>" + _cPrest + @"</cPrest>
                                    <bPrest>" + _bPrest + @"</bPrest>
                                    <cMunPrest>" + _cMunPrest1 + @"</cMunPrest>
                                    <ufPrest>" + _ufPrest + @"</ufPrest>
                                    <cepPrest>" + _cepPrest + @"</cepPrest>
                                    <dddPrest/>
                                    <telPrest>" + _telPrest + @"</telPrest>
                                    <emailPrest>" + _emailPrest + @"</emailPrest>
                                    <dtAdesaoSN/>
                                    <cAEDF/>
                                    <cIE/>
                                    <tpLogrPrest/>
                                </prestador>
                                <tomador>
                                    <cnpjTom>" + _cnpjTom + @"</cnpjTom>
                                    <inMunTom>" + _inMunTom + @"</inMunTom>
                                    <rSocialTom>" + _rSocialTom + @"</rSocialTom>
                                    <tpLogrTom/>
                                    <endTom>" + _endTom + @"</endTom>
                                    <nTom>" + _nTom + @"</nTom>
                                    <cTom>" + _cTom + @"</cTom>
                                    <bTom>" + _bTom + @"</bTom>
                                    <tpBTom/>
                                    <cMunTom>" + _cMunTom + @"</cMunTom>
                                    <dMunTom/>
                                    <ufTom>" + _ufTom + @"</ufTom>
                                    <cepTom>" + _cepTom + @"</cepTom>
                                    <telTom>" + _telTom + @"</telTom>
                                    <emailTom>" + _emailTom + @"</emailTom>
                                    <cSituacaoEspTom/>
                                    <cTomEstrangeiro/>
                                    <cPais>" + _cPais + @"</cPais>
                                    <dPais/>
                                    <cSiglaPais/>
                                </tomador>
                                <servico>
                                    <vlServicos>" + _vlServicos2 + @"</vlServicos>
                                    <vlDeducoes>" + _vlDeducoes + @"</vlDeducoes>
                                    <vlPIS>" + _vlPIS + @"</vlPIS>
                                    <vlCOFINS>" + _vlCOFINS + @"</vlCOFINS>
                                    <vlINSS>" + _vlINSS + @"</vlINSS>
                                    <vlIR>" + _vlIR + @"</vlIR>
                                    <vlCSLL>" + _vlCSLL + @"</vlCSLL>
                                    <issRet>" + _issRet + @"</issRet>
                                    <vlISS>" + _vlISSServico + @"</vlISS>
                                    <vlISSRet/>
                                    <outrasRet>" + _outrasRet + @"</outrasRet>
                                    <baseCalculo>" + _vlBaseCalculo1 + @"</baseCalculo>
                                    <vliquiNFSe>" + _vliquiNFSe + @"</vliquiNFSe>
                                    <descIncond>" + _desIncond + @"</descIncond>
                                    <descCond>" + _desCond + @"</descCond>
                                    <itemListaServ>" + _itemListaServ + @"</itemListaServ>
                                    <cnae>" + _cnae + @"</cnae>
                                    <cTributMun>" + _cTributMun1 + @"</cTributMun>
                                    <cMunServ>" + _cMunServ + @"</cMunServ>
                                    <alISS>" + _alISS + @"</alISS>
                                    <tribut/>
                                    <alPIS>" + _alPIS + @"</alPIS>
                                    <alCOFINS>" + _alCOFINS + @"</alCOFINS>
                                    <alIR>" + _alIR + @"</alIR>
                                    <alCSLL>" + _alCSLL + @"</alCSLL>
                                    <alINSS>" + _alINSS + @"</alINSS>
                                    <CodigoCfps/>
                                    <dMunServ/>
                                    <cTipoLancamento/>
                                    <cPais/>
                                    <cExISS>" + _cExISS + @"</cExISS>
                                    <cMunIncidencia>" + _cMunIncidencia + @"</cMunIncidencia>
                                    <endPrest>" + _endPrest + @"</endPrest>
                                    <nPrest>" + _nPrest + @"</nPrest>
                                    <cPrest>" + _cPrest + @"</cPrest>
                                    <bPrest>" + _bPrest + @"</bPrest>
                                    <cMunPrest>" + _cMunPrest + @"</cMunPrest>
                                    <cUF>" + _ufPrest + @"</cUF>
                                    <cCep>" + _cepPrest + @"</cCep>
                                </servico>
                                <descricao>
                                    <desRPS/>
                                </descricao>
                            </RPS>
                        </NeoGridRPS>
                        
                      <retNeoGridNFSe>
                            <nRPS>" + _numero + @"</nRPS>
                            <nSerieRPS>" + _Serie + @"</nSerieRPS>
                            <cnpjPrest>" + _cnpjPrest + @"</cnpjPrest>
                            <nNFSe>" + _nNFSe + @"</nNFSe>
                            <cVerificaNFSe>" + _cVerificaNFSe + @"</cVerificaNFSe>
                            <dtEmisNFSe>" + _dtEmissao + @"</dtEmisNFSe>
                            <dtCompetencia>" + _competencia + @"</dtCompetencia>
                            <xMotivo>Autorizado uso da NFS-e</xMotivo>
                            <cStat>100</cStat>
                            <tpRPS>" + _tpRPS + @"</tpRPS>
                        </retNeoGridNFSe>
                        </NeoGrid>
                    <prefeitura>
                        <NFSe>
                            <CompNfse>
                                <Nfse>
                                    <InfNfse>
                                        <Numero>" + _Numero + @"</Numero>
                                        <CodigoVerificacao>" + _CodigoVerificacao + @"</CodigoVerificacao>
                                        <DataEmissao>" + _DataEmissao + @"</DataEmissao>
                                        <IdentificacaoRps>
                                            <Numero>" + _numero + @"</Numero>
                                            <Serie>" + _Serie + @"</Serie>
                                            <Tipo>" + _IdentificacaoRps_Tipo + @"</Tipo>
                                        </IdentificacaoRps>
                                        <DataEmissaoRps>" + _DataEmissaoRps + @"</DataEmissaoRps>
                                        <NaturezaOperacao/>
                                        <OptanteSimplesNacional>" + _OptanteSimplesNacional + @"</OptanteSimplesNacional>
                                        <IncentivadorCultural>" + _IncentivadorCultural + @"</IncentivadorCultural>
                                        <Competencia>" + _Competencia + @"</Competencia>
                                        <Servico>
                                            <Valores>
                                                <ValorServicos>" + _vlServicos2 + @"</ValorServicos>
                                                <IssRetido>" + _issRet + @"</IssRetido>
                                                <ValorIss>" + _vlISSServico + @"</ValorIss>
                                                <BaseCalculo>" + _vlBaseCalculo1 + @"</BaseCalculo>
                                                <Aliquota>" + _alItemListaServico + @"</Aliquota>
                                                <ValorLiquidoNfse>" + _vliquiNFSe + @"</ValorLiquidoNfse>
                                            </Valores>
                                            <ItemListaServico>" + _itemListaServ + @"</ItemListaServico>
                                            <CodigoTributacaoMunicipio>" + _cTributMun1 + @"</CodigoTributacaoMunicipio>
                                            <Discriminacao>" + _discriminacao + @"</Discriminacao>
                                            <CodigoMunicipio>" + _cMunServ + @"</CodigoMunicipio>
                                        </Servico>
                                        <PrestadorServico>
                                            <IdentificacaoPrestador>
                                                <Cnpj>" + _cnpjPrest + @"</Cnpj>
                                                <InscricaoMunicipal>" + _inMunPrest + @"</InscricaoMunicipal>
                                            </IdentificacaoPrestador>
                                            <RazaoSocial>" + _rSocialPrest + @"</RazaoSocial>
                                            <NomeFantasia>" + _nFantasiaPrest + @"</NomeFantasia>
                                            <Endereco>
                                                <Endereco>" + _endPrest + @"</Endereco>
                                                <Numero>" + _nPrest + @"</Numero>
                                                <Complemento>" + _cPrest + @"</Complemento>
                                                <Bairro>" + _bPrest + @"</Bairro>
                                                <CodigoMunicipio>" + _cMunPrest1 + @"</CodigoMunicipio>
                                                <Uf>" + _ufPrest + @"</Uf>
                                                <Cep>" + _cepPrest + @"</Cep>
                                            </Endereco>
                                            <Contato>
                                                <Telefone>" + _telPrest + @"</Telefone>
                                                <Email>" + _emailPrest + @"</Email>
                                            </Contato>
                                        </PrestadorServico>
                                        <TomadorServico>
                                            <IdentificacaoTomador>
                                                <CpfCnpj>
                                                    <Cnpj>" + _cnpjTom + @"</Cnpj>
                                                </CpfCnpj>
                                                <InscricaoMunicipal>" + _inMunTom + @"</InscricaoMunicipal>
                                            </IdentificacaoTomador>
                                            <RazaoSocial>" + _rSocialTom + @"</RazaoSocial>
                                            <Endereco>
                                                <Endereco>" + _endTom + @"</Endereco>
                                                <Numero>" + _nTom + @"</Numero>
                                                <Bairro>" + _bTom + @"</Bairro>
                                                <CodigoMunicipio>" + _cMunTom + @"</CodigoMunicipio>
                                                <Uf>" + _ufTom + @"</Uf>
                                                <Cep>" + _cepTom + @"</Cep>
                                            </Endereco>
                                            <Contato>
                                                <Telefone>" + _telTom + @"</Telefone>
                                                <Email>" + _emailTom + @"</Email>
                                            </Contato>
                                        </TomadorServico>
                                        <OrgaoGerador>
                                            <CodigoMunicipio>" + _cMunPrest + @"</CodigoMunicipio>
                                            <Uf>" + _ufPrest + @"</Uf>
                                        </OrgaoGerador>
                                    </InfNfse>
                                </Nfse>
                            </CompNfse>
                        </NFSe>
                    </prefeitura>
                </procNeoGridNFSe>";

                    // A separate connection per file for the insert, disposed by the using block
                    // whether the insert succeeds or throws.
                    using (SqlConnection sqlCon =new SqlConnection(constring))
                    {

                        sqlCon.Open();
                        {

                            // One row per imported file; every value is bound through a parameter
                            // rather than spliced into the SQL text.
                            string INSERT_NFSE = @"INSERT INTO [dbo].[LORDEVIO_NFSE]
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
                            // Parameters are added with AddWithValue, so each SQL type is inferred
                            // from the .NET string value.
                            SqlCommand cmd = new SqlCommand(INSERT_NFSE,sqlCon);
                            // The access key is the issuer CNPJ followed by the invoice number,
                            // with no separator. For example, "111" + "42" gives "11142".
                            cmd.Parameters.AddWithValue("@CHAVEACESSO", CNPJ_EMISSOR + NUMERO); 
                            cmd.Parameters.AddWithValue("@CNPJ_EMISSOR", CNPJ_EMISSOR); 
                            cmd.Parameters.AddWithValue("@NOME_EMISSOR", NOME); 
                            // The municipal registration read by tag name fills the IE_EMISSOR
                            // column.
                            cmd.Parameters.AddWithValue("@IE_EMISSOR", IM);    
                            cmd.Parameters.AddWithValue("@CIDADE_EMISSOR", CIDADE);
                            cmd.Parameters.AddWithValue("@UF_EMISSOR", UF);
                            cmd.Parameters.AddWithValue("@CNPJ_DESTINATARIO", CNPJ_DESTINATARIO);
                            cmd.Parameters.AddWithValue("@NOME_DESTINATARIO", NOME_DESTINATARIO);
                            cmd.Parameters.AddWithValue("@STATUS_IMPORTACAO", STATUS);
                            cmd.Parameters.AddWithValue("@NUMERONFE", NUMERO);
                            cmd.Parameters.AddWithValue("@DATAEMISSAO", DATAEMISSAO);
                            cmd.Parameters.AddWithValue("@DATACRIACAO", DATACRIACAO);
                            cmd.Parameters.AddWithValue("@CODIGOSERVICO", CODIGO_SERVICO);
                            cmd.Parameters.AddWithValue("@VLSERVICOS", VLSERVICOS);
                            // The ratio computed above, e.g. "0.05", not the Aliquota text from
                            // the file.
                            cmd.Parameters.AddWithValue("@ALIQUOTASERVICOS", _aliquotaServicos);
                            cmd.Parameters.AddWithValue("@VLISS", VLISS);
                            cmd.Parameters.AddWithValue("@DISCRIMINACAO", DISCRIMINACAO);
                            cmd.Parameters.AddWithValue("@CODIGOVERIFICACAO", CODIGOVERIFICACAO);
                            // XML_TEXTO receives the rebuilt XML_NFSE document, not the contents
                            // of the source file.
                            cmd.Parameters.AddWithValue("@XML_TEXTO", XML_NFSE);
                            cmd.Parameters.AddWithValue("@RECCREATEDBY", RECCREATEDBY); 
                            cmd.Parameters.AddWithValue("@RECCREATEDON", RECCREATEDON); 
                            cmd.Parameters.AddWithValue("@RECMODIFIEDBY", RECMODIFIEDBY); 
                            cmd.Parameters.AddWithValue("@RECMODIFIEDON", RECMODIFIEDON);
                            // The file is moved or deleted only after this insert succeeds. If the
                            // insert throws, control jumps to the catch and the file stays in the
                            // source folder.
                            cmd.ExecuteNonQuery();
                            // Disposal depends on the configured DESTINO_XML value read once
                            // before the loop.
                            if (DESTINO_XML == 1)
                            {
                                var newFilePath = Path.Combine(DIRETORIO_DESTINO, Path.GetFileName(arquivo));
                                // The overwrite flag replaces any file with the same name already
                                // in the destination folder.
                                File.Move(arquivo, newFilePath, true);
                            } 
                            else if (DESTINO_XML == 0)
                            {
                                // The path is rebuilt from the configured source folder plus the
                                // file name, which points to the same file that was just imported.
                                var deleteFilePath = Path.Combine(DIRETORIO, Path.GetFileName(arquivo));
                                File.Delete(deleteFilePath);
                            }

                    }    
                    }
                    }
                }
                catch (System.Exception e)
                {

                    // The log ID is computed in the statement as one more than the current highest
                    // ID, or 1 when the table is empty.
                    string INSERT_LOG = @"INSERT INTO LORDEVIO_LOG (ID,DATAHORA,MENSAGEM,RECCREATEDBY,RECCREATEDON,RECMODIFIEDBY,RECMODIFIEDON) 
                                                SELECT ((SELECT 1+ ISNULL((SELECT MAX(ID) FROM LORDEVIO_LOG),0)))
                                                      ,@DATAHORA
                                                      ,@MENSAGEM
                                                      ,@RECCREATEDBY
                                                      ,@RECCREATEDON
                                                      ,@RECMODIFIEDBY
                                                      ,@RECMODIFIEDON";
                            // The log insert runs on the settings connection opened before the
                            // loop, not on the per-file connection.
                            SqlCommand cmd3 = new SqlCommand(INSERT_LOG, cn1);
                            // This parameter is added to the command, but the SQL text contains no
                            // @ID placeholder.
                            cmd3.Parameters.AddWithValue("@ID", arquivo);
                            cmd3.Parameters.AddWithValue("@DATAHORA", DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"));
                            // The message combines a fixed prefix with the exception text. It does
                            // not include the file name, so the log row does not identify which
                            // file failed.
                            cmd3.Parameters.AddWithValue("@MENSAGEM", "Erro ao incluir registro NFSe em LORDEVIO_NFSE " + e.Message);
                            cmd3.Parameters.AddWithValue("@RECCREATEDBY", "importador");
                            cmd3.Parameters.AddWithValue("@RECCREATEDON", DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"));
                            cmd3.Parameters.AddWithValue("@RECMODIFIEDBY", "importador");
                            cmd3.Parameters.AddWithValue("@RECMODIFIEDON", DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"));
                            // If this log insert itself throws, the exception leaves the catch and
                            // ends the whole loop.
                            cmd3.ExecuteNonQuery();
                }
            }
            // Closes the settings connection once every file in the folder has been handled.
            cn1.Close();

        }
    }
}
