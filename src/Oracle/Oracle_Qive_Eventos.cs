/*
 * Imports NF-e event XML documents from the LORDEVIO_XML staging table into LORDEVIO_EVENTOS. A
 * reader over pending rows (status 0, tipo 'events') drives the loop, and each row's XML is parsed
 * with namespace-aware XPath. Rows whose root is procEventoNFe are inserted if they pass the
 * configured start date and their ID is not already in the table. Any exception for a row is
 * written to LORDEVIO_LOG and the loop moves on to the next row. After the loop, every staged
 * events row whose ID now exists in LORDEVIO_EVENTOS is marked status 1 and committed.
 */
using Oracle.ManagedDataAccess.Client;

using System;
using System.Text;
using System.Xml;

namespace Importacao_XML.Oracle
{
    class Oracle_Qive_Eventos
    {
        /// <summary>
        /// Every connection this method opens, including the error-log ones, is built from
        /// constring.
        /// </summary>
        public static void Oracle_Importa_LordeVio_Eventos(string constring)
        {

            // The start date comes from the LORDEVIO_CONFIG key DATAINICIO on every row. If the
            // key is missing, NVL supplies '01/01/1900', so in effect no event is filtered out.
            string query = @"SELECT xml_texto
                                    ,id
                                    ,NVL((SELECT VALOR  FROM LORDEVIO_CONFIG WHERE CHAVE = 'DATAINICIO'), '01/01/1900') AS DATAINICIO
                                     FROM lordevio_xml
                                     WHERE status = 0 AND tipo = 'events'";
            OracleConnection connection = new OracleConnection(constring);
            connection.Open();
            OracleCommand command = new OracleCommand(query, connection);
            OracleDataReader reader = command.ExecuteReader();


            while (reader.Read())
            {
                // Acessar os dados


                string xml = reader.GetString(0);
                string id = reader.GetInt64(1).ToString();
                // The configured date is normalised to "yyyy/MM/dd HH:mm:ss" before it is bound as
                // :DATAEMISSAOEVT. For example, the default '01/01/1900' becomes "1900/01/01
                // 00:00:00".
                string DataInicio = System.DateTime.Parse(reader.GetString(2)).ToString("yyyy/MM/dd HH:mm:ss");

                XmlDocument xmlDocument = new XmlDocument();
                try
                {
                    xmlDocument.LoadXml(xml);

                    XmlElement rootNode = xmlDocument.DocumentElement;

                    // Documents with any other root element get no insert and no log entry. They
                    // keep status 0 and are read again on the next call.
                    if (rootNode.Name == "procEventoNFe")
                    {
                        using OracleConnection connection2 = new OracleConnection(constring);
                        connection2.Open();


                        // Cria um gerenciador de namespaces
                        XmlNamespaceManager namespaceManager = new XmlNamespaceManager(xmlDocument.NameTable);
                        // The event elements sit in the portalfiscal NFe namespace, so each XPath
                        // must use this prefix. Unprefixed names would not match those elements.
                        namespaceManager.AddNamespace("nfe", "http://www.portalfiscal.inf.br/nfe");

                        // Localiza os elementos dentro dos namespaces definidos
                        string ChaveAcesso = xmlDocument.SelectSingleNode("//nfe:chNFe", namespaceManager)?.InnerText ?? "";
                        string Protocolo = xmlDocument.SelectSingleNode("//nfe:nProt", namespaceManager)?.InnerText ?? "";
                        string DataEvento = xmlDocument.SelectSingleNode("//nfe:dhEvento", namespaceManager)?.InnerText ?? "";
                        // If dhEvento is absent, DataEvento is "" and DateTime.Parse throws. The
                        // catch below then logs the row, and nothing is inserted for it.
                        DateTime DATAEVENTO_DATE = DateTime.Parse(DataEvento);

                        string DescEvento = xmlDocument.SelectSingleNode("//nfe:descEvento", namespaceManager)?.InnerText ?? "";
                        string Justificativa = xmlDocument.SelectSingleNode("//nfe:xMotivo", namespaceManager)?.InnerText ?? "";
                        string evento = xmlDocument.SelectSingleNode("//nfe:xEvento", namespaceManager)?.InnerText ?? "";
                        string CNPJ_DEST = xmlDocument.SelectSingleNode("//nfe:CNPJDest", namespaceManager)?.InnerText ?? "";
                        // When dhRegEvento is absent, the event date is used as the authorisation
                        // date.
                        string DataAutorizacao = xmlDocument.SelectSingleNode("//nfe:dhRegEvento", namespaceManager)?.InnerText ?? DataEvento;
                        DateTime DATAAUTORIZACAO_DATE= DateTime.Parse(DataAutorizacao);

                        // The creation and audit timestamps are local-time strings in the same
                        // format as DataInicio.
                        string datacriacao = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
                        string reccreatedby = "importador";
                        string reccreatedon = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
                        string recmodifiedby = "importador";
                        string recmodifiedon = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");

                        // INSERT ... SELECT FROM dual inserts one row or none. The row is skipped
                        // when the event date is earlier than the configured start or when the
                        // staging ID is already present. Because of that, rerunning on the same
                        // row does not add a duplicate.
                        query = @"    INSERT INTO LORDEVIO_EVENTOS (
                                                                          CHAVEACESSO,
                                                                          PROTOCOLO,
                                                                          DATAEVENTO,
                                                                          DESCEVENTO,
                                                                          JUSTIFICATIVA,
                                                                          EVENTO,
                                                                          CNPJ_DEST,
                                                                          DATAAUTORIZACAO,
                                                                          PROTOCOLOEVENTO,
                                                                          DATACRIACAO,
                                                                          XML_TEXTO,
                                                                          ID,
                                                                          RECCREATEDBY,
                                                                          RECCREATEDON,
                                                                          RECMODIFIEDBY,
                                                                          RECMODIFIEDON
                                                                    )
                                                                    SELECT :CHAVEACESSO,
                                                                           :PROTOCOLO,
                                                                           :DATAEVENTO,
                                                                           :DESCEVENTO,
                                                                           :JUSTIFICATIVA,
                                                                           :EVENTO,
                                                                           :CNPJ_DEST,
                                                                           :DATAAUTORIZACAO,
                                                                           :PROTOCOLOEVENTO,
                                                                           :DATACRIACAO,
                                                                           :XML_TEXTO,
                                                                           :ID,
                                                                           :RECCREATEDBY,
                                                                           :RECCREATEDON,
                                                                           :RECMODIFIEDBY,
                                                                           :RECMODIFIEDON
                                                                    FROM dual
                                                                    WHERE :DATAEVENTO >= :DATAEMISSAOEVT
                                                                      AND :ID NOT IN (SELECT ID FROM LORDEVIO_EVENTOS)";

                        OracleCommand commandinsert = new OracleCommand(query, connection);
                        // Binding by name is needed because :DATAEVENTO and :ID each appear twice
                        // in the SQL. The parameters are also added in a different order from
                        // their placeholders.
                        commandinsert.BindByName = true;
                         commandinsert.Parameters.Add(new OracleParameter(":CHAVEACESSO", ChaveAcesso));
                          commandinsert.Parameters.Add(new OracleParameter(":PROTOCOLO", Protocolo));
                          commandinsert.Parameters.Add(new OracleParameter(":DATAEVENTO", DATAEVENTO_DATE));
                          commandinsert.Parameters.Add(new OracleParameter(":DESCEVENTO", DescEvento));
                          commandinsert.Parameters.Add(new OracleParameter(":JUSTIFICATIVA", Justificativa) );
                          commandinsert.Parameters.Add( new OracleParameter(":EVENTO", evento));
                          commandinsert.Parameters.Add(new OracleParameter(":CNPJ_DEST", CNPJ_DEST));
                          commandinsert.Parameters.Add(new OracleParameter(":DATAAUTORIZACAO", DATAAUTORIZACAO_DATE));
                          // The same nProt value fills both PROTOCOLO and PROTOCOLOEVENTO.
                          commandinsert.Parameters.Add(new OracleParameter(":PROTOCOLOEVENTO", Protocolo));
                          commandinsert.Parameters.Add(new OracleParameter(":DATACRIACAO", datacriacao));
                          commandinsert.Parameters.Add(new OracleParameter(":XML_TEXTO", xml));
                          commandinsert.Parameters.Add(new OracleParameter(":ID", id));
                          // This string is compared with the DateTime bound to :DATAEVENTO in the
                          // WHERE clause.
                          commandinsert.Parameters.Add(new OracleParameter(":DATAEMISSAOEVT", DataInicio));
                          commandinsert.Parameters.Add(new OracleParameter(":RECCREATEDBY", reccreatedby));
                          commandinsert.Parameters.Add(new OracleParameter(":RECCREATEDON", reccreatedon));
                          commandinsert.Parameters.Add(new OracleParameter(":RECMODIFIEDBY", recmodifiedby));
                          commandinsert.Parameters.Add(new OracleParameter(":RECMODIFIEDON", recmodifiedon));

                        commandinsert.ExecuteNonQuery();



                    }
                }
                catch (Exception e)
                {
                    // A fresh connection is opened so the log block can run and COMMIT on its own.
                    // The outer reader is still open on the main connection at this point.
                    var connectionerro = new OracleConnection(constring);
                    connectionerro.Open();
                    // The log ID is computed as MAX(ID)+1, and NVL makes it 1 when the table is
                    // empty. The message is the fixed routine name followed by the exception text.
                    string queryinsertlog = @"BEGIN
                                        INSERT INTO LORDEVIO_LOG (ID, DATAHORA, MENSAGEM)
                                        VALUES ((SELECT NVL(MAX(ID), 0) + 1 FROM LORDEVIO_LOG), SYSDATE, 'Problema na rotina Oracle_Qive_Eventos.Oracle_Importa_LordeVio_Eventos ' || :MENSAGEM);

                                        COMMIT;
                                    END;";
                    var cmderro = new OracleCommand(queryinsertlog, connectionerro);
                    // The value is the exception's Message only, with no stack trace.
                    cmderro.Parameters.Add("@MENSAGEM", OracleDbType.Varchar2).Value = e.Message;
                    cmderro.ExecuteNonQuery();
                    connectionerro.Close();
                }
            }

            // Status 1 is set for every events row whose ID exists in LORDEVIO_EVENTOS, including
            // rows inserted on earlier runs. Rows that were skipped or failed keep status 0.
            query = @"BEGIN
                        UPDATE LORDEVIO_XML
                        SET STATUS = 1
                        WHERE ID IN (SELECT ID FROM LORDEVIO_EVENTOS)
                        AND tipo = 'events';

                        COMMIT;
                    END;";


            // This runs on the original connection only after the reader has been read to the end.
            OracleCommand command2 = new OracleCommand(query, connection);
            command2.ExecuteNonQuery();

            // The connection is closed here only on the normal path.
            connection.Close();

        }



    }
}
