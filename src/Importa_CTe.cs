/*
 * Imports CT-e XML files into the LORDEVIO_CTE table, one row per file whose root element is
 * cteProc. Both public methods follow the same path. They read three values from LORDEVIO_CONFIG,
 * list the *.xml files in the source folder, and parse each file, pulling fields by tag name. Each
 * row is inserted with a parameterized command on a fresh connection, and the file is then moved,
 * deleted or left in place depending on the configured mode. Any exception while handling one file
 * becomes a row in LORDEVIO_LOG, written through the first connection, and the loop goes on to the
 * next file. The two methods differ in which parts of the document are mandatory and in how the
 * toma4 block is stored.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Text;
using System.Xml;

namespace Importacao_XML
{
    /// <summary>
    /// Holds two static entry points that share no state. Each opens its own connections from the
    /// connection string it is given.
    /// </summary>
    class Importa_CTe
    {
        /// <summary>
        /// Imports each cteProc file from the configured source folder. Here rem, dest and RNTRC
        /// are mandatory, and toma3 and toma4 are stored as their text content. constring is used
        /// for one long-lived connection, which reads the configuration and writes error logs, and
        /// for a new connection per inserted row.
        /// </summary>
        public static void Importa_LordeVio_CTe(string constring)
        {
            // Returns one row of three columns. A scalar subquery yields NULL when its key is
            // missing, and CONVERT raises a server error if the DESTINO_XML_ARQUIVEI value is not
            // an integer. Column order matters because the reader below reads by position 0, 1 and
            // 2.
            string consulta = @"SELECT 
                                  (SELECT VALOR FROM LORDEVIO_CONFIG WHERE CHAVE = 'DIRETORIO_XML_ARQUIVEI') AS DIRETORIO
                                 ,(SELECT VALOR FROM LORDEVIO_CONFIG WHERE CHAVE = 'DIRETORIO_XML_DESTINO' ) AS DIRETORIO_DESTINO
                                 ,CONVERT(INT,(SELECT VALOR FROM LORDEVIO_CONFIG WHERE CHAVE = 'DESTINO_XML_ARQUIVEI'  )) AS DESTINO_XML";

            // This connection stays open for the whole loop and is the one the catch block uses to
            // write log rows. It is closed only after the last file.
            SqlConnection conn = new SqlConnection(constring);
            conn.Open();

            SqlCommand cmd = new SqlCommand(consulta, conn);
            SqlDataReader reader = cmd.ExecuteReader();
            // The result of Read is not checked, but the SELECT has no FROM clause, so it yields
            // exactly one row. A NULL in either of the first two columns makes GetString throw,
            // and a NULL in the third makes GetInt32 throw. These calls are outside the per-file
            // try, so the method stops before any file is touched.
            reader.Read();
            string diretorioOrigem = reader.GetString(0);
            string diretorioDestino = reader.GetString(1);
            // destino decides the fate of a file after its row is inserted. With 1 the file is
            // moved to diretorioDestino, with 0 it is deleted, and with any other value it stays
            // in the source folder, where the next call finds it and inserts it again.
            int destino = reader.GetInt32(2);

            // Only files directly inside the folder are listed, not those in subfolders. The array
            // is a snapshot, so files that arrive during the loop wait for the next call.
            string[] arquivos = System.IO.Directory.GetFiles(diretorioOrigem, "*.xml");

            foreach (var xmlFile in arquivos)
            {
                // A new document per file, so nothing parsed from one file carries into the next.
                XmlDocument doc = new XmlDocument();
                try
                {
                    // Malformed XML makes Load throw, the catch turns that into a log row, and the
                    // file stays in the source folder.
                    doc.Load(xmlFile);
                    {
                        XmlElement root = doc.DocumentElement;

                        // Files with any other root name get no row, no log and no move or delete.
                        // They remain in the folder and are loaded again on every call.
                        if (root.Name == "cteProc")
                        {
                            // GetElementsByTagName searches the whole document in document order,
                            // and index 0 takes the first match. When no element has that name the
                            // indexer gives null, reading InnerText throws, and the file goes to
                            // the catch. Each field read with this [0].InnerText pattern is
                            // therefore mandatory.
                            string vChaveAcesso = doc.GetElementsByTagName("chCTe")[0].InnerText;
                            string vProtocolo = doc.GetElementsByTagName("nProt")[0].InnerText;
                            string vnCT = doc.GetElementsByTagName("nCT")[0].InnerText;

                            string vCFOP = doc.GetElementsByTagName("CFOP")[0].InnerText;
                            string vNatOp = doc.GetElementsByTagName("natOp")[0].InnerText;
                            string vMod = doc.GetElementsByTagName("mod")[0].InnerText;
                            string vserie = doc.GetElementsByTagName("serie")[0].InnerText;
                            string dhEmi = doc.GetElementsByTagName("dhEmi")[0].InnerText;
                            // DateTime.Parse accepts an ISO-style value with an offset and
                            // converts it to the machine's local time before formatting. The
                            // result has a four-digit year, month, day and a 24-hour clock. In a
                            // custom format "/" is the current culture's date separator, so the
                            // separator can differ by culture.
                            string vDataEmissao = DateTime.Parse(dhEmi).ToString("yyyy/MM/dd HH:mm:ss");
                            string vTpAmb = doc.GetElementsByTagName("tpAmb")[0].InnerText;
                            string vMunicEnv = doc.GetElementsByTagName("xMunEnv")[0].InnerText;
                            string vUFEnv = doc.GetElementsByTagName("UFEnv")[0].InnerText;
                            string vMunicIni = doc.GetElementsByTagName("xMunIni")[0].InnerText;
                            string vUFIni = doc.GetElementsByTagName("UFIni")[0].InnerText;
                            string vMunicFim = doc.GetElementsByTagName("xMunFim")[0].InnerText;
                            string vUfFim = doc.GetElementsByTagName("UFFim")[0].InnerText;
                            XmlNodeList obsNodes = doc.GetElementsByTagName("xObs");
                            // When no xObs element exists, OBS gets a single space, not an empty
                            // string.
                            string vObs = obsNodes.Count > 0 ? obsNodes[0].InnerText : " ";

                            XmlNodeList emitNodes = doc.GetElementsByTagName("emit");
                            // The string indexer on XmlNode returns the first direct child element
                            // with that name, or null. If there is no emit element, or it has no
                            // CNPJ or xName child, the null makes the next line throw and the file
                            // is logged as an error.
                            XmlNode cnpjTransp = emitNodes[0]["CNPJ"];
                            string vCnpjTransp = cnpjTransp.InnerText;
                            XmlNode xNomeTransp = emitNodes[0]["xNome"];
                            string vNomeTransp = xNomeTransp.InnerText;

                            // The rem element is mandatory in this method. Without it, or without
                            // its CNPJ or xNome child, the file fails and is logged.
                            XmlNodeList rementNodes = doc.GetElementsByTagName("rem");
                            XmlNode cnpjRemet = rementNodes[0]["CNPJ"];
                            string vCnpjRemet = cnpjRemet.InnerText;
                            XmlNode xNomeRemet = rementNodes[0]["xNome"];
                            string vnomeRemet = xNomeRemet.InnerText;

                            // The dest element is mandatory here under the same rule as rem.
                            XmlNodeList destNodes = doc.GetElementsByTagName("dest");
                            XmlNode cnpjDest = destNodes[0]["CNPJ"];
                            string vCnpjDest = cnpjDest.InnerText;
                            XmlNode xNomeDest = destNodes[0]["xNome"];
                            string vNomeDest = xNomeDest.InnerText;

                            XmlNodeList expedNodes = doc.GetElementsByTagName("exped");
                            string vCnpjExped = "";
                            string vNomeExped = "";
                            // exped is optional, and both columns get empty strings without it. If
                            // exped exists but lacks either child, the null still throws.
                            if (expedNodes.Count > 0)
                            {
                                XmlNode cnpjExped = expedNodes[0]["CNPJ"];
                                vCnpjExped = cnpjExped.InnerText;
                                XmlNode xNomeExped = expedNodes[0]["xNome"];
                                vNomeExped = xNomeExped.InnerText;
                            }

                            XmlNodeList recebNodes = doc.GetElementsByTagName("receb");
                            string vCnpjReceb = "";
                            string vNomeReceb = "";
                            // receb follows the same rule as exped: empty strings when absent, an
                            // exception when present but incomplete.
                            if (recebNodes.Count > 0)
                            {
                                XmlNode cnpjReceb = recebNodes[0]["CNPJ"];
                                vCnpjReceb = cnpjReceb.InnerText;
                                XmlNode xNomeReceb = recebNodes[0]["xNome"];
                                vNomeReceb = xNomeReceb.InnerText;
                            }

                            // Monetary values are kept as the raw text from the XML and sent as
                            // strings. Any conversion to the column's type happens on the server.
                            string vVTprest = doc.GetElementsByTagName("vTPrest")[0].InnerText;
                            string vVrec = doc.GetElementsByTagName("vRec")[0].InnerText;
                            // Verifica se existe algum registro de ValorTotalTributos primeiro
                            XmlNodeList valorTotalTributosNodes = doc.GetElementsByTagName("vTotTrib");
                            // A missing vTotTrib is stored as the text "0".
                            string vVTTrib = valorTotalTributosNodes.Count > 0 ? valorTotalTributosNodes[0].InnerText : "0";

                            // vCarga, proPred, cUnid, tpMed and qCarga are all mandatory. When a
                            // tag repeats in the document, only its first occurrence is stored.
                            string vvCargaCte = doc.GetElementsByTagName("vCarga")[0].InnerText;
                            string vProdPred = doc.GetElementsByTagName("proPred")[0].InnerText;
                            string vCunid = doc.GetElementsByTagName("cUnid")[0].InnerText;
                            string vTpMed = doc.GetElementsByTagName("tpMed")[0].InnerText;
                            string vqCarga = doc.GetElementsByTagName("qCarga")[0].InnerText;

                            // RNTRC is mandatory in this method, so a file without it fails and is
                            // logged.
                            string vRNTRC = doc.GetElementsByTagName("RNTRC")[0].InnerText;

                            XmlNodeList toma3TagNodes = doc.GetElementsByTagName("toma3");
                            // InnerText joins the text of all descendants, so the column gets
                            // whatever text sits inside toma3, or an empty string when the element
                            // is absent.
                            string vToma3 = toma3TagNodes.Count > 0 ? toma3TagNodes[0].InnerText : "";

                            XmlNodeList toma4TagNodes = doc.GetElementsByTagName("toma4");
                            // toma4 holds child elements, as the second method shows by reading
                            // its CNPJ and xNome. InnerText therefore runs all their text together
                            // with no separators into one string.
                            string vToma4 = toma4TagNodes.Count > 0 ? toma4TagNodes[0].InnerText : "";

                            // Lê o arquivo XML completo
                            string xmlContent = File.ReadAllText(xmlFile);

                            // Every new row starts with this status text, and nothing in this file
                            // changes it afterwards.
                            string vStatusImp = "0 - Não Processado";

                            //Campos para criação do registro de LOG na tabela
                            string vRecCreatedBy = "importador";
                            // The three timestamps come from separate DateTime.Now calls, so they
                            // can differ when a second boundary falls between them.
                            string vRecCreatedOn = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
                            string vRecModifiedBy = "importador";
                            string vRecModifiedOn = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
                            string vDataCriacao = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");

                            // A new connection per file, disposed by the using block after the
                            // insert and after the file is moved or deleted.
                            using (SqlConnection conn2 = new SqlConnection(constring))
                            {
                                conn2.Open();

                                // The column list and the VALUES list must stay in matching order.
                                // The parameters below are bound by name, so the order of the
                                // AddWithValue calls does not matter.
                                String comandoSql =
                                                @"INSERT INTO [dbo].[LORDEVIO_CTE]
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
                                       ,[RECCREATEDBY]
                                       ,[RECCREATEDON]
                                       ,[RECMODIFIEDBY]
                                       ,[RECMODIFIEDON])
                                 VALUES
                                       (@CHAVEACESSO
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
                                       ,@RECCREATEDBY
                                       ,@RECCREATEDON
                                       ,@RECMODIFIEDBY
                                       ,@RECMODIFIEDON)";
                                SqlCommand cmd2 = new SqlCommand(comandoSql, conn2);
                                // AddWithValue infers the SQL type from the .NET value, so each
                                // field here is sent as a Unicode string. A null value would make
                                // execution fail, and the optional fields above default to "" or a
                                // space so none is null.
                                cmd2.Parameters.AddWithValue("@CHAVEACESSO", vChaveAcesso);
                                cmd2.Parameters.AddWithValue("@PROTOCOLO", vProtocolo);
                                cmd2.Parameters.AddWithValue("@NCT", vnCT);
                                cmd2.Parameters.AddWithValue("@CFOP", vCFOP);
                                cmd2.Parameters.AddWithValue("@NATOP", vNatOp);
                                cmd2.Parameters.AddWithValue("@MODELO", vMod);
                                cmd2.Parameters.AddWithValue("@SERIE", vserie);
                                cmd2.Parameters.AddWithValue("@DATAEMISSAO", vDataEmissao);
                                cmd2.Parameters.AddWithValue("@DATACRIACAO", vDataCriacao);
                                cmd2.Parameters.AddWithValue("@TIPO_AMBIENTE", vTpAmb);
                                cmd2.Parameters.AddWithValue("@MUNIC_ENV", vMunicEnv);
                                cmd2.Parameters.AddWithValue("@UF_ENV", vUFEnv);
                                cmd2.Parameters.AddWithValue("@MUNIC_INI", vMunicIni);
                                cmd2.Parameters.AddWithValue("@UF_INI", vUFIni);
                                cmd2.Parameters.AddWithValue("@MUNIC_FIM", vMunicFim);
                                cmd2.Parameters.AddWithValue("@UF_FIM", vUfFim);
                                cmd2.Parameters.AddWithValue("@OBS", vObs);
                                cmd2.Parameters.AddWithValue("@CNPJ_TRANSP", vCnpjTransp);
                                cmd2.Parameters.AddWithValue("@NOME_TRANSP", vNomeTransp);
                                cmd2.Parameters.AddWithValue("@CNPJ_REMET", vCnpjRemet);
                                cmd2.Parameters.AddWithValue("@NOME_REMET", vnomeRemet);
                                cmd2.Parameters.AddWithValue("@CNPJ_DEST", vCnpjDest);
                                cmd2.Parameters.AddWithValue("@NOME_DEST", vNomeDest);
                                cmd2.Parameters.AddWithValue("@CNPJ_EXPED", vCnpjExped);
                                cmd2.Parameters.AddWithValue("@NOME_EXPED", vNomeExped);
                                cmd2.Parameters.AddWithValue("@CNPJ_RECEB", vCnpjReceb);
                                cmd2.Parameters.AddWithValue("@NOME_RECEB", vNomeReceb);
                                cmd2.Parameters.AddWithValue("@VTPREST", vVTprest);
                                cmd2.Parameters.AddWithValue("@VLRECEB", vVrec);
                                cmd2.Parameters.AddWithValue("@VTTRIB", vVTTrib);
                                cmd2.Parameters.AddWithValue("@VTCARGA", vvCargaCte);
                                cmd2.Parameters.AddWithValue("@PRODUTO", vProdPred);
                                cmd2.Parameters.AddWithValue("@UNIDADE", vCunid);
                                cmd2.Parameters.AddWithValue("@TPMED", vTpMed);
                                cmd2.Parameters.AddWithValue("@QTD_CARGA", vqCarga);
                                cmd2.Parameters.AddWithValue("@RNTRC", vRNTRC);
                                cmd2.Parameters.AddWithValue("@TOMA3", vToma3);
                                cmd2.Parameters.AddWithValue("@TOMA4", vToma4);
                                cmd2.Parameters.AddWithValue("@STATUS_IMPORTACAO", vStatusImp);
                                // The whole file text is stored with the extracted fields, so any
                                // tag not mapped to a column can still be read from XML_TEXTO.
                                cmd2.Parameters.AddWithValue("@XML_TEXTO", xmlContent);
                                cmd2.Parameters.AddWithValue("@RECCREATEDBY", vRecCreatedBy);
                                cmd2.Parameters.AddWithValue("@RECCREATEDON", vRecCreatedOn);
                                cmd2.Parameters.AddWithValue("@RECMODIFIEDBY", vRecModifiedBy);
                                cmd2.Parameters.AddWithValue("@RECMODIFIEDON", vRecModifiedOn);
                                // The insert runs outside any explicit transaction, so the row is
                                // committed before the file is moved or deleted. If the move or
                                // delete then throws, the row stays, the file remains in the
                                // source folder, and the next call inserts it again.
                                cmd2.ExecuteNonQuery();

                                if (destino == 1)
                                {
                                    // Only the file name is kept and joined to the destination
                                    // folder, so the source subfolder structure is not involved.
                                    string destinoArquivei = Path.Combine(diretorioDestino, Path.GetFileName(xmlFile));
                                    // The three-argument overload of File.Move overwrites a file
                                    // with the same name already in the destination folder.
                                    File.Move(xmlFile, destinoArquivei, true);
                                }
                                else if (destino == 0)
                                {
                                    // Joining the source folder with the bare file name gives the
                                    // same path that was loaded, because GetFiles returns paths
                                    // under diretorioOrigem.
                                    string arquivoExclusao = Path.Combine(diretorioOrigem, Path.GetFileName(xmlFile));
                                    File.Delete(arquivoExclusao);
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    //Gerar log de erro
                    string comandoSql_log =
                                             @"INSERT INTO LORDEVIO_LOG (ID,DATAHORA,MENSAGEM,RECCREATEDBY,RECCREATEDON,RECMODIFIEDBY,RECMODIFIEDON) 
                                                SELECT ((SELECT 1+ ISNULL((SELECT MAX(ID) FROM LORDEVIO_LOG),0)))
                                                      ,@DATAHORA
                                                      ,@MENSAGEM
                                                      ,@RECCREATEDBY
                                                      ,@RECCREATEDON
                                                      ,@RECMODIFIEDBY
                                                      ,@RECMODIFIEDON";
                    // The log row's ID is computed in SQL as the current MAX(ID) plus 1. When the
                    // table is empty, ISNULL turns the NULL into 0 and the first row gets 1; with
                    // a highest ID of 41, the new row gets 42. The command runs on the outer
                    // connection, not on conn2.
                    SqlCommand cmd_log = new SqlCommand(comandoSql_log, conn);
                    cmd_log.Parameters.AddWithValue("@ID", xmlFile);
                    cmd_log.Parameters.AddWithValue("@DATAHORA", DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"));
                    // The message carries only the exception text after a fixed prefix. A parse
                    // failure and a database failure are recorded in the same form.
                    cmd_log.Parameters.AddWithValue("@MENSAGEM", "Erro ao incluir registro CTe em LORDEVIO_CTE " + ex.Message);
                    cmd_log.Parameters.AddWithValue("@RECCREATEDBY", "importador");
                    cmd_log.Parameters.AddWithValue("@RECCREATEDON", DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"));
                    cmd_log.Parameters.AddWithValue("@RECMODIFIEDBY", "importador");
                    cmd_log.Parameters.AddWithValue("@RECMODIFIEDON", DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"));
                    // This insert has no try of its own. If it throws, the exception leaves the
                    // method and the remaining files in the array are not processed.
                    cmd_log.ExecuteNonQuery();
                }
            }//Fim do For

            // Closing here ends the outer connection that served the configuration read and every
            // log insert.
            conn.Close();
        }

        /// <summary>
        /// Imports cteProc files the same way as Importa_LordeVio_CTe, with three differences. rem,
        /// dest and RNTRC are optional. The toma4 CNPJ and xNome go into the CNPJ_DEST and
        /// NOME_DEST columns. TOMA4 receives the integer 4.
        /// </summary>
        public static void Importa_LordeVio_CTe_Toma4(string constring)
        {
            // Same configuration query as the first method; the reads below still depend on its
            // column order.
            string consulta = @"SELECT 
                                  (SELECT VALOR FROM LORDEVIO_CONFIG WHERE CHAVE = 'DIRETORIO_XML_ARQUIVEI') AS DIRETORIO
                                 ,(SELECT VALOR FROM LORDEVIO_CONFIG WHERE CHAVE = 'DIRETORIO_XML_DESTINO' ) AS DIRETORIO_DESTINO
                                 ,CONVERT(INT,(SELECT VALOR FROM LORDEVIO_CONFIG WHERE CHAVE = 'DESTINO_XML_ARQUIVEI'  )) AS DESTINO_XML";


            // Kept open for the whole loop and used by the catch block to write log rows, as in
            // the first method.
            SqlConnection conn = new SqlConnection(constring);
            conn.Open();

            SqlCommand cmd = new SqlCommand(consulta, conn);
            SqlDataReader reader = cmd.ExecuteReader();
            // As before, a missing or NULL configuration value throws here, outside the per-file
            // try, and ends the method before any file is read.
            reader.Read();
            string diretorioOrigem = reader.GetString(0);
            string diretorioDestino = reader.GetString(1);
            // 1 moves processed files to diretorioDestino and 0 deletes them. Any other value
            // leaves them in place, so they are inserted again on the next call.
            int destino = reader.GetInt32(2);

            // A snapshot of the top-level *.xml files in the source folder at this moment.
            string[] arquivos = System.IO.Directory.GetFiles(diretorioOrigem, "*.xml");

            foreach (var xmlFile in arquivos)
            {
                XmlDocument doc = new XmlDocument();
                try
                {
                    // A malformed file throws here and is logged, and it stays in the source
                    // folder.
                    doc.Load(xmlFile);
                    {
                        XmlElement root = doc.DocumentElement;

                        // Files with other root names are skipped silently and remain for later
                        // calls.
                        if (root.Name == "cteProc")
                        {
                            // Each field read with [0].InnerText is mandatory: a missing tag gives
                            // a null node and the file goes to the catch.
                            string vChaveAcesso = doc.GetElementsByTagName("chCTe")[0].InnerText;
                            string vProtocolo = doc.GetElementsByTagName("nProt")[0].InnerText;
                            string vnCT = doc.GetElementsByTagName("nCT")[0].InnerText;

                            string vCFOP = doc.GetElementsByTagName("CFOP")[0].InnerText;
                            string vNatOp = doc.GetElementsByTagName("natOp")[0].InnerText;
                            string vMod = doc.GetElementsByTagName("mod")[0].InnerText;
                            string vserie = doc.GetElementsByTagName("serie")[0].InnerText;
                            string dhEmi = doc.GetElementsByTagName("dhEmi")[0].InnerText;
                            // The emission time is converted to local time and formatted with the
                            // culture's date separator, as in the first method.
                            string vDataEmissao = DateTime.Parse(dhEmi).ToString("yyyy/MM/dd HH:mm:ss");
                            string vTpAmb = doc.GetElementsByTagName("tpAmb")[0].InnerText;
                            string vMunicEnv = doc.GetElementsByTagName("xMunEnv")[0].InnerText;
                            string vUFEnv = doc.GetElementsByTagName("UFEnv")[0].InnerText;
                            string vMunicIni = doc.GetElementsByTagName("xMunIni")[0].InnerText;
                            string vUFIni = doc.GetElementsByTagName("UFIni")[0].InnerText;
                            string vMunicFim = doc.GetElementsByTagName("xMunFim")[0].InnerText;
                            string vUfFim = doc.GetElementsByTagName("UFFim")[0].InnerText;
                            XmlNodeList obsNodes = doc.GetElementsByTagName("xObs");
                            // A missing xObs becomes a single space.
                            string vObs = obsNodes.Count > 0 ? obsNodes[0].InnerText : " ";

                            XmlNodeList emitNodes = doc.GetElementsByTagName("emit");
                            // emit and its CNPJ and xNome children stay mandatory in this method.
                            XmlNode cnpjTransp = emitNodes[0]["CNPJ"];
                            string vCnpjTransp = cnpjTransp.InnerText;
                            XmlNode xNomeTransp = emitNodes[0]["xNome"];
                            string vNomeTransp = xNomeTransp.InnerText;

                            // Unlike the first method, dest is optional here, and both strings
                            // stay empty when it is absent.
                            XmlNodeList destNodes = doc.GetElementsByTagName("dest");
                            string vCnpjDest = "";
                            string vNomeDest = "";
                            if (destNodes.Count > 0)
                            {
                                XmlNode cnpjDest = destNodes[0]["CNPJ"];
                                vCnpjDest = cnpjDest.InnerText;
                                XmlNode xNomeDest = destNodes[0]["xNome"];
                                vNomeDest = xNomeDest.InnerText;
                            }

                            // rem is optional in this method. When present it must still have both
                            // CNPJ and xNome children, or the null throws.
                            XmlNodeList remetentelNodes = doc.GetElementsByTagName("rem");
                            string vCnpjRemet = "";
                            string vNomeRemet = "";
                            if (remetentelNodes.Count > 0)
                            {
                                XmlNode cnpjRemet = remetentelNodes[0]["CNPJ"];
                                vCnpjRemet = cnpjRemet.InnerText;
                                XmlNode xNomeRemet = remetentelNodes[0]["xNome"];
                                vNomeRemet = xNomeRemet.InnerText;
                            }


                            // exped keeps the same optional rule as in the first method.
                            XmlNodeList expedNodes = doc.GetElementsByTagName("exped");
                            string vCnpjExped = "";
                            string vNomeExped = "";
                            if (expedNodes.Count > 0)
                            {
                                XmlNode cnpjExped = expedNodes[0]["CNPJ"];
                                vCnpjExped = cnpjExped.InnerText;
                                XmlNode xNomeExped = expedNodes[0]["xNome"];
                                vNomeExped = xNomeExped.InnerText;
                            }

                            // receb keeps the same optional rule as in the first method.
                            XmlNodeList recebNodes = doc.GetElementsByTagName("receb");
                            string vCnpjReceb = "";
                            string vNomeReceb = "";
                            if (recebNodes.Count > 0)
                            {
                                XmlNode cnpjReceb = recebNodes[0]["CNPJ"];
                                vCnpjReceb = cnpjReceb.InnerText;
                                XmlNode xNomeReceb = recebNodes[0]["xNome"];
                                vNomeReceb = xNomeReceb.InnerText;
                            }

                            // vTPrest and vRec remain mandatory and are passed as the raw text
                            // from the XML.
                            string vVTprest = doc.GetElementsByTagName("vTPrest")[0].InnerText;
                            string vVrec = doc.GetElementsByTagName("vRec")[0].InnerText;
                            // Verifica se existe algum registro de ValorTotalTributos primeiro
                            XmlNodeList valorTotalTributosNodes = doc.GetElementsByTagName("vTotTrib");
                            string vVTTrib = valorTotalTributosNodes.Count > 0 ? valorTotalTributosNodes[0].InnerText : "0";

                            // These cargo fields are mandatory, and only the first occurrence of
                            // each tag is stored.
                            string vvCargaCte = doc.GetElementsByTagName("vCarga")[0].InnerText;
                            string vProdPred = doc.GetElementsByTagName("proPred")[0].InnerText;
                            string vCunid = doc.GetElementsByTagName("cUnid")[0].InnerText;
                            string vTpMed = doc.GetElementsByTagName("tpMed")[0].InnerText;
                            string vqCarga = doc.GetElementsByTagName("qCarga")[0].InnerText;

                            // Verifica se existe algum registro de NrRntrc primeiro
                            XmlNodeList rntrcTagNodes = doc.GetElementsByTagName("RNTRC");
                            // An absent RNTRC becomes an empty string instead of an error, which
                            // the first method does not allow.
                            string vRNTRC = rntrcTagNodes.Count > 0 ? rntrcTagNodes[0].InnerText : "";

                            XmlNodeList toma3TagNodes = doc.GetElementsByTagName("toma3");
                            // toma3 is still stored as its combined inner text, or "" when absent.
                            string vToma3 = toma3TagNodes.Count > 0 ? toma3TagNodes[0].InnerText : "";

                            XmlNodeList toma4TagNodes = doc.GetElementsByTagName("toma4");
                            string vCnpjToma4 = "";
                            string vNomeToma4 = "";
                            // vToma4 is the integer 4 whatever the XML holds. The TOMA4 column
                            // therefore gets 4 even when no toma4 element exists, and AddWithValue
                            // sends it as an int, not a string.
                            int vToma4 = 4;
                            // When toma4 exists, its CNPJ and xNome children are both required,
                            // because a missing child gives null and the InnerText read throws.
                            if (toma4TagNodes.Count > 0)
                            {
                                XmlNode nodeCnpjToma4 = toma4TagNodes[0]["CNPJ"];
                                vCnpjToma4 = nodeCnpjToma4.InnerText;
                                XmlNode nodeNomeToma4 = toma4TagNodes[0]["xNome"];
                                vNomeToma4 = nodeNomeToma4.InnerText;
                            }

                            // Lê o arquivo XML completo
                            string xmlContent = File.ReadAllText(xmlFile);

                            // New rows get the same initial status text as in the first method.
                            string vStatusImp = "0 - Não Processado";

                            //Campos para criação do registro de LOG na tabela
                            string vRecCreatedBy = "importador";
                            // Audit timestamps come from separate DateTime.Now calls and can
                            // differ across a second boundary.
                            string vRecCreatedOn = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
                            string vRecModifiedBy = "importador";
                            string vRecModifiedOn = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
                            string vDataCriacao = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");

                            // A per-file connection, disposed after the insert and the file move
                            // or delete.
                            using (SqlConnection conn2 = new SqlConnection(constring))
                            {
                                conn2.Open();

                                // The column list is the same as in the first method. The values
                                // differ only in what is bound to the dest columns and to TOMA4.
                                String comandoSql =
                                                @"INSERT INTO [dbo].[LORDEVIO_CTE]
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
                                       ,[RECCREATEDBY]
                                       ,[RECCREATEDON]
                                       ,[RECMODIFIEDBY]
                                       ,[RECMODIFIEDON]
                                       )
                                 VALUES
                                       (@CHAVEACESSO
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
                                       ,@RECCREATEDBY
                                       ,@RECCREATEDON
                                       ,@RECMODIFIEDBY
                                       ,@RECMODIFIEDON
                                       )";
                                // Parameters are bound by name, so their order here need not
                                // follow the column list.
                                SqlCommand cmd2 = new SqlCommand(comandoSql, conn2);
                                cmd2.Parameters.AddWithValue("@CHAVEACESSO", vChaveAcesso);
                                cmd2.Parameters.AddWithValue("@PROTOCOLO", vProtocolo);
                                cmd2.Parameters.AddWithValue("@NCT", vnCT);
                                cmd2.Parameters.AddWithValue("@CFOP", vCFOP);
                                cmd2.Parameters.AddWithValue("@NATOP", vNatOp);
                                cmd2.Parameters.AddWithValue("@MODELO", vMod);
                                cmd2.Parameters.AddWithValue("@SERIE", vserie);
                                cmd2.Parameters.AddWithValue("@DATAEMISSAO", vDataEmissao);
                                cmd2.Parameters.AddWithValue("@DATACRIACAO", vDataCriacao);
                                cmd2.Parameters.AddWithValue("@TIPO_AMBIENTE", vTpAmb);
                                cmd2.Parameters.AddWithValue("@MUNIC_ENV", vMunicEnv);
                                cmd2.Parameters.AddWithValue("@UF_ENV", vUFEnv);
                                cmd2.Parameters.AddWithValue("@MUNIC_INI", vMunicIni);
                                cmd2.Parameters.AddWithValue("@UF_INI", vUFIni);
                                cmd2.Parameters.AddWithValue("@MUNIC_FIM", vMunicFim);
                                cmd2.Parameters.AddWithValue("@UF_FIM", vUfFim);
                                cmd2.Parameters.AddWithValue("@OBS", vObs);
                                cmd2.Parameters.AddWithValue("@CNPJ_TRANSP", vCnpjTransp);
                                cmd2.Parameters.AddWithValue("@NOME_TRANSP", vNomeTransp);
                                cmd2.Parameters.AddWithValue("@CNPJ_REMET", vCnpjRemet);
                                cmd2.Parameters.AddWithValue("@NOME_REMET", vNomeRemet);
                                // CNPJ_DEST and NOME_DEST receive the toma4 values, not the dest
                                // element's. With no toma4 element, these columns are empty
                                // strings.
                                cmd2.Parameters.AddWithValue("@CNPJ_DEST", vCnpjToma4);
                                cmd2.Parameters.AddWithValue("@NOME_DEST", vNomeToma4);
                                cmd2.Parameters.AddWithValue("@CNPJ_EXPED", vCnpjExped);
                                cmd2.Parameters.AddWithValue("@NOME_EXPED", vNomeExped);
                                cmd2.Parameters.AddWithValue("@CNPJ_RECEB", vCnpjReceb);
                                cmd2.Parameters.AddWithValue("@NOME_RECEB", vNomeReceb);
                                cmd2.Parameters.AddWithValue("@VTPREST", vVTprest);
                                cmd2.Parameters.AddWithValue("@VLRECEB", vVrec);
                                cmd2.Parameters.AddWithValue("@VTTRIB", vVTTrib);
                                cmd2.Parameters.AddWithValue("@VTCARGA", vvCargaCte);
                                cmd2.Parameters.AddWithValue("@PRODUTO", vProdPred);
                                cmd2.Parameters.AddWithValue("@UNIDADE", vCunid);
                                cmd2.Parameters.AddWithValue("@TPMED", vTpMed);
                                cmd2.Parameters.AddWithValue("@QTD_CARGA", vqCarga);
                                cmd2.Parameters.AddWithValue("@RNTRC", vRNTRC);
                                cmd2.Parameters.AddWithValue("@TOMA3", vToma3);
                                // TOMA4 is bound to the integer 4 here, while the first method
                                // binds the toma4 text.
                                cmd2.Parameters.AddWithValue("@TOMA4", vToma4);
                                cmd2.Parameters.AddWithValue("@STATUS_IMPORTACAO", vStatusImp);
                                cmd2.Parameters.AddWithValue("@XML_TEXTO", xmlContent);
                                cmd2.Parameters.AddWithValue("@RECCREATEDBY", vRecCreatedBy);
                                cmd2.Parameters.AddWithValue("@RECCREATEDON", vRecCreatedOn);
                                cmd2.Parameters.AddWithValue("@RECMODIFIEDBY", vRecModifiedBy);
                                cmd2.Parameters.AddWithValue("@RECMODIFIEDON", vRecModifiedOn);
                                // The row is committed before the file is moved or deleted. A
                                // failure in that later step leaves the row and the file both in
                                // place.
                                cmd2.ExecuteNonQuery();

                                // The same move, delete or leave choice as the first method,
                                // driven by the configured destino value.
                                if (destino == 1)
                                {
                                    string destinoArquivei = Path.Combine(diretorioDestino, Path.GetFileName(xmlFile));
                                    // Overwrites any file with the same name already in the
                                    // destination folder.
                                    File.Move(xmlFile, destinoArquivei, true);
                                }
                                else if (destino == 0)
                                {
                                    // This path is the same file that was loaded, rebuilt from the
                                    // source folder and its file name.
                                    string arquivoExclusao = Path.Combine(diretorioOrigem, Path.GetFileName(xmlFile));
                                    File.Delete(arquivoExclusao);
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    //Gerar log de erro
                    string comandoSql_log =
                                             @"INSERT INTO LORDEVIO_LOG (ID,DATAHORA,MENSAGEM,RECCREATEDBY,RECCREATEDON,RECMODIFIEDBY,RECMODIFIEDON) 
                                                SELECT ((SELECT 1+ ISNULL((SELECT MAX(ID) FROM LORDEVIO_LOG),0)))
                                                      ,@DATAHORA
                                                      ,@MENSAGEM
                                                      ,@RECCREATEDBY
                                                      ,@RECCREATEDON
                                                      ,@RECMODIFIEDBY
                                                      ,@RECMODIFIEDON";
                    // The ID is computed as MAX(ID) plus 1, or 1 on an empty table. The insert
                    // goes through the outer connection.
                    SqlCommand cmd_log = new SqlCommand(comandoSql_log, conn);
                    cmd_log.Parameters.AddWithValue("@ID", xmlFile);
                    cmd_log.Parameters.AddWithValue("@DATAHORA", DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"));
                    // The message has the same prefix as in the first method, so log rows alone do
                    // not show which method wrote them.
                    cmd_log.Parameters.AddWithValue("@MENSAGEM", "Erro ao incluir registro CTe em LORDEVIO_CTE " + ex.Message);
                    cmd_log.Parameters.AddWithValue("@RECCREATEDBY", "importador");
                    cmd_log.Parameters.AddWithValue("@RECCREATEDON", DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"));
                    cmd_log.Parameters.AddWithValue("@RECMODIFIEDBY", "importador");
                    cmd_log.Parameters.AddWithValue("@RECMODIFIEDON", DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"));
                    // An exception here is not caught and stops the loop for the remaining files.
                    cmd_log.ExecuteNonQuery();
                }
            }//Fim do For

            // Closes the outer connection after the last file has been handled.
            conn.Close();
        }
    }
}
