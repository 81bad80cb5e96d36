/*
 * Imports service-invoice XML files from a configured folder into a SQL Server table. The method
 * first reads three settings from a key/value configuration table: a source folder, a destination
 * folder and a numeric disposal mode. It then loads every .xml file in the source folder and acts
 * only on documents whose root element is CompNfe. For each of those it collects fields twice,
 * once by tag name for the table columns and once by XPath to build a second, escaped XML document
 * that is stored in the XML_TEXTO column. After a successful insert the file is moved or deleted
 * according to the mode; an exception for one file becomes a row in a log table and the loop goes
 * on.
 */
using System;
using System.Text;
using System.Data.SqlClient;
using System.Xml;
using System.IO;
using System.Net;
using System.Security;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;


namespace Importacao_XML
{
    /// <summary>
    /// Stateless holder for the import routine. It has no fields, so each call works only from the
    /// connection string it is given and from what it finds in the database and the folder.
    /// </summary>
    class Importa_CompNFe
    {
        /// <summary>
        /// Replaces the five characters that have special meaning in XML (&lt;, &gt;, &amp;, " and
        /// ') with their entity forms, so extracted text can be pasted between tags of the
        /// hand-built document. For example, A&amp;B &lt;x&gt; becomes A&amp;amp;B
        /// &amp;lt;x&amp;gt;. A null input stays null, and C# string concatenation treats null as
        /// empty, so a missing value ends up as an empty element rather than the text "null".
        /// </summary>
        private static string EscapeXml(string valor)
        {
            return valor == null ? null : SecurityElement.Escape(valor);
        }

        /// <summary>
        /// Runs one full import pass over the configured folder. The connection string is used for
        /// a connection that lives for the whole method, holding the settings reader and taking the
        /// error log. It is used again for a fresh connection per inserted file. Exceptions raised
        /// before the file loop, such as a missing setting, go to the caller; exceptions inside the
        /// loop are handled per file.
        /// </summary>
        public static void Importa_LordeVio_CompNFe(string constring)
        {
            // Selects one row with three columns, each a scalar subquery on the configuration
            // table. A query with no FROM clause yields exactly one row, and an absent key gives
            // NULL in its column. A key stored twice makes its subquery return several rows, which
            // SQL Server rejects. The third value is converted to INT in SQL, so a non-numeric
            // setting makes the query fail.
            string sql = " SELECT " +
                                   "  (SELECT VALOR FROM LORDEVIO_CONFIG WHERE CHAVE = 'DIRETORIO_XML_ARQUIVEI') AS DIRETORIO" +
                                   " ,(SELECT VALOR FROM LORDEVIO_CONFIG WHERE CHAVE = 'DIRETORIO_XML_DESTINO' ) AS DIRETORIO_DESTINO" +
                                   " ,CONVERT(INT,(SELECT VALOR FROM LORDEVIO_CONFIG WHERE CHAVE = 'DESTINO_XML_ARQUIVEI'  )) AS DESTINO_XML";

            // This connection is not wrapped in a using block. It is closed only by the explicit
            // Close after the loop, which is not reached if an exception leaves the method early.
            SqlConnection conexao = new SqlConnection(constring);
            // Opening here, before the settings query, means a bad connection string or an
            // unreachable server throws before any file is looked at.
            conexao.Open();

            SqlCommand Comando = new SqlCommand(sql, conexao);
            // The reader stays open on this connection for the rest of the method; nothing below
            // closes it directly.
            SqlDataReader leitor = Comando.ExecuteReader();

            // Read's return value is not checked. The query shape above always yields one row, so
            // this call only moves the reader onto it.
            leitor.Read();
            // The three settings are copied into locals so the loop does not touch the reader
            // again.
            string DIRETORIO;
            string DIRETORIO_DESTINO;
            int DESTINO_XML;

            // GetString and GetInt32 throw on a NULL column, so a missing configuration key stops
            // the whole import here, before any file is touched.
            DIRETORIO = leitor.GetString(0);
            DIRETORIO_DESTINO = leitor.GetString(1);
            // The disposal mode is checked after each successful insert. A value of 1 moves the
            // file to DIRETORIO_DESTINO, 0 deletes it, and any other number leaves it in place,
            // where the next run will pick it up again.
            DESTINO_XML = leitor.GetInt32(2);

            // Only the top folder is searched, not subfolders. The returned paths are prefixed
            // with DIRETORIO, and the list is fixed at this moment, so files that arrive during
            // the run wait for the next call.
            string[] files = System.IO.Directory.GetFiles(DIRETORIO, "*.xml");

            foreach(string file in files)
            {
                // A new document is created for each file, so no lookup below can see nodes from
                // an earlier file.
                XmlDocument doc = new XmlDocument();

                // Everything from loading the file to moving or deleting it sits inside this try.
                // One bad file is logged and the loop continues with the next one.
                try
                {
                    // Load throws XmlException for malformed content. Control then goes to the
                    // catch below, and the file stays in the source folder untouched.
                    doc.Load(file);
                    // DocumentElement is the single top-level element of a document that loaded
                    // without error.
                    XmlElement root = doc.DocumentElement;
                    // The comparison is case-sensitive and includes any namespace prefix. Files
                    // with any other root are skipped silently: there is no insert and no log
                    // entry, and they are neither moved nor deleted, so they are read again on
                    // every run.
                    if (root.Name == "CompNfe")
                    {
                        //Variavel do NFSe
                        string CNPJ_EMISSOR = doc.GetElementsByTagName("Cnpj")[0].InnerText;
                        // These lookups search the whole document by element name in document
                        // order, whatever the parent. Index [0] takes the first match. When a tag
                        // is absent, the list indexer returns null and reading InnerText throws,
                        // so a missing element sends this file to the log.
                        string NUMERONFE = doc.GetElementsByTagName("NumeroNfe")[0].InnerText;
                        // RazaoSocial [0] is taken as the issuer's name and pairs with Cnpj [0]
                        // above; both depend on the issuer's block coming first in the file.
                        string NOME_EMITENTE = doc.GetElementsByTagName("RazaoSocial")[0].InnerText;
                        // The municipal registration read here is later stored in the IE_EMISSOR
                        // column.
                        string INSCR_MUNICIPAL = doc.GetElementsByTagName("InscricaoMunicipal")[0].InnerText;
                        // The second Cnpj and the second RazaoSocial in document order are taken
                        // as the recipient. This depends entirely on element order: a file with
                        // only one Cnpj element gets null at index [1] and fails into the log.
                        string CNPJ_DESTINATARIO = doc.GetElementsByTagName("Cnpj")[1].InnerText;
                        string NOMEDEST = doc.GetElementsByTagName("RazaoSocial")[1].InnerText;
                        // The raw issue date is read here and kept only for the reformatting on
                        // the next line; the generated document reads its own copy by XPath.
                        string DATAEMISSAO_IN = doc.GetElementsByTagName("DataEmissao")[0].InnerText;
                        // DateTime.Parse uses the machine's current culture. In the output
                        // pattern, '/' is replaced by that culture's date separator, so the stored
                        // text follows regional settings. A value with date and time comes out as
                        // year/month/day followed by 24-hour time, and unparseable text throws and
                        // sends the file to the log.
                        string DATAEMISSAO = DateTime.Parse(DATAEMISSAO_IN).ToString("yyyy/MM/dd HH:mm:ss");
                        // Numero and Serie are matched anywhere in the file, so [0] is the first
                        // element with that name under whichever parent appears first.
                        string NUMERORPS = doc.GetElementsByTagName("Numero")[0].InnerText;
                        string SERIERPS = doc.GetElementsByTagName("Serie")[0].InnerText;
                        // Cidade and Uf [0] are the first address in document order, which the
                        // insert stores as the issuer's city and state.
                        string CIDADE = doc.GetElementsByTagName("Cidade")[0].InnerText;
                        string UF = doc.GetElementsByTagName("Uf")[0].InnerText;
                        string COD_SERVICO = doc.GetElementsByTagName("CodigoServico")[0].InnerText;
                        // These raw values go straight into the table columns. They are not passed
                        // through the HtmlDecode or escaping applied to the XML copy further down.
                        string DISCRIMINACAO = doc.GetElementsByTagName("Discriminacao")[0].InnerText;
                        string VLSERVICO = doc.GetElementsByTagName("ValorServicos")[0].InnerText;
                        string VLISS = doc.GetElementsByTagName("ValorIss")[0].InnerText;
                        // Aliquota is stored here as read; the generated document uses a scaled
                        // copy taken from a specific path.
                        string ALIQ_SERVICO = doc.GetElementsByTagName("Aliquota")[0].InnerText;

                        // This timestamp and the two record timestamps below come from separate
                        // DateTime.Now calls, so they can differ if the clock ticks between them;
                        // all use the same text pattern.
                        string DATACRIACAO = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
                        string XML_TEXTO = System.IO.File.ReadAllText(file);
                        // Every new row starts with this fixed status text, marking it as not yet
                        // processed by whatever reads the table later.
                        string STATUS = "0 - Não Processado";
                        // This lookup throws like the others above if CodigoVerificacao is
                        // missing, so a file without it is logged and not inserted.
                        string CODIGOVERIFICACAO = doc.GetElementsByTagName("CodigoVerificacao")[0].InnerText;
                        string RECCREATEDBY = "importador";
                        // The creator and modifier fields are set to the same fixed user name and
                        // near-identical times, because the row is both created and last modified
                        // by this insert.
                        string RECCREATEDON = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
                        string RECMODIFIEDBY = "importador";
                        string RECMODIFIEDON = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");

                        //montando o xml para o TBS

                        //RPS
                        string nRPS = "";
                        // From here on, values are read by absolute XPath under an Nfe/InfNFe
                        // element that may sit at any depth below the root. SelectSingleNode
                        // returns the first match or null. A null node falls back to an empty
                        // string instead of failing the file, unlike the tag-name lookups above.
                        XmlNode nRPSNode = doc.SelectSingleNode("//Nfe/InfNFe/DeclaracaoPrestacaoServico/InfDeclaracaoPrestacaoServico/Rps/IdentificacaoRps/Numero");
                        nRPS = nRPSNode != null ? nRPSNode.InnerText : "";

                        string serieRPS = "0";
                        XmlNode serieRPSNode = doc.SelectSingleNode("//Nfe/InfNFe/DeclaracaoPrestacaoServico/InfDeclaracaoPrestacaoServico/Rps/IdentificacaoRps/Serie");
                        // The initial "0" is overwritten on both branches. A missing Serie node
                        // gives null, which EscapeXml keeps and concatenation writes as an empty
                        // element.
                        serieRPS = serieRPSNode != null ? serieRPSNode.InnerText.Trim() : null;
                        // Only a Serie node that is present but blank becomes "0"; for example,
                        // text of two spaces trims to an empty string and is replaced.
                        if (serieRPS == "")
                        {
                            serieRPS = "0";
                        }
                        // Fields like this one start empty and are never filled from the input.
                        // They are written as empty elements in the generated document.
                        string TipoRPS = "";

                        string dtEmisNFSe = "";
                        XmlNode dtEmisNFSeNode = doc.SelectSingleNode("//Nfe/InfNFe/DataEmissao");
                        // The issue date is copied exactly as it appears in the file, unlike
                        // DATAEMISSAO above, which is reparsed and reformatted.
                        dtEmisNFSe = dtEmisNFSeNode != null ? dtEmisNFSeNode.InnerText : "";

                        string regEspTribut = "";
                        string simplesNac = "";
                        string incentCult = "";
                        string statusRPS = "";

                        string dtCompetencia = "";
                        XmlNode dtCompetenciaNode = doc.SelectSingleNode("//Nfe/InfNFe/DeclaracaoPrestacaoServico/InfDeclaracaoPrestacaoServico/Competencia");
                        // Competencia is read here but used only in the summary block of the
                        // generated document. The RPS block writes an empty dtCompetencia element,
                        // and the InfNfse Competencia element takes the issue date instead.
                        dtCompetencia = dtCompetenciaNode != null ? dtCompetenciaNode.InnerText : "";

                        //ITEM
                        string vlItem = "";
                        // vlItem and vlUnit read the same ValorServicos path, so both hold the
                        // same amount. vlServicos and ValorServicos are later copied from vlUnit
                        // as well.
                        XmlNode vlItemNode = doc.SelectSingleNode("//Nfe/InfNFe/DeclaracaoPrestacaoServico/InfDeclaracaoPrestacaoServico/Servico/Valores/ValorServicos");
                        vlItem = vlItemNode != null ? vlItemNode.InnerText : "";

                        string vlUnit = "";
                        XmlNode vlUnitNode = doc.SelectSingleNode("//Nfe/InfNFe/DeclaracaoPrestacaoServico/InfDeclaracaoPrestacaoServico/Servico/Valores/ValorServicos");
                        vlUnit = vlUnitNode != null ? vlUnitNode.InnerText : "";

                        string disServ = "";
                        // The description comes from the service block inside the declaration,
                        // while the DISCRIMINACAO column takes the first Discriminacao element
                        // found by tag name.
                        XmlNode disServNode = doc.SelectSingleNode("//Nfe/InfNFe/DeclaracaoPrestacaoServico/InfDeclaracaoPrestacaoServico/Servico/Discriminacao");
                        disServ = disServNode != null ? disServNode.InnerText : "";
                        // InnerText has already turned XML entities into characters; HtmlDecode
                        // additionally resolves any HTML entities left in the text. For example,
                        // text stored as A &amp;amp; B reads as A &amp; B, decodes to A & B, and
                        // EscapeXml later turns it back into A &amp; B.
                        disServ = WebUtility.HtmlDecode(disServ);

                        string CodigoItemListaServico = "";
                        // The item list code is read from CodigoServico and also copied into
                        // itemListaServ for the servico and InfNfse blocks.
                        XmlNode CodigoItemListaServicoNode = doc.SelectSingleNode("//Nfe/InfNFe/DeclaracaoPrestacaoServico/InfDeclaracaoPrestacaoServico/Servico/CodigoServico");
                        CodigoItemListaServico = CodigoItemListaServicoNode != null ? CodigoItemListaServicoNode.InnerText : "";

                        string cTributNFSe = "";
                        string cMunPrest = "";
                        // The provider's city text is used in several places: the item's
                        // cMunPrest, the provider address via cMunPrest2, and the OrgaoGerador
                        // block via CodigoMunicipio3.
                        XmlNode cMunPrestNode = doc.SelectSingleNode("//Nfe/InfNFe/PrestadorServico/Endereco/Cidade");
                        cMunPrest = cMunPrestNode != null ? cMunPrestNode.InnerText : "";

                        var alItemListaServico = "";
                        XmlNode alItemListaServicoNode = doc.SelectSingleNode("//Nfe/InfNFe/ValoresNfe/Aliquota");
                        // A missing Aliquota becomes the text "0" so the parse below still
                        // succeeds.
                        alItemListaServico = alItemListaServicoNode != null ? alItemListaServicoNode.InnerText : "0";
                        // The value is parsed with the invariant culture, so a dot is the decimal
                        // separator. It is divided by ten and formatted with two decimals: 2.5
                        // becomes 0.25, 5 becomes 0.50, and a missing node's 0 becomes 0.00. Text
                        // that is not a number throws FormatException and sends the file to the
                        // log.
                        alItemListaServico = (double.Parse(alItemListaServico, System.Globalization.CultureInfo.InvariantCulture) / 10.0).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);

                        string vlBaseCalculo = "";
                        XmlNode vlBaseCalculoNode = doc.SelectSingleNode("//Nfe/InfNFe/ValoresNfe/BaseCalculo");
                        // The amounts come from two blocks. BaseCalculo, ValorIss (vlISS) and
                        // ValorLiquidoNfe are read from ValoresNfe, while ValorServicos and the
                        // tax amounts below, including vlISS1, come from the declaration's
                        // Servico/Valores block.
                        vlBaseCalculo = vlBaseCalculoNode != null ? vlBaseCalculoNode.InnerText : "";

                        string vlISS = "";
                        XmlNode vlISSNode = doc.SelectSingleNode("//Nfe/InfNFe/ValoresNfe/ValorIss");
                        vlISS = vlISSNode != null ? vlISSNode.InnerText : "";

                        string cTributMun = "";

                        //PRESTADOR 
                        string cnpjPrest = "";
                        // Provider identity comes from the PrestadorServico block directly under
                        // InfNFe, not from inside the declaration.
                        XmlNode cnpjPrestNode = doc.SelectSingleNode("//Nfe/InfNFe/PrestadorServico/IdentificacaoPrestador/CpfCnpj/Cnpj");
                        cnpjPrest = cnpjPrestNode != null ? cnpjPrestNode.InnerText : ""; // CNPJ Prestador

                        string inMunPrest = "";
                        XmlNode inMunPrestNode = doc.SelectSingleNode("//Nfe/InfNFe/PrestadorServico/IdentificacaoPrestador/InscricaoMunicipal");
                        // The provider's municipal registration goes to both the prestador block
                        // and the InfNfse IdentificacaoPrestador block.
                        inMunPrest = inMunPrestNode != null ? inMunPrestNode.InnerText : ""; // Número Inscrição do Prestador

                        string rSocialPrest = "";
                        XmlNode rSocialPrestNode = doc.SelectSingleNode("//Nfe/InfNFe/PrestadorServico/RazaoSocial");
                        rSocialPrest = rSocialPrestNode != null ? rSocialPrestNode.InnerText : "";
                        // The decode happens before escaping; the same decode-then-escape order is
                        // used for every free-text field below.
                        rSocialPrest = WebUtility.HtmlDecode(rSocialPrest);

                        string nFantasiaPrest = "";
                        // The trading name reads the same RazaoSocial path as the company name, so
                        // the two elements in the generated document always hold identical text.
                        XmlNode nFantasiaPrestNode = doc.SelectSingleNode("//Nfe/InfNFe/PrestadorServico/RazaoSocial");
                        nFantasiaPrest = nFantasiaPrestNode != null ? nFantasiaPrestNode.InnerText : "";
                        nFantasiaPrest = WebUtility.HtmlDecode(nFantasiaPrest);

                        string endPrest = "";
                        // The street text is written three times in the generated document: in
                        // prestador, at the end of servico, and in the InfNfse provider address.
                        XmlNode endPrestNode = doc.SelectSingleNode("//Nfe/InfNFe/PrestadorServico/Endereco/Endereco");
                        endPrest = endPrestNode != null ? endPrestNode.InnerText : "";
                        endPrest = WebUtility.HtmlDecode(endPrest);
                        string nPrestNumero = "";
                        XmlNode nPrestNumeroNode = doc.SelectSingleNode("//Nfe/InfNFe/PrestadorServico/Endereco/NumeroEndereco");
                        // nPrestNumero holds the street number and is written wherever endPrest
                        // is.
                        nPrestNumero = nPrestNumeroNode != null ? nPrestNumeroNode.InnerText : "";

                        string cPrest = "";
                        string bPrest = "";
                        XmlNode bPrestNode = doc.SelectSingleNode("//Nfe/InfNFe/PrestadorServico/Endereco/Bairro");
                        // The provider's district is read from Endereco/Bairro and written
                        // alongside the street wherever endPrest appears.
                        bPrest = bPrestNode != null ? bPrestNode.InnerText : "";

                        // This copy is taken before escaping; the two variables are escaped
                        // separately later, so both hold the same escaped text.
                        var cMunPrest2 = cMunPrest;
                        string ufPrest = "";
                        XmlNode ufPrestNode = doc.SelectSingleNode("//Nfe/InfNFe/PrestadorServico/Endereco/Uf");
                        // The provider's state is also written as cUF in servico and, through Uf2,
                        // as the OrgaoGerador state.
                        ufPrest = ufPrestNode != null ? ufPrestNode.InnerText : "";
                        string cepPrest = "";
                        XmlNode cepPrestNode = doc.SelectSingleNode("//Nfe/InfNFe/PrestadorServico/Endereco/Cep");
                        // The postal code is written as cepPrest, as cCep in servico and as Cep in
                        // the InfNfse provider address.
                        cepPrest = cepPrestNode != null ? cepPrestNode.InnerText : "";
                        var telPrest = "";
                        var emailPrest = "";

                        //TOMADOR
                        string cnpjTom = "";
                        // Recipient fields come from the TomadorServico block inside the
                        // declaration. Only the Cnpj element under CpfCnpj is read, so a recipient
                        // identified by any other element there gets an empty cnpjTom.
                        XmlNode cnpjTomNode = doc.SelectSingleNode("//Nfe/InfNFe/DeclaracaoPrestacaoServico/InfDeclaracaoPrestacaoServico/TomadorServico/IdentificacaoTomador/CpfCnpj/Cnpj");
                        cnpjTom = cnpjTomNode != null ? cnpjTomNode.InnerText : "";
                        string inMunTom = "";
                        XmlNode inMunTomNode = doc.SelectSingleNode("//Nfe/InfNFe/DeclaracaoPrestacaoServico/InfDeclaracaoPrestacaoServico/TomadorServico/IdentificacaoTomador/InscricaoMunicipal");
                        inMunTom = inMunTomNode != null ? inMunTomNode.InnerText : "";
                        string rSocialTom = "";
                        XmlNode rSocialTomNode = doc.SelectSingleNode("//Nfe/InfNFe/DeclaracaoPrestacaoServico/InfDeclaracaoPrestacaoServico/TomadorServico/IdentificacaoTomador/RazaoSocial");
                        rSocialTom = rSocialTomNode != null ? rSocialTomNode.InnerText : "";
                        // Only the name and street of the recipient are HTML-decoded. Number,
                        // complement, district and the other recipient fields are escaped but not
                        // decoded.
                        rSocialTom = WebUtility.HtmlDecode(rSocialTom);
                        string endTom = "";
                        XmlNode endTomNode = doc.SelectSingleNode("//Nfe/InfNFe/DeclaracaoPrestacaoServico/InfDeclaracaoPrestacaoServico/TomadorServico/Endereco/Endereco");
                        endTom = endTomNode != null ? endTomNode.InnerText : "";
                        endTom = WebUtility.HtmlDecode(endTom);
                        string nTom = "";
                        XmlNode nTomNode = doc.SelectSingleNode("//Nfe/InfNFe/DeclaracaoPrestacaoServico/InfDeclaracaoPrestacaoServico/TomadorServico/Endereco/NumeroEndereco");
                        nTom = nTomNode != null ? nTomNode.InnerText : "";
                        string cTom = "";
                        XmlNode cTomNode = doc.SelectSingleNode("//Nfe/InfNFe/DeclaracaoPrestacaoServico/InfDeclaracaoPrestacaoServico/TomadorServico/Endereco/ComplementoEndereco");
                        // The complement is written to cTom in the RPS block, but the InfNfse
                        // recipient address has no complement element.
                        cTom = cTomNode != null ? cTomNode.InnerText : "";
                        string bTom = "";
                        XmlNode bTomNode = doc.SelectSingleNode("//Nfe/InfNFe/DeclaracaoPrestacaoServico/InfDeclaracaoPrestacaoServico/TomadorServico/Endereco/Bairro");
                        bTom = bTomNode != null ? bTomNode.InnerText : "";
                        string cMunTom = "";
                        XmlNode cMunTomNode = doc.SelectSingleNode("//Nfe/InfNFe/DeclaracaoPrestacaoServico/InfDeclaracaoPrestacaoServico/TomadorServico/Endereco/Cidade");
                        // The recipient's city is also copied into cMunServ, so the service
                        // municipality in the output is always the recipient's city.
                        cMunTom = cMunTomNode != null ? cMunTomNode.InnerText : "";
                        string ufTom = "";
                        XmlNode ufTomNode = doc.SelectSingleNode("//Nfe/InfNFe/DeclaracaoPrestacaoServico/InfDeclaracaoPrestacaoServico/TomadorServico/Endereco/Uf");
                        ufTom = ufTomNode != null ? ufTomNode.InnerText : "";
                        string cepTom = "";
                        XmlNode cepTomNode = doc.SelectSingleNode("//Nfe/InfNFe/DeclaracaoPrestacaoServico/InfDeclaracaoPrestacaoServico/TomadorServico/Endereco/Cep");
                        cepTom = cepTomNode != null ? cepTomNode.InnerText : "";
                        string telTom = "";
                        XmlNode telTomNode = doc.SelectSingleNode("//Nfe/InfNFe/DeclaracaoPrestacaoServico/InfDeclaracaoPrestacaoServico/TomadorServico/Contato/Telefone");
                        // Telephone and email come from the recipient's Contato block; the
                        // provider's contact fields stay empty.
                        telTom = telTomNode != null ? telTomNode.InnerText : "";
                        string emailTom = "";
                        XmlNode emailTomNode = doc.SelectSingleNode("//Nfe/InfNFe/DeclaracaoPrestacaoServico/InfDeclaracaoPrestacaoServico/TomadorServico/Contato/Email");
                        emailTom = emailTomNode != null ? emailTomNode.InnerText : "";
                        string cPais = "";

                        //SERVICO
                        string vlServicos = vlUnit;
                        string vlDeducoes = "";

                        string vlPIS = "";
                        XmlNode vlPISNode = doc.SelectSingleNode("//Nfe/InfNFe/DeclaracaoPrestacaoServico/InfDeclaracaoPrestacaoServico/Servico/Valores/ValorPis");
                        // The federal tax amounts below are copied as text without parsing, so any
                        // number format in the file passes through unchanged.
                        vlPIS = vlPISNode != null ? vlPISNode.InnerText : "";

                        string vlCOFINS = "";
                        XmlNode vlCOFINSNode = doc.SelectSingleNode("//Nfe/InfNFe/DeclaracaoPrestacaoServico/InfDeclaracaoPrestacaoServico/Servico/Valores/ValorCofins");
                        vlCOFINS = vlCOFINSNode != null ? vlCOFINSNode.InnerText : "";

                        string vlINSS = "";
                        XmlNode vlINSSNode = doc.SelectSingleNode("//Nfe/InfNFe/DeclaracaoPrestacaoServico/InfDeclaracaoPrestacaoServico/Servico/Valores/ValorInss");
                        vlINSS = vlINSSNode != null ? vlINSSNode.InnerText : "";

                        string vlIR = "";
                        XmlNode vlIRNode = doc.SelectSingleNode("//Nfe/InfNFe/DeclaracaoPrestacaoServico/InfDeclaracaoPrestacaoServico/Servico/Valores/ValorIr");
                        vlIR = vlIRNode != null ? vlIRNode.InnerText : "";

                        string vlCSLL = "";
                        XmlNode vlCSLLNode = doc.SelectSingleNode("//Nfe/InfNFe/DeclaracaoPrestacaoServico/InfDeclaracaoPrestacaoServico/Servico/Valores/ValorCsll");
                        vlCSLL = vlCSLLNode != null ? vlCSLLNode.InnerText : "";

                        string issRet = "";
                        XmlNode issRetNode = doc.SelectSingleNode("//Nfe/InfNFe/DeclaracaoPrestacaoServico/InfDeclaracaoPrestacaoServico/Servico/IssRetido");
                        // The retention flag is copied as text and appears both as issRet in
                        // servico and as IssRetido in InfNfse.
                        issRet = issRetNode != null ? issRetNode.InnerText : "";

                        string vlISS1 = "";
                        XmlNode vlISS1Node = doc.SelectSingleNode("//Nfe/InfNFe/DeclaracaoPrestacaoServico/InfDeclaracaoPrestacaoServico/Servico/Valores/ValorIss");
                        // vlISS1 feeds the servico block and the InfNfse ValorIss, while vlISS
                        // above feeds the item block. The two come from different paths and can
                        // differ when the file's two blocks disagree.
                        vlISS1 = vlISS1Node != null ? vlISS1Node.InnerText : "";

                        string outrasRet = "";

                        // The base amount and the net value come from ValoresNfe and are repeated
                        // in the servico and InfNfse blocks.
                        string baseCalculo = vlBaseCalculo;
                        string vliquiNFSe = "";
                        XmlNode vliquiNFSeNode = doc.SelectSingleNode("//Nfe/InfNFe/ValoresNfe/ValorLiquidoNfe");
                        vliquiNFSe = vliquiNFSeNode != null ? vliquiNFSeNode.InnerText : "";

                        string descIncond = "";
                        string descCond = "";

                        // The item list code is repeated under a second name for the servico and
                        // InfNfse blocks.
                        string itemListaServ = CodigoItemListaServico;

                        string cnae = "";

                        string cTributMun1 = "";
                        
                        // The service municipality is taken from the recipient's city, not the
                        // provider's.
                        string cMunServ = cMunTom;

                        // The ISS rate uses the scaled value computed from Aliquota, so servico,
                        // item and InfNfse all carry the same two-decimal text.
                        string alISS = alItemListaServico;

                        // Every federal rate is written as the constant "0"; only the amounts
                        // above come from the input.
                        string alPIS = "0";
                        string alCOFINS = "0";
                        string alIR = "0";
                        string alCSLL = "0";
                        string alINSS = "0";

                        string cExISS = "";
                        string cMunIncidencia = "";

                        string nNFSe2 = "";
                        // The NFS-e number is read here by XPath. NUMERONFE for the table was
                        // found by tag name, so the two match only if the first NumeroNfe in the
                        // file is the one under Nfe/InfNFe.
                        XmlNode nNFSeNode = doc.SelectSingleNode("//Nfe/InfNFe/NumeroNfe");
                        nNFSe2 = nNFSeNode != null ? nNFSeNode.InnerText : "";
                       
                        string cVerificaNFSe2 = "";
                        // The verification code is read the same way as the number above and feeds
                        // both the summary block and InfNfse.
                        XmlNode cVerificaNFSeNode = doc.SelectSingleNode("//Nfe/InfNFe/CodigoVerificacao");
                        cVerificaNFSe2 = cVerificaNFSeNode != null ? cVerificaNFSeNode.InnerText : "";

                        // These aliases feed the InfNfse block. Competencia takes the issue date,
                        // and the RPS date, type and tax-option fields stay empty.
                        var Numero = nNFSe2;
                        var CodigoVerificacao = cVerificaNFSe2;
                        var DataEmissao = dtEmisNFSe;
                        var DataEmissaoRps = "";
                        var IdentificacaoRps_Tipo = "";
                        var OptanteSimplesNacional = "";
                        var IncentivadorCultural = "";
                        var Competencia = dtEmisNFSe;

                        var ValorServicos = vlServicos;

                        // The OrgaoGerador block reuses the provider's city and state.
                        string CodigoMunicipio3 = cMunPrest;
                        string Uf2 = ufPrest;

                        // Every value taken from the input is escaped exactly once, through its
                        // own assignment in this list. The copies between variables above were all
                        // made before escaping, and escaping twice would turn & into &amp;amp;.
                        // Values concatenated below without passing through this list are
                        // constants or fields that always stay empty.
                        nRPS = EscapeXml(nRPS);
                        serieRPS = EscapeXml(serieRPS);
                        dtEmisNFSe = EscapeXml(dtEmisNFSe);
                        dtCompetencia = EscapeXml(dtCompetencia);
                        vlItem = EscapeXml(vlItem);
                        vlUnit = EscapeXml(vlUnit);
                        disServ = EscapeXml(disServ);
                        CodigoItemListaServico = EscapeXml(CodigoItemListaServico);
                        cMunPrest = EscapeXml(cMunPrest);
                        alItemListaServico = EscapeXml(alItemListaServico);
                        vlBaseCalculo = EscapeXml(vlBaseCalculo);
                        vlISS = EscapeXml(vlISS);
                        cnpjPrest = EscapeXml(cnpjPrest);
                        inMunPrest = EscapeXml(inMunPrest);
                        rSocialPrest = EscapeXml(rSocialPrest);
                        nFantasiaPrest = EscapeXml(nFantasiaPrest);
                        endPrest = EscapeXml(endPrest);
                        nPrestNumero = EscapeXml(nPrestNumero);
                        bPrest = EscapeXml(bPrest);
                        // cMunPrest and cMunPrest2 both started from the same text, so escaping
                        // each gives the same result in both places they are written.
                        cMunPrest2 = EscapeXml(cMunPrest2);
                        ufPrest = EscapeXml(ufPrest);
                        cepPrest = EscapeXml(cepPrest);
                        cnpjTom = EscapeXml(cnpjTom);
                        inMunTom = EscapeXml(inMunTom);
                        rSocialTom = EscapeXml(rSocialTom);
                        endTom = EscapeXml(endTom);
                        nTom = EscapeXml(nTom);
                        cTom = EscapeXml(cTom);
                        bTom = EscapeXml(bTom);
                        cMunTom = EscapeXml(cMunTom);
                        ufTom = EscapeXml(ufTom);
                        cepTom = EscapeXml(cepTom);
                        telTom = EscapeXml(telTom);
                        emailTom = EscapeXml(emailTom);
                        vlServicos = EscapeXml(vlServicos);
                        vlPIS = EscapeXml(vlPIS);
                        vlCOFINS = EscapeXml(vlCOFINS);
                        vlINSS = EscapeXml(vlINSS);
                        vlIR = EscapeXml(vlIR);
                        vlCSLL = EscapeXml(vlCSLL);
                        issRet = EscapeXml(issRet);
                        vlISS1 = EscapeXml(vlISS1);
                        baseCalculo = EscapeXml(baseCalculo);
                        vliquiNFSe = EscapeXml(vliquiNFSe);
                        itemListaServ = EscapeXml(itemListaServ);
                        cMunServ = EscapeXml(cMunServ);
                        // alISS holds only digits and a dot after the formatting above, so
                        // escaping leaves it unchanged; it goes through the same step as every
                        // other value.
                        alISS = EscapeXml(alISS);
                        nNFSe2 = EscapeXml(nNFSe2);
                        cVerificaNFSe2 = EscapeXml(cVerificaNFSe2);
                        Numero = EscapeXml(Numero);
                        CodigoVerificacao = EscapeXml(CodigoVerificacao);
                        DataEmissao = EscapeXml(DataEmissao);
                        Competencia = EscapeXml(Competencia);
                        ValorServicos = EscapeXml(ValorServicos);
                        CodigoMunicipio3 = EscapeXml(CodigoMunicipio3);
                        Uf2 = EscapeXml(Uf2);

                        // Builds the stored document by plain concatenation. It has an outer
                        // envelope with an RPS block (item, prestador, tomador, servico), a
                        // summary block with a fixed message and status code written for every
                        // file, and a prefeitura block with an InfNfse structure. The indentation
                        // spaces sit in text between elements, not inside values. Because each
                        // inserted value went through EscapeXml, an & or < in a name becomes an
                        // entity reference and the element structure stays as written here.
                        string xmlTBS = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" +
                               "<procNeoGridNFSe tpMsg=\"retNFSe\" versao=\"2.01\">" +
                                  "                   <NeoGrid>" +
                                    "                     <NeoGridRPS tpMsg=\"retNFSe\" versao=\"2.01\">" +
                                      "                       <RPS>" +
                                          "                           <nRPS>"+ nRPS + "</nRPS>" +
                                          "                           <nSerieRPS>"+ serieRPS + "</nSerieRPS>" +
                                          "                           <seriePrestacao></seriePrestacao>" +
                                          "                           <tpRPS>"+ TipoRPS + "</tpRPS>" +
                                          "                           <dtEmisNFSe>"+ dtEmisNFSe + "</dtEmisNFSe>" +
                                          "                           <natOp></natOp>" +
                                          "                           <regEspTribut>"+ regEspTribut + "</regEspTribut>" +
                                          "                           <simplesNac>"+ simplesNac + "</simplesNac>" +
                                          "                           <incentCult>"+ incentCult + "</incentCult>" +
                                          "                           <statusRPS>"+ statusRPS + "</statusRPS>" +
                                          "                           <idERP/>" +
                                          "                           <dtCompetencia></dtCompetencia>" +
                                          "                           <incentFiscal/>" +
                                          "                           <item>" +
                                              "                               <vlItem>"+ vlItem + "</vlItem>" +
                                              "                               <qtde/>" +
                                              "                               <vlUnit>"+ vlUnit + "</vlUnit>" +
                                              "                               <disServ>"+ disServ + "</disServ>" +
                                              "                               <CodigoItemListaServico>"+ CodigoItemListaServico + "</CodigoItemListaServico>" +
                                              "                               <cTribut>"+ cTributNFSe + "</cTribut>" +
                                              "                               <vlISSRet/>" + 
                                              "                               <cMunPrest>"+ cMunPrest + "</cMunPrest>" +
                                              "                               <alItemListaServico>"+ alItemListaServico + "</alItemListaServico>" +
                                              "                               <unItemListaServico/>" +
                                              "                               <cItemListaServico/>" +
                                              "                               <vlBaseCalculo>"+ vlBaseCalculo + "</vlBaseCalculo>" +
                                              "                               <vlISS>"+ vlISS + "</vlISS>" +
                                              "                               <cTributMun>"+ cTributMun + "</cTributMun>" +
                                          "                           </item>" +
                                          "                           <prestador>" +
                                              "                               <cnpjPrest>"+ cnpjPrest + "</cnpjPrest>" +
                                              "                               <inMunPrest>"+ inMunPrest + "</inMunPrest>" +
                                              "                               <rSocialPrest>"+ rSocialPrest + "</rSocialPrest>" +
                                              "                               <nFantasiaPrest>"+ nFantasiaPrest + "</nFantasiaPrest>" +
                                              "                               <endPrest>"+ endPrest + "</endPrest>" +
                                              "                               <nPrest>"+ nPrestNumero + "</nPrest>" +
                                              "                               <cPrest>"+ cPrest + "</cPrest>" +
                                              "                               <bPrest>"+ bPrest + "</bPrest>" +
                                              "                               <cMunPrest>"+ cMunPrest2 + "</cMunPrest>" +
                                              "                               <ufPrest>"+ ufPrest + "</ufPrest>" +
                                              "                               <cepPrest>"+ cepPrest + "</cepPrest>" +
                                              "                               <dddPrest/>" +
                                              "                               <telPrest>"+ telPrest + "</telPrest>" +
                                              "                               <emailPrest>"+ emailPrest + "</emailPrest>" +
                                              "                               <dtAdesaoSN/>" +
                                              "                               <cAEDF/>" +
                                              "                               <cIE/>" +
                                              "                               <tpLogrPrest/>" +
                                          "                           </prestador>" +
                                          "                           <tomador>" +
                                              "                               <cnpjTom>"+ cnpjTom + "</cnpjTom>" +
                                              "                               <inMunTom>"+ inMunTom + "</inMunTom>" +
                                              "                               <rSocialTom>"+ rSocialTom + "</rSocialTom>" +
                                              "                               <tpLogrTom/>" +
                                            "                               <endTom>"+ endTom + "</endTom>" +
                                            "                               <nTom>"+ nTom + "</nTom>" +
                                            "                               <cTom>"+ cTom + "</cTom>" +
                                            "                               <bTom>"+ bTom + "</bTom>" +
                                            "                               <tpBTom/>" +
                                            "                               <cMunTom>"+ cMunTom + "</cMunTom>" +
                                            "                               <dMunTom/>" +
                                            "                               <ufTom>"+ ufTom + "</ufTom>" +
                                            "                               <cepTom>"+ cepTom + "</cepTom>" +
                                              "                               <telTom>"+ telTom + "</telTom>" +
                                              "                               <emailTom>"+ emailTom + "</emailTom>" +
                                              "                               <cSituacaoEspTom/>" +
                                              "                               <cTomEstrangeiro/>" +
                                              "                               <cPais>"+ cPais + "</cPais>" +
                                              "                               <dPais/>" +
                                              "                               <cSiglaPais/>" +
                                          "                           </tomador>" +
                                          "                           <servico>" +
                                              "                               <vlServicos>"+ vlServicos + "</vlServicos>" +
                                              "                               <vlDeducoes>"+ vlDeducoes + "</vlDeducoes>" +
                                              "                               <vlPIS>"+ vlPIS + "</vlPIS>" +
                                              "                               <vlCOFINS>"+ vlCOFINS + "</vlCOFINS>" +
                                              "                               <vlINSS>"+ vlINSS + "</vlINSS>" +
                                              "                               <vlIR>"+ vlIR + "</vlIR>" +
                                              "                               <vlCSLL>"+ vlCSLL + "</vlCSLL>" +
                                              "                               <issRet>"+ issRet + "</issRet>" +
                                              "                               <vlISS>"+ vlISS1 + "</vlISS>" +
                                              "                               <vlISSRet/>" + 
                                              "                               <outrasRet>"+ outrasRet + "</outrasRet>" +
                                              "                               <baseCalculo>"+ baseCalculo + "</baseCalculo>" +
                                              "                               <vliquiNFSe>"+ vliquiNFSe + "</vliquiNFSe>" +
                                              "                               <descIncond>"+ descIncond + "</descIncond>" +
                                              "                               <descCond>"+ descCond + "</descCond>" +
                                              "                               <itemListaServ>"+ itemListaServ + "</itemListaServ>" +
                                              "                               <cnae>"+ cnae + "</cnae>" +
                                              "                               <cTributMun>"+ cTributMun1 + "</cTributMun>" +
                                              "                               <cMunServ>"+ cMunServ + "</cMunServ>" +
                                              "                               <alISS>"+ alISS + "</alISS>" +
                                              "                               <tribut/>" +
                                              "                               <alPIS>"+ alPIS + "</alPIS>" +
                                              "                               <alCOFINS>"+ alCOFINS + "</alCOFINS>" +
                                              "                               <alIR>"+ alIR + "</alIR>" +
                                              "                               <alCSLL>"+ alCSLL + "</alCSLL>" +
                                              "                               <alINSS>"+ alINSS + "</alINSS>" +
                                              "                               <CodigoCfps/>" + // Campo desconhecido, em branco
                                              "                               <dMunServ/>" + // Campo desconhecido, em branco
                                              "                               <cTipoLancamento/>" + // Campo desconhecido, em branco 
                                              "                               <cPais/>" +
                                              "                               <cExISS>"+ cExISS + "</cExISS>" +
                                              "                               <cMunIncidencia>"+ cMunIncidencia + "</cMunIncidencia>" +
                                              "                               <endPrest>"+ endPrest + "</endPrest>" +
                                              "                               <nPrest>"+ nPrestNumero + "</nPrest>" +
                                              "                               <cPrest>"+ cPrest + "</cPrest>" +
                                              "                               <bPrest>"+ bPrest + "</bPrest>" +
                                              "                               <cMunPrest>"+ cMunPrest2 + "</cMunPrest>" +
                                              "                               <cUF>"+ ufPrest + "</cUF>" +
                                              "                               <cCep>"+ cepPrest + "</cCep>" +
                                          "                           </servico>" +
                                          "                           <descricao>" +
                                              "                               <desRPS/>" +
                                          "                           </descricao>" +
                                      "                       </RPS>" +
                                  "                     </NeoGridRPS>" +
                                  "                     <retNeoGridNFSe>" +
                                      "                       <nRPS>"+ nRPS + "</nRPS>" +
                                      "                       <nSerieRPS>" + serieRPS + "</nSerieRPS>" +
                                      "                       <cnpjPrest>"+ cnpjPrest + "</cnpjPrest>" +
                                    "                       <nNFSe>"+ nNFSe2 + "</nNFSe>" +
                                    "                       <cVerificaNFSe>"+ cVerificaNFSe2 + "</cVerificaNFSe>" +
                                      "                       <dtEmisNFSe>"+ dtEmisNFSe + "</dtEmisNFSe>" +
                                      "                       <dtCompetencia>"+ dtCompetencia + "</dtCompetencia>" +
                                      "                       <xMotivo>Autorizado uso da NFS-e</xMotivo>" +
                                      "                       <cStat>100</cStat>" +
                                      "                       <tpRPS>"+ TipoRPS + "</tpRPS>" +
                                  "                     </retNeoGridNFSe>" +
                              "                   </NeoGrid>" +
                              "                   <prefeitura>" +
                                  "                       <NFSe>" +
                                      "                           <CompNfse>" +
                                          "                               <Nfse>" +
                                              "                                   <InfNfse>" +
                                                  "                                       <Numero>"+ Numero + "</Numero>" +
                                                  "                                       <CodigoVerificacao>"+ CodigoVerificacao + "</CodigoVerificacao>" +
                                                  "                                       <DataEmissao>"+ DataEmissao + "</DataEmissao>" +
                                                  "                                       <IdentificacaoRps>" +
                                                      "                                           <Numero>" + nRPS + "</Numero>" +
                                                      "                                           <Serie>"+ serieRPS + "</Serie>" +
                                                      "                                           <Tipo>"+ IdentificacaoRps_Tipo + "</Tipo>" +
                                                  "                                       </IdentificacaoRps>" +
                                                  "                                       <DataEmissaoRps>"+ DataEmissaoRps + "</DataEmissaoRps>" +
                                                  "                                       <NaturezaOperacao/>" +
                                                  "                                       <OptanteSimplesNacional>"+ OptanteSimplesNacional + "</OptanteSimplesNacional>" +
                                                  "                                       <IncentivadorCultural>"+ IncentivadorCultural + "</IncentivadorCultural>" +
                                                  "                                       <Competencia>"+ Competencia + "</Competencia>" +
                                                  "                                       <Servico>" +
                                                      "                                           <Valores>" +
                                                          "                                               <ValorServicos>"+ ValorServicos + "</ValorServicos>" +
                                                          "                                               <IssRetido>"+ issRet + "</IssRetido>" +
                                                          "                                               <ValorIss>"+ vlISS1 + "</ValorIss>" +
                                                          "                                               <BaseCalculo>"+ baseCalculo + "</BaseCalculo>" +
                                                          "                                               <Aliquota>"+ alISS + "</Aliquota>" +
                                                          "                                               <ValorLiquidoNfse>"+ vliquiNFSe + "</ValorLiquidoNfse>" +
                                                      "                                           </Valores>" +
                                                      "                                           <ItemListaServico>"+ itemListaServ + "</ItemListaServico>" +
                                                      "                                           <CodigoTributacaoMunicipio>"+ cTributMun1 + "</CodigoTributacaoMunicipio>" +
                                                      "                                           <Discriminacao>"+ disServ + "</Discriminacao>" +
                                                      "                                           <CodigoMunicipio>"+ cMunServ + "</CodigoMunicipio>" +
                                                  "                                       </Servico>" +
                                                  "                                       <PrestadorServico>" +
                                                      "                                           <IdentificacaoPrestador>" +
                                                          "                                               <Cnpj>"+ cnpjPrest + "</Cnpj>" +
                                                          "                                               <InscricaoMunicipal>"+ inMunPrest + "</InscricaoMunicipal>" +
                                                      "                                           </IdentificacaoPrestador>" +
                                                      "                                           <RazaoSocial>"+ rSocialPrest + "</RazaoSocial>" +
                                                      "                                           <NomeFantasia>"+ nFantasiaPrest + "</NomeFantasia>" +
                                                      "                                           <Endereco>" +
                                                          "                                               <Endereco>"+ endPrest + "</Endereco>" +
                                                          "                                               <Numero>"+ nPrestNumero + "</Numero>" +
                                                          "                                               <Complemento>"+ cPrest + "</Complemento>" +
                                                          "                                               <Bairro>"+ bPrest + "</Bairro>" +
                                                          "                                               <CodigoMunicipio>"+ cMunPrest2 + "</CodigoMunicipio>" +
                                                          "                                               <Uf>"+ ufPrest + "</Uf>" +
                                                          "                                               <Cep>"+ cepPrest + "</Cep>" +
                                                      "                                           </Endereco>" +
                                                      "                                           <Contato>" +
                                                          "                                               <Telefone>"+ telPrest + "</Telefone>" +
                                                          "                                               <Email>"+ emailPrest + "</Email>" +
                                                      "                                           </Contato>" +
                                                  "                                       </PrestadorServico>" +
                                                  "                                       <TomadorServico>" +
                                                      "                                           <IdentificacaoTomador>" +
                                                          "                                               <CpfCnpj>" +
                                                              "                                                   <Cnpj>"+ cnpjTom + "</Cnpj>" +
                                                          "                                               </CpfCnpj>" +
                                                          "                                               <InscricaoMunicipal>"+ inMunTom + "</InscricaoMunicipal>" +
                                                      "                                           </IdentificacaoTomador>" +
                                                      "                                           <RazaoSocial>"+ rSocialTom + "</RazaoSocial>" +
                                                      "                                           <Endereco>" +
                                                          "                                               <Endereco>"+ endTom + "</Endereco>" +
                                                          "                                               <Numero>"+ nTom + "</Numero>" +
                                                          "                                               <Bairro>"+ bTom + "</Bairro>" +
                                                          "                                               <CodigoMunicipio>"+ cMunTom + "</CodigoMunicipio>" +
                                                          "                                               <Uf>"+ ufTom + "</Uf>" +
                                                          "                                               <Cep>"+ cepTom + "</Cep>" +
                                                      "                                           </Endereco>" +
                                                      "                                           <Contato>" +
                                                          "                                               <Telefone>"+ telTom + "</Telefone>" +
                                                          "                                               <Email>"+ emailTom + "</Email>" +
                                                      "                                           </Contato>" +
                                                  "                                       </TomadorServico>" +
                                                  "                                       <OrgaoGerador>" +
                                                      "                                           <CodigoMunicipio>"+ CodigoMunicipio3 + "</CodigoMunicipio>" +
                                                      "                                           <Uf>"+ Uf2 + "</Uf>" +
                                                  "                                       </OrgaoGerador>" +
                                              "                                   </InfNfse>" +
                                          "                               </Nfse>" +
                                      "                           </CompNfse>" +
                                  "                       </NFSe>" +
                              "                   </prefeitura>" +
                          "                </procNeoGridNFSe>";

                        // A separate connection is opened for each file inside a using block, so
                        // it is disposed even when the insert or the file move throws.
                        using (SqlConnection conexao1 = new SqlConnection(constring))
                        {
                            conexao1.Open();
                            // The insert is parameterised: values are sent as parameters rather
                            // than spliced into the SQL text, so quotes in names or in the
                            // description need no escaping. The column list and the VALUES list
                            // must stay in the same order.
                            string sql1 = "INSERT INTO [dbo].[LORDEVIO_NFSE]" +
                                                   "([CHAVEACESSO]" +
                                                   ",[CNPJ_EMISSOR]" +
                                                   ",[NOME_EMISSOR]" +
                                                   ",[IE_EMISSOR]" +
                                                   ",[CIDADE_EMISSOR]" +
                                                   ",[UF_EMISSOR]" +
                                                   ",[CNPJ_DESTINATARIO]" +
                                                   ",[NOME_DESTINATARIO]" +
                                                   ",[STATUS_IMPORTACAO]" +
                                                   ",[NUMERONFE]" +
                                                   ",[DATAEMISSAO]" +
                                                   ",[DATACRIACAO]" +
                                                   ",[NUMERORPS]" +
                                                   ",[SERIERPS]" +
                                                   ",[CODIGOSERVICO]" +
                                                   ",[VLSERVICOS]" +
                                                   ",[ALIQUOTASERVICOS]" +
                                                   ",[VLISS]" +
                                                   ",[DISCRIMINACAO]" +
                                                   ",[CODIGOVERIFICACAO]" +
                                                   ",[XML_TEXTO]" +
                                                   ",[RECCREATEDBY]" +
                                                   ",[RECCREATEDON]" +
                                                   ",[RECMODIFIEDBY]" +
                                                   ",[RECMODIFIEDON])" +
                                             "VALUES" +
                                                   "(@CHAVEACESSO" +
                                                   ",@CNPJ_EMISSOR" +
                                                   ",@NOME_EMISSOR" +
                                                   ",@IE_EMISSOR" +
                                                   ",@CIDADE_EMISSOR" +
                                                   ",@UF_EMISSOR" +
                                                   ",@CNPJ_DESTINATARIO" +
                                                   ",@NOME_DESTINATARIO" +
                                                   ",@STATUS_IMPORTACAO" +
                                                   ",@NUMERONFE" +
                                                   ",@DATAEMISSAO" +
                                                   ",@DATACRIACAO" +
                                                   ",@NUMERORPS" +
                                                   ",@SERIERPS" +
                                                   ",@CODIGOSERVICO" +
                                                   ",@VLSERVICOS" +
                                                   ",@ALIQUOTASERVICOS" +
                                                   ",@VLISS" +
                                                   ",@DISCRIMINACAO" +
                                                   ",@CODIGOVERIFICACAO" +
                                                   ",@XML_TEXTO" +
                                                   ",@RECCREATEDBY" +
                                                   ",@RECCREATEDON" +
                                                   ",@RECMODIFIEDBY" +
                                                   ",@RECMODIFIEDON)";

                            // The command belongs to the per-file connection and runs once.
                            SqlCommand comando1 = new SqlCommand(sql1, conexao1);

                            // The key is plain string concatenation of the issuer's CNPJ text and
                            // the invoice number text, with no separator. For example,
                            // 11111111000111 and 42 give 1111111100011142.
                            comando1.Parameters.AddWithValue("@CHAVEACESSO", CNPJ_EMISSOR + NUMERONFE);
                            comando1.Parameters.AddWithValue("@CNPJ_EMISSOR", CNPJ_EMISSOR);
                            comando1.Parameters.AddWithValue("@NOME_EMISSOR", NOME_EMITENTE);
                            // The municipal registration is stored in the IE_EMISSOR column.
                            comando1.Parameters.AddWithValue("@IE_EMISSOR", INSCR_MUNICIPAL);
                            comando1.Parameters.AddWithValue("@CIDADE_EMISSOR", CIDADE);
                            comando1.Parameters.AddWithValue("@UF_EMISSOR", UF);
                            // The recipient columns come from the second Cnpj and second
                            // RazaoSocial found by tag name.
                            comando1.Parameters.AddWithValue("@CNPJ_DESTINATARIO", CNPJ_DESTINATARIO);
                            comando1.Parameters.AddWithValue("@NOME_DESTINATARIO", NOMEDEST);
                            comando1.Parameters.AddWithValue("@STATUS_IMPORTACAO", STATUS);
                            comando1.Parameters.AddWithValue("@NUMERONFE", NUMERONFE);
                            // All values, dates included, are passed as strings. AddWithValue
                            // infers the parameter type from the .NET value, so any conversion to
                            // a date column type happens on the server.
                            comando1.Parameters.AddWithValue("@DATAEMISSAO", DATAEMISSAO);
                            comando1.Parameters.AddWithValue("@DATACRIACAO", DATACRIACAO);
                            comando1.Parameters.AddWithValue("@NUMERORPS", NUMERORPS);
                            comando1.Parameters.AddWithValue("@SERIERPS", SERIERPS);
                            comando1.Parameters.AddWithValue("@CODIGOSERVICO", COD_SERVICO);
                            comando1.Parameters.AddWithValue("@VLSERVICOS", VLSERVICO);
                            // This is the Aliquota text as read from the file, not the scaled
                            // value used in the generated document.
                            comando1.Parameters.AddWithValue("@ALIQUOTASERVICOS", ALIQ_SERVICO);
                            comando1.Parameters.AddWithValue("@VLISS", VLISS);
                            // The description is stored as read by tag name, without HTML decoding
                            // or escaping.
                            comando1.Parameters.AddWithValue("@DISCRIMINACAO", DISCRIMINACAO);
                            comando1.Parameters.AddWithValue("@CODIGOVERIFICACAO", CODIGOVERIFICACAO);
                            // XML_TEXTO stores the generated document, not the file's own text.
                            comando1.Parameters.AddWithValue("@XML_TEXTO", xmlTBS);
                            comando1.Parameters.AddWithValue("@RECCREATEDBY", RECCREATEDBY);
                            comando1.Parameters.AddWithValue("@RECCREATEDON", RECCREATEDON);
                            comando1.Parameters.AddWithValue("@RECMODIFIEDBY", RECMODIFIEDBY);
                            comando1.Parameters.AddWithValue("@RECMODIFIEDON", RECMODIFIEDON);

                            // If this throws, the file is neither moved nor deleted and the error
                            // is logged, so the next run tries the same file again.
                            comando1.ExecuteNonQuery();

                            // The file is handled only after the insert has succeeded. A failed
                            // insert therefore always leaves the file in the source folder.
                            if (DESTINO_XML == 1)
                            {
                                // The destination keeps the original file name.
                                string destinoPath = Path.Combine(DIRETORIO_DESTINO, Path.GetFileName(file));
                                // overwrite: true replaces any file of the same name already in
                                // the destination folder instead of throwing. If the move itself
                                // fails, the row is already inserted and the file stays in the
                                // source folder for the next run.
                                System.IO.File.Move(file, destinoPath, true);
                            }
                            else if (DESTINO_XML == 0)
                            {
                                // The path is rebuilt from DIRETORIO and the file name. GetFiles
                                // built its paths from DIRETORIO too, so this names the same file
                                // that was just imported.
                                string origemPath = Path.Combine(DIRETORIO, Path.GetFileName(file));
                                File.Delete(origemPath);
                            }
                        }
                    }
                }
                catch (Exception erro)
                {
                    // The new log ID is one more than the current maximum, or 1 when the table is
                    // empty; for example, a maximum of 41 gives 42. The ID is computed inside the
                    // same INSERT statement.
                    string consulta = "INSERT INTO LORDEVIO_LOG (ID,DATAHORA,MENSAGEM,RECCREATEDBY,RECCREATEDON,RECMODIFIEDBY,RECMODIFIEDON) " +
                                      "SELECT ((SELECT 1+ ISNULL((SELECT MAX(ID) FROM LORDEVIO_LOG),0)))" +
                                            "      ,@DATAHORA" +
                                            "      ,@MENSAGEM" +
                                            "      ,@RECCREATEDBY" +
                                            "      ,@RECCREATEDON" +
                                            "      ,@RECMODIFIEDBY" +
                                            "      ,@RECMODIFIEDON";

                    // The log insert runs on the connection opened at the start of the method. The
                    // per-file connection has already been disposed by its using block when
                    // control reaches this catch.
                    SqlCommand comandoLog = new SqlCommand(consulta, conexao);
                    comandoLog.Parameters.AddWithValue("@ID", file);
                    // The timestamps use the same text pattern as the main insert.
                    comandoLog.Parameters.AddWithValue("@DATAHORA", DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"));
                    // The message holds only this fixed prefix followed by the exception text.
                    comandoLog.Parameters.AddWithValue("@MENSAGEM", "Erro ao incluir registro NFe em LORDEVIO_NFE " + erro.Message);

                    // The log row's creator and modifier use the same fixed user name as the
                    // imported rows.
                    comandoLog.Parameters.AddWithValue("@RECCREATEDBY", "importador");
                    comandoLog.Parameters.AddWithValue("@RECCREATEDON", DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"));
                    comandoLog.Parameters.AddWithValue("@RECMODIFIEDBY", "importador");
                    comandoLog.Parameters.AddWithValue("@RECMODIFIEDON", DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"));
                    // An exception from this insert is not caught. It leaves the loop and the
                    // method, and the remaining files wait for the next run.
                    comandoLog.ExecuteNonQuery();
                }
            }
           
            // Reached only when the loop finishes for every file; this closes the connection
            // opened at the start of the method.
            conexao.Close();
        }
    }
}
