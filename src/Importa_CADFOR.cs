/*
 * Copies the issuer of each stored fiscal XML document into the LORDEVIO_CADFOR staging table,
 * then promotes staged suppliers into FCFO. The Cadfor_* methods read lordevio_xml rows of one
 * type with status 1 and parse each with XmlDocument. They pull the emitter's or service
 * provider's tax id, names and address, and insert a STATUS 0 row unless that CNPJCPF is already
 * staged. The FCFO_* methods each run one T-SQL batch that turns a STATUS 0 staging row, linked
 * through the NFe, NFSe or CTe table to a branch in GFILIAL, into an FCFO record. The same batch
 * marks the staging row STATUS 1 and advances the IDCFO counter, so the FCFO_* batches consume the
 * STATUS 0 rows that the Cadfor_* methods write.
 */
using System;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using System.Xml;
using System.Data;
using Oracle.ManagedDataAccess.Client;
using System.Security.Cryptography.X509Certificates;

namespace Importacao_XML
{
    /// <summary>
    /// Static class with no fields; each import method opens its own connections from the
    /// connection string it receives, so calls share state only through the database tables they
    /// read and write.
    /// </summary>
    class Importa_CADFOR
    {

        /// <summary>
        /// Stages the issuer (emit) of each pending NFe document. Rows are read on one connection
        /// and each issuer is inserted on a fresh second connection. The method never changes the
        /// lordevio_xml status, so later calls read the same documents again; the NOT EXISTS guard
        /// in the insert is what keeps repeated runs from duplicating a CNPJCPF.
        /// </summary>
        public static void Cadfor_NFe(string constring)
        {

            // Only rows with status 1 and tipo 'NFe' are read; WITH (NOLOCK) reads without shared
            // locks, so rows still being written by another session may be seen.
            string sqlpesquisa = "select xml_texto from lordevio_xml  with (nolock) where status = 1 and tipo = 'NFe'";

            SqlConnection conPesquisa = new SqlConnection(constring);

            SqlCommand cmdpesquisa = new SqlCommand(sqlpesquisa, conPesquisa);

            conPesquisa.Open();

            // The open reader keeps this connection busy until the loop ends, and a SqlConnection
            // normally cannot run another command while its reader is open, which is why each
            // insert below opens its own connection.
            SqlDataReader reader = cmdpesquisa.ExecuteReader();


            // One pass per stored document; nothing in the loop catches exceptions, so a failure
            // on any row propagates to the caller and the remaining rows are not processed in that
            // call.
            while (reader.Read())
            {
                // GetString(0) reads xml_texto as text; a leading byte-order-mark character is
                // stripped before parsing because LoadXml rejects text that does not start with
                // markup.
                string xml = reader.GetString(0);
                xml = RemoveBom(xml);

                XmlDocument doc = new XmlDocument();
                // LoadXml throws on malformed text, which ends the whole loop as described above.
                doc.LoadXml(xml);

                XmlElement root = doc.DocumentElement;

                // Only documents whose root element is nfeProc are staged; a document with any
                // other root, including a bare NFe element, is skipped without a record.
                if (root.Name == "nfeProc")
                {

                    SqlConnection con = new SqlConnection(constring);

                    con.Open();
                    // The prefix nfe is bound to the document's namespace so the prefixed XPath
                    // queries below match namespaced elements; an XPath using a prefix with no
                    // manager entry would throw instead of returning null.
                    XmlNamespaceManager ns = new XmlNamespaceManager(doc.NameTable);
                    ns.AddNamespace("nfe", "http://www.portalfiscal.inf.br/nfe");
                   


                    // The leading // searches the whole document, so if several infNFe elements
                    // exist, SelectSingleNode returns the first in document order.
                    XmlNode CNPJNode = doc.SelectSingleNode("//nfe:infNFe/nfe:emit/nfe:CNPJ", ns);
                    XmlNode CPFNode = doc.SelectSingleNode("//nfe:infNFe/nfe:emit/nfe:CPF", ns);
                    // CNPJ wins when both are present; CPF is the fallback, and when neither
                    // element exists cnpjcpf stays null.
                    string cnpjcpf = CNPJNode != null ? CNPJNode.InnerText : CPFNode?.InnerText;



                    XmlNode RAZAOSOCIALNode = doc.SelectSingleNode("//nfe:infNFe/nfe:emit/nfe:xNome", ns);
                    string razaosocial = RAZAOSOCIALNode != null ? RAZAOSOCIALNode.InnerText : "";


                    XmlNode NOMEFANTASIANode = doc.SelectSingleNode("//nfe:infNFe/nfe:emit/nfe:xFant", ns);
                    // Without a trade name element the legal name is used, so NOME is never empty
                    // when a legal name exists.
                    string nomefantasia = NOMEFANTASIANode != null ? NOMEFANTASIANode.InnerText : razaosocial;



                    // Every address field below defaults to an empty string when its element is
                    // missing, so empty text rather than NULL reaches the staging table for these
                    // columns.
                    XmlNode LOGRADOURONode = doc.SelectSingleNode("//nfe:infNFe/nfe:emit/nfe:enderEmit/nfe:xLgr", ns);
                    string logradouro = LOGRADOURONode != null ? LOGRADOURONode.InnerText : "";


                    XmlNode NUMERONode = doc.SelectSingleNode("//nfe:infNFe/nfe:emit/nfe:enderEmit/nfe:nro", ns);
                    string numero = NUMERONode != null ? NUMERONode.InnerText : "";



                    XmlNode COMPLEMENTONode = doc.SelectSingleNode("//nfe:infNFe/nfe:emit/nfe:enderEmit/nfe:xCpl", ns);
                    string complemento = COMPLEMENTONode != null ? COMPLEMENTONode.InnerText : "";


                    XmlNode BAIRRONode = doc.SelectSingleNode("//nfe:infNFe/nfe:emit/nfe:enderEmit/nfe:xBairro", ns);
                    string bairro = BAIRRONode != null ? BAIRRONode.InnerText : "";



                    XmlNode MUNICIPIONode = doc.SelectSingleNode("//nfe:infNFe/nfe:emit/nfe:enderEmit/nfe:xMun", ns);
                    string municipio = MUNICIPIONode != null ? MUNICIPIONode.InnerText : "";

                    XmlNode UFNode = doc.SelectSingleNode("//nfe:infNFe/nfe:emit/nfe:enderEmit/nfe:UF", ns);
                    string uf = UFNode != null ? UFNode.InnerText : "";


                    XmlNode CEPNode = doc.SelectSingleNode("//nfe:infNFe/nfe:emit/nfe:enderEmit/nfe:CEP", ns);
                    string cep = CEPNode != null ? CEPNode.InnerText : "";

                    XmlNode PAISNode = doc.SelectSingleNode("//nfe:infNFe/nfe:emit/nfe:enderEmit/nfe:xPais", ns);
                    string pais = PAISNode != null ? PAISNode.InnerText : "";


                    // The e-mail is looked up under enderEmit, the same parent as the address
                    // fields.
                    XmlNode EMAILNode = doc.SelectSingleNode("//nfe:infNFe/nfe:emit/nfe:enderEmit/nfe:xEmail", ns);
                    string email = EMAILNode != null ? EMAILNode.InnerText : "";





                    // STATUS 0 marks the staged supplier as pending; the FCFO_* batches pick up
                    // rows with STATUS 0 and set them to 1 once an FCFO record matches.
                    string status = "0";
                    string reccreatedby = "importador";
                    // The timestamps are sent as text; in a custom format the '/' is replaced by
                    // the current culture's date separator, so the exact string depends on the
                    // machine's culture settings.
                    string reccreatedon = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
                    string recmodifiedby = "importador";
                    string recmodifiedon = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");

                    // INSERT ... SELECT with a WHERE NOT EXISTS clause inserts nothing when the
                    // CNPJCPF is already staged, so many notes from one issuer yield one row. Each
                    // LEFT cuts the value to its column width, for example a 300-character legal
                    // name keeps its first 255 characters and a 25-character CEP its first 20.
                    string sqlimport = @"INSERT INTO LORDEVIO_CADFOR (
                                                             CNPJCPF
                                                            ,NOME
                                                            ,RAZAOSOCIAL
                                                            ,LOGRADOURO
                                                            ,NUMERO
                                                            ,COMPLEMENTO
                                                            ,BAIRRO
                                                            ,MUNICIPIO
                                                            ,UF
                                                            ,CEP
                                                            ,PAIS
                                                            ,EMAIL
                                                            ,STATUS
                                                            ,RECCREATEDBY
                                                            ,RECCREATEDON
                                                            ,RECMODIFIEDBY
                                                            ,RECMODIFIEDON
                                                            )
                                     
                                     SELECT                 LEFT(@CNPJCPF,20)
                                                           ,LEFT(@NOME,255)
                                                           ,LEFT(@RAZAOSOCIAL,255)
                                                           ,LEFT(@LOGRADOURO,255)
                                                           ,LEFT(@NUMERO,20)
                                                           ,LEFT(@COMPLEMENTO,255)
                                                           ,LEFT(@BAIRRO,255)
                                                           ,LEFT(@MUNICIPIO,255)
                                                           ,LEFT(@UF,50)
                                                           ,LEFT(@CEP,20)
                                                           ,LEFT(@PAIS,100)
                                                           ,LEFT(@EMAIL,255)
                                                           ,@STATUS
                                                           ,@RECCREATEDBY
                                                           ,@RECCREATEDON
                                                           ,@RECMODIFIEDBY
                                                           ,@RECMODIFIEDON
                                                           WHERE NOT EXISTS (SELECT CNPJCPF FROM LORDEVIO_CADFOR WHERE CNPJCPF = @CNPJCPF )
                             
                                                            ";

                    // Runs on the per-document connection opened above, not on the one still
                    // holding the reader.
                    SqlCommand cmd = new SqlCommand(sqlimport, con);

                    // AddWithValue infers the SQL type from the .NET value, so every string here
                    // is sent as nvarchar and the LEFT calls run on that text.
                    cmd.Parameters.AddWithValue("@CNPJCPF", cnpjcpf);
                    cmd.Parameters.AddWithValue("@NOME", nomefantasia);
                    cmd.Parameters.AddWithValue("@RAZAOSOCIAL", razaosocial);
                    cmd.Parameters.AddWithValue("@LOGRADOURO", logradouro);
                    cmd.Parameters.AddWithValue("@NUMERO", numero);
                    cmd.Parameters.AddWithValue("@COMPLEMENTO", complemento);
                    cmd.Parameters.AddWithValue("@BAIRRO", bairro);
                    cmd.Parameters.AddWithValue("@MUNICIPIO", municipio);
                    cmd.Parameters.AddWithValue("@UF", uf);
                    cmd.Parameters.AddWithValue("@CEP", cep);
                    cmd.Parameters.AddWithValue("@PAIS", pais);
                    cmd.Parameters.AddWithValue("@EMAIL", email);
                    cmd.Parameters.AddWithValue("@STATUS", status);
                    cmd.Parameters.AddWithValue("@RECCREATEDBY", reccreatedby);
                    cmd.Parameters.AddWithValue("@RECCREATEDON", reccreatedon);
                    cmd.Parameters.AddWithValue("@RECMODIFIEDBY", recmodifiedby);
                    cmd.Parameters.AddWithValue("@RECMODIFIEDON", recmodifiedon);

                    // The row count is not checked: it is 0 when the NOT EXISTS guard skipped an
                    // already staged issuer and 1 when a row was added.
                    cmd.ExecuteNonQuery();

                    // Closing returns the per-document connection to the pool before the next row
                    // is read.
                    con.Close();
                }


            }

            // Closing the search connection also ends the reader opened on it.
            conPesquisa.Close();
        }


        /// <summary>
        /// Stages the service provider (PrestadorServico) of each pending NFSe document, following
        /// the same read-then-insert-per-row flow as Cadfor_NFe. It additionally stores the
        /// municipal registration and the city code, and lets SQL Server resolve the city name from
        /// that code.
        /// </summary>
        public static void Cadfor_NFSe(string constring)
        {

            // Same filter as the NFe search but for tipo 'NFSe'; no byte-order-mark stripping is
            // applied on this path.
            string sqlpesquisa = "select xml_texto from lordevio_xml  with (nolock) where status = 1 and tipo = 'NFSe'";

            SqlConnection conPesquisa = new SqlConnection(constring);

            SqlCommand cmdpesquisa = new SqlCommand(sqlpesquisa, conPesquisa);

            conPesquisa.Open();

            SqlDataReader reader = cmdpesquisa.ExecuteReader();


            while (reader.Read())
            {
                string xml = reader.GetString(0);

                XmlDocument doc = new XmlDocument();
                // NfseSemNamespace is given the raw text; when it returns null, the raw text
                // itself is loaded instead.
                doc.LoadXml(API_ARQUIVEI_NFSE_SQLSERVER.NfseSemNamespace(xml)?.OuterXml ?? xml);

                XmlElement root = doc.DocumentElement;

                // Only documents whose root element is Nfse are staged; other roots are skipped
                // silently.
                if (root.Name == "Nfse")
                {
                    SqlConnection con = new SqlConnection(constring);

                    con.Open();

                    // No namespace manager is used, and an unprefixed XPath name matches only
                    // elements in no namespace, so these paths find nodes only when the loaded
                    // document carries no namespace on them.
                    XmlNode CNPJNode = doc.SelectSingleNode("//InfNfse/PrestadorServico/IdentificacaoPrestador/CpfCnpj/Cnpj");
                    XmlNode CPFNode = doc.SelectSingleNode("//InfNfse/PrestadorServico/IdentificacaoPrestador/CpfCnpj/Cpf");
                    // Cnpj is preferred over Cpf; cnpjcpf is null when the provider has neither.
                    string cnpjcpf = CNPJNode != null ? CNPJNode.InnerText : CPFNode?.InnerText;



                    // InscricaoMunicipal feeds the IM column, which the FCFO_* batches map to
                    // INSCRMUNICIPAL.
                    XmlNode IMNode = doc.SelectSingleNode("//InfNfse/PrestadorServico/IdentificacaoPrestador/InscricaoMunicipal");
                    string im = IMNode != null ? IMNode.InnerText : "";

                    XmlNode RAZAOSOCIALNode = doc.SelectSingleNode("//InfNfse/PrestadorServico/RazaoSocial");
                    string razaosocial = RAZAOSOCIALNode != null ? RAZAOSOCIALNode.InnerText : "";

                    XmlNode NOMEFANTASIANode = doc.SelectSingleNode("//InfNfse/PrestadorServico/NomeFantasia");
                    // The trade name falls back to the legal name, mirroring the NFe path.
                    string nomefantasia = NOMEFANTASIANode != null ? NOMEFANTASIANode.InnerText : razaosocial;



                    // The street is the Endereco element nested inside the provider's Endereco
                    // block.
                    XmlNode LOGRADOURONode = doc.SelectSingleNode("//InfNfse/PrestadorServico/Endereco/Endereco");
                    string logradouro = LOGRADOURONode != null ? LOGRADOURONode.InnerText : "";


                    XmlNode NUMERONode = doc.SelectSingleNode("//InfNfse/PrestadorServico/Endereco/Numero");
                    string numero = NUMERONode != null ? NUMERONode.InnerText : "";



                    XmlNode COMPLEMENTONode = doc.SelectSingleNode("//InfNfse/PrestadorServico/Endereco/Complemento");
                    string complemento = COMPLEMENTONode != null ? COMPLEMENTONode.InnerText : "";


                    XmlNode BAIRRONode = doc.SelectSingleNode("//InfNfse/PrestadorServico/Endereco/Bairro");
                    string bairro = BAIRRONode != null ? BAIRRONode.InnerText : "";

                    // The city code is stored as COD_MUNICIPIO and is also the key the insert uses
                    // to look up the city name, because this document path reads no city name.
                    XmlNode COD_MUNICIPIONode = doc.SelectSingleNode("//InfNfse/PrestadorServico/Endereco/CodigoMunicipio");
                    string cod_municipio = COD_MUNICIPIONode != null ? COD_MUNICIPIONode.InnerText : "";


                    XmlNode UFNode = doc.SelectSingleNode("//InfNfse/PrestadorServico/Endereco/Uf");
                    string uf = UFNode != null ? UFNode.InnerText : "";


                    XmlNode CEPNode = doc.SelectSingleNode("//InfNfse/PrestadorServico/Endereco/Cep");
                    string cep = CEPNode != null ? CEPNode.InnerText : "";






                    // The provider block read here has no country or e-mail, so both columns are
                    // staged as empty strings.
                    string pais = "";
                    string email = "";





                    string status = "0";
                    string reccreatedby = "importador";
                    string reccreatedon = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
                    string recmodifiedby = "importador";
                    string recmodifiedon = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");

                    // MUNICIPIO is not taken from the XML: a subquery takes TOP 1 DMUNICIPIO name
                    // whose code row (DCODIFICACAOMUNICIPIO) belongs to the classification
                    // described as 'IBGE' and whose CODIGO equals the staged code. When no row
                    // matches, the subquery yields NULL and the city column stays NULL; the FCFO_*
                    // batches then fall back on COD_MUNICIPIO for their MUNICIPIO value.
                    string sqlimport = @"INSERT INTO LORDEVIO_CADFOR (
                                                             CNPJCPF
                                                            ,IM
                                                            ,NOME
                                                            ,RAZAOSOCIAL
                                                            ,LOGRADOURO
                                                            ,NUMERO
                                                            ,COMPLEMENTO
                                                            ,BAIRRO
                                                            ,COD_MUNICIPIO
                                                            ,MUNICIPIO
                                                            ,UF
                                                            ,CEP
                                                            ,PAIS
                                                            ,EMAIL
                                                            ,STATUS
                                                            ,RECCREATEDBY
                                                            ,RECCREATEDON
                                                            ,RECMODIFIEDBY
                                                            ,RECMODIFIEDON
                                                            )
                                     
                                     SELECT              LEFT(@CNPJCPF,20)
                                                           ,LEFT(@IM,20)
                                                           ,LEFT(@NOME,255)
                                                           ,LEFT(@RAZAOSOCIAL,255)
                                                           ,LEFT(@LOGRADOURO,255)
                                                           ,LEFT(@NUMERO,20)
                                                           ,LEFT(@COMPLEMENTO,255)
                                                           ,LEFT(@BAIRRO,255)
                                                           ,LEFT(@COD_MUNICIPIO,20)
                                                           ,(select TOP 1 A.NOMEMUNICIPIO from DMUNICIPIO A 
                                                              INNER JOIN DCODIFICACAOMUNICIPIO B ON A.CODETDMUNICIPIO = B.CODETDMUNICIPIO AND A.CODMUNICIPIO = B.CODMUNICIPIO
                                                              INNER JOIN DCLASSIFMUNICIPIO     C ON B.IDCLASSIFMUNICIPIO = C.IDCLASSIFMUNICIPIO AND C.DESCRICAO = 'IBGE'
                                                              where B.CODIGO = @COD_MUNICIPIO )
                                                           ,LEFT(@UF,50)
                                                           ,LEFT(@CEP,20)
                                                           ,LEFT(@PAIS,100)
                                                           ,LEFT(@EMAIL,255)
                                                           ,@STATUS
                                                           ,@RECCREATEDBY
                                                           ,@RECCREATEDON
                                                           ,@RECMODIFIEDBY
                                                           ,@RECMODIFIEDON
                                                           WHERE NOT EXISTS (SELECT CNPJCPF FROM LORDEVIO_CADFOR WHERE CNPJCPF = @CNPJCPF )
                             
                                                            ";

                    // Runs on the per-document connection, like the NFe path.
                    SqlCommand cmd = new SqlCommand(sqlimport, con);

                    cmd.Parameters.AddWithValue("@CNPJCPF", cnpjcpf);
                    cmd.Parameters.AddWithValue("@IM", im);
                    cmd.Parameters.AddWithValue("@NOME", nomefantasia);
                    cmd.Parameters.AddWithValue("@RAZAOSOCIAL", razaosocial);
                    cmd.Parameters.AddWithValue("@LOGRADOURO", logradouro);
                    cmd.Parameters.AddWithValue("@NUMERO", numero);
                    cmd.Parameters.AddWithValue("@COMPLEMENTO", complemento);
                    cmd.Parameters.AddWithValue("@BAIRRO", bairro);
                    // The same parameter is used twice in the statement, once truncated to 20
                    // characters for the column and once untruncated as the key of the city
                    // lookup.
                    cmd.Parameters.AddWithValue("@COD_MUNICIPIO", cod_municipio);
                    cmd.Parameters.AddWithValue("@UF", uf);
                    cmd.Parameters.AddWithValue("@CEP", cep);
                    cmd.Parameters.AddWithValue("@PAIS", pais);
                    cmd.Parameters.AddWithValue("@EMAIL", email);
                    cmd.Parameters.AddWithValue("@STATUS", status);
                    cmd.Parameters.AddWithValue("@RECCREATEDBY", reccreatedby);
                    cmd.Parameters.AddWithValue("@RECCREATEDON", reccreatedon);
                    cmd.Parameters.AddWithValue("@RECMODIFIEDBY", recmodifiedby);
                    cmd.Parameters.AddWithValue("@RECMODIFIEDON", recmodifiedon);

                    // Returns 0 affected rows when the provider is already staged; the count is
                    // not used.
                    cmd.ExecuteNonQuery();

                    con.Close();
                }

            }

            // Releases the search connection and its reader after all rows are read.
            conPesquisa.Close();
        }


        /// <summary>
        /// Stages the issuer (emit) of each pending CTe document with the same flow as Cadfor_NFe,
        /// also storing the state registration, city code and city name read from the document.
        /// </summary>
        public static void Cadfor_CTe(string constring)
        {

            // Same search as the other staging methods but for tipo 'CTe'.
            string sqlpesquisa = "select xml_texto from lordevio_xml  with (nolock) where status = 1 and tipo = 'CTe'";

            SqlConnection conPesquisa = new SqlConnection(constring);

            SqlCommand cmdpesquisa = new SqlCommand(sqlpesquisa, conPesquisa);

            conPesquisa.Open();

            SqlDataReader reader = cmdpesquisa.ExecuteReader();


            while (reader.Read())
            {

                string xml = reader.GetString(0);

                XmlDocument doc = new XmlDocument();
                // The byte-order mark is removed inline before parsing, as on the NFe path.
                doc.LoadXml(RemoveBom(xml));

                XmlElement root = doc.DocumentElement;

                // Only documents whose root element is cteProc are staged.
                if (root.Name == "cteProc")
                {

                    SqlConnection con = new SqlConnection(constring);

                    con.Open();
                    // Binds prefix cte to the CTe namespace so the prefixed paths below match its
                    // elements.
                    XmlNamespaceManager ns = new XmlNamespaceManager(doc.NameTable);
                    ns.AddNamespace("cte", "http://www.portalfiscal.inf.br/cte");


                    XmlNode CNPJNode = doc.SelectSingleNode("//cte:infCte/cte:emit/cte:CNPJ", ns);
                    XmlNode CPFNode = doc.SelectSingleNode("//cte:infCte/cte:emit/cte:CPF", ns);
                    // CNPJ is preferred, CPF is the fallback, and the value is null when both are
                    // missing.
                    string cnpjcpf = CNPJNode != null ? CNPJNode.InnerText : CPFNode?.InnerText;


                    XmlNode IENode = doc.SelectSingleNode("//cte:infCte/cte:emit/cte:IE", ns);
                    string ie = IENode != null ? IENode.InnerText : CPFNode?.InnerText;



                    XmlNode RAZAOSOCIALNode = doc.SelectSingleNode("//cte:infCte/cte:emit/cte:xNome", ns);
                    string razaosocial = RAZAOSOCIALNode != null ? RAZAOSOCIALNode.InnerText : "";


                    // The CTe issuer's trade name element is xNomeFantasia; without it the legal
                    // name is used.
                    XmlNode NOMEFANTASIANode = doc.SelectSingleNode("//cte:infCte/cte:emit/cte:xNomeFantasia", ns);
                    string nomefantasia = NOMEFANTASIANode != null ? NOMEFANTASIANode.InnerText : razaosocial;



                    XmlNode LOGRADOURONode = doc.SelectSingleNode("//cte:infCte/cte:emit/cte:enderEmit/cte:xLgr", ns);
                    string logradouro = LOGRADOURONode != null ? LOGRADOURONode.InnerText : "";


                    XmlNode NUMERONode = doc.SelectSingleNode("//cte:infCte/cte:emit/cte:enderEmit/cte:nro", ns);
                    string numero = NUMERONode != null ? NUMERONode.InnerText : "";



                    XmlNode COMPLEMENTONode = doc.SelectSingleNode("//cte:infCte/cte:emit/cte:enderEmit/cte:xCpl", ns);
                    string complemento = COMPLEMENTONode != null ? COMPLEMENTONode.InnerText : "";


                    XmlNode BAIRRONode = doc.SelectSingleNode("//cte:infCte/cte:emit/cte:enderEmit/cte:xBairro", ns);
                    string bairro = BAIRRONode != null ? BAIRRONode.InnerText : "";

                    // Unlike the NFe path, both the city code (cMun) and the city name (xMun) come
                    // from the document, so no SQL lookup is needed in this insert.
                    XmlNode COD_MUNICIPIONode = doc.SelectSingleNode("//cte:infCte/cte:emit/cte:enderEmit/cte:cMun", ns);
                    string cod_municipio = COD_MUNICIPIONode != null ? COD_MUNICIPIONode.InnerText : "";


                    XmlNode MUNICIPIONode = doc.SelectSingleNode("//cte:infCte/cte:emit/cte:enderEmit/cte:xMun", ns);
                    string municipio = MUNICIPIONode != null ? MUNICIPIONode.InnerText : "";

                    XmlNode UFNode = doc.SelectSingleNode("//cte:infCte/cte:emit/cte:enderEmit/cte:UF", ns);
                    string uf = UFNode != null ? UFNode.InnerText : "";


                    XmlNode CEPNode = doc.SelectSingleNode("//cte:infCte/cte:emit/cte:enderEmit/cte:CEP", ns);
                    string cep = CEPNode != null ? CEPNode.InnerText : "";

                    XmlNode PAISNode = doc.SelectSingleNode("//cte:infCte/cte:emit/cte:enderEmit/cte:xPais", ns);
                    string pais = PAISNode != null ? PAISNode.InnerText : "";


                    // Read from enderEmit like the other address fields; empty string when absent.
                    XmlNode EMAILNode = doc.SelectSingleNode("//cte:infCte/cte:emit/cte:enderEmit/cte:xEmail", ns);
                    string email = EMAILNode != null ? EMAILNode.InnerText : "";



                    

                    string status = "0";
                    string reccreatedby = "importador";
                    string reccreatedon = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
                    string recmodifiedby = "importador";
                    string recmodifiedon = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");

                    // Same guarded insert as the NFe path plus IE, COD_MUNICIPIO and MUNICIPIO
                    // columns, each cut to its width, for example COD_MUNICIPIO and IE to 20
                    // characters.
                    string sqlimport = @"INSERT INTO LORDEVIO_CADFOR (
                                                             CNPJCPF
                                                            ,IE
                                                            ,NOME
                                                            ,RAZAOSOCIAL
                                                            ,LOGRADOURO
                                                            ,NUMERO
                                                            ,COMPLEMENTO
                                                            ,BAIRRO
                                                            ,COD_MUNICIPIO
                                                            ,MUNICIPIO
                                                            ,UF
                                                            ,CEP
                                                            ,PAIS
                                                            ,EMAIL
                                                            ,STATUS
                                                            ,RECCREATEDBY
                                                            ,RECCREATEDON
                                                            ,RECMODIFIEDBY
                                                            ,RECMODIFIEDON
                                                            )
                                     
                                     SELECT                 LEFT(@CNPJCPF,20)
                                                           ,LEFT(@IE,20)
                                                           ,LEFT(@NOME,255)
                                                           ,LEFT(@RAZAOSOCIAL,255)
                                                           ,LEFT(@LOGRADOURO,255)
                                                           ,LEFT(@NUMERO,20)
                                                           ,LEFT(@COMPLEMENTO,255)
                                                           ,LEFT(@BAIRRO,255)
                                                           ,LEFT(@COD_MUNICIPIO,20)
                                                           ,LEFT(@MUNICIPIO,255)
                                                           ,LEFT(@UF,50)
                                                           ,LEFT(@CEP,20)
                                                           ,LEFT(@PAIS,100)
                                                           ,LEFT(@EMAIL,255)
                                                           ,@STATUS
                                                           ,@RECCREATEDBY
                                                           ,@RECCREATEDON
                                                           ,@RECMODIFIEDBY
                                                           ,@RECMODIFIEDON
                                                           WHERE NOT EXISTS (SELECT CNPJCPF FROM LORDEVIO_CADFOR WHERE CNPJCPF = @CNPJCPF )
                             
                                                            ";

                    SqlCommand cmd = new SqlCommand(sqlimport, con);

                    cmd.Parameters.AddWithValue("@CNPJCPF", cnpjcpf);
                    cmd.Parameters.AddWithValue("@IE", ie);
                    cmd.Parameters.AddWithValue("@NOME", nomefantasia);
                    cmd.Parameters.AddWithValue("@RAZAOSOCIAL", razaosocial);
                    cmd.Parameters.AddWithValue("@LOGRADOURO", logradouro);
                    cmd.Parameters.AddWithValue("@NUMERO", numero);
                    cmd.Parameters.AddWithValue("@COMPLEMENTO", complemento);
                    cmd.Parameters.AddWithValue("@BAIRRO", bairro);
                    cmd.Parameters.AddWithValue("@COD_MUNICIPIO", cod_municipio);
                    cmd.Parameters.AddWithValue("@MUNICIPIO", municipio);
                    cmd.Parameters.AddWithValue("@UF", uf);
                    cmd.Parameters.AddWithValue("@CEP", cep);
                    cmd.Parameters.AddWithValue("@PAIS", pais);
                    cmd.Parameters.AddWithValue("@EMAIL", email);
                    cmd.Parameters.AddWithValue("@STATUS", status);
                    cmd.Parameters.AddWithValue("@RECCREATEDBY", reccreatedby);
                    cmd.Parameters.AddWithValue("@RECCREATEDON", reccreatedon);
                    cmd.Parameters.AddWithValue("@RECMODIFIEDBY", recmodifiedby);
                    cmd.Parameters.AddWithValue("@RECMODIFIEDON", recmodifiedon);

                    // Affects 0 rows when the CNPJCPF is already in LORDEVIO_CADFOR.
                    cmd.ExecuteNonQuery();

                    con.Close();
                }


            }

            conPesquisa.Close();
        }



        
        static string RemoveBom(string xml)
        {
            if (!string.IsNullOrEmpty(xml) && xml[0] == '\uFEFF')
                return xml.Substring(1);

            return xml;
        }





        /************************************************** FCFO ************************************************/
        public static void FCFO_NFSe(string constring)
        {
            using SqlConnection con = new SqlConnection(constring);
            // The using declaration disposes this connection when the method returns; the same
            // connection runs the batch and, on failure, the log insert.
            con.Open();

            // One batch inside an explicit transaction. It reads the IDCFO counter from GAUTOINC
            // plus 1 and inserts at most one FCFO row: the derived table is TOP 1 with no ORDER
            // BY, so the server picks which pending supplier is taken. It then marks matching
            // staging rows STATUS 1, writes the counter back, and refreshes FPARAM ID 1023 with
            // each coligada's highest PAGREC 2 CODCFO. Rows come from LORDEVIO_CADFOR joined to
            // LORDEVIO_NFSE on CNPJ_EMISSOR, limited to notes whose CNPJ_DESTINATARIO equals a
            // GFILIAL CGC with '.', '/' and '-' removed.
            string Sql = @"

BEGIN TRAN


DECLARE @V_IDCFO   INT

SET @V_IDCFO = ((SELECT VALAUTOINC FROM GAUTOINC (NOLOCK) WHERE CODAUTOINC = 'IDCFO' AND CODSISTEMA = 'F' AND NOMETABELA = 'FCFO')+1)


INSERT INTO FCFO (CODCOLIGADA,CODCFO,NOMEFANTASIA,NOME,CGCCFO,PAGREC,ATIVO,PESSOAFISOUJUR,IDCFO,TIPOCONTRIBUINTEINSS,DATACRIACAO,RUA,NUMERO
				  ,COMPLEMENTO,BAIRRO,CODMUNICIPIO,CIDADE,CODETD,CEP,IDPAIS,INSCRESTADUAL,INSCRMUNICIPAL,TELEFONE,EMAIL,DATAULTALTERACAO
				  ,VALOROP1,VALOROP2,VALOROP3,PATRIMONIO,NUMFUNCIONARIOS,CONTRIBUINTE,CFOIMOB,VALFRETE,TPTOMADOR,CONTRIBUINTEISS,NUMDEPENDENTES
				  ,LIMITECREDITO,CATEGORIAAUTONOMO,REGIMEISS,TIPOOPCOMBUSTIVEL,CALCULAAVP,NACIONALIDADE,USARCUMULATRETENCAOPAGAR,SITUACAONIF
				  ,TIPORENDIMENTO,FORMATRIBUTACAO,INOVAR_AUTO,APLICFORMULA,ENTIDADEEXECUTORAPAA,APOSENTADOOUPENSIONISTA,ISENTOTRIBUTOS,SOCIOCOOPERADO
				  ,RECCREATEDBY,RECCREATEDON,RECMODIFIEDBY,RECMODIFIEDON)




SELECT CASE WHEN CADFOR_GLOBAL = '1' THEN 0 ELSE CODCOLIGADA END AS CODCOLIGADA
	  ,CODCFO												 AS CODCFO
	  ,LEFT(NOME,100)										 AS NOMEFANTASIA
	  ,LEFT(RAZAOSOCIAL,100)								 AS NOME
	   ,CASE WHEN LEN(CNPJCPF) = 14 THEN SUBSTRING(CNPJCPF,0,3)+'.'+SUBSTRING(CNPJCPF,3,3)+'.'+SUBSTRING(CNPJCPF,6,3)+'/'+SUBSTRING(CNPJCPF,9,4)+'-'+SUBSTRING(CNPJCPF,13,2)
                   WHEN LEN(CNPJCPF) = 15 THEN SUBSTRING(CNPJCPF,1,3)+'.'+SUBSTRING(CNPJCPF,4,3)+'.'+SUBSTRING(CNPJCPF,7,3)+'/'+SUBSTRING(CNPJCPF,10,4)+'-'+SUBSTRING(CNPJCPF,14,2)
                   WHEN LEN(CNPJCPF) = 11 THEN SUBSTRING(CNPJCPF,1,3)+'.'+SUBSTRING(CNPJCPF,4,3)+'.'+SUBSTRING(CNPJCPF,7,3)+'-'+SUBSTRING(CNPJCPF,10,4)
                    END 								AS CGCCFO
	  ,PAGREC											 AS PAGREC
	  ,ATIVO											 AS ATIVO		
	  ,CASE WHEN LEN(CNPJCPF) = 14 THEN 'J' ELSE 'F' END	 AS PESSOAFISOUJUR
	  ,@V_IDCFO											 AS IDCFO
	  ,0												 AS TIPOCONTRIBUINTEINSS
	  ,GETDATE()										     AS DATACRIACAO
	  ,LEFT(LOGRADOURO,100)									     AS RUA
	  ,RIGHT(NUMERO,8)									 AS NUMERO
	  ,LEFT(COMPLEMENTO,60)									 AS COMPLEMENTO
	  ,LEFT(BAIRRO,80)									 AS BAIRRO
	  ,COD_MUNICIPIO									 AS COD_MUNICIPIO
	  ,NOMEMUNICIPIO                                     AS CIDADE
	  ,UF											     AS CODETD
	  ,CEP												 AS CEP
	  ,1												 AS PAIS
	  ,IE												 AS IE
	  ,IM											     AS IM
	  ,FONE										         AS TELEFONE
	  ,EMAIL											 AS EMAIL
	  ,GETDATE()										 AS DATAULTALTERACAO
	  ,0												 AS VALOROP1
	  ,0 											     AS VALOROP2
	  ,0 												 AS VALOROP3
	  ,0												 AS PATRIMONIO
	  ,0												 AS NUMFUNCIONARIOS
	  ,0												 AS CONTRIBUINTE
	  ,0												 AS CFOIMOB
	  ,0											     AS VALFRETE
	  ,0												 AS TPTOMADOR
	  ,0												 AS CONTRIBUINTEISS
	  ,0											     AS NUMDEPENDENTES
	  ,0												 AS LIMITECREDITO
	  ,0 AS CATEGORIAAUTONOMO
	  ,'N' AS REGIMEISS
	  ,3 AS TIPOOPCOMBUSTIVEL
	  ,0 AS CALCULAAVP
	  ,0 AS NACIONALIDADE
	  ,1 AS USARCUMULATRETENCAOPAGAR
	  ,0 AS SITUACAONIF
	  ,'000' AS TIPORENDIMENTO
	  ,'00' AS FORMATRIBUTACAO 
	  ,'0' AS INOVAR_AUTO
	  ,'F' AS APLICFORMULA
	  ,'0' AS ENTIDADEEXECUTORAPAA
	  ,'0' AS APOSENTADOOUPENSIONISTA
	  ,'0' AS ISENTOTRIBUTOS
	  ,'0' AS SOCIOCOOPERADO
	  ,'importador' AS RECCREATEBY
	  ,GETDATE() AS RECCREATEDON
	  ,'importador' AS RECMODIFIEDBY
	  ,GETDATE() AS RECMODIFIEDON
FROM (
SELECT TOP 1 

				(select top 1 substring(codcfo,1,1)+convert(varchar,convert(int,substring(codcfo,2,10))+1) AS CODCFO_NOVO from fcfo where pagrec =2 order by codcfo desc) as CODCFO
                ,LORDEVIO_CADFOR.CNPJCPF
                ,ISNULL(LORDEVIO_CADFOR.NOME,LORDEVIO_CADFOR.RAZAOSOCIAL) AS NOME
                ,LORDEVIO_CADFOR.RAZAOSOCIAL
                ,LORDEVIO_CADFOR.LOGRADOURO
                ,LORDEVIO_CADFOR.NUMERO
                ,LORDEVIO_CADFOR.COMPLEMENTO
                ,LORDEVIO_CADFOR.BAIRRO
                ,(select TOP 1 A.CODMUNICIPIO from DMUNICIPIO A (NOLOCK)
                                        INNER JOIN DCODIFICACAOMUNICIPIO B (NOLOCK) ON A.CODETDMUNICIPIO = B.CODETDMUNICIPIO AND A.CODMUNICIPIO = B.CODMUNICIPIO
                                        INNER JOIN DCLASSIFMUNICIPIO     C (NOLOCK) ON B.IDCLASSIFMUNICIPIO = C.IDCLASSIFMUNICIPIO AND C.DESCRICAO = 'IBGE'
                                        where A.NOMEMUNICIPIO = LORDEVIO_CADFOR.MUNICIPIO AND A.CODETDMUNICIPIO = LORDEVIO_CADFOR.UF)  AS COD_MUNICIPIO
				,(select TOP 1 A.NOMEMUNICIPIO from DMUNICIPIO A (NOLOCK)
                                        INNER JOIN DCODIFICACAOMUNICIPIO B (NOLOCK) ON A.CODETDMUNICIPIO = B.CODETDMUNICIPIO AND A.CODMUNICIPIO = B.CODMUNICIPIO
                                        INNER JOIN DCLASSIFMUNICIPIO     C (NOLOCK) ON B.IDCLASSIFMUNICIPIO = C.IDCLASSIFMUNICIPIO AND C.DESCRICAO = 'IBGE'
                                        where A.NOMEMUNICIPIO = LORDEVIO_CADFOR.MUNICIPIO AND A.CODETDMUNICIPIO = LORDEVIO_CADFOR.UF)  AS NOMEMUNICIPIO
                ,ISNULL(LORDEVIO_CADFOR.MUNICIPIO,(select TOP 1 A.NOMEMUNICIPIO from DMUNICIPIO A (NOLOCK) 
                                        INNER JOIN DCODIFICACAOMUNICIPIO B (NOLOCK) ON A.CODETDMUNICIPIO = B.CODETDMUNICIPIO AND A.CODMUNICIPIO = B.CODMUNICIPIO
                                        INNER JOIN DCLASSIFMUNICIPIO     C (NOLOCK) ON B.IDCLASSIFMUNICIPIO = C.IDCLASSIFMUNICIPIO AND C.DESCRICAO = 'IBGE'
                                        where B.CODIGO = LORDEVIO_CADFOR.COD_MUNICIPIO )) AS MUNICIPIO
                ,LORDEVIO_CADFOR.UF
                ,LEFT((REPLACE(REPLACE(LORDEVIO_CADFOR.CEP,'-',''),'.','')),5)+'-'+RIGHT((REPLACE(REPLACE(LORDEVIO_CADFOR.CEP,'-',''),'.','')),3) AS CEP
                ,LORDEVIO_CADFOR.PAIS
                ,LORDEVIO_CADFOR.EMAIL
                ,ISNULL(LORDEVIO_CADFOR.FONE,' ') AS FONE
                ,ISNULL(LORDEVIO_CADFOR.IE, ' ') AS IE
                ,ISNULL(LORDEVIO_CADFOR.IM, ' ') AS IM
                
                ,ISNULL((SELECT CONVERT(VARCHAR,VALOR) FROM LORDEVIO_CONFIG (NOLOCK) WHERE CHAVE = 'CADFOR_ATIVO'),'0') AS ATIVO
                ,ISNULL((SELECT CONVERT(VARCHAR,VALOR) FROM LORDEVIO_CONFIG (NOLOCK) WHERE CHAVE = 'CADFOR_PAGREC'),'2') AS PAGREC
                ,convert(varchar,LEN(CNPJCPF)) AS LEN_CNPJCPF
                ,ISNULL((SELECT CONVERT(VARCHAR,VALOR) FROM LORDEVIO_CONFIG (NOLOCK) WHERE CHAVE = 'CADFOR_GLOBAL'),'0') AS CADFOR_GLOBAL
                ,CONVERT(VARCHAR,GFILIAL.CODCOLIGADA) AS CODCOLIGADA 
                
                FROM LORDEVIO_CADFOR (NOLOCK)
				INNER JOIN LORDEVIO_NFSE (NOLOCK) ON LORDEVIO_CADFOR.CNPJCPF = LORDEVIO_NFSE.CNPJ_EMISSOR
                INNER JOIN GFILIAL (NOLOCK) ON  LORDEVIO_NFSE.CNPJ_DESTINATARIO = replace(replace(replace(GFILIAL.CGC,'.',''),'/',''),'-','')
				WHERE STATUS = 0
               
) AS CADFOR
WHERE NOT EXISTS (SELECT * FROM FCFO (NOLOCK) WHERE  CADFOR.CNPJCPF = replace(replace(replace(cgccfo,'.',''),'/',''),'-','')  )

UPDATE LORDEVIO_CADFOR SET STATUS = 1
FROM LORDEVIO_CADFOR (NOLOCK)
				INNER JOIN LORDEVIO_NFSE (NOLOCK) ON LORDEVIO_CADFOR.CNPJCPF = LORDEVIO_NFSE.CNPJ_EMISSOR
                INNER JOIN GFILIAL (NOLOCK) ON LORDEVIO_NFSE.CNPJ_DESTINATARIO = replace(replace(replace(GFILIAL.CGC,'.',''),'/',''),'-','')
				INNER JOIN FCFO (NOLOCK) ON GFILIAL.CODCOLIGADA = FCFO.CODCOLIGADA AND LORDEVIO_CADFOR.CNPJCPF = replace(replace(replace(FCFO.CGCCFO,'.',''),'/',''),'-','') 

UPDATE GAUTOINC SET VALAUTOINC = @V_IDCFO WHERE CODAUTOINC = 'IDCFO' AND CODSISTEMA = 'F' AND NOMETABELA = 'FCFO'

UPDATE FPARAM SET TEXTO = (SELECT MAX(CODCFO) FROM FCFO (NOLOCK) WHERE CODCOLIGADA = GCOLIGADA.CODCOLIGADA AND PAGREC = 2)
FROM FPARAM 
INNER JOIN GCOLIGADA  ON FPARAM.CODCOLIGADA = GCOLIGADA.CODCOLIGADA AND FPARAM.ID = 1023

COMMIT

                            ";

            // In the batch, the new CODCFO comes from the highest existing PAGREC 2 code: its
            // first character plus the integer value of characters 2 to 11 plus one, so 'F1234'
            // gives 'F' + 1235 = 'F1235'. CODCOLIGADA is 0 when LORDEVIO_CONFIG key CADFOR_GLOBAL
            // is '1', otherwise the branch's coligada. ATIVO and PAGREC come from keys
            // CADFOR_ATIVO and CADFOR_PAGREC, defaulting to '0' and '2'.
            SqlCommand cmd = new SqlCommand(Sql, con);


            // CGCCFO is punctuated by digit count. 14 digits 12345678000195 become
            // 12.345.678/0001-95, where SUBSTRING from position 0 with length 3 yields the first
            // two characters. 11 digits 12345678901 become 123.456.789-01, 15 digits get a
            // 3.3.3/4-2 mask, and any other length gives NULL. PESSOAFISOUJUR is 'J' only for
            // length 14 and 'F' otherwise.
            try
            {
              // CEP is rebuilt by removing '-' and '.' and joining the first five and last three
              // characters, so '12.345-678' becomes '12345-678'. CIDADE and CODMUNICIPIO come from
              // IBGE-classified DMUNICIPIO rows matching the staged city name and UF; if none
              // matches, both are NULL. The NOT EXISTS filter skips a supplier whose CNPJ already
              // appears in any FCFO row once punctuation is stripped.
              cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                // Any failure of the batch lands here. The log batch first rolls back if the
                // failed batch left its transaction open, so none of the insert, status change or
                // counter update is kept. It then appends a LORDEVIO_LOG row whose ID is the
                // current maximum plus 1, or 1 when the table is empty.
                SqlCommand cmdLog = new SqlCommand(@"IF @@TRANCOUNT > 0 ROLLBACK
                                                     INSERT INTO LORDEVIO_LOG (ID,DATAHORA,MENSAGEM,RECCREATEDBY,RECCREATEDON,RECMODIFIEDBY,RECMODIFIEDON)
                                                     SELECT ISNULL((SELECT MAX(ID) FROM LORDEVIO_LOG),0)+1, GETDATE(), @MENSAGEM, 'importador', GETDATE(), 'importador', GETDATE()", con);
                // The message names the document type so log rows from the four FCFO_* methods can
                // be told apart; it carries only the exception text.
                cmdLog.Parameters.AddWithValue("@MENSAGEM", "Erro ao cadastrar fornecedor de NFSe em FCFO: " + ex.Message);
                // An exception from the log insert itself is not caught and propagates to the
                // caller.
                cmdLog.ExecuteNonQuery();
            }
            
        }


        /// <summary>
        /// Same batch as FCFO_NFSe, but staging rows are linked through LORDEVIO_NFE: the issuer
        /// CNPJ_EMISSOR must equal CNPJCPF and CNPJ_DESTINATARIO must equal a GFILIAL CGC with its
        /// punctuation removed. Only suppliers of notes addressed to a registered branch qualify.
        /// </summary>
        public static void FCFO_NFe(string constring)
        {
            using SqlConnection con = new SqlConnection(constring);
            con.Open();

            // After the insert, the STATUS 1 update touches every staging row linked through an
            // NFe to a branch whose coligada already has an FCFO record with the same stripped
            // CNPJ. This includes suppliers registered by earlier runs or by other means, not only
            // the row inserted by this batch.
            string Sql = @"

BEGIN TRAN


DECLARE @V_IDCFO   INT

SET @V_IDCFO = ((SELECT VALAUTOINC FROM GAUTOINC (NOLOCK) WHERE CODAUTOINC = 'IDCFO' AND CODSISTEMA = 'F' AND NOMETABELA = 'FCFO')+1)


INSERT INTO FCFO (CODCOLIGADA,CODCFO,NOMEFANTASIA,NOME,CGCCFO,PAGREC,ATIVO,PESSOAFISOUJUR,IDCFO,TIPOCONTRIBUINTEINSS,DATACRIACAO,RUA,NUMERO
				  ,COMPLEMENTO,BAIRRO,CODMUNICIPIO,CIDADE,CODETD,CEP,IDPAIS,INSCRESTADUAL,INSCRMUNICIPAL,TELEFONE,EMAIL,DATAULTALTERACAO
				  ,VALOROP1,VALOROP2,VALOROP3,PATRIMONIO,NUMFUNCIONARIOS,CONTRIBUINTE,CFOIMOB,VALFRETE,TPTOMADOR,CONTRIBUINTEISS,NUMDEPENDENTES
				  ,LIMITECREDITO,CATEGORIAAUTONOMO,REGIMEISS,TIPOOPCOMBUSTIVEL,CALCULAAVP,NACIONALIDADE,USARCUMULATRETENCAOPAGAR,SITUACAONIF
				  ,TIPORENDIMENTO,FORMATRIBUTACAO,INOVAR_AUTO,APLICFORMULA,ENTIDADEEXECUTORAPAA,APOSENTADOOUPENSIONISTA,ISENTOTRIBUTOS,SOCIOCOOPERADO
				  ,RECCREATEDBY,RECCREATEDON,RECMODIFIEDBY,RECMODIFIEDON)




SELECT CASE WHEN CADFOR_GLOBAL = '1' THEN 0 ELSE CODCOLIGADA END AS CODCOLIGADA
	  ,CODCFO												 AS CODCFO
	  ,LEFT(NOME,100)										 AS NOMEFANTASIA
	  ,LEFT(RAZAOSOCIAL,100)								 AS NOME
	   ,CASE WHEN LEN(CNPJCPF) = 14 THEN SUBSTRING(CNPJCPF,0,3)+'.'+SUBSTRING(CNPJCPF,3,3)+'.'+SUBSTRING(CNPJCPF,6,3)+'/'+SUBSTRING(CNPJCPF,9,4)+'-'+SUBSTRING(CNPJCPF,13,2)
                   WHEN LEN(CNPJCPF) = 15 THEN SUBSTRING(CNPJCPF,1,3)+'.'+SUBSTRING(CNPJCPF,4,3)+'.'+SUBSTRING(CNPJCPF,7,3)+'/'+SUBSTRING(CNPJCPF,10,4)+'-'+SUBSTRING(CNPJCPF,14,2)
                   WHEN LEN(CNPJCPF) = 11 THEN SUBSTRING(CNPJCPF,1,3)+'.'+SUBSTRING(CNPJCPF,4,3)+'.'+SUBSTRING(CNPJCPF,7,3)+'-'+SUBSTRING(CNPJCPF,10,4)
                    END 								AS CGCCFO
	  ,PAGREC											 AS PAGREC
	  ,ATIVO											 AS ATIVO		
	  ,CASE WHEN LEN(CNPJCPF) = 14 THEN 'J' ELSE 'F' END	 AS PESSOAFISOUJUR
	  ,@V_IDCFO											 AS IDCFO
	  ,0												 AS TIPOCONTRIBUINTEINSS
	  ,GETDATE()										     AS DATACRIACAO
	  ,LEFT(LOGRADOURO,100)									             AS RUA
	  ,RIGHT(NUMERO,8)									 AS NUMERO
	  ,LEFT(COMPLEMENTO,60)									 AS COMPLEMENTO
	  ,LEFT(BAIRRO,80)									 AS BAIRRO
	  ,COD_MUNICIPIO									 AS COD_MUNICIPIO
      ,NOMEMUNICIPIO                                             AS CIDADE
	  ,UF											     AS CODETD
	  ,CEP												 AS CEP
	  ,1												 AS PAIS
	  ,IE												 AS IE
	  ,IM											     AS IM
	  ,FONE										         AS TELEFONE
	  ,EMAIL											 AS EMAIL
	  ,GETDATE()										 AS DATAULTALTERACAO
	  ,0												 AS VALOROP1
	  ,0 											     AS VALOROP2
	  ,0 												 AS VALOROP3
	  ,0												 AS PATRIMONIO
	  ,0												 AS NUMFUNCIONARIOS
	  ,0												 AS CONTRIBUINTE
	  ,0												 AS CFOIMOB
	  ,0											     AS VALFRETE
	  ,0												 AS TPTOMADOR
	  ,0												 AS CONTRIBUINTEISS
	  ,0											     AS NUMDEPENDENTES
	  ,0												 AS LIMITECREDITO
	  ,0 AS CATEGORIAAUTONOMO
	  ,'N' AS REGIMEISS
	  ,3 AS TIPOOPCOMBUSTIVEL
	  ,0 AS CALCULAAVP
	  ,0 AS NACIONALIDADE
	  ,1 AS USARCUMULATRETENCAOPAGAR
	  ,0 AS SITUACAONIF
	  ,'000' AS TIPORENDIMENTO
	  ,'00' AS FORMATRIBUTACAO 
	  ,'0' AS INOVAR_AUTO
	  ,'F' AS APLICFORMULA
	  ,'0' AS ENTIDADEEXECUTORAPAA
	  ,'0' AS APOSENTADOOUPENSIONISTA
	  ,'0' AS ISENTOTRIBUTOS
	  ,'0' AS SOCIOCOOPERADO
	  ,'importador' AS RECCREATEBY
	  ,GETDATE() AS RECCREATEDON
	  ,'importador' AS RECMODIFIEDBY
	  ,GETDATE() AS RECMODIFIEDON
FROM (
SELECT TOP 1 

				(select top 1 substring(codcfo,1,1)+convert(varchar,convert(int,substring(codcfo,2,10))+1) AS CODCFO_NOVO from fcfo where pagrec =2 order by codcfo desc) as CODCFO
                ,LORDEVIO_CADFOR.CNPJCPF
                ,ISNULL(LORDEVIO_CADFOR.NOME,LORDEVIO_CADFOR.RAZAOSOCIAL) AS NOME
                ,LORDEVIO_CADFOR.RAZAOSOCIAL
                ,LORDEVIO_CADFOR.LOGRADOURO
                ,LORDEVIO_CADFOR.NUMERO
                ,LORDEVIO_CADFOR.COMPLEMENTO
                ,LORDEVIO_CADFOR.BAIRRO
               ,(select TOP 1 A.CODMUNICIPIO from DMUNICIPIO A (NOLOCK)
                                        INNER JOIN DCODIFICACAOMUNICIPIO B (NOLOCK) ON A.CODETDMUNICIPIO = B.CODETDMUNICIPIO AND A.CODMUNICIPIO = B.CODMUNICIPIO
                                        INNER JOIN DCLASSIFMUNICIPIO     C (NOLOCK) ON B.IDCLASSIFMUNICIPIO = C.IDCLASSIFMUNICIPIO AND C.DESCRICAO = 'IBGE'
                                        where A.NOMEMUNICIPIO = LORDEVIO_CADFOR.MUNICIPIO AND A.CODETDMUNICIPIO = LORDEVIO_CADFOR.UF)  AS COD_MUNICIPIO
				,(select TOP 1 A.NOMEMUNICIPIO from DMUNICIPIO A (NOLOCK)
                                        INNER JOIN DCODIFICACAOMUNICIPIO B (NOLOCK) ON A.CODETDMUNICIPIO = B.CODETDMUNICIPIO AND A.CODMUNICIPIO = B.CODMUNICIPIO
                                        INNER JOIN DCLASSIFMUNICIPIO     C (NOLOCK) ON B.IDCLASSIFMUNICIPIO = C.IDCLASSIFMUNICIPIO AND C.DESCRICAO = 'IBGE'
                                        where A.NOMEMUNICIPIO = LORDEVIO_CADFOR.MUNICIPIO AND A.CODETDMUNICIPIO = LORDEVIO_CADFOR.UF)  AS NOMEMUNICIPIO
               ,ISNULL(LORDEVIO_CADFOR.MUNICIPIO,(select TOP 1 A.NOMEMUNICIPIO from DMUNICIPIO A (NOLOCK)
                                        INNER JOIN DCODIFICACAOMUNICIPIO B (NOLOCK) ON A.CODETDMUNICIPIO = B.CODETDMUNICIPIO AND A.CODMUNICIPIO = B.CODMUNICIPIO
                                        INNER JOIN DCLASSIFMUNICIPIO     C (NOLOCK) ON B.IDCLASSIFMUNICIPIO = C.IDCLASSIFMUNICIPIO AND C.DESCRICAO = 'IBGE'
                                        where B.CODIGO = LORDEVIO_CADFOR.COD_MUNICIPIO )) AS MUNICIPIO
                ,LORDEVIO_CADFOR.UF
                ,LEFT((REPLACE(REPLACE(LORDEVIO_CADFOR.CEP,'-',''),'.','')),5)+'-'+RIGHT((REPLACE(REPLACE(LORDEVIO_CADFOR.CEP,'-',''),'.','')),3) AS CEP
                ,LORDEVIO_CADFOR.PAIS
                ,LORDEVIO_CADFOR.EMAIL
                ,ISNULL(LORDEVIO_CADFOR.FONE,' ') AS FONE
                ,ISNULL(LORDEVIO_CADFOR.IE, ' ') AS IE
                ,ISNULL(LORDEVIO_CADFOR.IM, ' ') AS IM
                
                ,ISNULL((SELECT CONVERT(VARCHAR,VALOR) FROM LORDEVIO_CONFIG (NOLOCK) WHERE CHAVE = 'CADFOR_ATIVO'),'0') AS ATIVO
                ,ISNULL((SELECT CONVERT(VARCHAR,VALOR) FROM LORDEVIO_CONFIG (NOLOCK) WHERE CHAVE = 'CADFOR_PAGREC'),'2') AS PAGREC
                ,convert(varchar,LEN(CNPJCPF)) AS LEN_CNPJCPF
                ,ISNULL((SELECT CONVERT(VARCHAR,VALOR) FROM LORDEVIO_CONFIG (NOLOCK) WHERE CHAVE = 'CADFOR_GLOBAL'),'0') AS CADFOR_GLOBAL
                ,CONVERT(VARCHAR,GFILIAL.CODCOLIGADA) AS CODCOLIGADA 
                
                FROM LORDEVIO_CADFOR (NOLOCK)
				INNER JOIN LORDEVIO_NFE (NOLOCK) ON LORDEVIO_CADFOR.CNPJCPF = LORDEVIO_NFE.CNPJ_EMISSOR
                INNER JOIN GFILIAL (NOLOCK) ON LORDEVIO_NFE.CNPJ_DESTINATARIO = replace(replace(replace(GFILIAL.CGC,'.',''),'/',''),'-','')
				WHERE STATUS = 0
               
) AS CADFOR
WHERE NOT EXISTS (SELECT * FROM FCFO (NOLOCK) WHERE  CADFOR.CNPJCPF = replace(replace(replace(cgccfo,'.',''),'/',''),'-','')  )

UPDATE LORDEVIO_CADFOR SET STATUS = 1
FROM LORDEVIO_CADFOR (NOLOCK)
				INNER JOIN LORDEVIO_NFE (NOLOCK) ON LORDEVIO_CADFOR.CNPJCPF = LORDEVIO_NFE.CNPJ_EMISSOR
                INNER JOIN GFILIAL (NOLOCK) ON LORDEVIO_NFE.CNPJ_DESTINATARIO = replace(replace(replace(GFILIAL.CGC,'.',''),'/',''),'-','')
				INNER JOIN FCFO  (NOLOCK) ON GFILIAL.CODCOLIGADA = FCFO.CODCOLIGADA AND LORDEVIO_CADFOR.CNPJCPF = replace(replace(replace(FCFO.CGCCFO,'.',''),'/',''),'-','') 

UPDATE GAUTOINC SET VALAUTOINC = @V_IDCFO WHERE CODAUTOINC = 'IDCFO' AND CODSISTEMA = 'F' AND NOMETABELA = 'FCFO'

UPDATE FPARAM SET TEXTO = (SELECT MAX(CODCFO) FROM FCFO (NOLOCK) WHERE CODCOLIGADA = GCOLIGADA.CODCOLIGADA AND PAGREC = 2)
FROM FPARAM 
INNER JOIN GCOLIGADA  ON FPARAM.CODCOLIGADA = GCOLIGADA.CODCOLIGADA AND FPARAM.ID = 1023

COMMIT

                            ";

            // Text columns are cut to FCFO widths: NOMEFANTASIA, NOME and RUA to 100, COMPLEMENTO
            // to 60, BAIRRO to 80. NUMERO keeps its last 8 characters, so '1234567890' becomes
            // '34567890'. A missing FONE, IE or IM becomes a single space, and NOME falls back to
            // RAZAOSOCIAL when NULL.
            SqlCommand cmd = new SqlCommand(Sql, con);


            // Because the batch holds BEGIN TRAN and COMMIT in the same text, a failure before
            // COMMIT can leave the transaction open on this connection; the catch block handles
            // that before logging.
            try
            {
                // At most one supplier is registered per call, since the source of the insert is a
                // TOP 1 derived table.
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                SqlCommand cmdLog = new SqlCommand(@"IF @@TRANCOUNT > 0 ROLLBACK
                                                     INSERT INTO LORDEVIO_LOG (ID,DATAHORA,MENSAGEM,RECCREATEDBY,RECCREATEDON,RECMODIFIEDBY,RECMODIFIEDON)
                                                     SELECT ISNULL((SELECT MAX(ID) FROM LORDEVIO_LOG),0)+1, GETDATE(), @MENSAGEM, 'importador', GETDATE(), 'importador', GETDATE()", con);
                // Same logging as the NFSe method, with an NFe prefix on the message.
                cmdLog.Parameters.AddWithValue("@MENSAGEM", "Erro ao cadastrar fornecedor de NFe em FCFO: " + ex.Message);
                cmdLog.ExecuteNonQuery();
            }

        }




        /// <summary>
        /// Same batch, but the supplier is the carrier: staging rows join LORDEVIO_CTE on
        /// CNPJ_TRANSP, and the branch is matched through the recipient column CNPJ_DEST against
        /// the punctuation-stripped GFILIAL CGC.
        /// </summary>
        public static void FCFO_CTe(string constring)
        {
            using SqlConnection con = new SqlConnection(constring);
            con.Open();

            // Besides the CTe joins, the STATUS 1 update in this batch also stamps RECMODIFIEDBY
            // with 'importador' and RECMODIFIEDON with the server time; the NFe and NFSe batches
            // change STATUS only.
            string Sql = @"
BEGIN TRAN


DECLARE @V_IDCFO   INT

SET @V_IDCFO = ((SELECT VALAUTOINC FROM GAUTOINC (NOLOCK) WHERE CODAUTOINC = 'IDCFO' AND CODSISTEMA = 'F' AND NOMETABELA = 'FCFO')+1)


INSERT INTO FCFO (CODCOLIGADA,CODCFO,NOMEFANTASIA,NOME,CGCCFO,PAGREC,ATIVO,PESSOAFISOUJUR,IDCFO,TIPOCONTRIBUINTEINSS,DATACRIACAO,RUA,NUMERO
				  ,COMPLEMENTO,BAIRRO,CODMUNICIPIO,CIDADE,CODETD,CEP,IDPAIS,INSCRESTADUAL,INSCRMUNICIPAL,TELEFONE,EMAIL,DATAULTALTERACAO
				  ,VALOROP1,VALOROP2,VALOROP3,PATRIMONIO,NUMFUNCIONARIOS,CONTRIBUINTE,CFOIMOB,VALFRETE,TPTOMADOR,CONTRIBUINTEISS,NUMDEPENDENTES
				  ,LIMITECREDITO,CATEGORIAAUTONOMO,REGIMEISS,TIPOOPCOMBUSTIVEL,CALCULAAVP,NACIONALIDADE,USARCUMULATRETENCAOPAGAR,SITUACAONIF
				  ,TIPORENDIMENTO,FORMATRIBUTACAO,INOVAR_AUTO,APLICFORMULA,ENTIDADEEXECUTORAPAA,APOSENTADOOUPENSIONISTA,ISENTOTRIBUTOS,SOCIOCOOPERADO
				  ,RECCREATEDBY,RECCREATEDON,RECMODIFIEDBY,RECMODIFIEDON)




SELECT CASE WHEN CADFOR_GLOBAL = '1' THEN 0 ELSE CODCOLIGADA END AS CODCOLIGADA
	  ,CODCFO												 AS CODCFO
	  ,LEFT(NOME,100)										 AS NOMEFANTASIA
	  ,LEFT(RAZAOSOCIAL,100)								 AS NOME
	   ,CASE WHEN LEN(CNPJCPF) = 14 THEN SUBSTRING(CNPJCPF,0,3)+'.'+SUBSTRING(CNPJCPF,3,3)+'.'+SUBSTRING(CNPJCPF,6,3)+'/'+SUBSTRING(CNPJCPF,9,4)+'-'+SUBSTRING(CNPJCPF,13,2)
                   WHEN LEN(CNPJCPF) = 15 THEN SUBSTRING(CNPJCPF,1,3)+'.'+SUBSTRING(CNPJCPF,4,3)+'.'+SUBSTRING(CNPJCPF,7,3)+'/'+SUBSTRING(CNPJCPF,10,4)+'-'+SUBSTRING(CNPJCPF,14,2)
                   WHEN LEN(CNPJCPF) = 11 THEN SUBSTRING(CNPJCPF,1,3)+'.'+SUBSTRING(CNPJCPF,4,3)+'.'+SUBSTRING(CNPJCPF,7,3)+'-'+SUBSTRING(CNPJCPF,10,4)
                    END 								AS CGCCFO
	  ,PAGREC											 AS PAGREC
	  ,ATIVO											 AS ATIVO		
	  ,CASE WHEN LEN(CNPJCPF) = 14 THEN 'J' ELSE 'F' END	 AS PESSOAFISOUJUR
	  ,@V_IDCFO											 AS IDCFO
	  ,0												 AS TIPOCONTRIBUINTEINSS
	  ,GETDATE()										     AS DATACRIACAO
	  ,LEFT(LOGRADOURO,100)									             AS RUA
	  ,RIGHT(NUMERO,8)									 AS NUMERO
	  ,LEFT(COMPLEMENTO,60)									 AS COMPLEMENTO
	  ,LEFT(BAIRRO,80)									 AS BAIRRO
	  ,COD_MUNICIPIO									 AS COD_MUNICIPIO
      ,NOMEMUNICIPIO                                             AS CIDADE
	  ,UF											     AS CODETD
	  ,CEP												 AS CEP
	  ,1												 AS PAIS
	  ,IE												 AS IE
	  ,IM											     AS IM
	  ,FONE										         AS TELEFONE
	  ,EMAIL											 AS EMAIL
	  ,GETDATE()										 AS DATAULTALTERACAO
	  ,0												 AS VALOROP1
	  ,0 											     AS VALOROP2
	  ,0 												 AS VALOROP3
	  ,0												 AS PATRIMONIO
	  ,0												 AS NUMFUNCIONARIOS
	  ,0												 AS CONTRIBUINTE
	  ,0												 AS CFOIMOB
	  ,0											     AS VALFRETE
	  ,0												 AS TPTOMADOR
	  ,0												 AS CONTRIBUINTEISS
	  ,0											     AS NUMDEPENDENTES
	  ,0												 AS LIMITECREDITO
	  ,0 AS CATEGORIAAUTONOMO
	  ,'N' AS REGIMEISS
	  ,3 AS TIPOOPCOMBUSTIVEL
	  ,0 AS CALCULAAVP
	  ,0 AS NACIONALIDADE
	  ,1 AS USARCUMULATRETENCAOPAGAR
	  ,0 AS SITUACAONIF
	  ,'000' AS TIPORENDIMENTO
	  ,'00' AS FORMATRIBUTACAO 
	  ,'0' AS INOVAR_AUTO
	  ,'F' AS APLICFORMULA
	  ,'0' AS ENTIDADEEXECUTORAPAA
	  ,'0' AS APOSENTADOOUPENSIONISTA
	  ,'0' AS ISENTOTRIBUTOS
	  ,'0' AS SOCIOCOOPERADO
	  ,'importador' AS RECCREATEBY
	  ,GETDATE() AS RECCREATEDON
	  ,'importador' AS RECMODIFIEDBY
	  ,GETDATE() AS RECMODIFIEDON
FROM (
SELECT TOP 1 

				(select top 1 substring(codcfo,1,1)+convert(varchar,convert(int,substring(codcfo,2,10))+1) AS CODCFO_NOVO from fcfo where pagrec =2 order by codcfo desc) as CODCFO
                ,LORDEVIO_CADFOR.CNPJCPF
                ,ISNULL(LORDEVIO_CADFOR.NOME,LORDEVIO_CADFOR.RAZAOSOCIAL) AS NOME
                ,LORDEVIO_CADFOR.RAZAOSOCIAL
                ,LORDEVIO_CADFOR.LOGRADOURO
                ,LORDEVIO_CADFOR.NUMERO
                ,LORDEVIO_CADFOR.COMPLEMENTO
                ,LORDEVIO_CADFOR.BAIRRO
                ,(select TOP 1 A.CODMUNICIPIO from DMUNICIPIO A (NOLOCK)
                                        INNER JOIN DCODIFICACAOMUNICIPIO B (NOLOCK) ON A.CODETDMUNICIPIO = B.CODETDMUNICIPIO AND A.CODMUNICIPIO = B.CODMUNICIPIO
                                        INNER JOIN DCLASSIFMUNICIPIO     C (NOLOCK) ON B.IDCLASSIFMUNICIPIO = C.IDCLASSIFMUNICIPIO AND C.DESCRICAO = 'IBGE'
                                        where A.NOMEMUNICIPIO = LORDEVIO_CADFOR.MUNICIPIO AND A.CODETDMUNICIPIO = LORDEVIO_CADFOR.UF)  AS COD_MUNICIPIO
				,(select TOP 1 A.NOMEMUNICIPIO from DMUNICIPIO A (NOLOCK)
                                        INNER JOIN DCODIFICACAOMUNICIPIO B (NOLOCK) ON A.CODETDMUNICIPIO = B.CODETDMUNICIPIO AND A.CODMUNICIPIO = B.CODMUNICIPIO
                                        INNER JOIN DCLASSIFMUNICIPIO     C (NOLOCK) ON B.IDCLASSIFMUNICIPIO = C.IDCLASSIFMUNICIPIO AND C.DESCRICAO = 'IBGE'
                                        where A.NOMEMUNICIPIO = LORDEVIO_CADFOR.MUNICIPIO AND A.CODETDMUNICIPIO = LORDEVIO_CADFOR.UF)  AS NOMEMUNICIPIO
               ,ISNULL(LORDEVIO_CADFOR.MUNICIPIO,(select TOP 1 A.NOMEMUNICIPIO from DMUNICIPIO A (NOLOCK) 
                                        INNER JOIN DCODIFICACAOMUNICIPIO B (NOLOCK) ON A.CODETDMUNICIPIO = B.CODETDMUNICIPIO AND A.CODMUNICIPIO = B.CODMUNICIPIO
                                        INNER JOIN DCLASSIFMUNICIPIO     C (NOLOCK) ON B.IDCLASSIFMUNICIPIO = C.IDCLASSIFMUNICIPIO AND C.DESCRICAO = 'IBGE'
                                        where B.CODIGO = LORDEVIO_CADFOR.COD_MUNICIPIO )) AS MUNICIPIO
                ,LORDEVIO_CADFOR.UF
                ,LEFT((REPLACE(REPLACE(LORDEVIO_CADFOR.CEP,'-',''),'.','')),5)+'-'+RIGHT((REPLACE(REPLACE(LORDEVIO_CADFOR.CEP,'-',''),'.','')),3) AS CEP
                ,LORDEVIO_CADFOR.PAIS
                ,LORDEVIO_CADFOR.EMAIL
                ,ISNULL(LORDEVIO_CADFOR.FONE,' ') AS FONE
                ,ISNULL(LORDEVIO_CADFOR.IE, ' ') AS IE
                ,ISNULL(LORDEVIO_CADFOR.IM, ' ') AS IM
                
                ,ISNULL((SELECT CONVERT(VARCHAR,VALOR) FROM LORDEVIO_CONFIG (NOLOCK) WHERE CHAVE = 'CADFOR_ATIVO'),'0') AS ATIVO
                ,ISNULL((SELECT CONVERT(VARCHAR,VALOR) FROM LORDEVIO_CONFIG (NOLOCK) WHERE CHAVE = 'CADFOR_PAGREC'),'2') AS PAGREC
                ,convert(varchar,LEN(CNPJCPF)) AS LEN_CNPJCPF
                ,ISNULL((SELECT CONVERT(VARCHAR,VALOR) FROM LORDEVIO_CONFIG (NOLOCK) WHERE CHAVE = 'CADFOR_GLOBAL'),'0') AS CADFOR_GLOBAL
                ,CONVERT(VARCHAR,GFILIAL.CODCOLIGADA) AS CODCOLIGADA 
                
                FROM LORDEVIO_CADFOR (NOLOCK)
				INNER JOIN LORDEVIO_CTE (NOLOCK) ON LORDEVIO_CADFOR.CNPJCPF = LORDEVIO_CTE.CNPJ_TRANSP
                INNER JOIN GFILIAL (NOLOCK) ON  LORDEVIO_CTE.CNPJ_DEST = replace(replace(replace(GFILIAL.CGC,'.',''),'/',''),'-','')
				WHERE STATUS = 0
               
) AS CADFOR
WHERE NOT EXISTS (SELECT * FROM FCFO (NOLOCK) WHERE  CADFOR.CNPJCPF = replace(replace(replace(cgccfo,'.',''),'/',''),'-','')  )

UPDATE LORDEVIO_CADFOR SET STATUS = 1,RECMODIFIEDBY = 'importador',RECMODIFIEDON = GETDATE()
FROM LORDEVIO_CADFOR (NOLOCK)
				INNER JOIN LORDEVIO_CTE (NOLOCK) ON LORDEVIO_CADFOR.CNPJCPF = LORDEVIO_CTE.CNPJ_TRANSP
                INNER JOIN GFILIAL (NOLOCK) ON LORDEVIO_CTE.CNPJ_DEST = replace(replace(replace(GFILIAL.CGC,'.',''),'/',''),'-','')
				INNER JOIN FCFO (NOLOCK) ON GFILIAL.CODCOLIGADA = FCFO.CODCOLIGADA AND LORDEVIO_CADFOR.CNPJCPF = replace(replace(replace(FCFO.cgccfo,'.',''),'/',''),'-','') 

UPDATE GAUTOINC SET VALAUTOINC = @V_IDCFO WHERE CODAUTOINC = 'IDCFO' AND CODSISTEMA = 'F' AND NOMETABELA = 'FCFO'

UPDATE FPARAM SET TEXTO = (SELECT MAX(CODCFO) FROM FCFO (NOLOCK) WHERE CODCOLIGADA = GCOLIGADA.CODCOLIGADA AND PAGREC = 2)
FROM FPARAM 
INNER JOIN GCOLIGADA  ON FPARAM.CODCOLIGADA = GCOLIGADA.CODCOLIGADA AND FPARAM.ID = 1023


COMMIT

                            ";

            // The IDCFO counter is read once into @V_IDCFO, so the single inserted row gets the
            // stored value plus 1, and that same value is written back to GAUTOINC.
            SqlCommand cmd = new SqlCommand(Sql, con);


            try
            {
                // Inserts at most one carrier per call, as in the other FCFO_* batches.
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                SqlCommand cmdLog = new SqlCommand(@"IF @@TRANCOUNT > 0 ROLLBACK
                                                     INSERT INTO LORDEVIO_LOG (ID,DATAHORA,MENSAGEM,RECCREATEDBY,RECCREATEDON,RECMODIFIEDBY,RECMODIFIEDON)
                                                     SELECT ISNULL((SELECT MAX(ID) FROM LORDEVIO_LOG),0)+1, GETDATE(), @MENSAGEM, 'importador', GETDATE(), 'importador', GETDATE()", con);
                // The message names CTe so these failures are distinguishable in LORDEVIO_LOG.
                cmdLog.Parameters.AddWithValue("@MENSAGEM", "Erro ao cadastrar fornecedor de CTe em FCFO: " + ex.Message);
                cmdLog.ExecuteNonQuery();
            }

        }



        /// <summary>
        /// Same as FCFO_CTe except the branch is matched through the sender column CNPJ_REMET, so
        /// carriers of shipments sent by a registered branch are registered too.
        /// </summary>
        public static void FCFO_CTe_Remet(string constring)
        {
            using SqlConnection con = new SqlConnection(constring);
            con.Open();

            // A carrier can qualify through this batch and FCFO_CTe alike; once either has created
            // its FCFO record, the NOT EXISTS check on the stripped CGCCFO keeps the other from
            // inserting it again.
            string Sql = @"
BEGIN TRAN


DECLARE @V_IDCFO   INT

SET @V_IDCFO = ((SELECT VALAUTOINC FROM GAUTOINC (NOLOCK) WHERE CODAUTOINC = 'IDCFO' AND CODSISTEMA = 'F' AND NOMETABELA = 'FCFO')+1)


INSERT INTO FCFO (CODCOLIGADA,CODCFO,NOMEFANTASIA,NOME,CGCCFO,PAGREC,ATIVO,PESSOAFISOUJUR,IDCFO,TIPOCONTRIBUINTEINSS,DATACRIACAO,RUA,NUMERO
				  ,COMPLEMENTO,BAIRRO,CODMUNICIPIO,CIDADE,CODETD,CEP,IDPAIS,INSCRESTADUAL,INSCRMUNICIPAL,TELEFONE,EMAIL,DATAULTALTERACAO
				  ,VALOROP1,VALOROP2,VALOROP3,PATRIMONIO,NUMFUNCIONARIOS,CONTRIBUINTE,CFOIMOB,VALFRETE,TPTOMADOR,CONTRIBUINTEISS,NUMDEPENDENTES
				  ,LIMITECREDITO,CATEGORIAAUTONOMO,REGIMEISS,TIPOOPCOMBUSTIVEL,CALCULAAVP,NACIONALIDADE,USARCUMULATRETENCAOPAGAR,SITUACAONIF
				  ,TIPORENDIMENTO,FORMATRIBUTACAO,INOVAR_AUTO,APLICFORMULA,ENTIDADEEXECUTORAPAA,APOSENTADOOUPENSIONISTA,ISENTOTRIBUTOS,SOCIOCOOPERADO
				  ,RECCREATEDBY,RECCREATEDON,RECMODIFIEDBY,RECMODIFIEDON)




SELECT CASE WHEN CADFOR_GLOBAL = '1' THEN 0 ELSE CODCOLIGADA END AS CODCOLIGADA
	  ,CODCFO												 AS CODCFO
	  ,LEFT(NOME,100)										 AS NOMEFANTASIA
	  ,LEFT(RAZAOSOCIAL,100)								 AS NOME
	   ,CASE WHEN LEN(CNPJCPF) = 14 THEN SUBSTRING(CNPJCPF,0,3)+'.'+SUBSTRING(CNPJCPF,3,3)+'.'+SUBSTRING(CNPJCPF,6,3)+'/'+SUBSTRING(CNPJCPF,9,4)+'-'+SUBSTRING(CNPJCPF,13,2)
                   WHEN LEN(CNPJCPF) = 15 THEN SUBSTRING(CNPJCPF,1,3)+'.'+SUBSTRING(CNPJCPF,4,3)+'.'+SUBSTRING(CNPJCPF,7,3)+'/'+SUBSTRING(CNPJCPF,10,4)+'-'+SUBSTRING(CNPJCPF,14,2)
                   WHEN LEN(CNPJCPF) = 11 THEN SUBSTRING(CNPJCPF,1,3)+'.'+SUBSTRING(CNPJCPF,4,3)+'.'+SUBSTRING(CNPJCPF,7,3)+'-'+SUBSTRING(CNPJCPF,10,4)
                    END 								AS CGCCFO
	  ,PAGREC											 AS PAGREC
	  ,ATIVO											 AS ATIVO		
	  ,CASE WHEN LEN(CNPJCPF) = 14 THEN 'J' ELSE 'F' END	 AS PESSOAFISOUJUR
	  ,@V_IDCFO											 AS IDCFO
	  ,0												 AS TIPOCONTRIBUINTEINSS
	  ,GETDATE()										     AS DATACRIACAO
	  ,LEFT(LOGRADOURO,100)									             AS RUA
	  ,RIGHT(NUMERO,8)									 AS NUMERO
	  ,LEFT(COMPLEMENTO,60)									 AS COMPLEMENTO
	  ,LEFT(BAIRRO,80)									 AS BAIRRO
	  ,COD_MUNICIPIO									 AS COD_MUNICIPIO
      ,NOMEMUNICIPIO                                             AS CIDADE
	  ,UF											     AS CODETD
	  ,CEP												 AS CEP
	  ,1												 AS PAIS
	  ,IE												 AS IE
	  ,IM											     AS IM
	  ,FONE										         AS TELEFONE
	  ,EMAIL											 AS EMAIL
	  ,GETDATE()										 AS DATAULTALTERACAO
	  ,0												 AS VALOROP1
	  ,0 											     AS VALOROP2
	  ,0 												 AS VALOROP3
	  ,0												 AS PATRIMONIO
	  ,0												 AS NUMFUNCIONARIOS
	  ,0												 AS CONTRIBUINTE
	  ,0												 AS CFOIMOB
	  ,0											     AS VALFRETE
	  ,0												 AS TPTOMADOR
	  ,0												 AS CONTRIBUINTEISS
	  ,0											     AS NUMDEPENDENTES
	  ,0												 AS LIMITECREDITO
	  ,0 AS CATEGORIAAUTONOMO
	  ,'N' AS REGIMEISS
	  ,3 AS TIPOOPCOMBUSTIVEL
	  ,0 AS CALCULAAVP
	  ,0 AS NACIONALIDADE
	  ,1 AS USARCUMULATRETENCAOPAGAR
	  ,0 AS SITUACAONIF
	  ,'000' AS TIPORENDIMENTO
	  ,'00' AS FORMATRIBUTACAO 
	  ,'0' AS INOVAR_AUTO
	  ,'F' AS APLICFORMULA
	  ,'0' AS ENTIDADEEXECUTORAPAA
	  ,'0' AS APOSENTADOOUPENSIONISTA
	  ,'0' AS ISENTOTRIBUTOS
	  ,'0' AS SOCIOCOOPERADO
	  ,'importador' AS RECCREATEBY
	  ,GETDATE() AS RECCREATEDON
	  ,'importador' AS RECMODIFIEDBY
	  ,GETDATE() AS RECMODIFIEDON
FROM (
SELECT TOP 1 

				(select top 1 substring(codcfo,1,1)+convert(varchar,convert(int,substring(codcfo,2,10))+1) AS CODCFO_NOVO from fcfo where pagrec =2 order by codcfo desc) as CODCFO
                ,LORDEVIO_CADFOR.CNPJCPF
                ,ISNULL(LORDEVIO_CADFOR.NOME,LORDEVIO_CADFOR.RAZAOSOCIAL) AS NOME
                ,LORDEVIO_CADFOR.RAZAOSOCIAL
                ,LORDEVIO_CADFOR.LOGRADOURO
                ,LORDEVIO_CADFOR.NUMERO
                ,LORDEVIO_CADFOR.COMPLEMENTO
                ,LORDEVIO_CADFOR.BAIRRO
                ,(select TOP 1 A.CODMUNICIPIO from DMUNICIPIO A (NOLOCK)
                                        INNER JOIN DCODIFICACAOMUNICIPIO B (NOLOCK) ON A.CODETDMUNICIPIO = B.CODETDMUNICIPIO AND A.CODMUNICIPIO = B.CODMUNICIPIO
                                        INNER JOIN DCLASSIFMUNICIPIO     C (NOLOCK) ON B.IDCLASSIFMUNICIPIO = C.IDCLASSIFMUNICIPIO AND C.DESCRICAO = 'IBGE'
                                        where A.NOMEMUNICIPIO = LORDEVIO_CADFOR.MUNICIPIO AND A.CODETDMUNICIPIO = LORDEVIO_CADFOR.UF)  AS COD_MUNICIPIO
				,(select TOP 1 A.NOMEMUNICIPIO from DMUNICIPIO A (NOLOCK)
                                        INNER JOIN DCODIFICACAOMUNICIPIO B (NOLOCK) ON A.CODETDMUNICIPIO = B.CODETDMUNICIPIO AND A.CODMUNICIPIO = B.CODMUNICIPIO
                                        INNER JOIN DCLASSIFMUNICIPIO     C (NOLOCK) ON B.IDCLASSIFMUNICIPIO = C.IDCLASSIFMUNICIPIO AND C.DESCRICAO = 'IBGE'
                                        where A.NOMEMUNICIPIO = LORDEVIO_CADFOR.MUNICIPIO AND A.CODETDMUNICIPIO = LORDEVIO_CADFOR.UF)  AS NOMEMUNICIPIO
               ,ISNULL(LORDEVIO_CADFOR.MUNICIPIO,(select TOP 1 A.NOMEMUNICIPIO from DMUNICIPIO A (NOLOCK) 
                                        INNER JOIN DCODIFICACAOMUNICIPIO B (NOLOCK) ON A.CODETDMUNICIPIO = B.CODETDMUNICIPIO AND A.CODMUNICIPIO = B.CODMUNICIPIO
                                        INNER JOIN DCLASSIFMUNICIPIO     C (NOLOCK) ON B.IDCLASSIFMUNICIPIO = C.IDCLASSIFMUNICIPIO AND C.DESCRICAO = 'IBGE'
                                        where B.CODIGO = LORDEVIO_CADFOR.COD_MUNICIPIO )) AS MUNICIPIO
                ,LORDEVIO_CADFOR.UF
                ,LEFT((REPLACE(REPLACE(LORDEVIO_CADFOR.CEP,'-',''),'.','')),5)+'-'+RIGHT((REPLACE(REPLACE(LORDEVIO_CADFOR.CEP,'-',''),'.','')),3) AS CEP
                ,LORDEVIO_CADFOR.PAIS
                ,LORDEVIO_CADFOR.EMAIL
                ,ISNULL(LORDEVIO_CADFOR.FONE,' ') AS FONE
                ,ISNULL(LORDEVIO_CADFOR.IE, ' ') AS IE
                ,ISNULL(LORDEVIO_CADFOR.IM, ' ') AS IM
                
                ,ISNULL((SELECT CONVERT(VARCHAR,VALOR) FROM LORDEVIO_CONFIG (NOLOCK) WHERE CHAVE = 'CADFOR_ATIVO'),'0') AS ATIVO
                ,ISNULL((SELECT CONVERT(VARCHAR,VALOR) FROM LORDEVIO_CONFIG (NOLOCK) WHERE CHAVE = 'CADFOR_PAGREC'),'2') AS PAGREC
                ,convert(varchar,LEN(CNPJCPF)) AS LEN_CNPJCPF
                ,ISNULL((SELECT CONVERT(VARCHAR,VALOR) FROM LORDEVIO_CONFIG (NOLOCK) WHERE CHAVE = 'CADFOR_GLOBAL'),'0') AS CADFOR_GLOBAL
                ,CONVERT(VARCHAR,GFILIAL.CODCOLIGADA) AS CODCOLIGADA 
                
                FROM LORDEVIO_CADFOR (NOLOCK)
				INNER JOIN LORDEVIO_CTE (NOLOCK) ON LORDEVIO_CADFOR.CNPJCPF = LORDEVIO_CTE.CNPJ_TRANSP
                INNER JOIN GFILIAL (NOLOCK) ON  LORDEVIO_CTE.CNPJ_REMET = replace(replace(replace(GFILIAL.CGC,'.',''),'/',''),'-','')
				WHERE STATUS = 0
               
) AS CADFOR
WHERE NOT EXISTS (SELECT * FROM FCFO (NOLOCK) WHERE  CADFOR.CNPJCPF = replace(replace(replace(cgccfo,'.',''),'/',''),'-','')  )

UPDATE LORDEVIO_CADFOR SET STATUS = 1,RECMODIFIEDBY = 'importador',RECMODIFIEDON = GETDATE()
FROM LORDEVIO_CADFOR (NOLOCK)
				INNER JOIN LORDEVIO_CTE (NOLOCK) ON LORDEVIO_CADFOR.CNPJCPF = LORDEVIO_CTE.CNPJ_TRANSP
                INNER JOIN GFILIAL (NOLOCK) ON LORDEVIO_CTE.CNPJ_REMET = replace(replace(replace(GFILIAL.CGC,'.',''),'/',''),'-','')
				INNER JOIN FCFO (NOLOCK) ON GFILIAL.CODCOLIGADA = FCFO.CODCOLIGADA AND LORDEVIO_CADFOR.CNPJCPF = replace(replace(replace(FCFO.cgccfo,'.',''),'/',''),'-','') 

UPDATE GAUTOINC SET VALAUTOINC = @V_IDCFO WHERE CODAUTOINC = 'IDCFO' AND CODSISTEMA = 'F' AND NOMETABELA = 'FCFO'

UPDATE FPARAM SET TEXTO = (SELECT MAX(CODCFO) FROM FCFO (NOLOCK) WHERE CODCOLIGADA = GCOLIGADA.CODCOLIGADA AND PAGREC = 2)
FROM FPARAM 
INNER JOIN GCOLIGADA  ON FPARAM.CODCOLIGADA = GCOLIGADA.CODCOLIGADA AND FPARAM.ID = 1023


COMMIT

                            ";

            SqlCommand cmd = new SqlCommand(Sql, con);


            try
            {
                // Runs the whole batch in one round trip; on error, control passes to the
                // rollback-and-log block.
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                SqlCommand cmdLog = new SqlCommand(@"IF @@TRANCOUNT > 0 ROLLBACK
                                                     INSERT INTO LORDEVIO_LOG (ID,DATAHORA,MENSAGEM,RECCREATEDBY,RECCREATEDON,RECMODIFIEDBY,RECMODIFIEDON)
                                                     SELECT ISNULL((SELECT MAX(ID) FROM LORDEVIO_LOG),0)+1, GETDATE(), @MENSAGEM, 'importador', GETDATE(), 'importador', GETDATE()", con);
                // The message marks the sender-side CTe path so its failures are distinguishable
                // from FCFO_CTe's.
                cmdLog.Parameters.AddWithValue("@MENSAGEM", "Erro ao cadastrar fornecedor de CTe (remetente) em FCFO: " + ex.Message);
                cmdLog.ExecuteNonQuery();
            }

        }



    }

    

}
