/*
 * Copies pending NF-e XML documents from the LORDEVIO_XML staging table into LORDEVIO_NFE. For
 * each document it pulls out header, party and total fields, and afterwards it flags the staged
 * rows that were copied. Both methods follow the same path: open one connection, stream every row
 * with status 0 and type NFe, parse it, and run one guarded INSERT ... SELECT FROM DUAL per
 * document. After the loop, one UPDATE sets STATUS = 1 on each staged row whose ID is now in
 * LORDEVIO_NFE. The methods differ only in the tpNF value the insert accepts: 1 in the first
 * method, 0 in the second. Each therefore leaves the other's documents at status 0. An exception
 * thrown while parsing or inserting a document is written to LORDEVIO_LOG, and the loop moves on
 * to the next row.
 */
using Oracle.ManagedDataAccess.Client;
using System;
using System.Data;
using System.Xml;

namespace Importacao_XML.Oracle
{
    /// <summary>
    /// Holds no instance state. Both methods are static and open and close their own connections,
    /// so they can be called in either order. A staged row's STATUS changes only after the method
    /// matching its tpNF has inserted it.
    /// </summary>
    class Oracle_Qive_NFe
    {
        /// <summary>
        /// Imports documents whose tpNF is 1. The connection string is used for the main connection
        /// that reads, inserts and updates, and again for a fresh connection opened for each logged
        /// error. A document is inserted only when three conditions hold: its issue date is on or
        /// after the DATAINICIO setting, its tpNF equals 1, and its access key is not already in
        /// LORDEVIO_NFE. Documents failing any condition stay at status 0 and are read again on the
        /// next call.
        /// </summary>
        public static void Oracle_Importa_LordeVio_NFe(String constring) {
			// The scalar subquery repeats DATAINICIO on every row. When LORDEVIO_CONFIG has no
			// such key, NVL falls back to a fixed early date, so the date filter in the insert
			// lets every document through. The subquery must return at most one row; otherwise
			// Oracle raises an error before the first row is read.
			string squery = @"SELECT xml_texto,
                                               id,
                                               NVL((SELECT valor FROM LORDEVIO_CONFIG WHERE chave = 'DATAINICIO'), TO_DATE('01/01/1900', 'DD/MM/YYYY')) AS DATAINICIO
                                        FROM lordevio_xml
                                        WHERE status = 0 
                                          AND tipo = 'NFe'
                                        ";
													  OracleConnection dbConnection = new OracleConnection(constring);

			// This one connection carries the reader, every insert inside the loop and the closing
			// UPDATE.
			dbConnection.Open();
			OracleCommand dbcommand = new OracleCommand(squery, dbConnection);

			OracleDataReader dbreader = dbcommand.ExecuteReader();

			while (dbreader.Read())
			{
				// A NULL xml_texto makes GetString throw here, outside the try, which ends the
				// method without logging and without the final UPDATE.
				string XmlTexto = dbreader.GetString(0);
				// The numeric id is read as Int64 and later bound as a string, so it must fit in a
				// 64-bit integer.
				String ID = dbreader.GetInt64(1).ToString();
				// The start date is read as text, parsed with the current culture and rewritten as
				// yyyy/MM/dd HH:mm:ss. That is the same fixed layout used for the issue date, so
				// the two can be compared as strings in the insert's WHERE clause. Because this
				// runs before the try, a value DateTime.Parse cannot read ends the whole method.
				String dtainicio = (DateTime.Parse(dbreader.GetString(2))).ToString("yyyy/MM/dd HH:mm:ss");

				// A new document and namespace manager are built per row. The nfe prefix is used
				// only by the SelectSingleNode XPath queries. GetElementsByTagName takes no
				// namespace manager and matches on element name alone.
				XmlDocument doc = new XmlDocument();

				var namespaceManager = new XmlNamespaceManager(doc.NameTable);
				namespaceManager.AddNamespace("nfe", "http://www.portalfiscal.inf.br/nfe");

				try
				{
					// LoadXml throws XmlException on malformed text; like every other failure
					// below, that lands in the catch block.
					doc.LoadXml(XmlTexto);
					XmlElement root = doc.DocumentElement;
					string chaveacesso = "";
					// Only a root named nfeProc, the wrapper the XPath queries below start from,
					// is handled. Any other root is skipped silently: it is neither inserted nor
					// logged, and it stays at status 0.
					if (root.Name == "nfeProc")
					{
						// GetElementsByTagName searches the whole document, and [0] takes the
						// first match in document order. When no element exists, the indexer
						// returns null and InnerText throws NullReferenceException, which is
						// caught and logged. chNFe and nProt are therefore required.
						chaveacesso = (doc.GetElementsByTagName("chNFe"))[0].InnerText;
						string protocolo = (doc.GetElementsByTagName("nProt"))[0].InnerText;

						// CNPJ, xNome and IE are each taken as the first element of that name
						// anywhere in the document. These three values depend on the emitter's
						// block appearing before any other element with the same name.
						string emit_cnpj = (doc.GetElementsByTagName("CNPJ"))[0].InnerText;
						string emit_nome = (doc.GetElementsByTagName("xNome"))[0].InnerText;
						string emit_ie = (doc.GetElementsByTagName("IE"))[0].InnerText;

						string dest_cnpj = "";
						// The recipient CNPJ uses an exact XPath under dest instead of a tag
						// search. When that node is absent, dest_cnpj ends up null instead of
						// throwing, and the "" set just above is overwritten either way.
						XmlNode node_dest_cnpj = doc.SelectSingleNode("/nfe:nfeProc/nfe:NFe/nfe:infNFe/nfe:dest/nfe:CNPJ", namespaceManager);
						dest_cnpj = (node_dest_cnpj != null) ? node_dest_cnpj.InnerText : null;
						// The recipient name is the second xNome in document order. A document
						// with only one xNome makes [1] return null, and the row goes to the log.
						string dest_nome = (doc.GetElementsByTagName("xNome"))[1].InnerText;

						// Every imported row starts with this fixed status text.
						string status_importacao = "Não processado";

						string numeronfe = (doc.GetElementsByTagName("nNF"))[0].InnerText;
						string serie = (doc.GetElementsByTagName("serie"))[0].InnerText;

						string natoper = (doc.GetElementsByTagName("natOp"))[0].InnerText;
						// dEmi is tried first and dhEmi is the fallback; if neither exists, the
						// [0] lookup fails and the document is logged. The chosen string is parsed
						// and rewritten as yyyy/MM/dd HH:mm:ss. A date-only value yields midnight,
						// and a value carrying a UTC offset is converted to local time by
						// DateTime.Parse.
						XmlNodeList elements = doc.GetElementsByTagName("dEmi");
						String sdataemissao = (elements.Count > 0) ? elements[0].InnerText : (doc.GetElementsByTagName("dhEmi"))[0].InnerText;
						string dataemissao = (DateTime.Parse(sdataemissao)).ToString("yyyy/MM/dd HH:mm:ss");
						// DATACRIACAO and the two audit timestamps below each take their own
						// DateTime.Now. They are sent as formatted strings at one-second
						// resolution, not as Oracle DATE values.
						string datacriacao = (DateTime.Now).ToString("yyyy/MM/dd HH:mm:ss");

						// Each ICMSTot total below follows one pattern: an absolute XPath under
						// total/ICMSTot, with the string "0" used when the node is missing. Absent
						// totals are therefore stored as zero rather than NULL. The values keep
						// their XML text and are left to Oracle to convert on insert.
						XmlNode vlnftotal_node = doc.SelectSingleNode("/nfe:nfeProc/nfe:NFe/nfe:infNFe/nfe:total/nfe:ICMSTot/nfe:vNF", namespaceManager);
						String vlnftotal = (vlnftotal_node != null) ? vlnftotal_node.InnerText : null;
						if (vlnftotal == null) { vlnftotal = "0"; }

						XmlNode vlicms_node = doc.SelectSingleNode("/nfe:nfeProc/nfe:NFe/nfe:infNFe/nfe:total/nfe:ICMSTot/nfe:vICMS", namespaceManager);
						String vlicms = (vlicms_node != null) ? vlicms_node.InnerText : null;

						if (vlicms == null) { vlicms = "0"; }

						XmlNode vlii_node = doc.SelectSingleNode("/nfe:nfeProc/nfe:NFe/nfe:infNFe/nfe:total/nfe:ICMSTot/nfe:vII", namespaceManager);
						String vlii = (vlii_node != null) ? vlii_node.InnerText : null;

						if (vlii == null) { vlii = "0"; }

						XmlNode vlipi_node = doc.SelectSingleNode("/nfe:nfeProc/nfe:NFe/nfe:infNFe/nfe:total/nfe:ICMSTot/nfe:vIPI", namespaceManager);
						String vlipi = (vlipi_node != null) ? vlipi_node.InnerText : null;

						if (vlipi == null) { vlipi = "0"; }

						XmlNode vlpis_node = doc.SelectSingleNode("/nfe:nfeProc/nfe:NFe/nfe:infNFe/nfe:total/nfe:ICMSTot/nfe:vPIS", namespaceManager);
						String vlpis = (vlpis_node != null) ? vlpis_node.InnerText : null;

						if (vlpis == null) { vlpis = "0"; }

						XmlNode vlcofins_node = doc.SelectSingleNode("/nfe:nfeProc/nfe:NFe/nfe:infNFe/nfe:total/nfe:ICMSTot/nfe:vCOFINS", namespaceManager);
						String vlcofins = (vlcofins_node != null) ? vlcofins_node.InnerText : null;

						if (vlcofins == null) { vlcofins = "0"; }

						XmlNode vltrbtotal_node = doc.SelectSingleNode("/nfe:nfeProc/nfe:NFe/nfe:infNFe/nfe:total/nfe:ICMSTot/nfe:vTotTrib", namespaceManager);
						String vltrbtotal = (vltrbtotal_node != null) ? vltrbtotal_node.InnerText : null;

						if (vltrbtotal == null) { vltrbtotal = "0"; }

						XmlNodeList elements2 = doc.GetElementsByTagName("infCpl");
						String inf_compl = (elements2.Count > 0) ? elements2[0].InnerText : "";// o infcpl é opcional o campo, portanto havendo erro, é por conta dele não receber nada

						// The first xPed anywhere in the document is taken. A missing one gives an
						// empty string, which Oracle stores as NULL.
						XmlNodeList elements3 = doc.GetElementsByTagName("xPed");
						String pedido = (elements3.Count > 0) ? elements3[0].InnerText : "";
						XmlNode vlfrete_node = doc.SelectSingleNode("/nfe:nfeProc/nfe:NFe/nfe:infNFe/nfe:total/nfe:ICMSTot/nfe:vFrete", namespaceManager);
						String vlfrete = (vlfrete_node != null) ? vlfrete_node.InnerText : null;

						if (vlfrete == null) { vlfrete = "0"; }

						XmlNode vldesconto_node = doc.SelectSingleNode("/nfe:nfeProc/nfe:NFe/nfe:infNFe/nfe:total/nfe:ICMSTot/nfe:vDesc", namespaceManager);
						String vldesconto = (vldesconto_node != null) ? vldesconto_node.InnerText : null;

						if (vldesconto == null) { vldesconto = "0"; }


						XmlNode vlprodutos_node = doc.SelectSingleNode("/nfe:nfeProc/nfe:NFe/nfe:infNFe/nfe:total/nfe:ICMSTot/nfe:vProd", namespaceManager);
						String vlprodutos = (vlprodutos_node != null) ? vlprodutos_node.InnerText : null;

						if (vlprodutos == null) { vlprodutos = "0"; }



						// tpNF decides which of the two methods inserts the document. When it is
						// missing it becomes an empty string, which Oracle treats as NULL. Neither
						// :TIPONF = 1 nor :TIPONF = 0 can then be true, so such a document is
						// inserted by neither method.
						XmlNode tiponf_node = doc.SelectSingleNode("/nfe:nfeProc/nfe:NFe/nfe:infNFe/nfe:ide/nfe:tpNF", namespaceManager);
						String tiponf = (tiponf_node != null) ? tiponf_node.InnerText : null;

						if (tiponf == null) { tiponf = ""; }
						// Unlike the other totals, vOutro has no fallback. If the node is missing,
						// SelectSingleNode returns null and InnerText throws, so the document is
						// logged instead of inserted.
						string vloutros = doc.SelectSingleNode("/nfe:nfeProc/nfe:NFe/nfe:infNFe/nfe:total/nfe:ICMSTot/nfe:vOutro", namespaceManager).InnerText;
						// Both audit user columns get the fixed name importador.
						string reccreatedby = "importador";
						string reccreatedon = (DateTime.Now).ToString("yyyy/MM/dd HH:mm:ss");
						string recmodifiedby = "importador";
						string recmodifiedon = (DateTime.Now).ToString("yyyy/MM/dd HH:mm:ss");
						// INSERT ... SELECT FROM DUAL makes the insert conditional: the SELECT
						// yields one row only when all three WHERE tests hold. ExecuteNonQuery
						// therefore adds one row or none, with no error when a document is
						// filtered out. The date test compares two zero-padded strings ordered
						// from year down to second, so string order matches time order. :TIPONF is
						// text compared with the number 1; Oracle converts the text to a number,
						// and non-numeric text raises an error that is caught and logged.
						squery =
						@"INSERT INTO LORDEVIO_NFE (
                                                                    CHAVEACESSO,
                                                                    PROTOCOLO,
                                                                    CNPJ_EMISSOR,
                                                                    IE_EMISSOR,
                                                                    NOME_EMISSOR,
                                                                    CNPJ_DESTINATARIO,
                                                                    NOME_DESTINATARIO,
                                                                    STATUS_IMPORTACAO,
                                                                    NUMERONFE,
                                                                    SERIE,
                                                                    NATOPER,
                                                                    DATAEMISSAO,
                                                                    DATACRIACAO,
                                                                    VLNFTOTAL,
                                                                    VLICMS,
                                                                    VLII,
                                                                    VLIPI,
                                                                    VLPIS,
                                                                    VLCOFINS,
                                                                    VLFRETE,
                                                                    VLDESCONTO,
                                                                    VLPRODUTOS,
                                                                    VLOUTROS,
                                                                    VLTRBTOTAL,
                                                                    INF_COMPL,
                                                                    PEDIDO,
                                                                    TIPONF,
                                                                    XML_TEXTO,
                                                                    ID,
                                                                    RECCREATEDBY,
                                                                    RECCREATEDON,
                                                                    RECMODIFIEDBY,
                                                                    RECMODIFIEDON
                                                                )
                                                                SELECT 
                                                                    :CHAVEACESSO,
                                                                    :PROTOCOLO,
                                                                    :CNPJ_EMISSOR,
                                                                    :IE_EMISSOR,
                                                                    :NOME_EMISSOR,
                                                                    :CNPJ_DESTINATARIO,
                                                                    :NOME_DESTINATARIO,
                                                                    :STATUS_IMPORTACAO,
                                                                    :NUMERONFE,
                                                                    :SERIE,
                                                                    :NATOPER,
                                                                    :DATAEMISSAO,
                                                                    :DATACRIACAO,
                                                                    :VLNFTOTAL,
                                                                    :VLICMS,
                                                                    :VLII,
                                                                    :VLIPI,
                                                                    :VLPIS,
                                                                    :VLCOFINS,
                                                                    :VLFRETE,
                                                                    :VLDESCONTO,
                                                                    :VLPRODUTOS,
                                                                    :VLOUTROS,
                                                                    :VLTRBTOTAL,
                                                                    :INF_COMPL,
                                                                    :PEDIDO,
                                                                    :TIPONF,
                                                                    :XML_TEXTO,
                                                                    :ID,
                                                                    :RECCREATEDBY,
                                                                    :RECCREATEDON,
                                                                    :RECMODIFIEDBY,
                                                                    :RECMODIFIEDON
                                                                FROM DUAL
                                                                WHERE :DATAEMISSAO >= :DATAEMISSAONFE
                                                                AND :TIPONF = 1
                                                                AND NOT EXISTS (SELECT 1 FROM LORDEVIO_NFE WHERE CHAVEACESSO = :CHAVEACESSO)";



						// A new command per document reuses the connection that still has the
						// reader open.
						OracleCommand dbCommand4 = new OracleCommand(squery, dbConnection);
						// BindByName is required here. :CHAVEACESSO, :DATAEMISSAO and :TIPONF each
						// appear twice in the SQL, and DATAEMISSAONFE is added out of SQL order.
						// ODP.NET's default positional binding would attach values to the wrong
						// placeholders.
						dbCommand4.BindByName = true;
						dbCommand4.Parameters.Add(new OracleParameter("CHAVEACESSO", chaveacesso));
						dbCommand4.Parameters.Add(new OracleParameter("PROTOCOLO", protocolo));
						dbCommand4.Parameters.Add(new OracleParameter("CNPJ_EMISSOR", emit_cnpj));
						dbCommand4.Parameters.Add(new OracleParameter("IE_EMISSOR", emit_ie));
						dbCommand4.Parameters.Add(new OracleParameter("NOME_EMISSOR", emit_nome));
						// dest_cnpj is null here when the dest block has no CNPJ element.
						dbCommand4.Parameters.Add(new OracleParameter("CNPJ_DESTINATARIO", dest_cnpj));
						dbCommand4.Parameters.Add(new OracleParameter("NOME_DESTINATARIO", dest_nome));
						dbCommand4.Parameters.Add(new OracleParameter("STATUS_IMPORTACAO", status_importacao));
						dbCommand4.Parameters.Add(new OracleParameter("NUMERONFE", numeronfe));
						dbCommand4.Parameters.Add(new OracleParameter("SERIE", serie));
						dbCommand4.Parameters.Add(new OracleParameter("NATOPER", natoper));
						// Bound once, DATAEMISSAO supplies both the stored column and the left
						// side of the date filter.
						dbCommand4.Parameters.Add(new OracleParameter("DATAEMISSAO", dataemissao));
						dbCommand4.Parameters.Add(new OracleParameter("DATACRIACAO", datacriacao));
						dbCommand4.Parameters.Add(new OracleParameter("VLNFTOTAL", vlnftotal));
						dbCommand4.Parameters.Add(new OracleParameter("VLICMS", vlicms));
						dbCommand4.Parameters.Add(new OracleParameter("VLII", vlii));
						dbCommand4.Parameters.Add(new OracleParameter("VLIPI", vlipi));
						dbCommand4.Parameters.Add(new OracleParameter("VLPIS", vlpis));
						dbCommand4.Parameters.Add(new OracleParameter("VLCOFINS", vlcofins));
						dbCommand4.Parameters.Add(new OracleParameter("VLFRETE", vlfrete));
						dbCommand4.Parameters.Add(new OracleParameter("VLDESCONTO", vldesconto));
						dbCommand4.Parameters.Add(new OracleParameter("VLPRODUTOS", vlprodutos));
						dbCommand4.Parameters.Add(new OracleParameter("VLOUTROS", vloutros));
						dbCommand4.Parameters.Add(new OracleParameter("VLTRBTOTAL", vltrbtotal));
						dbCommand4.Parameters.Add(new OracleParameter("INF_COMPL", inf_compl));
						dbCommand4.Parameters.Add(new OracleParameter("PEDIDO", pedido));
						// Bound as text; the WHERE clause compares it with the numeric literal.
						dbCommand4.Parameters.Add(new OracleParameter("TIPONF", tiponf));
						dbCommand4.Parameters.Add(new OracleParameter("XML_TEXTO", XmlTexto));
						dbCommand4.Parameters.Add(new OracleParameter("ID", ID));
						// Used only in the WHERE clause, as the lower bound taken from
						// LORDEVIO_CONFIG or the NVL fallback.
						dbCommand4.Parameters.Add(new OracleParameter("DATAEMISSAONFE", dtainicio));
						
						dbCommand4.Parameters.Add(new OracleParameter("RECCREATEDBY", reccreatedby));
						dbCommand4.Parameters.Add(new OracleParameter("RECCREATEDON", reccreatedon));
						dbCommand4.Parameters.Add(new OracleParameter("RECMODIFIEDBY", recmodifiedby));
						dbCommand4.Parameters.Add(new OracleParameter("RECMODIFIEDON", recmodifiedon));



						// The affected-row count, 0 or 1, is not inspected, so nothing here tells
						// an inserted document from a filtered one. The closing UPDATE is what
						// relies on the difference.
						dbCommand4.ExecuteNonQuery();
					}

				}
				catch (Exception ex)
				{
					/* Pega as exceptions, que tentarem evitar um programa qualquer fazer essa leitura, e as registra no LORDEVIO_LOG */
					var connectionerro = new OracleConnection(constring);
					// Each logged error opens a separate connection. The COMMIT in the block below
					// therefore commits only the log row on that session.
					connectionerro.Open();
					// The log ID is the current maximum plus one, or 1 on an empty table. The
					// stored message is the fixed routine name followed by the exception text.
					string queryinsertlog = @"BEGIN
                                        INSERT INTO LORDEVIO_LOG (ID, DATAHORA, MENSAGEM)
                                        VALUES ((SELECT NVL(MAX(ID), 0) + 1 FROM LORDEVIO_LOG), SYSDATE, 'Problema na rotina Oracle_Qive_NFe.Oracle_Importa_LordeVio_NFe ' || :MENSAGEM);

                                        COMMIT;
                                    END;";
					var cmderro = new OracleCommand(queryinsertlog, connectionerro);
					// cmderro keeps ODP.NET's default positional binding, so this single value
					// binds to the only placeholder, :MENSAGEM, whatever name is given here.
					cmderro.Parameters.Add("@MENSAGEM", OracleDbType.Varchar2).Value = ex.Message;
					// If the logging itself throws, the exception leaves the catch block and ends
					// the method, and the final UPDATE does not run.
					cmderro.ExecuteNonQuery();
					connectionerro.Close();
				}
			}
			// Runs once after the loop. It flags every staged NFe row whose ID is in LORDEVIO_NFE,
			// whichever method or earlier run inserted it. Rows skipped by the date or tpNF
			// filter, by a non-nfeProc root or by an error stay at status 0 and are read again on
			// every call. The COMMIT inside the block makes the status change permanent.
			squery = @"BEGIN
                        UPDATE LORDEVIO_XML 
                        SET STATUS = 1 
                        WHERE ID IN (SELECT ID FROM LORDEVIO_NFE) 
                        AND TIPO = 'NFe';

                        COMMIT;
                    END;";

			OracleCommand dbCommand5 = new OracleCommand(squery, dbConnection);
			dbCommand5.ExecuteNonQuery();

			// Closing here ends the session used by the reader, the inserts and the update.
			dbConnection.Close();
		}

		/// <summary>
		/// Imports documents whose tpNF is 0. It reads the same status-0 NFe rows as
		/// Oracle_Importa_LordeVio_NFe and differs in behavior only in two places: the :TIPONF = 0
		/// test in the insert and the routine name written to the log. Documents with tpNF 1 pass
		/// through here without being inserted and keep status 0 until the other method takes them.
		/// </summary>
		public static void Oracle_Importa_LordeVio_NFe_Entrada(String constring)
		{
			// This is the same query as in the other method, so both methods see every pending NFe
			// row whatever its tpNF.
			string squery = @"SELECT xml_texto,
                                               id,
                                               NVL((SELECT valor FROM LORDEVIO_CONFIG WHERE chave = 'DATAINICIO'), TO_DATE('01/01/1900', 'DD/MM/YYYY')) AS DATAINICIO
                                        FROM lordevio_xml
                                        WHERE status = 0 
                                          AND tipo = 'NFe'
                                        ";
			OracleConnection dbConnection = new OracleConnection(constring);

			dbConnection.Open();
			OracleCommand dbcommand = new OracleCommand(squery, dbConnection);

			OracleDataReader dbreader = dbcommand.ExecuteReader();

			while (dbreader.Read())
			{
				string XmlTexto = dbreader.GetString(0);
				String ID = dbreader.GetInt64(1).ToString();
				// As in the other method, this is parsed before the try, so an unreadable
				// DATAINICIO ends this call too.
				String dtainicio = (DateTime.Parse(dbreader.GetString(2))).ToString("yyyy/MM/dd HH:mm:ss");

				XmlDocument doc = new XmlDocument();

				var namespaceManager = new XmlNamespaceManager(doc.NameTable);
				namespaceManager.AddNamespace("nfe", "http://www.portalfiscal.inf.br/nfe");

				try
				{
					// Malformed XML throws here and is logged under this method's routine name.
					doc.LoadXml(XmlTexto);
					XmlElement root = doc.DocumentElement;
					string chaveacesso = "";
					// The same nfeProc root check applies; any other root is skipped without a log
					// entry.
					if (root.Name == "nfeProc")
					{
						// chNFe and nProt are required just as in the other method; a missing one
						// sends the document to the log.
						chaveacesso = (doc.GetElementsByTagName("chNFe"))[0].InnerText;
						string protocolo = (doc.GetElementsByTagName("nProt"))[0].InnerText;

						string emit_cnpj = (doc.GetElementsByTagName("CNPJ"))[0].InnerText;
						string emit_nome = (doc.GetElementsByTagName("xNome"))[0].InnerText;
						string emit_ie = (doc.GetElementsByTagName("IE"))[0].InnerText;

						string dest_cnpj = "";
						XmlNode node_dest_cnpj = doc.SelectSingleNode("/nfe:nfeProc/nfe:NFe/nfe:infNFe/nfe:dest/nfe:CNPJ", namespaceManager);
						dest_cnpj = (node_dest_cnpj != null) ? node_dest_cnpj.InnerText : null;
						// This also relies on the second xNome in document order being the
						// recipient's.
						string dest_nome = (doc.GetElementsByTagName("xNome"))[1].InnerText;

						string status_importacao = "Não processado";

						string numeronfe = (doc.GetElementsByTagName("nNF"))[0].InnerText;
						string serie = (doc.GetElementsByTagName("serie"))[0].InnerText;

						string natoper = (doc.GetElementsByTagName("natOp"))[0].InnerText;
						XmlNodeList elements = doc.GetElementsByTagName("dEmi");
						// This uses the same dEmi-then-dhEmi choice and the same output layout as
						// the outbound method.
						String sdataemissao = (elements.Count > 0) ? elements[0].InnerText : (doc.GetElementsByTagName("dhEmi"))[0].InnerText;
						string dataemissao = (DateTime.Parse(sdataemissao)).ToString("yyyy/MM/dd HH:mm:ss");
						string datacriacao = (DateTime.Now).ToString("yyyy/MM/dd HH:mm:ss");

						// Missing totals become "0" exactly as in the other method.
						XmlNode vlnftotal_node = doc.SelectSingleNode("/nfe:nfeProc/nfe:NFe/nfe:infNFe/nfe:total/nfe:ICMSTot/nfe:vNF", namespaceManager);
						String vlnftotal = (vlnftotal_node != null) ? vlnftotal_node.InnerText : null;
						if (vlnftotal == null) { vlnftotal = "0"; }

						XmlNode vlicms_node = doc.SelectSingleNode("/nfe:nfeProc/nfe:NFe/nfe:infNFe/nfe:total/nfe:ICMSTot/nfe:vICMS", namespaceManager);
						String vlicms = (vlicms_node != null) ? vlicms_node.InnerText : null;

						if (vlicms == null) { vlicms = "0"; }

						XmlNode vlii_node = doc.SelectSingleNode("/nfe:nfeProc/nfe:NFe/nfe:infNFe/nfe:total/nfe:ICMSTot/nfe:vII", namespaceManager);
						String vlii = (vlii_node != null) ? vlii_node.InnerText : null;

						if (vlii == null) { vlii = "0"; }

						XmlNode vlipi_node = doc.SelectSingleNode("/nfe:nfeProc/nfe:NFe/nfe:infNFe/nfe:total/nfe:ICMSTot/nfe:vIPI", namespaceManager);
						String vlipi = (vlipi_node != null) ? vlipi_node.InnerText : null;

						if (vlipi == null) { vlipi = "0"; }

						XmlNode vlpis_node = doc.SelectSingleNode("/nfe:nfeProc/nfe:NFe/nfe:infNFe/nfe:total/nfe:ICMSTot/nfe:vPIS", namespaceManager);
						String vlpis = (vlpis_node != null) ? vlpis_node.InnerText : null;

						if (vlpis == null) { vlpis = "0"; }

						XmlNode vlcofins_node = doc.SelectSingleNode("/nfe:nfeProc/nfe:NFe/nfe:infNFe/nfe:total/nfe:ICMSTot/nfe:vCOFINS", namespaceManager);
						String vlcofins = (vlcofins_node != null) ? vlcofins_node.InnerText : null;

						if (vlcofins == null) { vlcofins = "0"; }

						XmlNode vltrbtotal_node = doc.SelectSingleNode("/nfe:nfeProc/nfe:NFe/nfe:infNFe/nfe:total/nfe:ICMSTot/nfe:vTotTrib", namespaceManager);
						String vltrbtotal = (vltrbtotal_node != null) ? vltrbtotal_node.InnerText : null;

						if (vltrbtotal == null) { vltrbtotal = "0"; }

						XmlNodeList elements2 = doc.GetElementsByTagName("infCpl");
						String inf_compl = (elements2.Count > 0) ? elements2[0].InnerText : "";// o infcpl é opcional o campo, portanto havendo erro, é por conta dele não receber nada

						XmlNodeList elements3 = doc.GetElementsByTagName("xPed");
						String pedido = (elements3.Count > 0) ? elements3[0].InnerText : "";
						XmlNode vlfrete_node = doc.SelectSingleNode("/nfe:nfeProc/nfe:NFe/nfe:infNFe/nfe:total/nfe:ICMSTot/nfe:vFrete", namespaceManager);
						String vlfrete = (vlfrete_node != null) ? vlfrete_node.InnerText : null;

						if (vlfrete == null) { vlfrete = "0"; }

						XmlNode vldesconto_node = doc.SelectSingleNode("/nfe:nfeProc/nfe:NFe/nfe:infNFe/nfe:total/nfe:ICMSTot/nfe:vDesc", namespaceManager);
						String vldesconto = (vldesconto_node != null) ? vldesconto_node.InnerText : null;

						if (vldesconto == null) { vldesconto = "0"; }


						XmlNode vlprodutos_node = doc.SelectSingleNode("/nfe:nfeProc/nfe:NFe/nfe:infNFe/nfe:total/nfe:ICMSTot/nfe:vProd", namespaceManager);
						String vlprodutos = (vlprodutos_node != null) ? vlprodutos_node.InnerText : null;

						if (vlprodutos == null) { vlprodutos = "0"; }



						XmlNode tiponf_node = doc.SelectSingleNode("/nfe:nfeProc/nfe:NFe/nfe:infNFe/nfe:ide/nfe:tpNF", namespaceManager);
						// The value read here decides whether this method or the other one inserts
						// the document.
						String tiponf = (tiponf_node != null) ? tiponf_node.InnerText : null;

						if (tiponf == null) { tiponf = ""; }
						// vOutro is required here as well; when it is absent, the document is
						// logged instead of inserted.
						string vloutros = doc.SelectSingleNode("/nfe:nfeProc/nfe:NFe/nfe:infNFe/nfe:total/nfe:ICMSTot/nfe:vOutro", namespaceManager).InnerText;
						string reccreatedby = "importador";
						string reccreatedon = (DateTime.Now).ToString("yyyy/MM/dd HH:mm:ss");
						string recmodifiedby = "importador";
						string recmodifiedon = (DateTime.Now).ToString("yyyy/MM/dd HH:mm:ss");
						// This is identical to the other method's insert except for :TIPONF = 0.
						// The NOT EXISTS check on CHAVEACESSO also keeps a document out if the
						// other method has already stored that access key.
						squery =
						@"INSERT INTO LORDEVIO_NFE (
                                                                    CHAVEACESSO,
                                                                    PROTOCOLO,
                                                                    CNPJ_EMISSOR,
                                                                    IE_EMISSOR,
                                                                    NOME_EMISSOR,
                                                                    CNPJ_DESTINATARIO,
                                                                    NOME_DESTINATARIO,
                                                                    STATUS_IMPORTACAO,
                                                                    NUMERONFE,
                                                                    SERIE,
                                                                    NATOPER,
                                                                    DATAEMISSAO,
                                                                    DATACRIACAO,
                                                                    VLNFTOTAL,
                                                                    VLICMS,
                                                                    VLII,
                                                                    VLIPI,
                                                                    VLPIS,
                                                                    VLCOFINS,
                                                                    VLFRETE,
                                                                    VLDESCONTO,
                                                                    VLPRODUTOS,
                                                                    VLOUTROS,
                                                                    VLTRBTOTAL,
                                                                    INF_COMPL,
                                                                    PEDIDO,
                                                                    TIPONF,
                                                                    XML_TEXTO,
                                                                    ID,
                                                                    RECCREATEDBY,
                                                                    RECCREATEDON,
                                                                    RECMODIFIEDBY,
                                                                    RECMODIFIEDON
                                                                )
                                                                SELECT 
                                                                    :CHAVEACESSO,
                                                                    :PROTOCOLO,
                                                                    :CNPJ_EMISSOR,
                                                                    :IE_EMISSOR,
                                                                    :NOME_EMISSOR,
                                                                    :CNPJ_DESTINATARIO,
                                                                    :NOME_DESTINATARIO,
                                                                    :STATUS_IMPORTACAO,
                                                                    :NUMERONFE,
                                                                    :SERIE,
                                                                    :NATOPER,
                                                                    :DATAEMISSAO,
                                                                    :DATACRIACAO,
                                                                    :VLNFTOTAL,
                                                                    :VLICMS,
                                                                    :VLII,
                                                                    :VLIPI,
                                                                    :VLPIS,
                                                                    :VLCOFINS,
                                                                    :VLFRETE,
                                                                    :VLDESCONTO,
                                                                    :VLPRODUTOS,
                                                                    :VLOUTROS,
                                                                    :VLTRBTOTAL,
                                                                    :INF_COMPL,
                                                                    :PEDIDO,
                                                                    :TIPONF,
                                                                    :XML_TEXTO,
                                                                    :ID,
                                                                    :RECCREATEDBY,
                                                                    :RECCREATEDON,
                                                                    :RECMODIFIEDBY,
                                                                    :RECMODIFIEDON
                                                                FROM DUAL
                                                                WHERE :DATAEMISSAO >= :DATAEMISSAONFE
                                                                AND :TIPONF = 0
                                                                AND NOT EXISTS (SELECT 1 FROM LORDEVIO_NFE WHERE CHAVEACESSO = :CHAVEACESSO)";



						OracleCommand dbCommand4 = new OracleCommand(squery, dbConnection);
						// BindByName is required for the same reason as in the other method:
						// repeated placeholders and parameters added out of SQL order.
						dbCommand4.BindByName = true;
						dbCommand4.Parameters.Add(new OracleParameter("CHAVEACESSO", chaveacesso));
						dbCommand4.Parameters.Add(new OracleParameter("PROTOCOLO", protocolo));
						dbCommand4.Parameters.Add(new OracleParameter("CNPJ_EMISSOR", emit_cnpj));
						dbCommand4.Parameters.Add(new OracleParameter("IE_EMISSOR", emit_ie));
						dbCommand4.Parameters.Add(new OracleParameter("NOME_EMISSOR", emit_nome));
						dbCommand4.Parameters.Add(new OracleParameter("CNPJ_DESTINATARIO", dest_cnpj));
						dbCommand4.Parameters.Add(new OracleParameter("NOME_DESTINATARIO", dest_nome));
						dbCommand4.Parameters.Add(new OracleParameter("STATUS_IMPORTACAO", status_importacao));
						dbCommand4.Parameters.Add(new OracleParameter("NUMERONFE", numeronfe));
						dbCommand4.Parameters.Add(new OracleParameter("SERIE", serie));
						dbCommand4.Parameters.Add(new OracleParameter("NATOPER", natoper));
						dbCommand4.Parameters.Add(new OracleParameter("DATAEMISSAO", dataemissao));
						dbCommand4.Parameters.Add(new OracleParameter("DATACRIACAO", datacriacao));
						dbCommand4.Parameters.Add(new OracleParameter("VLNFTOTAL", vlnftotal));
						dbCommand4.Parameters.Add(new OracleParameter("VLICMS", vlicms));
						dbCommand4.Parameters.Add(new OracleParameter("VLII", vlii));
						dbCommand4.Parameters.Add(new OracleParameter("VLIPI", vlipi));
						dbCommand4.Parameters.Add(new OracleParameter("VLPIS", vlpis));
						dbCommand4.Parameters.Add(new OracleParameter("VLCOFINS", vlcofins));
						dbCommand4.Parameters.Add(new OracleParameter("VLFRETE", vlfrete));
						dbCommand4.Parameters.Add(new OracleParameter("VLDESCONTO", vldesconto));
						dbCommand4.Parameters.Add(new OracleParameter("VLPRODUTOS", vlprodutos));
						dbCommand4.Parameters.Add(new OracleParameter("VLOUTROS", vloutros));
						dbCommand4.Parameters.Add(new OracleParameter("VLTRBTOTAL", vltrbtotal));
						dbCommand4.Parameters.Add(new OracleParameter("INF_COMPL", inf_compl));
						dbCommand4.Parameters.Add(new OracleParameter("PEDIDO", pedido));
						dbCommand4.Parameters.Add(new OracleParameter("TIPONF", tiponf));
						dbCommand4.Parameters.Add(new OracleParameter("XML_TEXTO", XmlTexto));
						dbCommand4.Parameters.Add(new OracleParameter("ID", ID));
						// This is the same lower bound from LORDEVIO_CONFIG, shared by every row
						// of this call.
						dbCommand4.Parameters.Add(new OracleParameter("DATAEMISSAONFE", dtainicio));
						
						dbCommand4.Parameters.Add(new OracleParameter("RECCREATEDBY", reccreatedby));
						dbCommand4.Parameters.Add(new OracleParameter("RECCREATEDON", reccreatedon));
						dbCommand4.Parameters.Add(new OracleParameter("RECMODIFIEDBY", recmodifiedby));
						dbCommand4.Parameters.Add(new OracleParameter("RECMODIFIEDON", recmodifiedon));



						// Inserts one row or none; the count is not inspected.
						dbCommand4.ExecuteNonQuery();
					}

				}
				catch (Exception ex)
				{
					/* Pega as exceptions, que tentarem evitar um programa qualquer fazer essa leitura, e as registra no LORDEVIO_LOG */
					var connectionerro = new OracleConnection(constring);
					connectionerro.Open();
					// The log row carries this method's routine name, so entries from the two
					// methods can be told apart.
					string queryinsertlog = @"BEGIN
                                        INSERT INTO LORDEVIO_LOG (ID, DATAHORA, MENSAGEM)
                                        VALUES ((SELECT NVL(MAX(ID), 0) + 1 FROM LORDEVIO_LOG), SYSDATE, 'Problema na rotina Oracle_Qive_NFe.Oracle_Importa_LordeVio_NFe_Entrada ' || :MENSAGEM);

                                        COMMIT;
                                    END;";
					var cmderro = new OracleCommand(queryinsertlog, connectionerro);
					cmderro.Parameters.Add("@MENSAGEM", OracleDbType.Varchar2).Value = ex.Message;
					cmderro.ExecuteNonQuery();
					connectionerro.Close();
				}
			}
			// This is the same UPDATE as in the other method. Calling this one also flags rows the
			// other method inserted but has not yet flagged, for example after that method ended
			// early.
			squery = @"BEGIN
                        UPDATE LORDEVIO_XML 
                        SET STATUS = 1 
                        WHERE ID IN (SELECT ID FROM LORDEVIO_NFE) 
                        AND TIPO = 'NFe';

                        COMMIT;
                    END;";

			OracleCommand dbCommand5 = new OracleCommand(squery, dbConnection);
			dbCommand5.ExecuteNonQuery();

			// Closes the session shared by the reader, the inserts and the update.
			dbConnection.Close();
		}
	}
}
