/*
 * Moves pending CTe documents from the XML staging table into the flattened LORDEVIO_CTE table.
 * One connection is opened and shared by the reader over pending rows, the per-row inserts and the
 * final status update. For each row it loads the text into an XmlDocument and reads fields with
 * namespaced XPath or with tag lookups that take the first match. It then runs a conditional
 * insert that adds nothing when the emission date is before the configured start date or the
 * access key already exists. A failure while handling a row is written to LORDEVIO_LOG on its own
 * connection, and the loop goes on to the next row. After the loop, every staging row whose ID is
 * present in LORDEVIO_CTE is marked as processed.
 */
using Oracle.ManagedDataAccess.Client;
using System;
using System.Text;
using System.Data;
using System.Net.Http;
using System.Xml;

namespace Importacao_XML.Oracle
{
    /// <summary>
    /// Has no state of its own; it only holds the static import routine below.
    /// </summary>
    class Oracle_Qive_CTe
    {
        /// <summary>
        /// Expects a full ODP.NET connection string, which is used for the main connection and
        /// again for each error-log connection.
        /// </summary>
        public static void Oracle_Importa_LordeVio_CTe(string constring)
        {

            // The scalar subquery repeats the configured start date on every pending row, and NVL
            // supplies a fallback when LORDEVIO_CONFIG has no DATAINICIO entry.
            string query = @"SELECT xml_texto,
                                           id,
                                           NVL((SELECT VALOR FROM LORDEVIO_CONFIG WHERE CHAVE = 'DATAINICIO'), '01/01/1900') AS DATAINICIO
                                    FROM   lordevio_xml
                                    WHERE  status = 0
                                      AND  tipo = 'CTe'";
            // This one connection stays open through the whole loop, so the inserts run on it
            // while the reader is still open on it.
            OracleConnection DbConn = new OracleConnection(constring);


            DbConn.Open();

            OracleCommand cmd2 = new OracleCommand(query, DbConn);
            // Rows are read forward only; the reader is not restarted, so rows inserted during the
            // loop do not affect which rows are visited.
            OracleDataReader rdr = cmd2.ExecuteReader();

           
            // Each pending row is handled on its own, and the try below keeps one bad document
            // from stopping the rest.
            while (rdr.Read())
            {   
                // These three reads sit outside the try. A NULL column or an unparsable configured
                // date therefore propagates out of the method instead of being logged.
                var xmlText = rdr.GetString(0);
                var id = rdr.GetInt64(1).ToString();
                // Reformatted to the fixed-width "yyyy/MM/dd HH:mm:ss" pattern so that, bound as
                // text, it compares correctly with DATAEMISSAO in the insert's WHERE clause. In
                // this pattern, text order matches time order.
                var DataIniImp = DateTime.Parse(rdr.GetString(2)).ToString("yyyy/MM/dd HH:mm:ss");


                // A fresh document per row, so no nodes carry over from the previous XML.
                XmlDocument xmlDoc = new XmlDocument();

                XmlNamespaceManager ns = new XmlNamespaceManager(xmlDoc.NameTable);
                // CTe elements live in this default namespace. Without a prefix bound to it, every
                // XPath below would match nothing and return the empty defaults.
                ns.AddNamespace("cte", "http://www.portalfiscal.inf.br/cte");

                try
                {
                    // Malformed XML throws here and is handled by the catch, which logs the row.
                    xmlDoc.LoadXml(xmlText);
                    XmlElement root = xmlDoc.DocumentElement;
                    // Only processed documents with a cteProc root are inserted. Any other root is
                    // skipped without a log entry, and because the final update depends on
                    // LORDEVIO_CTE, such rows keep status 0 and are read again on every run.
                    if (root.Name == "cteProc")
                    {

                        int grupoTomador = 3;

                        // Each missing node becomes an empty string through the null-conditional
                        // and coalesce operators, so absent optional fields never throw here.
                        string chCTe = xmlDoc.SelectSingleNode("//cte:cteProc/cte:protCTe/cte:infProt/cte:chCTe", ns)?.InnerText ?? "";
                        string toma3 = xmlDoc.SelectSingleNode("//cte:cteProc/cte:CTe/cte:infCte/cte:ide/cte:toma3/cte:toma", ns)?.InnerText ?? "";
                        string toma4 = xmlDoc.SelectSingleNode("//cte:cteProc/cte:CTe/cte:infCte/cte:ide/cte:toma4/cte:toma", ns)?.InnerText ?? "";
                        string nProt = xmlDoc.SelectSingleNode("//cte:cteProc/cte:protCTe/cte:infProt/cte:nProt", ns)?.InnerText ?? "";
                        string nCT = xmlDoc.SelectSingleNode("//cte:cteProc/cte:CTe/cte:infCte/cte:ide/cte:nCT", ns)?.InnerText ?? "";
                        string CFOP = xmlDoc.SelectSingleNode("//cte:cteProc/cte:CTe/cte:infCte/cte:ide/cte:CFOP", ns)?.InnerText ?? "";
                        string natOp = xmlDoc.SelectSingleNode("//cte:cteProc/cte:CTe/cte:infCte/cte:ide/cte:natOp", ns)?.InnerText ?? "";
                        string mod = xmlDoc.SelectSingleNode("//cte:cteProc/cte:CTe/cte:infCte/cte:ide/cte:mod", ns)?.InnerText ?? "";
                        string serie = xmlDoc.SelectSingleNode("//cte:cteProc/cte:CTe/cte:infCte/cte:ide/cte:serie", ns)?.InnerText ?? "";

                        // The emission timestamp is taken from dhEmi when present, otherwise from
                        // dhEmif.
                        var dhEmi = xmlDoc.SelectSingleNode("//cte:cteProc/cte:CTe/cte:infCte/cte:ide/cte:dhEmi", ns)?.InnerText ?? "";
                        var dhEmif = xmlDoc.SelectSingleNode("//cte:cteProc/cte:CTe/cte:infCte/cte:ide/cte:dhEmif", ns)?.InnerText ?? "";
                        if (dhEmi != "")
                        {
                            dhEmif = dhEmi;
                        }

                        // If both are absent, DateTime.Parse gets an empty string, throws
                        // FormatException, and the row is logged instead of inserted. A value with
                        // a UTC offset is converted to the machine's local time before formatting.
                        dhEmif = DateTime.Parse(dhEmif).ToString("yyyy/MM/dd HH:mm:ss");

                        string tpAmb = xmlDoc.SelectSingleNode("//cte:cteProc/cte:CTe/cte:infCte/cte:ide/cte:tpAmb", ns)?.InnerText ?? "";
                        string xMunEnv = xmlDoc.SelectSingleNode("//cte:cteProc/cte:CTe/cte:infCte/cte:ide/cte:xMunEnv", ns)?.InnerText ?? "";
                        string UFEnv = xmlDoc.SelectSingleNode("//cte:cteProc/cte:CTe/cte:infCte/cte:ide/cte:UFEnv", ns)?.InnerText ?? "";
                        string xMunIni = xmlDoc.SelectSingleNode("//cte:cteProc/cte:CTe/cte:infCte/cte:ide/cte:xMunIni", ns)?.InnerText ?? "";
                        string UFIni = xmlDoc.SelectSingleNode("//cte:cteProc/cte:CTe/cte:infCte/cte:ide/cte:UFIni", ns)?.InnerText ?? "";
                        string xMunFim = xmlDoc.SelectSingleNode("//cte:cteProc/cte:CTe/cte:infCte/cte:ide/cte:xMunFim", ns)?.InnerText ?? "";
                        string UFFim = xmlDoc.SelectSingleNode("//cte:cteProc/cte:CTe/cte:infCte/cte:ide/cte:UFFim", ns)?.InnerText ?? "";
                        string xObs = xmlDoc.SelectSingleNode("//cte:cteProc/cte:CTe/cte:infCte/cte:compl/cte:xObs", ns)?.InnerText ?? "";
                        string cnpjTransp = xmlDoc.SelectSingleNode("//cte:cteProc/cte:CTe/cte:infCte/cte:emit/cte:CNPJ", ns)?.InnerText ?? "";
                        string nomeTransp = xmlDoc.SelectSingleNode("//cte:cteProc/cte:CTe/cte:infCte/cte:emit/cte:xNome", ns)?.InnerText ?? "";


                        // Obter o elemento 'dest'

                        XmlNodeList destNodes = xmlDoc.GetElementsByTagName("dest");
                        // GetElementsByTagName matches by name across the whole document and
                        // ignores the namespace manager; only the first dest element is used. If a
                        // dest element has neither CNPJ nor CPF, or lacks xNome, a
                        // NullReferenceException sends the row to the error log.
                        string cnpjDest = "";
                        string nomeDest = "";

                        if (destNodes.Count > 0)
                        {
                            XmlNode cnpjNode = destNodes[0]["CNPJ"];

                            if (cnpjNode != null)
                            {
                                cnpjDest = cnpjNode.InnerText;
                            }

                            else
                            {
                                XmlNode cpfNode = destNodes[0]["CPF"];
                                cnpjDest = cpfNode.InnerText;
                            }

                            XmlNode nomeNode = destNodes[0]["xNome"];
                            nomeDest = nomeNode.InnerText;
                        }



                        // Obter o elemento 'rem'
                        XmlNodeList remNodes = xmlDoc.GetElementsByTagName("rem");
                        // Same lookup as for dest: CNPJ is preferred and CPF is the fallback. A
                        // rem without either, or without xNome, makes the row fail and be logged.
                        string cnpjRemet = "";
                        string nomeRemet = "";

                        if (remNodes.Count > 0)
                        {
                            XmlNode cnpjNode = remNodes[0]["CNPJ"];

                            if (cnpjNode != null)
                            {
                                cnpjRemet = cnpjNode.InnerText;
                            }

                            else
                            {
                                XmlNode cpfNode = remNodes[0]["CPF"];
                                cnpjRemet = cpfNode.InnerText;
                            }
                            XmlNode nomeNode = remNodes[0]["xNome"];
                            nomeRemet = nomeNode.InnerText;
                        }


                        // Obter o elemento 'exped'
                        XmlNodeList expedNodes = xmlDoc.GetElementsByTagName("exped");
                        // Same rule for exped: the first match is used, CNPJ before CPF, and xNome
                        // is required when the element exists.
                        string cnpjExped = "";
                        string nomeExped = "";

                        if (expedNodes.Count > 0)
                        {
                            XmlNode cnpjNode = expedNodes[0]["CNPJ"];

                            if (cnpjNode != null)
                            {
                                cnpjExped = cnpjNode.InnerText;
                            }
                            else
                            {
                                XmlNode cpfNode = expedNodes[0]["CPF"];
                                cnpjExped = cpfNode.InnerText;
                            }

                            XmlNode nomeNode = expedNodes[0]["xNome"];
                            nomeExped = nomeNode.InnerText;
                        }


                        // Obter o elemento 'receb'
                        XmlNodeList recebNodes = xmlDoc.GetElementsByTagName("receb");
                        // Here both child lookups happen before the check, but the outcome matches
                        // the blocks above: CNPJ wins, CPF is used otherwise, and a missing xNome
                        // throws.
                        string cnpjReceb = "";
                        string nomeReceb = "";

                        if (recebNodes.Count > 0)
                        {
                            XmlNode cnpjNode = recebNodes[0]["CNPJ"];
                            XmlNode cpfNode = recebNodes[0]["CPF"];

                            if (cnpjNode != null)
                            {
                                cnpjReceb = cnpjNode.InnerText;
                            }
                            else
                            {
                                cnpjReceb = cpfNode.InnerText;
                            }

                            XmlNode nomeNode = recebNodes[0]["xNome"];
                            nomeReceb = nomeNode.InnerText;
                        }

                        //VTPREST
                        var vTPrest = xmlDoc.SelectSingleNode("//cte:cteProc/cte:CTe/cte:infCte/cte:vPrest/cte:vTPrest", ns)?.InnerText ?? "";

                        //VLRECEB
                        var vRec = xmlDoc.SelectSingleNode("//cte:cteProc/cte:CTe/cte:infCte/cte:vPrest/cte:vRec", ns)?.InnerText ?? "";

                        //VTTRIB
                        XmlNodeList vTotTribNodes = xmlDoc.GetElementsByTagName("vTotTrib");
                        // Quantity and value fields that are absent default to the text "0" rather
                        // than an empty string, unlike the descriptive fields above.
                        var vTTrib = vTotTribNodes.Count > 0 ? vTotTribNodes[0].InnerText : "0";


                        //VTCARGA
                        var vTCarga = xmlDoc.SelectSingleNode("//cte:cteProc/cte:CTe/cte:infCte/cte:infCTeNorm/cte:infCarga/cte:vCarga", ns)?.InnerText ?? "0";

                        //PRODUTO
                        var proPred = xmlDoc.SelectSingleNode("//cte:cteProc/cte:CTe/cte:infCte/cte:infCTeNorm/cte:infCarga/cte:proPred", ns)?.InnerText ?? "0";

                        //UNIDADE
                        XmlNodeList cUnidNodes = xmlDoc.GetElementsByTagName("cUnid");
                        // cUnid, tpMed and qCarga each come from the first matching element
                        // anywhere in the document. If several cargo quantities exist, only the
                        // first is stored.
                        var cUnid = cUnidNodes.Count > 0 ? cUnidNodes[0].InnerText : "0";

                        //TPMED
                        XmlNodeList tpMedNodes = xmlDoc.GetElementsByTagName("tpMed");
                        var tpMed = tpMedNodes.Count > 0 ? tpMedNodes[0].InnerText : "0";

                        //QTD_CARGA
                        XmlNodeList qCargaNodes = xmlDoc.GetElementsByTagName("qCarga");
                        var qCarga = qCargaNodes.Count > 0 ? qCargaNodes[0].InnerText : "0";


                        //RNTRC
                        XmlNodeList RNTRCNodes = xmlDoc.GetElementsByTagName("RNTRC");
                        // RNTRC defaults to empty, not "0", when no element is found.
                        var rNTRC = RNTRCNodes.Count > 0 ? RNTRCNodes[0].InnerText : "";


                        XmlNodeList toma3Nodes = xmlDoc.GetElementsByTagName("toma3");
                        var toma3Texto = toma3Nodes.Count > 0 ? toma3Nodes[0].InnerText : "";

                        XmlNodeList toma4Nodes = xmlDoc.GetElementsByTagName("toma4");
                        string cnpjToma4 = "";
                        string nomeToma4 = "";

                        // When a toma4 group exists, CNPJ is optional here but xNome is required.
                        // A toma4 without xNome throws and the row is logged.
                        if (toma4Nodes.Count > 0)
                        {
                            grupoTomador = 4;

                            XmlNode cnpjNode = toma4Nodes[0]["CNPJ"];
                            cnpjToma4 = cnpjNode?.InnerText ?? "";

                            XmlNode nomeNode = toma4Nodes[0]["xNome"];
                            nomeToma4 = nomeNode.InnerText;
                        }

                        var Status = "Não processado";
                        var created_by = "importador";
                        // The three timestamps come from separate DateTime.Now calls, so they can
                        // differ by a few ticks, but all use the same text format as the dates
                        // above.
                        var created_on = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
                        var modified_by = "importador";
                        var modified_on = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
                        var datacriacao = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");



                        // When the toma code under toma4 is "4", the dest columns are overwritten
                        // with the toma4 CNPJ and name, and TOMA3 is set to that code too. Only
                        // CNPJ is read here, so a tomador identified by CPF leaves CNPJ_DEST
                        // empty.
                        if (toma4 == "4")
                        {
                            // Obter o CNPJ do 'toma4'
                            XmlElement toma4Element = (XmlElement)xmlDoc.SelectSingleNode("//cte:cteProc/cte:CTe/cte:infCte/cte:ide/cte:toma4/cte:CNPJ", ns);
                            cnpjDest = toma4Element?.InnerText ?? "";

                            // Obter o elemento 'xNomeToma4'
                            XmlElement xNomeElement = (XmlElement)xmlDoc.SelectSingleNode("//cte:cteProc/cte:CTe/cte:infCte/cte:ide/cte:toma4/cte:xNome", ns);
                            nomeDest = xNomeElement?.InnerText ?? "";

                            toma3 = toma4;
                        }


                        // Monta a query de inserção
                        query = @"INSERT INTO LORDEVIO_CTE
                           (CHAVEACESSO, PROTOCOLO, NCT, CFOP, NATOP, MODELO, SERIE, DATAEMISSAO, DATACRIACAO,
                            TIPO_AMBIENTE, MUNIC_ENV, UF_ENV, MUNIC_INI, UF_INI, MUNIC_FIM, UF_FIM, OBS,
                            CNPJ_TRANSP, NOME_TRANSP, CNPJ_REMET, NOME_REMET, CNPJ_DEST, NOME_DEST,
                            CNPJ_EXPED, NOME_EXPED, CNPJ_RECEB, NOME_RECEB, VTPREST, VLRECEB, VTTRIB, VTCARGA,
                            PRODUTO, UNIDADE, TPMED, QTD_CARGA, RNTRC, TOMA3, TOMA4, STATUS_IMPORTACAO,
                            XML_TEXTO, ID, RECCREATEDBY, RECCREATEDON, RECMODIFIEDBY, RECMODIFIEDON)
                  SELECT :CHAVEACESSO, :PROTOCOLO, :NCT, :CFOP, :NATOP, :MODELO, :SERIE, :DATAEMISSAO, :DATACRIACAO,
                         :TIPO_AMBIENTE, :MUNIC_ENV, :UF_ENV, :MUNIC_INI, :UF_INI, :MUNIC_FIM, :UF_FIM, :OBS,
                         :CNPJ_TRANSP, :NOME_TRANSP, :CNPJ_REMET, :NOME_REMET, :CNPJ_DEST, :NOME_DEST,
                         :CNPJ_EXPED, :NOME_EXPED, :CNPJ_RECEB, :NOME_RECEB, :VTPREST, :VLRECEB, :VTTRIB, :VTCARGA,
                         :PRODUTO, :UNIDADE, :TPMED, :QTD_CARGA, :RNTRC, :TOMA3, :TOMA4, :STATUS_IMPORTACAO,
                         :XML_TEXTO, :ID, :RECCREATEDBY, :RECCREATEDON, :RECMODIFIEDBY, :RECMODIFIEDON
                  FROM DUAL
                  WHERE :DATAEMISSAO >= :DATAEMISSAOCTE
                    AND NOT EXISTS (SELECT 1 FROM LORDEVIO_CTE WHERE CHAVEACESSO = :CHAVEACESSO)";

                        // INSERT ... SELECT FROM DUAL with a WHERE clause makes the insert
                        // conditional. When the emission date precedes the start date, or a row
                        // with the same CHAVEACESSO already exists, zero rows are inserted and no
                        // error is raised. Both dates are bound as formatted strings, so the
                        // comparison is textual.
                        OracleCommand cmd = new OracleCommand(query, DbConn);
                        // Name binding is required: :DATAEMISSAO and :CHAVEACESSO each appear
                        // twice, and DATAEMISSAOCTE is added in a different position than it
                        // occurs in the SQL. Positional binding would assign values to the wrong
                        // placeholders.
                        cmd.BindByName = true;

                        cmd.Parameters.Add(new OracleParameter("CHAVEACESSO", chCTe));
                        cmd.Parameters.Add(new OracleParameter("PROTOCOLO", nProt));
                        cmd.Parameters.Add(new OracleParameter("NCT", nCT));
                        cmd.Parameters.Add(new OracleParameter("CFOP", CFOP));
                        cmd.Parameters.Add(new OracleParameter("NATOP", natOp));
                        cmd.Parameters.Add(new OracleParameter("MODELO", mod));
                        cmd.Parameters.Add(new OracleParameter("SERIE", serie));
                        // dhEmif serves both as the stored emission date and as the left side of
                        // the start-date filter.
                        cmd.Parameters.Add(new OracleParameter("DATAEMISSAO", dhEmif));
                        cmd.Parameters.Add(new OracleParameter("DATACRIACAO", datacriacao));
                        cmd.Parameters.Add(new OracleParameter("TIPO_AMBIENTE", tpAmb));
                        cmd.Parameters.Add(new OracleParameter("MUNIC_ENV", xMunEnv));
                        cmd.Parameters.Add(new OracleParameter("UF_ENV", UFEnv));
                        cmd.Parameters.Add(new OracleParameter("MUNIC_INI", xMunIni));
                        cmd.Parameters.Add(new OracleParameter("UF_INI", UFIni));
                        cmd.Parameters.Add(new OracleParameter("MUNIC_FIM", xMunFim));
                        cmd.Parameters.Add(new OracleParameter("UF_FIM", UFFim));
                        cmd.Parameters.Add(new OracleParameter("OBS", xObs));
                        cmd.Parameters.Add(new OracleParameter("CNPJ_TRANSP", cnpjTransp));
                        cmd.Parameters.Add(new OracleParameter("NOME_TRANSP", nomeTransp));
                        cmd.Parameters.Add(new OracleParameter("CNPJ_REMET", cnpjRemet));
                        cmd.Parameters.Add(new OracleParameter("NOME_REMET", nomeRemet));
                        cmd.Parameters.Add(new OracleParameter("CNPJ_DEST", cnpjDest));
                        cmd.Parameters.Add(new OracleParameter("NOME_DEST", nomeDest));
                        cmd.Parameters.Add(new OracleParameter("CNPJ_EXPED", cnpjExped));
                        cmd.Parameters.Add(new OracleParameter("NOME_EXPED", nomeExped));
                        cmd.Parameters.Add(new OracleParameter("CNPJ_RECEB", cnpjReceb));
                        cmd.Parameters.Add(new OracleParameter("NOME_RECEB", nomeReceb));
                        cmd.Parameters.Add(new OracleParameter("VTPREST", vTPrest));
                        cmd.Parameters.Add(new OracleParameter("VLRECEB", vRec));
                        cmd.Parameters.Add(new OracleParameter("VTTRIB", vTTrib));
                        cmd.Parameters.Add(new OracleParameter("VTCARGA", vTCarga));
                        cmd.Parameters.Add(new OracleParameter("PRODUTO", proPred));
                        cmd.Parameters.Add(new OracleParameter("UNIDADE", cUnid));
                        cmd.Parameters.Add(new OracleParameter("TPMED", tpMed));
                        cmd.Parameters.Add(new OracleParameter("QTD_CARGA", qCarga));
                        cmd.Parameters.Add(new OracleParameter("RNTRC", rNTRC));
                        cmd.Parameters.Add(new OracleParameter("TOMA3", toma3));
                        cmd.Parameters.Add(new OracleParameter("TOMA4", toma4));
                        cmd.Parameters.Add(new OracleParameter("STATUS_IMPORTACAO", Status));
                        // The whole original XML is stored with the extracted fields, together
                        // with the staging ID that the final status update matches on.
                        cmd.Parameters.Add(new OracleParameter("XML_TEXTO", xmlText));
                        cmd.Parameters.Add(new OracleParameter("ID", id));
                        cmd.Parameters.Add(new OracleParameter("DATAEMISSAOCTE", DataIniImp));
                        cmd.Parameters.Add(new OracleParameter("RECCREATEDBY", created_by));
                        cmd.Parameters.Add(new OracleParameter("RECCREATEDON", created_on));
                        cmd.Parameters.Add(new OracleParameter("RECMODIFIEDBY", modified_by));
                        cmd.Parameters.Add(new OracleParameter("RECMODIFIEDON", modified_on));
                        cmd.ExecuteNonQuery();
                    }


                }
                catch (Exception ex)
                {
                    // The log is written on a new connection, and its PL/SQL block commits itself.
                    // Nothing in the logging relies on the state of the main connection after the
                    // failure.
                    var connectionerro = new OracleConnection(constring);
                    connectionerro.Open();
                    // The next log ID is MAX(ID)+1, with NVL making it 1 for an empty table. For
                    // example, if the highest ID is 41, the new entry gets 42. The message is the
                    // routine name followed by the exception text.
                    string queryinsertlog = @"BEGIN
                                        INSERT INTO LORDEVIO_LOG (ID, DATAHORA, MENSAGEM)
                                        VALUES ((SELECT NVL(MAX(ID), 0) + 1 FROM LORDEVIO_LOG), SYSDATE, 'Problema na rotina Oracle_Qive_CTe.Oracle_Importa_LordeVio_CTe ' || :MENSAGEM);

                                        COMMIT;
                                    END;";
                    var cmderro = new OracleCommand(queryinsertlog, connectionerro);
                    // BindByName is not set on this command, so the single parameter binds by
                    // position to :MENSAGEM, whatever name it is given.
                    cmderro.Parameters.Add("@MENSAGEM", OracleDbType.Varchar2).Value = ex.Message;
                    cmderro.ExecuteNonQuery();
                    connectionerro.Close();
                }
            }



            // Runs after the reader is exhausted. It marks every CTe staging row whose ID appears
            // in LORDEVIO_CTE, including rows inserted in earlier runs. Rows filtered out by date,
            // skipped as non-cteProc, or failed with an error keep status 0 and come back on the
            // next run.
            query =
                @"BEGIN
                        UPDATE LORDEVIO_XML
                        SET STATUS = 1
                        WHERE ID IN (SELECT ID FROM LORDEVIO_CTE)
                        AND TIPO = 'CTe';
    
                        COMMIT;
                    END;
                    ";

            // Runs on the main connection; the block's own COMMIT makes the status change
            // permanent before the connection is closed.
            OracleCommand cmd3 = new OracleCommand(query, DbConn);
            cmd3.ExecuteNonQuery();
            DbConn.Close();

        }
    }
}
