/*
 * Turns stored invoice XML into item rows. Each public method reads a bounded batch of documents
 * that have no item rows yet, cleans the text with a small helper and parses it. When the root is
 * nfeProc, it walks every det element and inserts one row per line through a fresh connection,
 * while the batch reader keeps the first connection busy. Importa_Item copies the prod block plus
 * its import, export, traceability, fuel and tax groups into a wide row. Importa_Item_NFCe copies
 * only the prod block into a separate table. A failure on a document is written to a log table and
 * the loop moves on to the next row.
 */
using System;
using System.Data.SqlClient;
using System.Xml;
using System.Globalization;

namespace Importacao_XML
{
    /// <summary>
    /// Has only static methods and no fields, so calls share no state except the database. The two
    /// import methods read and write different invoice and item tables and share only the log
    /// table, so they can be called in either order.
    /// </summary>
    class Desmembra_Item
    {
        /// <summary>
        /// constring is used for every connection opened here: the batch reader, each per-line
        /// insert and the log write. limiteitens is text that becomes the TOP bound; "200" reads at
        /// most 200 pending documents per call. The method returns nothing: success shows up as new
        /// item rows and failure as log rows, so a caller learns the outcome only by querying those
        /// tables.
        /// </summary>
        public static void Importa_Item(string constring, string limiteitens)
        {
            // The numeric text in the XML uses a dot as the decimal mark, so every
            // Convert.ToDecimal below passes this en-US culture instead of relying on the
            // machine's. With it, "1234.50" becomes 1234.50m whatever the server's regional
            // settings are. The culture is not passed to DateTime.Parse or to the audit timestamp
            // formatting, which keep using the current culture.
            var dtCulture = new CultureInfo("en-US");
            SqlConnection myConnection;
            // Picks only invoices whose CHAVEACESSO has no row at all in the item table, which
            // makes the method resumable. A document that failed before any line was written comes
            // back on the next call. A document with even one stored line no longer matches and is
            // not read again, even if later lines of it failed.
            string sql_select = "SELECT TOP (@limite) XML_TEXTO from LORDEVIO_NFE WHERE NOT EXISTS (SELECT 1 FROM LORDEVIO_NFEITEM WHERE CHAVEACESSO = LORDEVIO_NFE.CHAVEACESSO)";
            myConnection = new SqlConnection(constring);
            // The command is bound to myConnection, and the open reader keeps that connection busy
            // until the loop ends. A SqlConnection can't run a second command while a reader is
            // open unless MARS is enabled in the connection string. That is why every insert and
            // log write below opens its own connection.
            SqlCommand myCommand = new SqlCommand(sql_select, myConnection);
            // The conversion runs before any try block, so a non-numeric limiteitens throws out of
            // the method before a row is read. A null string converts to 0, which gives TOP (0)
            // and an empty batch. A negative count is rejected by SQL Server when the reader is
            // executed.
            myCommand.Parameters.AddWithValue("@limite", Convert.ToInt64(limiteitens));
            myConnection.Open();
            // Rows are streamed one document at a time. Each document is handled fully, with all
            // its lines inserted, before Read moves on to the next.
            SqlDataReader myReader = myCommand.ExecuteReader();
          
            // Each document gets its own try, so a failure is logged and the batch continues with
            // the next row. Only Read itself, or a failing log insert in the catch, can end the
            // loop early by throwing.
            while (myReader.Read())
            {
                try
                {

                    // Column 0 is XML_TEXTO. GetString throws when the column holds NULL, which
                    // lands in the catch and is logged like a parse error, leaving that invoice
                    // pending.
                    string xml = myReader.GetString(0);
                    // The helper removes a single leading character whose code is 65279 and leaves
                    // any other text unchanged, so LoadXml sees the document starting at its first
                    // markup character.
                    xml = LimparXml(xml);

                    XmlDocument doc = new XmlDocument();
                    // LoadXml parses the whole string in memory. Malformed text raises an
                    // XmlException whose message goes to the log, and because no line was written
                    // the document is picked up again on the next call.
                    doc.LoadXml(xml);
                    XmlElement root = doc.DocumentElement;

                    // Only documents whose root element is named exactly nfeProc are split into
                    // lines. Name includes any prefix, so a root written as x:nfeProc does not
                    // match. A non-matching document is skipped without a log entry and, since it
                    // gets no item row, it matches the batch query again on every later call and
                    // takes up one of the TOP slots.
                    if ((root.Name == "nfeProc"))
                    {

                        using SqlConnection myConnection2 = new SqlConnection(constring);
                        myConnection2.Open();

                        // In XmlDocument's XPath 1.0, an unprefixed name matches only elements in
                        // no namespace. The invoice elements are looked up in the namespace
                        // registered here, so every path below must use the nfe prefix; written
                        // without it, every SelectSingleNode would return null.
                        var nsManager = new XmlNamespaceManager(doc.NameTable);
                        // The prefix belongs to this manager only. It does not have to match any
                        // prefix used inside the document; only the namespace URI has to agree.
                        nsManager.AddNamespace("nfe", "http://www.portalfiscal.inf.br/nfe");

                        // The access key is taken from protNFe/infProt, searched anywhere in the
                        // document with //. If that section is absent the key becomes an empty
                        // string and lines are stored under an empty CHAVEACESSO. Those rows never
                        // match the invoice's own key, so the invoice stays pending, and on the
                        // next pass the insert's NOT EXISTS skips the item numbers already stored
                        // under the empty key.
                        var v_chNFe = doc.SelectSingleNode("//nfe:protNFe/nfe:infProt/nfe:chNFe", nsManager)?.InnerText ?? "";



                        // The audit values are fixed for the whole document: the user text is a
                        // constant, and the timestamps are taken once here rather than per line,
                        // so every line of one invoice carries the same created and modified time.
                        string v_reccreatedby = "importador";
                        // The custom pattern is applied with the current culture, where / and :
                        // stand for that culture's date and time separators, so the exact text
                        // depends on the machine's regional settings. It is sent as an nvarchar
                        // parameter, and any conversion to a date type happens on the server.
                        string v_reccreatedon = System.DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
                        string v_recmodifiedby = "importador";
                        // This is a separate DateTime.Now call, so the modified value can differ
                        // from the created value when a second boundary passes between the two
                        // calls.
                        string v_recmodifiedon = System.DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");



                        // //nfe:det collects every det element in document order, wherever it
                        // sits. Each det is one invoice line and becomes at most one row.
                        XmlNodeList produtos = doc.SelectNodes("//nfe:det", nsManager);

                        // A document with no det elements runs the loop zero times and writes
                        // nothing, so the invoice stays pending for the next call.
                        if (produtos != null)
                        {

                            // Every lookup below is relative to this det node, so nfe:prod/... and
                            // nfe:imposto/... resolve only inside the current line.
                            // SelectSingleNode returns the first match or null and converts
                            // nothing, so this stage can't throw on absent elements; all parsing
                            // is deferred to the block that follows the cProd/xProd check.
                            foreach (XmlNode produto in produtos)
                            {
                                //PRODUTO             
                                var v_cProd = produto.SelectSingleNode("nfe:prod/nfe:cProd", nsManager);
                                // These are the prod block paths. cProd and xProd decide below
                                // whether the line is stored at all. The remaining prod children
                                // are read the same way and are either required or given a default
                                // in the conversion step.
                                var v_xProd = produto.SelectSingleNode("nfe:prod/nfe:xProd", nsManager);
                                var v_cEAN = produto.SelectSingleNode("nfe:prod/nfe:cEAN", nsManager);
                                var v_ncm = produto.SelectSingleNode("nfe:prod/nfe:NCM", nsManager);
                                var v_cfop = produto.SelectSingleNode("nfe:prod/nfe:CFOP", nsManager);
                                var v_ucom = produto.SelectSingleNode("nfe:prod/nfe:uCom", nsManager);
                                var v_qcom = produto.SelectSingleNode("nfe:prod/nfe:qCom", nsManager);
                                var v_vUnCom = produto.SelectSingleNode("nfe:prod/nfe:vUnCom", nsManager);
                                var v_vProd = produto.SelectSingleNode("nfe:prod/nfe:vProd", nsManager);
                                var v_eanTrib = produto.SelectSingleNode("nfe:prod/nfe:cEANTrib", nsManager);
                                var v_uTrib = produto.SelectSingleNode("nfe:prod/nfe:uTrib", nsManager);
                                var v_qTrib = produto.SelectSingleNode("nfe:prod/nfe:qTrib", nsManager);
                                var v_vUnTrib = produto.SelectSingleNode("nfe:prod/nfe:vUnTrib", nsManager);
                                // vFrete, vSeg, vDesc and vOutro are treated as optional later and
                                // fall back to zero when absent, unlike the quantity and price
                                // fields above, which are required.
                                var v_vFrete = produto.SelectSingleNode("nfe:prod/nfe:vFrete", nsManager);
                                var v_vSeg = produto.SelectSingleNode("nfe:prod/nfe:vSeg", nsManager);
                                var v_vDesc = produto.SelectSingleNode("nfe:prod/nfe:vDesc", nsManager);
                                var v_vOutro = produto.SelectSingleNode("nfe:prod/nfe:vOutro", nsManager);
                                var v_indTot = produto.SelectSingleNode("nfe:prod/nfe:indTot", nsManager);

                                // The DI paths read only the first DI under prod, because
                                // SelectSingleNode stops at the first match. If a line has several
                                // DI elements, the later ones are not stored.
                                var v_DI_nDI = produto.SelectSingleNode("nfe:prod/nfe:DI/nfe:nDI", nsManager);
                                var v_DI_dDI = produto.SelectSingleNode("nfe:prod/nfe:DI/nfe:dDI", nsManager);
                                var v_DI_xLocDesemb = produto.SelectSingleNode("nfe:prod/nfe:DI/nfe:xLocDesemb", nsManager);
                                var v_DI_UFDesemb = produto.SelectSingleNode("nfe:prod/nfe:DI/nfe:UFDesemb", nsManager);
                                var v_DI_dDesemb = produto.SelectSingleNode("nfe:prod/nfe:DI/nfe:dDesemb", nsManager);
                                var v_DI_tpViaTransp = produto.SelectSingleNode("nfe:prod/nfe:DI/nfe:tpViaTransp", nsManager);
                                var v_DI_vAFRMM = produto.SelectSingleNode("nfe:prod/nfe:DI/nfe:vAFRMM", nsManager);
                                var v_DI_tpIntermedio = produto.SelectSingleNode("nfe:prod/nfe:DI/nfe:tpIntermedio", nsManager);
                                var v_DI_CNPJ = produto.SelectSingleNode("nfe:prod/nfe:DI/nfe:CNPJ", nsManager);
                                var v_DI_UFTerceiro = produto.SelectSingleNode("nfe:prod/nfe:DI/nfe:UFTerceiro", nsManager);
                                var v_DI_cExportador = produto.SelectSingleNode("nfe:prod/nfe:DI/nfe:cExportador", nsManager);

                                // adi is nested inside DI, so these paths reach into the first
                                // DI's first adi. Any further adi elements of the same DI are not
                                // stored, since the row has one set of adi columns.
                                var v_DI_adi_nAdicao = produto.SelectSingleNode("nfe:prod/nfe:DI/nfe:adi/nfe:nAdicao", nsManager);
                                var v_DI_adi_nSeqAdic = produto.SelectSingleNode("nfe:prod/nfe:DI/nfe:adi/nfe:nSeqAdic", nsManager);
                                var v_DI_adi_cFabricante = produto.SelectSingleNode("nfe:prod/nfe:DI/nfe:adi/nfe:cFabricante", nsManager);
                                var v_DI_adi_vDescDI = produto.SelectSingleNode("nfe:prod/nfe:DI/nfe:adi/nfe:vDescDI", nsManager);
                                var v_DI_adi_nDraw = produto.SelectSingleNode("nfe:prod/nfe:DI/nfe:adi/nfe:nDraw", nsManager);

                                // nDraw sits directly under detExport. The three fields after it
                                // come from detExport's exportInd child. As with DI, only the
                                // first detExport of the line is seen.
                                var v_detExport_nDraw = produto.SelectSingleNode("nfe:prod/nfe:detExport/nfe:nDraw", nsManager);

                                // These are the exportInd children. chNFe here is a key referenced
                                // by the line and is unrelated to the invoice's own key taken from
                                // protNFe.
                                var v_detExport_exportInd_nRE = produto.SelectSingleNode("nfe:prod/nfe:detExport/nfe:exportInd/nfe:nRE", nsManager);
                                var v_detExport_exportInd_chNFe = produto.SelectSingleNode("nfe:prod/nfe:detExport/nfe:exportInd/nfe:chNFe", nsManager);
                                var v_detExport_exportInd_qExport = produto.SelectSingleNode("nfe:prod/nfe:detExport/nfe:exportInd/nfe:qExport", nsManager);


                                // The order reference, order item and FCI number are single
                                // optional values directly under prod. All three become empty
                                // strings when absent.
                                var v_xPed = produto.SelectSingleNode("nfe:prod/nfe:xPed", nsManager);
                                var v_nItemPed = produto.SelectSingleNode("nfe:prod/nfe:nItemPed", nsManager);
                                var v_nFCI = produto.SelectSingleNode("nfe:prod/nfe:nFCI", nsManager);

                                // Both rastro and med have nLote, qLote, dFab and dVal children.
                                // The distinct path prefixes keep the two groups apart, so each
                                // variable reads only its own group.
                                var v_rastro_nLote = produto.SelectSingleNode("nfe:prod/nfe:rastro/nfe:nLote", nsManager);
                                var v_rastro_qLote = produto.SelectSingleNode("nfe:prod/nfe:rastro/nfe:qLote", nsManager);
                                var v_rastro_dFab = produto.SelectSingleNode("nfe:prod/nfe:rastro/nfe:dFab", nsManager);
                                var v_rastro_dVal = produto.SelectSingleNode("nfe:prod/nfe:rastro/nfe:dVal", nsManager);
                                var v_rastro_cAgreg = produto.SelectSingleNode("nfe:prod/nfe:rastro/nfe:cAgreg", nsManager);

                                // The med group is read here. Its two dates are parsed and
                                // reformatted later, unlike the rastro dates, which pass through
                                // as raw text.
                                var v_med_nLote = produto.SelectSingleNode("nfe:prod/nfe:med/nfe:nLote", nsManager);
                                var v_med_qLote = produto.SelectSingleNode("nfe:prod/nfe:med/nfe:qLote", nsManager);
                                var v_med_dFab = produto.SelectSingleNode("nfe:prod/nfe:med/nfe:dFab", nsManager);
                                var v_med_dVal = produto.SelectSingleNode("nfe:prod/nfe:med/nfe:dVal", nsManager);
                                var v_med_vPMC = produto.SelectSingleNode("nfe:prod/nfe:med/nfe:vPMC", nsManager);

                                // The arma fields are read from the first arma element of the
                                // line. All four are later stored as text, including the serial
                                // and barrel numbers.
                                var v_arma_tpArma = produto.SelectSingleNode("nfe:prod/nfe:arma/nfe:tpArma", nsManager);
                                var v_arma_nSerie = produto.SelectSingleNode("nfe:prod/nfe:arma/nfe:nSerie", nsManager);
                                var v_arma_nCano = produto.SelectSingleNode("nfe:prod/nfe:arma/nfe:nCano", nsManager);
                                var v_arma_descr = produto.SelectSingleNode("nfe:prod/nfe:arma/nfe:descr", nsManager);

                                // These are the comb fields. pMixGN and qTemp are parsed as
                                // decimals later, while cProdANP, CODIF and UFCons stay text.
                                var v_comb_cProdANP = produto.SelectSingleNode("nfe:prod/nfe:comb/nfe:cProdANP", nsManager);
                                var v_comb_pMixGN = produto.SelectSingleNode("nfe:prod/nfe:comb/nfe:pMixGN", nsManager);
                                var v_comb_CODIF = produto.SelectSingleNode("nfe:prod/nfe:comb/nfe:CODIF", nsManager);
                                var v_comb_qTemp = produto.SelectSingleNode("nfe:prod/nfe:comb/nfe:qTemp", nsManager);
                                var v_comb_UFCons = produto.SelectSingleNode("nfe:prod/nfe:comb/nfe:UFCons", nsManager);

                                // CIDE is nested one level deeper inside comb. Its three values
                                // are all parsed as decimals and default to zero.
                                var v_comb_CIDE_qBCProd = produto.SelectSingleNode("nfe:prod/nfe:comb/nfe:CIDE/nfe:qBCProd", nsManager);
                                var v_comb_CIDE_vAliqProd = produto.SelectSingleNode("nfe:prod/nfe:comb/nfe:CIDE/nfe:vAliqProd", nsManager);
                                var v_comb_CIDE_vCIDE = produto.SelectSingleNode("nfe:prod/nfe:comb/nfe:CIDE/nfe:vCIDE", nsManager);

                                //ICMS
                                var v_ICMS00_orig = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMS00/nfe:orig", nsManager);
                                // Each ICMS variant group is looked up by its own element name.
                                // When a line carries a single variant, the lookups for the other
                                // variants return null and become empty text or zero, so the row
                                // has one column set per variant with only the matching set
                                // filled.
                                var v_ICMS00_CST = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMS00/nfe:CST", nsManager);
                                var v_ICMS00_modBC = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMS00/nfe:modBC", nsManager);
                                var v_ICMS00_vBC = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMS00/nfe:vBC", nsManager);
                                var v_ICMS00_pICMS = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMS00/nfe:pICMS", nsManager);
                                var v_ICMS00_vICMS = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMS00/nfe:vICMS", nsManager);

                                // ICMS10 has both the own-operation fields (modBC, vBC, pICMS,
                                // vICMS) and the ST fields (modBCST to vICMSST). Each path names
                                // ICMS10 explicitly, so same-named children of other variants are
                                // never mixed into these variables.
                                var v_ICMS10_orig = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMS10/nfe:orig", nsManager);
                                var v_ICMS10_CST = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMS10/nfe:CST", nsManager);
                                var v_ICMS10_modBC = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMS10/nfe:modBC", nsManager);
                                var v_ICMS10_vBC = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMS10/nfe:vBC", nsManager);
                                var v_ICMS10_pICMS = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMS10/nfe:pICMS", nsManager);
                                var v_ICMS10_vICMS = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMS10/nfe:vICMS", nsManager);
                                var v_ICMS10_modBCST = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMS10/nfe:modBCST", nsManager);
                                var v_ICMS10_pMVAST = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMS10/nfe:pMVAST", nsManager);
                                var v_ICMS10_pRedBCST = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMS10/nfe:pRedBCST", nsManager);
                                var v_ICMS10_vBCST = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMS10/nfe:vBCST", nsManager);
                                var v_ICMS10_pICMSST = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMS10/nfe:pICMSST", nsManager);
                                var v_ICMS10_vICMSST = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMS10/nfe:vICMSST", nsManager);

                                // ICMS20 adds pRedBC and the vICMSDeson/motDesICMS pair to the
                                // base fields. It has no ST fields.
                                var v_ICMS20_orig = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMS20/nfe:orig", nsManager);
                                var v_ICMS20_CST = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMS20/nfe:CST", nsManager);
                                var v_ICMS20_modBC = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMS20/nfe:modBC", nsManager);
                                var v_ICMS20_pRedBC = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMS20/nfe:pRedBC", nsManager);
                                var v_ICMS20_vBC = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMS20/nfe:vBC", nsManager);
                                var v_ICMS20_pICMS = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMS20/nfe:pICMS", nsManager);
                                var v_ICMS20_vICMS = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMS20/nfe:vICMS", nsManager);
                                var v_ICMS20_vICMSDeson = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMS20/nfe:vICMSDeson", nsManager);
                                var v_ICMS20_motDesICMS = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMS20/nfe:motDesICMS", nsManager);

                                // ICMS30 has no own-operation base fields, only the ST set plus
                                // vICMSDeson and motDesICMS. Its column set therefore differs from
                                // ICMS10's even though several names coincide.
                                var v_ICMS30_orig = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMS30/nfe:orig", nsManager);
                                var v_ICMS30_CST = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMS30/nfe:CST", nsManager);
                                var v_ICMS30_modBCST = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMS30/nfe:modBCST", nsManager);
                                var v_ICMS30_pMVAST = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMS30/nfe:pMVAST", nsManager);
                                var v_ICMS30_pRedBCST = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMS30/nfe:pRedBCST", nsManager);
                                var v_ICMS30_vBCST = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMS30/nfe:vBCST", nsManager);
                                var v_ICMS30_pICMSST = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMS30/nfe:pICMSST", nsManager);
                                var v_ICMS30_vICMSST = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMS30/nfe:vICMSST", nsManager);
                                var v_ICMS30_vICMSDeson = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMS30/nfe:vICMSDeson", nsManager);
                                var v_ICMS30_motDesICMS = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMS30/nfe:motDesICMS", nsManager);

                                // ICMS40 carries only orig, CST and the deson pair. A line under
                                // this variant fills four columns of the ICMS section and leaves
                                // the others '' or 0.
                                var v_ICMS40_orig = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMS40/nfe:orig", nsManager);
                                var v_ICMS40_CST = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMS40/nfe:CST", nsManager);
                                var v_ICMS40_vICMSDeson = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMS40/nfe:vICMSDeson", nsManager);
                                var v_ICMS40_motDesICMS = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMS40/nfe:motDesICMS", nsManager);

                                // Besides the base fields, ICMS51 reads vICMSOp, pDif and
                                // vICMSDif. All numeric ones are converted as decimals with a zero
                                // default.
                                var v_ICMS51_orig = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMS51/nfe:orig", nsManager);
                                var v_ICMS51_CST = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMS51/nfe:CST", nsManager);
                                var v_ICMS51_modBC = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMS51/nfe:modBC", nsManager);
                                var v_ICMS51_pRedBC = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMS51/nfe:pRedBC", nsManager);
                                var v_ICMS51_vICMSOp = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMS51/nfe:vICMSOp", nsManager);
                                var v_ICMS51_pDif = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMS51/nfe:pDif", nsManager);
                                var v_ICMS51_vICMSDif = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMS51/nfe:vICMSDif", nsManager);
                                var v_ICMS51_vBC = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMS51/nfe:vBC", nsManager);
                                var v_ICMS51_pICMS = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMS51/nfe:pICMS", nsManager);
                                var v_ICMS51_vICMS = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMS51/nfe:vICMS", nsManager);

                                // ICMS60 reads only orig, CST, vBCSTRet and vICMSSTRet.
                                var v_ICMS60_orig = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMS60/nfe:orig", nsManager);
                                var v_ICMS60_CST = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMS60/nfe:CST", nsManager);
                                var v_ICMS60_vBCSTRet = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMS60/nfe:vBCSTRet", nsManager);
                                var v_ICMS60_vICMSSTRet = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMS60/nfe:vICMSSTRet", nsManager);

                                // ICMS70 and ICMS90 share the widest field set here: base, base
                                // reduction, ST and deson fields. Each is read under its own group
                                // name.
                                var v_ICMS70_orig = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMS70/nfe:orig", nsManager);
                                var v_ICMS70_CST = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMS70/nfe:CST", nsManager);
                                var v_ICMS70_modBC = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMS70/nfe:modBC", nsManager);
                                var v_ICMS70_pRedBC = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMS70/nfe:pRedBC", nsManager);
                                var v_ICMS70_vBC = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMS70/nfe:vBC", nsManager);
                                var v_ICMS70_pICMS = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMS70/nfe:pICMS", nsManager);
                                var v_ICMS70_vICMS = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMS70/nfe:vICMS", nsManager);
                                var v_ICMS70_modBCST = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMS70/nfe:modBCST", nsManager);
                                var v_ICMS70_pMVAST = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMS70/nfe:pMVAST", nsManager);
                                var v_ICMS70_pRedBCST = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMS70/nfe:pRedBCST", nsManager);
                                var v_ICMS70_vBCST = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMS70/nfe:vBCST", nsManager);
                                var v_ICMS70_pICMSST = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMS70/nfe:pICMSST", nsManager);
                                var v_ICMS70_vICMSST = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMS70/nfe:vICMSST", nsManager);
                                var v_ICMS70_vICMSDeson = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMS70/nfe:vICMSDeson", nsManager);
                                var v_ICMS70_motDesICMS = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMS70/nfe:motDesICMS", nsManager);

                                // ICMS90 uses the same field set as ICMS70, looked up under
                                // ICMS90. A line under one of the two leaves the other's columns
                                // at '' and 0.
                                var v_ICMS90_orig = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMS90/nfe:orig", nsManager);
                                var v_ICMS90_CST = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMS90/nfe:CST", nsManager);
                                var v_ICMS90_modBC = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMS90/nfe:modBC", nsManager);
                                var v_ICMS90_pRedBC = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMS90/nfe:pRedBC", nsManager);
                                var v_ICMS90_vBC = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMS90/nfe:vBC", nsManager);
                                var v_ICMS90_pICMS = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMS90/nfe:pICMS", nsManager);
                                var v_ICMS90_vICMS = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMS90/nfe:vICMS", nsManager);
                                var v_ICMS90_modBCST = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMS90/nfe:modBCST", nsManager);
                                var v_ICMS90_pMVAST = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMS90/nfe:pMVAST", nsManager);
                                var v_ICMS90_pRedBCST = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMS90/nfe:pRedBCST", nsManager);
                                var v_ICMS90_vBCST = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMS90/nfe:vBCST", nsManager);
                                var v_ICMS90_pICMSST = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMS90/nfe:pICMSST", nsManager);
                                var v_ICMS90_vICMSST = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMS90/nfe:vICMSST", nsManager);
                                var v_ICMS90_vICMSDeson = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMS90/nfe:vICMSDeson", nsManager);
                                var v_ICMS90_motDesICMS = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMS90/nfe:motDesICMS", nsManager);

                                // ICMSPart has the ICMS70 field set minus the deson pair, plus
                                // pBCOp (converted as a decimal) and UFST (kept as text).
                                var v_ICMSPart_orig = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMSPart/nfe:orig", nsManager);
                                var v_ICMSPart_CST = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMSPart/nfe:CST", nsManager);
                                var v_ICMSPart_modBC = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMSPart/nfe:modBC", nsManager);
                                var v_ICMSPart_vBC = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMSPart/nfe:vBC", nsManager);
                                var v_ICMSPart_pRedBC = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMSPart/nfe:pRedBC", nsManager);
                                var v_ICMSPart_pICMS = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMSPart/nfe:pICMS", nsManager);
                                var v_ICMSPart_vICMS = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMSPart/nfe:vICMS", nsManager);
                                var v_ICMSPart_modBCST = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMSPart/nfe:modBCST", nsManager);
                                var v_ICMSPart_pMVAST = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMSPart/nfe:pMVAST", nsManager);
                                var v_ICMSPart_pRedBCST = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMSPart/nfe:pRedBCST", nsManager);
                                var v_ICMSPart_vBCST = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMSPart/nfe:vBCST", nsManager);
                                var v_ICMSPart_pICMSST = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMSPart/nfe:pICMSST", nsManager);
                                var v_ICMSPart_vICMSST = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMSPart/nfe:vICMSST", nsManager);
                                var v_ICMSPart_pBCOp = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMSPart/nfe:pBCOp", nsManager);
                                var v_ICMSPart_UFST = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMSPart/nfe:UFST", nsManager);

                                // ICMSST carries the Ret pair shared with ICMS60 and adds
                                // vBCSTDest and vICMSSTDest.
                                var v_ICMSST_orig = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMSST/nfe:orig", nsManager);
                                var v_ICMSST_CST = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMSST/nfe:CST", nsManager);
                                var v_ICMSST_vBCSTRet = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMSST/nfe:vBCSTRet", nsManager);
                                var v_ICMSST_vICMSSTRet = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMSST/nfe:vICMSSTRet", nsManager);
                                var v_ICMSST_vBCSTDest = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMSST/nfe:vBCSTDest", nsManager);
                                var v_ICMSST_vICMSSTDest = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMSST/nfe:vICMSSTDest", nsManager);

                                // The ICMSSN groups carry CSOSN where the groups above carry CST.
                                // Each CSOSN goes to its own column and is not merged with any CST
                                // column.
                                var v_ICMSSN101_orig = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMSSN101/nfe:orig", nsManager);
                                var v_ICMSSN101_CSOSN = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMSSN101/nfe:CSOSN", nsManager);
                                var v_ICMSSN101_pCredSN = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMSSN101/nfe:pCredSN", nsManager);
                                var v_ICMSSN101_vCredICMSSN = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMSSN101/nfe:vCredICMSSN", nsManager);

                                // The node variable for SN102's orig is spelled ORIG in capitals.
                                // It feeds v_ICMSSN102_orig_txt below, so a rename has to follow
                                // both spellings.
                                var v_ICMSSN102_ORIG = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMSSN102/nfe:orig", nsManager);
                                var v_ICMSSN102_CSOSN = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMSSN102/nfe:CSOSN", nsManager);

                                // ICMSSN201 has the ST set plus the credit pair
                                // pCredSN/vCredICMSSN.
                                var v_ICMSSN201_orig = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMSSN201/nfe:orig", nsManager);
                                var v_ICMSSN201_CSOSN = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMSSN201/nfe:CSOSN", nsManager);
                                var v_ICMSSN201_modBCST = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMSSN201/nfe:modBCST", nsManager);
                                var v_ICMSSN201_pMVAST = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMSSN201/nfe:pMVAST", nsManager);
                                var v_ICMSSN201_pRedBCST = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMSSN201/nfe:pRedBCST", nsManager);
                                var v_ICMSSN201_vBCST = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMSSN201/nfe:vBCST", nsManager);
                                var v_ICMSSN201_pICMSST = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMSSN201/nfe:pICMSST", nsManager);
                                var v_ICMSSN201_vICMSST = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMSSN201/nfe:vICMSST", nsManager);
                                var v_ICMSSN201_pCredSN = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMSSN201/nfe:pCredSN", nsManager);
                                var v_ICMSSN201_vCredICMSSN = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMSSN201/nfe:vCredICMSSN", nsManager);

                                // ICMSSN202 has the same ST set as ICMSSN201 but no credit pair.
                                var v_ICMSSN202_orig = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMSSN202/nfe:orig", nsManager);
                                var v_ICMSSN202_CSOSN = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMSSN202/nfe:CSOSN", nsManager);
                                var v_ICMSSN202_modBCST = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMSSN202/nfe:modBCST", nsManager);
                                var v_ICMSSN202_pMVAST = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMSSN202/nfe:pMVAST", nsManager);
                                var v_ICMSSN202_pRedBCST = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMSSN202/nfe:pRedBCST", nsManager);
                                var v_ICMSSN202_vBCST = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMSSN202/nfe:vBCST", nsManager);
                                var v_ICMSSN202_pICMSST = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMSSN202/nfe:pICMSST", nsManager);
                                var v_ICMSSN202_vICMSST = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMSSN202/nfe:vICMSST", nsManager);

                                // ICMSSN500 reads only the Ret pair besides orig and CSOSN.
                                var v_ICMSSN500_orig = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMSSN500/nfe:orig", nsManager);
                                var v_ICMSSN500_CSOSN = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMSSN500/nfe:CSOSN", nsManager);
                                var v_ICMSSN500_vBCSTRet = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMSSN500/nfe:vBCSTRet", nsManager);
                                var v_ICMSSN500_vICMSSTRet = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMSSN500/nfe:vICMSSTRet", nsManager);

                                // ICMSSN900 reads the base, reduction, ST and credit fields, the
                                // widest of the SN groups.
                                var v_ICMSSN900_orig = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMSSN900/nfe:orig", nsManager);
                                var v_ICMSSN900_CSOSN = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMSSN900/nfe:CSOSN", nsManager);
                                var v_ICMSSN900_modBC = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMSSN900/nfe:modBC", nsManager);
                                var v_ICMSSN900_vBC = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMSSN900/nfe:vBC", nsManager);
                                var v_ICMSSN900_pRedBC = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMSSN900/nfe:pRedBC", nsManager);
                                var v_ICMSSN900_pICMS = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMSSN900/nfe:pICMS", nsManager);
                                var v_ICMSSN900_vICMS = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMSSN900/nfe:vICMS", nsManager);
                                var v_ICMSSN900_modBCST = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMSSN900/nfe:modBCST", nsManager);
                                var v_ICMSSN900_pMVAST = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMSSN900/nfe:pMVAST", nsManager);
                                var v_ICMSSN900_pRedBCST = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMSSN900/nfe:pRedBCST", nsManager);
                                var v_ICMSSN900_vBCST = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMSSN900/nfe:vBCST", nsManager);
                                var v_ICMSSN900_pICMSST = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMSSN900/nfe:pICMSST", nsManager);
                                var v_ICMSSN900_vICMSST = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMSSN900/nfe:vICMSST", nsManager);
                                var v_ICMSSN900_pCredSN = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMSSN900/nfe:pCredSN", nsManager);
                                var v_ICMSSN900_vCredICMSSN = produto.SelectSingleNode("nfe:imposto/nfe:ICMS/nfe:ICMSSN900/nfe:vCredICMSSN", nsManager);

                                //IPI
                                var v_IPI_clEnq = produto.SelectSingleNode("nfe:imposto/nfe:IPI/nfe:clEnq", nsManager);
                                // clEnq, CNPJProd, cSelo, qSelo and cEnq sit directly under IPI.
                                // The CST values live inside IPINT or IPITrib and are read
                                // separately.
                                var v_IPI_CNPJProd = produto.SelectSingleNode("nfe:imposto/nfe:IPI/nfe:CNPJProd", nsManager);
                                var v_IPI_cSelo = produto.SelectSingleNode("nfe:imposto/nfe:IPI/nfe:cSelo", nsManager);
                                var v_IPI_qSelo = produto.SelectSingleNode("nfe:imposto/nfe:IPI/nfe:qSelo", nsManager);
                                var v_IPI_cEnq = produto.SelectSingleNode("nfe:imposto/nfe:IPI/nfe:cEnq", nsManager);

                                // This reads IPINT/CST. v_IPI_IPINT_CST reads the same path again,
                                // so the IPI_CST and IPI_IPINT_CST columns always receive the same
                                // text.
                                var v_IPI_CST = produto.SelectSingleNode("nfe:imposto/nfe:IPI/nfe:IPINT/nfe:CST", nsManager);

                                // The IPITrib values are read here. Both the rate pair (vBC/pIPI)
                                // and the unit pair (qUnid/vUnid) are looked up, and whichever
                                // pair is absent stays at zero.
                                var v_IPITrib_CST = produto.SelectSingleNode("nfe:imposto/nfe:IPI/nfe:IPITrib/nfe:CST", nsManager);
                                var v_IPITrib_vBC = produto.SelectSingleNode("nfe:imposto/nfe:IPI/nfe:IPITrib/nfe:vBC", nsManager);
                                var v_IPITrib_pIPI = produto.SelectSingleNode("nfe:imposto/nfe:IPI/nfe:IPITrib/nfe:pIPI", nsManager);
                                var v_IPITrib_qUnid = produto.SelectSingleNode("nfe:imposto/nfe:IPI/nfe:IPITrib/nfe:qUnid", nsManager);
                                var v_IPITrib_vUnid = produto.SelectSingleNode("nfe:imposto/nfe:IPI/nfe:IPITrib/nfe:vUnid", nsManager);
                                var v_IPITrib_vIPI = produto.SelectSingleNode("nfe:imposto/nfe:IPI/nfe:IPITrib/nfe:vIPI", nsManager);
                                var v_IPI_IPINT_CST = produto.SelectSingleNode("nfe:imposto/nfe:IPI/nfe:IPINT/nfe:CST", nsManager);

                                //II
                                var v_II_vBC = produto.SelectSingleNode("nfe:imposto/nfe:II/nfe:vBC", nsManager);
                                // These are the II values under imposto/II. All four are later
                                // converted as decimals with a zero default.
                                var v_II_vDespAdu = produto.SelectSingleNode("nfe:imposto/nfe:II/nfe:vDespAdu", nsManager);
                                var v_II_vII = produto.SelectSingleNode("nfe:imposto/nfe:II/nfe:vII", nsManager);
                                var v_II_vIOF = produto.SelectSingleNode("nfe:imposto/nfe:II/nfe:vIOF", nsManager);

                                //PIS
                                var v_PIS_PISAliq_CST = produto.SelectSingleNode("nfe:imposto/nfe:PIS/nfe:PISAliq/nfe:CST", nsManager);
                                // PIS appears under one of PISAliq, PISQtde, PISNT or PISOutr.
                                // Each of them is looked up, so the group actually present fills
                                // its own columns.
                                var v_PIS_PISAliq_vBC = produto.SelectSingleNode("nfe:imposto/nfe:PIS/nfe:PISAliq/nfe:vBC", nsManager);
                                var v_PIS_PISAliq_pPIS = produto.SelectSingleNode("nfe:imposto/nfe:PIS/nfe:PISAliq/nfe:pPIS", nsManager);
                                var v_PIS_PISAliq_vPIS = produto.SelectSingleNode("nfe:imposto/nfe:PIS/nfe:PISAliq/nfe:vPIS", nsManager);

                                // PISQtde carries a quantity base and a per-unit rate (qBCProd,
                                // vAliqProd) where PISAliq carries vBC and pPIS.
                                var v_PIS_PISQtde_CST = produto.SelectSingleNode("nfe:imposto/nfe:PIS/nfe:PISQtde/nfe:CST", nsManager);
                                var v_PIS_PISQtde_qBCProd = produto.SelectSingleNode("nfe:imposto/nfe:PIS/nfe:PISQtde/nfe:qBCProd", nsManager);
                                var v_PIS_PISQtde_vAliqProd = produto.SelectSingleNode("nfe:imposto/nfe:PIS/nfe:PISQtde/nfe:vAliqProd", nsManager);
                                var v_PIS_PISQtde_vPIS = produto.SelectSingleNode("nfe:imposto/nfe:PIS/nfe:PISQtde/nfe:vPIS", nsManager);

                                // PISNT has only CST. PISOutr carries both the rate fields and the
                                // quantity fields.
                                var v_PIS_PISNT_CST = produto.SelectSingleNode("nfe:imposto/nfe:PIS/nfe:PISNT/nfe:CST", nsManager);
                                var v_PIS_PISOutr_CST = produto.SelectSingleNode("nfe:imposto/nfe:PIS/nfe:PISOutr/nfe:CST", nsManager);
                                var v_PIS_PISOutr_vBC = produto.SelectSingleNode("nfe:imposto/nfe:PIS/nfe:PISOutr/nfe:vBC", nsManager);
                                var v_PIS_PISOutr_pPIS = produto.SelectSingleNode("nfe:imposto/nfe:PIS/nfe:PISOutr/nfe:pPIS", nsManager);
                                var v_PIS_PISOutr_qBCProd = produto.SelectSingleNode("nfe:imposto/nfe:PIS/nfe:PISOutr/nfe:qBCProd", nsManager);
                                var v_PIS_PISOutr_vAliqProd = produto.SelectSingleNode("nfe:imposto/nfe:PIS/nfe:PISOutr/nfe:vAliqProd", nsManager);
                                var v_PIS_PISOutr_vPIS = produto.SelectSingleNode("nfe:imposto/nfe:PIS/nfe:PISOutr/nfe:vPIS", nsManager);

                                // PISST sits beside PIS under imposto, not inside it, so its paths
                                // have no PIS/ segment.
                                var v_PISST_vBC = produto.SelectSingleNode("nfe:imposto/nfe:PISST/nfe:vBC", nsManager);
                                var v_PISST_pPIS = produto.SelectSingleNode("nfe:imposto/nfe:PISST/nfe:pPIS", nsManager);
                                var v_PISST_qBCProd = produto.SelectSingleNode("nfe:imposto/nfe:PISST/nfe:qBCProd", nsManager);
                                var v_PISST_vAliqProd = produto.SelectSingleNode("nfe:imposto/nfe:PISST/nfe:vAliqProd", nsManager);
                                var v_PISST_vPIS = produto.SelectSingleNode("nfe:imposto/nfe:PISST/nfe:vPIS", nsManager);

                                //COFINS
                                var v_COFINS_COFINSAliq_CST = produto.SelectSingleNode("nfe:imposto/nfe:COFINS/nfe:COFINSAliq/nfe:CST", nsManager);
                                // COFINS follows the same layout as PIS, with COFINSAliq,
                                // COFINSQtde, COFINSNT and COFINSOutr as alternative groups.
                                var v_COFINS_COFINSAliq_vBC = produto.SelectSingleNode("nfe:imposto/nfe:COFINS/nfe:COFINSAliq/nfe:vBC", nsManager);
                                var v_COFINS_COFINSAliq_pCOFINS = produto.SelectSingleNode("nfe:imposto/nfe:COFINS/nfe:COFINSAliq/nfe:pCOFINS", nsManager);
                                var v_COFINS_COFINSAliq_vCOFINS = produto.SelectSingleNode("nfe:imposto/nfe:COFINS/nfe:COFINSAliq/nfe:vCOFINS", nsManager);

                                // COFINSQtde uses the quantity base and per-unit rate in the same
                                // way as PISQtde.
                                var v_COFINS_COFINSQtde_CST = produto.SelectSingleNode("nfe:imposto/nfe:COFINS/nfe:COFINSQtde/nfe:CST", nsManager);
                                var v_COFINS_COFINSQtde_qBCProd = produto.SelectSingleNode("nfe:imposto/nfe:COFINS/nfe:COFINSQtde/nfe:qBCProd", nsManager);
                                var v_COFINS_COFINSQtde_vAliqProd = produto.SelectSingleNode("nfe:imposto/nfe:COFINS/nfe:COFINSQtde/nfe:vAliqProd", nsManager);
                                var v_COFINS_COFINSQtde_vCOFINS = produto.SelectSingleNode("nfe:imposto/nfe:COFINS/nfe:COFINSQtde/nfe:vCOFINS", nsManager);

                                // COFINSNT carries only CST. COFINSOutr mirrors PISOutr with
                                // pCOFINS and vCOFINS.
                                var v_COFINS_COFINSNT_CST = produto.SelectSingleNode("nfe:imposto/nfe:COFINS/nfe:COFINSNT/nfe:CST", nsManager);
                                var v_COFINS_COFINSOutr_CST = produto.SelectSingleNode("nfe:imposto/nfe:COFINS/nfe:COFINSOutr/nfe:CST", nsManager);
                                var v_COFINS_COFINSOutr_vBC = produto.SelectSingleNode("nfe:imposto/nfe:COFINS/nfe:COFINSOutr/nfe:vBC", nsManager);
                                var v_COFINS_COFINSOutr_pCOFINS = produto.SelectSingleNode("nfe:imposto/nfe:COFINS/nfe:COFINSOutr/nfe:pCOFINS", nsManager);
                                var v_COFINS_COFINSOutr_qBCProd = produto.SelectSingleNode("nfe:imposto/nfe:COFINS/nfe:COFINSOutr/nfe:qBCProd", nsManager);
                                var v_COFINS_COFINSOutr_vAliqProd = produto.SelectSingleNode("nfe:imposto/nfe:COFINS/nfe:COFINSOutr/nfe:vAliqProd", nsManager);
                                var v_COFINS_COFINSOutr_vCOFINS = produto.SelectSingleNode("nfe:imposto/nfe:COFINS/nfe:COFINSOutr/nfe:vCOFINS", nsManager);

                                // COFINSST is read as a sibling of COFINS under imposto, in the
                                // same way as PISST.
                                var v_COFINSST_vBC = produto.SelectSingleNode("nfe:imposto/nfe:COFINSST/nfe:vBC", nsManager);
                                var v_COFINSST_pCOFINS = produto.SelectSingleNode("nfe:imposto/nfe:COFINSST/nfe:pCOFINS", nsManager);
                                var v_COFINSST_qBCProd = produto.SelectSingleNode("nfe:imposto/nfe:COFINSST/nfe:qBCProd", nsManager);
                                var v_COFINSST_vAliqProd = produto.SelectSingleNode("nfe:imposto/nfe:COFINSST/nfe:vAliqProd", nsManager);
                                var v_COFINSST_vCOFINS = produto.SelectSingleNode("nfe:imposto/nfe:COFINSST/nfe:vCOFINS", nsManager);

                                //ISSQN
                                var v_ISSQN_vBC = produto.SelectSingleNode("nfe:imposto/nfe:ISSQN/nfe:vBC", nsManager);
                                // The ISSQN values are read here. The conversion step splits them
                                // into decimal amounts and text codes.
                                var v_ISSQN_vAliq = produto.SelectSingleNode("nfe:imposto/nfe:ISSQN/nfe:vAliq", nsManager);
                                var v_ISSQN_vISSQN = produto.SelectSingleNode("nfe:imposto/nfe:ISSQN/nfe:vISSQN", nsManager);
                                var v_ISSQN_cMunFG = produto.SelectSingleNode("nfe:imposto/nfe:ISSQN/nfe:cMunFG", nsManager);
                                var v_ISSQN_cListServ = produto.SelectSingleNode("nfe:imposto/nfe:ISSQN/nfe:cListServ", nsManager);
                                var v_ISSQN_vDeducao = produto.SelectSingleNode("nfe:imposto/nfe:ISSQN/nfe:vDeducao", nsManager);
                                var v_ISSQN_vOutro = produto.SelectSingleNode("nfe:imposto/nfe:ISSQN/nfe:vOutro", nsManager);
                                var v_ISSQN_vDescIncond = produto.SelectSingleNode("nfe:imposto/nfe:ISSQN/nfe:vDescIncond", nsManager);
                                var v_ISSQN_vDescCond = produto.SelectSingleNode("nfe:imposto/nfe:ISSQN/nfe:vDescCond", nsManager);
                                var v_ISSQN_vISSRet = produto.SelectSingleNode("nfe:imposto/nfe:ISSQN/nfe:vISSRet", nsManager);
                                var v_ISSQN_indISS = produto.SelectSingleNode("nfe:imposto/nfe:ISSQN/nfe:indISS", nsManager);
                                var v_ISSQN_cServico = produto.SelectSingleNode("nfe:imposto/nfe:ISSQN/nfe:cServico", nsManager);
                                var v_ISSQN_cMun = produto.SelectSingleNode("nfe:imposto/nfe:ISSQN/nfe:cMun", nsManager);
                                var v_ISSQN_cPais = produto.SelectSingleNode("nfe:imposto/nfe:ISSQN/nfe:cPais", nsManager);
                                var v_ISSQN_nProcesso = produto.SelectSingleNode("nfe:imposto/nfe:ISSQN/nfe:nProcesso", nsManager);
                                var v_ISSQN_indIncentivo = produto.SelectSingleNode("nfe:imposto/nfe:ISSQN/nfe:indIncentivo", nsManager);

                                var v_IS_CSTIS = produto.SelectSingleNode("nfe:imposto/nfe:IS/nfe:CSTIS", nsManager);
                                var v_IS_cClassTribIS = produto.SelectSingleNode("nfe:imposto/nfe:IS/nfe:cClassTribIS", nsManager);
                                var v_IS_vBCIS = produto.SelectSingleNode("nfe:imposto/nfe:IS/nfe:vBCIS", nsManager);
                                var v_IS_pIS = produto.SelectSingleNode("nfe:imposto/nfe:IS/nfe:pIS", nsManager);
                                var v_IS_pISEspec = produto.SelectSingleNode("nfe:imposto/nfe:IS/nfe:pISEspec", nsManager);
                                var v_IS_uTrib = produto.SelectSingleNode("nfe:imposto/nfe:IS/nfe:uTrib", nsManager);
                                var v_IS_qTrib = produto.SelectSingleNode("nfe:imposto/nfe:IS/nfe:qTrib", nsManager);
                                var v_IS_vIS = produto.SelectSingleNode("nfe:imposto/nfe:IS/nfe:vIS", nsManager);

                                // A line is stored only when both cProd and xProd exist. Otherwise
                                // it is skipped without a log entry, and if every line is skipped
                                // the invoice gets no rows and returns on the next call.
                                if ((v_cProd != null) && (v_xProd != null))
                                {

                                    // nItem becomes ITEM and, together with the key, forms the
                                    // duplicate check in the insert. A det without nItem makes the
                                    // attribute lookup null and throws; text that isn't an integer
                                    // throws FormatException. In both cases the catch logs it, the
                                    // remaining lines of this invoice are not processed, and lines
                                    // already inserted stay.
                                    int v_item = Convert.ToInt32(produto.Attributes["nItem"].Value);

                                    // cProd and xProd were checked for null above, so reading
                                    // their text can't fail. Their text is taken as is, without
                                    // trimming.
                                    string v_cProd_txt = v_cProd.InnerText;
                                    string v_xProd_txt = v_xProd.InnerText;
                                    // From here on, cEAN, NCM, CFOP and uCom are dereferenced
                                    // without a null check, so they are required. A missing one
                                    // throws NullReferenceException, which is logged for the whole
                                    // document.
                                    string v_cEAN_txt = v_cEAN.InnerText;
                                    string v_ncm_txt = v_ncm.InnerText;
                                    string v_cfop_txt = v_cfop.InnerText;
                                    string v_ucom_txt = v_ucom.InnerText;
                                    // Quantities and prices are parsed with the en-US culture, so
                                    // "10.5000" gives 10.5000m. These fields are required. Text
                                    // with a comma decimal mark such as "10,5" parses as 105,
                                    // because under this culture the comma is a group separator.
                                    decimal v_qCom_txt = Convert.ToDecimal(v_qcom.InnerText, dtCulture);
                                    decimal v_vUnCom_txt = Convert.ToDecimal(v_vUnCom.InnerText, dtCulture);
                                    decimal v_vProd_txt = Convert.ToDecimal(v_vProd.InnerText, dtCulture);
                                    // cEANTrib and uTrib are required text, like the commercial
                                    // EAN and unit.
                                    string v_eanTrib_txt = v_eanTrib.InnerText;
                                    string v_uTrib_txt = v_uTrib.InnerText;
                                    // qTrib and vUnTrib are required and parsed the same way as
                                    // qCom and vUnCom.
                                    decimal v_qTrib_txt = Convert.ToDecimal(v_qTrib.InnerText, dtCulture);
                                    decimal v_vUnTrib_txt = Convert.ToDecimal(v_vUnTrib.InnerText, dtCulture);
                                    // The optional amounts fall back to the text "0.00", which
                                    // parses to zero. An absent vFrete, vSeg, vDesc or vOutro is
                                    // therefore stored as 0, not NULL.
                                    decimal v_vFrete_txt = Convert.ToDecimal(v_vFrete?.InnerText ?? "0.00", dtCulture);
                                    decimal v_vSeg_txt = Convert.ToDecimal(v_vSeg?.InnerText ?? "0.00", dtCulture);
                                    decimal v_vDesc_txt = Convert.ToDecimal(v_vDesc?.InnerText ?? "0.00", dtCulture);
                                    decimal v_vOutro_txt = Convert.ToDecimal(v_vOutro?.InnerText ?? "0.00", dtCulture);
                                    // indTot is required too. It is kept as text and is not
                                    // parsed.
                                    string v_indTot_txt = v_indTot.InnerText;

                                    // For optional text, ?.InnerText yields null for an absent
                                    // element and ?? turns that into an empty string, so these
                                    // columns get '' rather than NULL. An element that is present
                                    // but empty also gives ''.
                                    string v_DI_nDI_txt = v_DI_nDI?.InnerText ?? "";
                                    string v_DI_dDI_txt = v_DI_dDI?.InnerText ?? "";
                                    string v_DI_xLocDesemb_txt = v_DI_xLocDesemb?.InnerText ?? "";
                                    string v_DI_UFDesemb_txt = v_DI_UFDesemb?.InnerText ?? "";
                                    string v_DI_dDesemb_txt = v_DI_dDesemb?.InnerText ?? "";
                                    string v_DI_tpViaTransp_txt = v_DI_tpViaTransp?.InnerText ?? "";
                                    // vAFRMM is the only numeric DI value. An absent element gives
                                    // zero, while present text must parse under en-US or the
                                    // document fails.
                                    decimal v_DI_vAFRMM_txt = Convert.ToDecimal(v_DI_vAFRMM?.InnerText ?? "0.00", dtCulture);
                                    string v_DI_tpIntermedio_txt = v_DI_tpIntermedio?.InnerText ?? "";
                                    string v_DI_CNPJ_txt = v_DI_CNPJ?.InnerText ?? "";
                                    string v_DI_UFTerceiro_txt = v_DI_UFTerceiro?.InnerText ?? "";
                                    string v_DI_cExportador_txt = v_DI_cExportador?.InnerText ?? "";

                                    // The adi codes stay text, so leading zeros in nAdicao or
                                    // nSeqAdic are kept as written.
                                    string v_DI_adi_nAdicao_txt = v_DI_adi_nAdicao?.InnerText ?? "";
                                    string v_DI_adi_nSeqAdic_txt = v_DI_adi_nSeqAdic?.InnerText ?? "";
                                    string v_DI_adi_cFabricante_txt = v_DI_adi_cFabricante?.InnerText ?? "";
                                    // vDescDI is the only numeric adi value, defaulting to zero.
                                    decimal v_DI_adi_vDescDI_txt = Convert.ToDecimal(v_DI_adi_vDescDI?.InnerText ?? "0.00", dtCulture);
                                    string v_DI_adi_nDraw_txt = v_DI_adi_nDraw?.InnerText ?? "";

                                    // detExport's nDraw is stored in its own column, apart from
                                    // the adi nDraw read above.
                                    string v_detExport_nDraw_txt = v_detExport_nDraw?.InnerText ?? "";

                                    // The exportInd text values default to '' when the line has no
                                    // exportInd.
                                    string v_detExport_exportInd_nRE_txt = v_detExport_exportInd_nRE?.InnerText ?? "";
                                    string v_detExport_exportInd_chNFe_txt = v_detExport_exportInd_chNFe?.InnerText ?? "";
                                    // The quantity fallbacks use "0.0000". Both "0.00" and
                                    // "0.0000" parse to zero and differ only in the stored decimal
                                    // scale (0.00m versus 0.0000m).
                                    decimal v_detExport_exportInd_qExport_txt = Convert.ToDecimal(v_detExport_exportInd_qExport?.InnerText ?? "0.0000", dtCulture);

                                    // The order reference and FCI values stay text, so order
                                    // numbers with letters or leading zeros pass through
                                    // unchanged.
                                    string v_xPed_txt = v_xPed?.InnerText ?? "";
                                    string v_nItemPed_txt = v_nItemPed?.InnerText ?? "";
                                    string v_nFCI_txt = v_nFCI?.InnerText ?? "";

                                    // The rastro values are read here. The lot quantity is parsed,
                                    // while the lot number and aggregation code stay text.
                                    string v_rastro_nLote_txt = v_rastro_nLote?.InnerText ?? "";
                                    decimal v_rastro_qLote_txt = Convert.ToDecimal(v_rastro_qLote?.InnerText ?? "0.0000", dtCulture);
                                    // The rastro dates are stored as the raw XML text, unlike the
                                    // med dates below, which are parsed and rewritten.
                                    string v_rastro_dFab_txt = v_rastro_dFab?.InnerText ?? "";
                                    string v_rastro_dVal_txt = v_rastro_dVal?.InnerText ?? "";
                                    string v_rastro_cAgreg_txt = v_rastro_cAgreg?.InnerText ?? "";

                                    // The med lot number stays text. Its quantity uses the
                                    // four-place zero fallback.
                                    string v_med_nLote_txt = v_med_nLote?.InnerText ?? "";
                                    decimal v_med_qLote_txt = Convert.ToDecimal(v_med_qLote?.InnerText ?? "0.0000", dtCulture);
                                    // The med dates go through DateTime.Parse with the current
                                    // culture and are rewritten in the yyyy/MM/dd HH:mm:ss
                                    // pattern. An absent element uses the fixed fallback literal
                                    // instead, so the column receives that constant date rather
                                    // than ''. Text the current culture can't read throws
                                    // FormatException, which fails the whole document.
                                    string v_med_dFab_txt = DateTime.Parse(v_med_dFab?.InnerText ?? "1990/01/01").ToString("yyyy/MM/dd HH:mm:ss");
                                    // The expiry date follows the same parse, fallback and
                                    // reformat path as the manufacture date above.
                                    string v_med_dVal_txt = DateTime.Parse(v_med_dVal?.InnerText ?? "1990/01/01").ToString("yyyy/MM/dd HH:mm:ss");
                                    // vPMC is parsed with en-US and defaults to zero.
                                    decimal v_med_vPMC_txt = Convert.ToDecimal(v_med_vPMC?.InnerText ?? "0.0000", dtCulture);


                                    // The arma values all stay text, with '' when the line has no
                                    // arma group.
                                    string v_arma_tpArma_txt = v_arma_tpArma?.InnerText ?? "";
                                    string v_arma_nSerie_txt = v_arma_nSerie?.InnerText ?? "";
                                    string v_arma_nCano_txt = v_arma_nCano?.InnerText ?? "";
                                    string v_arma_descr_txt = v_arma_descr?.InnerText ?? "";

                                    // cProdANP and CODIF stay text, so code formatting is kept as
                                    // written.
                                    string v_comb_cProdANP_txt = v_comb_cProdANP?.InnerText ?? "";
                                    // pMixGN and qTemp are decimals with a zero default.
                                    decimal v_comb_pMixGN_txt = Convert.ToDecimal(v_comb_pMixGN?.InnerText ?? "0.0000", dtCulture);
                                    string v_comb_CODIF_txt = v_comb_CODIF?.InnerText ?? "";
                                    decimal v_comb_qTemp_txt = Convert.ToDecimal(v_comb_qTemp?.InnerText ?? "0.0000", dtCulture);
                                    // UFCons is kept as text.
                                    string v_comb_UFCons_txt = v_comb_UFCons?.InnerText ?? "";

                                    // The CIDE values are all decimals. An absent CIDE group gives
                                    // three zeros.
                                    decimal v_comb_CIDE_qBCProd_txt = Convert.ToDecimal(v_comb_CIDE_qBCProd?.InnerText ?? "0.0000", dtCulture);
                                    decimal v_comb_CIDE_vAliqProd_txt = Convert.ToDecimal(v_comb_CIDE_vAliqProd?.InnerText ?? "0.0000", dtCulture);
                                    decimal v_comb_CIDE_vCIDE_txt = Convert.ToDecimal(v_comb_CIDE_vCIDE?.InnerText ?? "0.0000", dtCulture);

                                    // For ICMS00, orig, CST and modBC stay text while the values
                                    // become decimals. On a line taxed under another variant, all
                                    // six are '' or 0.
                                    string v_ICMS00_orig_txt = v_ICMS00_orig?.InnerText ?? "";
                                    string v_ICMS00_CST_txt = v_ICMS00_CST?.InnerText ?? "";
                                    string v_ICMS00_modBC_txt = v_ICMS00_modBC?.InnerText ?? "";
                                    // Values are stored as the document states them; nothing here
                                    // recomputes one from another. A line with vBC 100.00 and
                                    // pICMS 18.00 stores whatever vICMS the XML holds, even if it
                                    // differs from 18.00.
                                    decimal v_ICMS00_vBC_txt = Convert.ToDecimal(v_ICMS00_vBC?.InnerText ?? "0.00", dtCulture);
                                    decimal v_ICMS00_pICMS_txt = Convert.ToDecimal(v_ICMS00_pICMS?.InnerText ?? "0.00", dtCulture);
                                    decimal v_ICMS00_vICMS_txt = Convert.ToDecimal(v_ICMS00_vICMS?.InnerText ?? "0.00", dtCulture);


                                    // ICMS10 is converted in the same way. The two mode codes stay
                                    // text, and every percentage and value becomes a decimal.
                                    string v_ICMS10_orig_txt = v_ICMS10_orig?.InnerText ?? "";
                                    string v_ICMS10_CST_txt = v_ICMS10_CST?.InnerText ?? "";
                                    string v_ICMS10_modBC_txt = v_ICMS10_modBC?.InnerText ?? "";
                                    decimal v_ICMS10_vBC_txt = Convert.ToDecimal(v_ICMS10_vBC?.InnerText ?? "0.00", dtCulture);
                                    decimal v_ICMS10_pICMS_txt = Convert.ToDecimal(v_ICMS10_pICMS?.InnerText ?? "0.00", dtCulture);
                                    decimal v_ICMS10_vICMS_txt = Convert.ToDecimal(v_ICMS10_vICMS?.InnerText ?? "0.00", dtCulture);
                                    string v_ICMS10_modBCST_txt = v_ICMS10_modBCST?.InnerText ?? "";
                                    decimal v_ICMS10_pMVAST_txt = Convert.ToDecimal(v_ICMS10_pMVAST?.InnerText ?? "0.00", dtCulture);
                                    decimal v_ICMS10_pRedBCST_txt = Convert.ToDecimal(v_ICMS10_pRedBCST?.InnerText ?? "0.00", dtCulture);
                                    decimal v_ICMS10_vBCST_txt = Convert.ToDecimal(v_ICMS10_vBCST?.InnerText ?? "0.00", dtCulture);
                                    decimal v_ICMS10_pICMSST_txt = Convert.ToDecimal(v_ICMS10_pICMSST?.InnerText ?? "0.00", dtCulture);
                                    decimal v_ICMS10_vICMSST_txt = Convert.ToDecimal(v_ICMS10_vICMSST?.InnerText ?? "0.00", dtCulture);

                                    // ICMS20 adds the base reduction percentage and the deson
                                    // pair. motDesICMS stays text.
                                    string v_ICMS20_orig_txt = v_ICMS20_orig?.InnerText ?? "";
                                    string v_ICMS20_CST_txt = v_ICMS20_CST?.InnerText ?? "";
                                    string v_ICMS20_modBC_txt = v_ICMS20_modBC?.InnerText ?? "";
                                    decimal v_ICMS20_pRedBC_txt = Convert.ToDecimal(v_ICMS20_pRedBC?.InnerText ?? "0.00", dtCulture);
                                    decimal v_ICMS20_vBC_txt = Convert.ToDecimal(v_ICMS20_vBC?.InnerText ?? "0.00", dtCulture);
                                    decimal v_ICMS20_pICMS_txt = Convert.ToDecimal(v_ICMS20_pICMS?.InnerText ?? "0.00", dtCulture);
                                    decimal v_ICMS20_vICMS_txt = Convert.ToDecimal(v_ICMS20_vICMS?.InnerText ?? "0.00", dtCulture);
                                    decimal v_ICMS20_vICMSDeson_txt = Convert.ToDecimal(v_ICMS20_vICMSDeson?.InnerText ?? "0.00", dtCulture);
                                    string v_ICMS20_motDesICMS_txt = v_ICMS20_motDesICMS?.InnerText ?? "";


                                    // ICMS30 converts only its ST and deson fields, because no
                                    // own-operation base fields were looked up for it.
                                    string v_ICMS30_orig_txt = v_ICMS30_orig?.InnerText ?? "";
                                    string v_ICMS30_CST_txt = v_ICMS30_CST?.InnerText ?? "";
                                    string v_ICMS30_modBCST_txt = v_ICMS30_modBCST?.InnerText ?? "";
                                    decimal v_ICMS30_pMVAST_txt = Convert.ToDecimal(v_ICMS30_pMVAST?.InnerText ?? "0.00", dtCulture);
                                    decimal v_ICMS30_pRedBCST_txt = Convert.ToDecimal(v_ICMS30_pRedBCST?.InnerText ?? "0.00", dtCulture);
                                    decimal v_ICMS30_vBCST_txt = Convert.ToDecimal(v_ICMS30_vBCST?.InnerText ?? "0.00", dtCulture);
                                    decimal v_ICMS30_pICMSST_txt = Convert.ToDecimal(v_ICMS30_pICMSST?.InnerText ?? "0.00", dtCulture);
                                    decimal v_ICMS30_vICMSST_txt = Convert.ToDecimal(v_ICMS30_vICMSST?.InnerText ?? "0.00", dtCulture);
                                    decimal v_ICMS30_vICMSDeson_txt = Convert.ToDecimal(v_ICMS30_vICMSDeson?.InnerText ?? "0.00", dtCulture);
                                    string v_ICMS30_motDesICMS_txt = v_ICMS30_motDesICMS?.InnerText ?? "";


                                    // ICMS40 fills four variables. Only vICMSDeson is numeric.
                                    string v_ICMS40_orig_txt = v_ICMS40_orig?.InnerText ?? "";
                                    string v_ICMS40_CST_txt = v_ICMS40_CST?.InnerText ?? "";
                                    decimal v_ICMS40_vICMSDeson_txt = Convert.ToDecimal(v_ICMS40_vICMSDeson?.InnerText ?? "0.00", dtCulture);
                                    string v_ICMS40_motDesICMS_txt = v_ICMS40_motDesICMS?.InnerText ?? "";

                                    // ICMS51's converted values are listed in a different order
                                    // from their lookups, but each variable reads its own node, so
                                    // the order has no effect.
                                    string v_ICMS51_orig_txt = v_ICMS51_orig?.InnerText ?? "";
                                    string v_ICMS51_CST_txt = v_ICMS51_CST?.InnerText ?? "";
                                    string v_ICMS51_modBC_txt = v_ICMS51_modBC?.InnerText ?? "";
                                    decimal v_ICMS51_pRedBC_txt = Convert.ToDecimal(v_ICMS51_pRedBC?.InnerText ?? "0.00", dtCulture);
                                    decimal v_ICMS51_vBC_txt = Convert.ToDecimal(v_ICMS51_vBC?.InnerText ?? "0.00", dtCulture);
                                    decimal v_ICMS51_pICMS_txt = Convert.ToDecimal(v_ICMS51_pICMS?.InnerText ?? "0.00", dtCulture);
                                    decimal v_ICMS51_vICMSOp_txt = Convert.ToDecimal(v_ICMS51_vICMSOp?.InnerText ?? "0.00", dtCulture);
                                    decimal v_ICMS51_pDif_txt = Convert.ToDecimal(v_ICMS51_pDif?.InnerText ?? "0.00", dtCulture);
                                    decimal v_ICMS51_vICMSDif_txt = Convert.ToDecimal(v_ICMS51_vICMSDif?.InnerText ?? "0.00", dtCulture);
                                    decimal v_ICMS51_vICMS_txt = Convert.ToDecimal(v_ICMS51_vICMS?.InnerText ?? "0.00", dtCulture);

                                    // ICMS60 has two Ret values, both decimals defaulting to zero.
                                    string v_ICMS60_orig_txt = v_ICMS60_orig?.InnerText ?? "";
                                    string v_ICMS60_CST_txt = v_ICMS60_CST?.InnerText ?? "";
                                    decimal v_ICMS60_vBCSTRet_txt = Convert.ToDecimal(v_ICMS60_vBCSTRet?.InnerText ?? "0.00", dtCulture);
                                    decimal v_ICMS60_vICMSSTRet_txt = Convert.ToDecimal(v_ICMS60_vICMSSTRet?.InnerText ?? "0.00", dtCulture);


                                    // ICMS70 is converted field by field, in the same order as the
                                    // columns and parameters of the insert.
                                    string v_ICMS70_orig_txt = v_ICMS70_orig?.InnerText ?? "";
                                    string v_ICMS70_CST_txt = v_ICMS70_CST?.InnerText ?? "";
                                    string v_ICMS70_modBC_txt = v_ICMS70_modBC?.InnerText ?? "";
                                    decimal v_ICMS70_pRedBC_txt = Convert.ToDecimal(v_ICMS70_pRedBC?.InnerText ?? "0.00", dtCulture);
                                    decimal v_ICMS70_vBC_txt = Convert.ToDecimal(v_ICMS70_vBC?.InnerText ?? "0.00", dtCulture);
                                    decimal v_ICMS70_pICMS_txt = Convert.ToDecimal(v_ICMS70_pICMS?.InnerText ?? "0.00", dtCulture);
                                    decimal v_ICMS70_vICMS_txt = Convert.ToDecimal(v_ICMS70_vICMS?.InnerText ?? "0.00", dtCulture);
                                    string v_ICMS70_modBCST_txt = v_ICMS70_modBCST?.InnerText ?? "";
                                    decimal v_ICMS70_pMVAST_txt = Convert.ToDecimal(v_ICMS70_pMVAST?.InnerText ?? "0.00", dtCulture);
                                    decimal v_ICMS70_pRedBCST_txt = Convert.ToDecimal(v_ICMS70_pRedBCST?.InnerText ?? "0.00", dtCulture);
                                    decimal v_ICMS70_vBCST_txt = Convert.ToDecimal(v_ICMS70_vBCST?.InnerText ?? "0.00", dtCulture);
                                    decimal v_ICMS70_pICMSST_txt = Convert.ToDecimal(v_ICMS70_pICMSST?.InnerText ?? "0.00", dtCulture);
                                    decimal v_ICMS70_vICMSST_txt = Convert.ToDecimal(v_ICMS70_vICMSST?.InnerText ?? "0.00", dtCulture);
                                    decimal v_ICMS70_vICMSDeson_txt = Convert.ToDecimal(v_ICMS70_vICMSDeson?.InnerText ?? "0.00", dtCulture);
                                    string v_ICMS70_motDesICMS_txt = v_ICMS70_motDesICMS?.InnerText ?? "";


                                    // ICMS90 mirrors ICMS70 exactly, with every value drawn from
                                    // ICMS90 nodes.
                                    string v_ICMS90_orig_txt = v_ICMS90_orig?.InnerText ?? "";
                                    string v_ICMS90_CST_txt = v_ICMS90_CST?.InnerText ?? "";
                                    string v_ICMS90_modBC_txt = v_ICMS90_modBC?.InnerText ?? "";
                                    decimal v_ICMS90_pRedBC_txt = Convert.ToDecimal(v_ICMS90_pRedBC?.InnerText ?? "0.00", dtCulture);
                                    decimal v_ICMS90_vBC_txt = Convert.ToDecimal(v_ICMS90_vBC?.InnerText ?? "0.00", dtCulture);
                                    decimal v_ICMS90_pICMS_txt = Convert.ToDecimal(v_ICMS90_pICMS?.InnerText ?? "0.00", dtCulture);
                                    decimal v_ICMS90_vICMS_txt = Convert.ToDecimal(v_ICMS90_vICMS?.InnerText ?? "0.00", dtCulture);
                                    string v_ICMS90_modBCST_txt = v_ICMS90_modBCST?.InnerText ?? "";
                                    decimal v_ICMS90_pMVAST_txt = Convert.ToDecimal(v_ICMS90_pMVAST?.InnerText ?? "0.00", dtCulture);
                                    decimal v_ICMS90_pRedBCST_txt = Convert.ToDecimal(v_ICMS90_pRedBCST?.InnerText ?? "0.00", dtCulture);
                                    decimal v_ICMS90_vBCST_txt = Convert.ToDecimal(v_ICMS90_vBCST?.InnerText ?? "0.00", dtCulture);
                                    decimal v_ICMS90_pICMSST_txt = Convert.ToDecimal(v_ICMS90_pICMSST?.InnerText ?? "0.00", dtCulture);
                                    decimal v_ICMS90_vICMSST_txt = Convert.ToDecimal(v_ICMS90_vICMSST?.InnerText ?? "0.00", dtCulture);
                                    decimal v_ICMS90_vICMSDeson_txt = Convert.ToDecimal(v_ICMS90_vICMSDeson?.InnerText ?? "0.00", dtCulture);
                                    string v_ICMS90_motDesICMS_txt = v_ICMS90_motDesICMS?.InnerText ?? "";


                                    // ICMSPart adds pBCOp as a decimal and UFST as text to the
                                    // ICMS70-like set.
                                    string v_ICMSPart_orig_txt = v_ICMSPart_orig?.InnerText ?? "";
                                    string v_ICMSPart_CST_txt = v_ICMSPart_CST?.InnerText ?? "";
                                    string v_ICMSPart_modBC_txt = v_ICMSPart_modBC?.InnerText ?? "";
                                    decimal v_ICMSPart_pRedBC_txt = Convert.ToDecimal(v_ICMSPart_pRedBC?.InnerText ?? "0.00", dtCulture);
                                    decimal v_ICMSPart_vBC_txt = Convert.ToDecimal(v_ICMSPart_vBC?.InnerText ?? "0.00", dtCulture);
                                    decimal v_ICMSPart_pICMS_txt = Convert.ToDecimal(v_ICMSPart_pICMS?.InnerText ?? "0.00", dtCulture);
                                    decimal v_ICMSPart_vICMS_txt = Convert.ToDecimal(v_ICMSPart_vICMS?.InnerText ?? "0.00", dtCulture);
                                    string v_ICMSPart_modBCST_txt = v_ICMSPart_modBCST?.InnerText ?? "";
                                    decimal v_ICMSPart_pMVAST_txt = Convert.ToDecimal(v_ICMSPart_pMVAST?.InnerText ?? "0.00", dtCulture);
                                    decimal v_ICMSPart_pRedBCST_txt = Convert.ToDecimal(v_ICMSPart_pRedBCST?.InnerText ?? "0.00", dtCulture);
                                    decimal v_ICMSPart_vBCST_txt = Convert.ToDecimal(v_ICMSPart_vBCST?.InnerText ?? "0.00", dtCulture);
                                    decimal v_ICMSPart_pICMSST_txt = Convert.ToDecimal(v_ICMSPart_pICMSST?.InnerText ?? "0.00", dtCulture);
                                    decimal v_ICMSPart_vICMSST_txt = Convert.ToDecimal(v_ICMSPart_vICMSST?.InnerText ?? "0.00", dtCulture);
                                    decimal v_ICMSPart_pBCOp_txt = Convert.ToDecimal(v_ICMSPart_pBCOp?.InnerText ?? "0.00", dtCulture);
                                    string v_ICMSPart_UFST_txt = v_ICMSPart_UFST?.InnerText ?? "";

                                    // The ICMSST orig and CST are text, and its four values are
                                    // decimals.
                                    string v_ICMSST_orig_txt = v_ICMSST_orig?.InnerText ?? "";
                                    string v_ICMSST_CST_txt = v_ICMSST_CST?.InnerText ?? "";
                                    decimal v_ICMSST_vBCSTRet_txt = Convert.ToDecimal(v_ICMSST_vBCSTRet?.InnerText ?? "0.00", dtCulture);
                                    // The vICMSSTRet of the ICMSST group is held in a variable
                                    // named with RetBCST and goes to the column and parameter of
                                    // that same name.
                                    decimal v_ICMSST_vICMSSTRetBCST_txt = Convert.ToDecimal(v_ICMSST_vICMSSTRet?.InnerText ?? "0.00", dtCulture);
                                    decimal v_ICMSST_vBCSTDest_txt = Convert.ToDecimal(v_ICMSST_vBCSTDest?.InnerText ?? "0.00", dtCulture);
                                    decimal v_ICMSST_vICMSSTDest_txt = Convert.ToDecimal(v_ICMSST_vICMSSTDest?.InnerText ?? "0.00", dtCulture);

                                    // For ICMSSN101, orig and CSOSN are text and the credit pair
                                    // is numeric.
                                    string v_ICMSSN101_orig_txt = v_ICMSSN101_orig?.InnerText ?? "";
                                    string v_ICMSSN101_CSOSN_txt = v_ICMSSN101_CSOSN?.InnerText ?? "";
                                    decimal v_ICMSSN101_pCredSN_txt = Convert.ToDecimal(v_ICMSSN101_pCredSN?.InnerText ?? "0.00", dtCulture);
                                    decimal v_ICMSSN101_vCredICMSSN_txt = Convert.ToDecimal(v_ICMSSN101_vCredICMSSN?.InnerText ?? "0.00", dtCulture);

                                    // This reads the capitalized node variable mentioned earlier
                                    // into a lowercase-named text variable.
                                    string v_ICMSSN102_orig_txt = v_ICMSSN102_ORIG?.InnerText ?? "";
                                    string v_ICMSSN102_CSOSN_txt = v_ICMSSN102_CSOSN?.InnerText ?? "";

                                    // ICMSSN201's ST set and credit pair are all decimals except
                                    // modBCST, which stays text.
                                    string v_ICMSSN201_orig_txt = v_ICMSSN201_orig?.InnerText ?? "";
                                    string v_ICMSSN201_CSOSN_txt = v_ICMSSN201_CSOSN?.InnerText ?? "";
                                    string v_ICMSSN201_modBCST_txt = v_ICMSSN201_modBCST?.InnerText ?? "";
                                    decimal v_ICMSSN201_pMVAST_txt = Convert.ToDecimal(v_ICMSSN201_pMVAST?.InnerText ?? "0.00", dtCulture);
                                    decimal v_ICMSSN201_pRedBCST_txt = Convert.ToDecimal(v_ICMSSN201_pRedBCST?.InnerText ?? "0.00", dtCulture);
                                    decimal v_ICMSSN201_vBCST_txt = Convert.ToDecimal(v_ICMSSN201_vBCST?.InnerText ?? "0.00", dtCulture);
                                    decimal v_ICMSSN201_pICMSST_txt = Convert.ToDecimal(v_ICMSSN201_pICMSST?.InnerText ?? "0.00", dtCulture);
                                    decimal v_ICMSSN201_vICMSST_txt = Convert.ToDecimal(v_ICMSSN201_vICMSST?.InnerText ?? "0.00", dtCulture);
                                    decimal v_ICMSSN201_pCredSN_txt = Convert.ToDecimal(v_ICMSSN201_pCredSN?.InnerText ?? "0.00", dtCulture);
                                    decimal v_ICMSSN201_vCredICMSSN_txt = Convert.ToDecimal(v_ICMSSN201_vCredICMSSN?.InnerText ?? "0.00", dtCulture);

                                    // ICMSSN202 is converted like ICMSSN201 without the credit
                                    // pair.
                                    string v_ICMSSN202_orig_txt = v_ICMSSN202_orig?.InnerText ?? "";
                                    string v_ICMSSN202_CSOSN_txt = v_ICMSSN202_CSOSN?.InnerText ?? "";
                                    string v_ICMSSN202_modBCST_txt = v_ICMSSN202_modBCST?.InnerText ?? "";
                                    decimal v_ICMSSN202_pMVAST_txt = Convert.ToDecimal(v_ICMSSN202_pMVAST?.InnerText ?? "0.00", dtCulture);
                                    decimal v_ICMSSN202_pRedBCST_txt = Convert.ToDecimal(v_ICMSSN202_pRedBCST?.InnerText ?? "0.00", dtCulture);
                                    decimal v_ICMSSN202_vBCST_txt = Convert.ToDecimal(v_ICMSSN202_vBCST?.InnerText ?? "0.00", dtCulture);
                                    decimal v_ICMSSN202_pICMSST_txt = Convert.ToDecimal(v_ICMSSN202_pICMSST?.InnerText ?? "0.00", dtCulture);
                                    decimal v_ICMSSN202_vICMSST_txt = Convert.ToDecimal(v_ICMSSN202_vICMSST?.InnerText ?? "0.00", dtCulture);

                                    // ICMSSN500 has only the two Ret values as numbers.
                                    string v_ICMSSN500_orig_txt = v_ICMSSN500_orig?.InnerText ?? "";
                                    string v_ICMSSN500_CSOSN_txt = v_ICMSSN500_CSOSN?.InnerText ?? "";
                                    decimal v_ICMSSN500_vBCSTRet_txt = Convert.ToDecimal(v_ICMSSN500_vBCSTRet?.InnerText ?? "0.00", dtCulture);
                                    decimal v_ICMSSN500_vICMSSTRet_txt = Convert.ToDecimal(v_ICMSSN500_vICMSSTRet?.InnerText ?? "0.00", dtCulture);

                                    // ICMSSN900 converts the widest SN set. Both mode codes stay
                                    // text.
                                    string v_ICMSSN900_orig_txt = v_ICMSSN900_orig?.InnerText ?? "";
                                    string v_ICMSSN900_CSOSN_txt = v_ICMSSN900_CSOSN?.InnerText ?? "";
                                    string v_ICMSSN900_modBC_txt = v_ICMSSN900_modBC?.InnerText ?? "";
                                    decimal v_ICMSSN900_vBC_txt = Convert.ToDecimal(v_ICMSSN900_vBC?.InnerText ?? "0.00", dtCulture);
                                    decimal v_ICMSSN900_pRedBC_txt = Convert.ToDecimal(v_ICMSSN900_pRedBC?.InnerText ?? "0.00", dtCulture);
                                    decimal v_ICMSSN900_pICMS_txt = Convert.ToDecimal(v_ICMSSN900_pICMS?.InnerText ?? "0.00", dtCulture);
                                    decimal v_ICMSSN900_vICMS_txt = Convert.ToDecimal(v_ICMSSN900_vICMS?.InnerText ?? "0.00", dtCulture);
                                    string v_ICMSSN900_modBCST_txt = v_ICMSSN900_modBCST?.InnerText ?? "";
                                    decimal v_ICMSSN900_pMVAST_txt = Convert.ToDecimal(v_ICMSSN900_pMVAST?.InnerText ?? "0.00", dtCulture);
                                    decimal v_ICMSSN900_pRedBCST_txt = Convert.ToDecimal(v_ICMSSN900_pRedBCST?.InnerText ?? "0.00", dtCulture);
                                    decimal v_ICMSSN900_vBCST_txt = Convert.ToDecimal(v_ICMSSN900_vBCST?.InnerText ?? "0.00", dtCulture);
                                    decimal v_ICMSSN900_pICMSST_txt = Convert.ToDecimal(v_ICMSSN900_pICMSST?.InnerText ?? "0.00", dtCulture);
                                    decimal v_ICMSSN900_vICMSST_txt = Convert.ToDecimal(v_ICMSSN900_vICMSST?.InnerText ?? "0.00", dtCulture);
                                    decimal v_ICMSSN900_pCredSN_txt = Convert.ToDecimal(v_ICMSSN900_pCredSN?.InnerText ?? "0.00", dtCulture);
                                    decimal v_ICMSSN900_vCredICMSSN_txt = Convert.ToDecimal(v_ICMSSN900_vCredICMSSN?.InnerText ?? "0.00", dtCulture);

                                    // The IPI header fields stay text, including qSelo, which is
                                    // not parsed as a number.
                                    string v_IPI_clEnq_txt = v_IPI_clEnq?.InnerText ?? "";
                                    string v_IPI_CNPJProd_txt = v_IPI_CNPJProd?.InnerText ?? "";
                                    string v_IPI_cSelo_txt = v_IPI_cSelo?.InnerText ?? "";
                                    string v_IPI_qSelo_txt = v_IPI_qSelo?.InnerText ?? "";
                                    string v_IPI_cEnq_txt = v_IPI_cEnq?.InnerText ?? "";

                                    // v_IPI_CST_txt and v_IPI_IPINT_CST_txt end up identical
                                    // because both nodes come from the same IPINT/CST path.
                                    string v_IPI_CST_txt = v_IPI_CST?.InnerText ?? "";
                                    // IPITrib's CST is separate from IPINT's, so a line under
                                    // IPITrib fills this value and leaves the IPINT-based ones ''.
                                    string v_IPITrib_CST_txt = v_IPITrib_CST?.InnerText ?? "";
                                    // The IPITrib values are decimals with a four-place zero
                                    // fallback.
                                    decimal v_IPITrib_vBC_txt = Convert.ToDecimal(v_IPITrib_vBC?.InnerText ?? "0.0000", dtCulture);
                                    decimal v_IPITrib_pIPI_txt = Convert.ToDecimal(v_IPITrib_pIPI?.InnerText ?? "0.0000", dtCulture);
                                    decimal v_IPITrib_qUnid_txt = Convert.ToDecimal(v_IPITrib_qUnid?.InnerText ?? "0.0000", dtCulture);
                                    decimal v_IPITrib_vUnid_txt = Convert.ToDecimal(v_IPITrib_vUnid?.InnerText ?? "0.0000", dtCulture);
                                    decimal v_IPITrib_vIPI_txt = Convert.ToDecimal(v_IPITrib_vIPI?.InnerText ?? "0.0000", dtCulture);
                                    string v_IPI_IPINT_CST_txt = v_IPI_IPINT_CST?.InnerText ?? "";

                                    // PISAliq is converted here: CST as text, base, rate and value
                                    // as decimals.
                                    string v_PIS_PISAliq_CST_txt = v_PIS_PISAliq_CST?.InnerText ?? "";
                                    decimal v_PIS_PISAliq_vBC_txt = Convert.ToDecimal(v_PIS_PISAliq_vBC?.InnerText ?? "0.0000", dtCulture);
                                    decimal v_PIS_PISAliq_pPIS_txt = Convert.ToDecimal(v_PIS_PISAliq_pPIS?.InnerText ?? "0.0000", dtCulture);
                                    decimal v_PIS_PISAliq_vPIS_txt = Convert.ToDecimal(v_PIS_PISAliq_vPIS?.InnerText ?? "0.0000", dtCulture);

                                    // PISQtde follows the same pattern with the quantity base and
                                    // per-unit rate.
                                    string v_PIS_PISQtde_CST_txt = v_PIS_PISQtde_CST?.InnerText ?? "";
                                    decimal v_PIS_PISQtde_qBCProd_txt = Convert.ToDecimal(v_PIS_PISQtde_qBCProd?.InnerText ?? "0.0000", dtCulture);
                                    decimal v_PIS_PISQtde_vAliqProd_txt = Convert.ToDecimal(v_PIS_PISQtde_vAliqProd?.InnerText ?? "0.0000", dtCulture);
                                    decimal v_PIS_PISQtde_vPIS_txt = Convert.ToDecimal(v_PIS_PISQtde_vPIS?.InnerText ?? "0.0000", dtCulture);

                                    // PISNT yields only a text CST. PISOutr converts both its rate
                                    // and its quantity fields.
                                    string v_PIS_PISNT_CST_txt = v_PIS_PISNT_CST?.InnerText ?? "";
                                    string v_PIS_PISOutr_CST_txt = v_PIS_PISOutr_CST?.InnerText ?? "";
                                    decimal v_PIS_PISOutr_vBC_txt = Convert.ToDecimal(v_PIS_PISOutr_vBC?.InnerText ?? "0.0000", dtCulture);
                                    decimal v_PIS_PISOutr_pPIS_txt = Convert.ToDecimal(v_PIS_PISOutr_pPIS?.InnerText ?? "0.0000", dtCulture);
                                    decimal v_PIS_PISOutr_qBCProd_txt = Convert.ToDecimal(v_PIS_PISOutr_qBCProd?.InnerText ?? "0.0000", dtCulture);
                                    decimal v_PIS_PISOutr_vAliqProd_txt = Convert.ToDecimal(v_PIS_PISOutr_vAliqProd?.InnerText ?? "0.0000", dtCulture);
                                    decimal v_PIS_PISOutr_vPIS_txt = Convert.ToDecimal(v_PIS_PISOutr_vPIS?.InnerText ?? "0.0000", dtCulture);

                                    // All PISST values are numeric. An absent PISST group gives
                                    // five zeros.
                                    decimal v_PISST_vBC_txt = Convert.ToDecimal(v_PISST_vBC?.InnerText ?? "0.0000", dtCulture);
                                    decimal v_PISST_pPIS_txt = Convert.ToDecimal(v_PISST_pPIS?.InnerText ?? "0.0000", dtCulture);
                                    decimal v_PISST_qBCProd_txt = Convert.ToDecimal(v_PISST_qBCProd?.InnerText ?? "0.0000", dtCulture);
                                    decimal v_PISST_vAliqProd_txt = Convert.ToDecimal(v_PISST_vAliqProd?.InnerText ?? "0.0000", dtCulture);
                                    decimal v_PISST_vPIS_txt = Convert.ToDecimal(v_PISST_vPIS?.InnerText ?? "0.0000", dtCulture);

                                    // COFINSAliq mirrors PISAliq: CST as text, three decimals.
                                    string v_COFINS_COFINSAliq_CST_txt = v_COFINS_COFINSAliq_CST?.InnerText ?? "";
                                    decimal v_COFINS_COFINSAliq_vBC_txt = Convert.ToDecimal(v_COFINS_COFINSAliq_vBC?.InnerText ?? "0.0000", dtCulture);
                                    decimal v_COFINS_COFINSAliq_pCOFINS_txt = Convert.ToDecimal(v_COFINS_COFINSAliq_pCOFINS?.InnerText ?? "0.0000", dtCulture);
                                    decimal v_COFINS_COFINSAliq_vCOFINS_txt = Convert.ToDecimal(v_COFINS_COFINSAliq_vCOFINS?.InnerText ?? "0.0000", dtCulture);

                                    // COFINSQtde mirrors PISQtde.
                                    string v_COFINS_COFINSQtde_CST_txt = v_COFINS_COFINSQtde_CST?.InnerText ?? "";
                                    decimal v_COFINS_COFINSQtde_qBCProd_txt = Convert.ToDecimal(v_COFINS_COFINSQtde_qBCProd?.InnerText ?? "0.0000", dtCulture);
                                    decimal v_COFINS_COFINSQtde_vAliqProd_txt = Convert.ToDecimal(v_COFINS_COFINSQtde_vAliqProd?.InnerText ?? "0.0000", dtCulture);
                                    decimal v_COFINS_COFINSQtde_vCOFINS_txt = Convert.ToDecimal(v_COFINS_COFINSQtde_vCOFINS?.InnerText ?? "0.0000", dtCulture);

                                    // COFINSNT and COFINSOutr are converted in the same way as
                                    // their PIS counterparts.
                                    string v_COFINS_COFINSNT_CST_txt = v_COFINS_COFINSNT_CST?.InnerText ?? "";
                                    string v_COFINS_COFINSOutr_CST_txt = v_COFINS_COFINSOutr_CST?.InnerText ?? "";
                                    decimal v_COFINS_COFINSOutr_vBC_txt = Convert.ToDecimal(v_COFINS_COFINSOutr_vBC?.InnerText ?? "0.0000", dtCulture);
                                    decimal v_COFINS_COFINSOutr_pCOFINS_txt = Convert.ToDecimal(v_COFINS_COFINSOutr_pCOFINS?.InnerText ?? "0.0000", dtCulture);
                                    decimal v_COFINS_COFINSOutr_qBCProd_txt = Convert.ToDecimal(v_COFINS_COFINSOutr_qBCProd?.InnerText ?? "0.0000", dtCulture);
                                    decimal v_COFINS_COFINSOutr_vAliqProd_txt = Convert.ToDecimal(v_COFINS_COFINSOutr_vAliqProd?.InnerText ?? "0.0000", dtCulture);
                                    decimal v_COFINS_COFINSOutr_vCOFINS_txt = Convert.ToDecimal(v_COFINS_COFINSOutr_vCOFINS?.InnerText ?? "0.0000", dtCulture);

                                    // COFINSST mirrors PISST.
                                    decimal v_COFINSST_vBC_txt = Convert.ToDecimal(v_COFINSST_vBC?.InnerText ?? "0.0000", dtCulture);
                                    decimal v_COFINSST_pCOFINS_txt = Convert.ToDecimal(v_COFINSST_pCOFINS?.InnerText ?? "0.0000", dtCulture);
                                    decimal v_COFINSST_qBCProd_txt = Convert.ToDecimal(v_COFINSST_qBCProd?.InnerText ?? "0.0000", dtCulture);
                                    decimal v_COFINSST_vAliqProd_txt = Convert.ToDecimal(v_COFINSST_vAliqProd?.InnerText ?? "0.0000", dtCulture);
                                    decimal v_COFINSST_vCOFINS_txt = Convert.ToDecimal(v_COFINSST_vCOFINS?.InnerText ?? "0.0000", dtCulture);

                                    // The four II values are decimals defaulting to zero.
                                    decimal v_II_vBC_txt = Convert.ToDecimal(v_II_vBC?.InnerText ?? "0.0000", dtCulture);
                                    decimal v_II_vDespAdu_txt = Convert.ToDecimal(v_II_vDespAdu?.InnerText ?? "0.0000", dtCulture);
                                    decimal v_II_vII_txt = Convert.ToDecimal(v_II_vII?.InnerText ?? "0.0000", dtCulture);
                                    decimal v_II_vIOF_txt = Convert.ToDecimal(v_II_vIOF?.InnerText ?? "0.0000", dtCulture);

                                    // The ISSQN amounts are decimals.
                                    decimal v_ISSQN_vBC_txt = Convert.ToDecimal(v_ISSQN_vBC?.InnerText ?? "0.0000", dtCulture);
                                    decimal v_ISSQN_vAliq_txt = Convert.ToDecimal(v_ISSQN_vAliq?.InnerText ?? "0.0000", dtCulture);
                                    decimal v_ISSQN_vISSQN_txt = Convert.ToDecimal(v_ISSQN_vISSQN?.InnerText ?? "0.0000", dtCulture);
                                    // The ISSQN codes (cMunFG, cListServ, indISS, cServico, cMun,
                                    // cPais, nProcesso, indIncentivo) stay text, so leading zeros
                                    // and punctuation in codes are kept.
                                    string v_ISSQN_cMunFG_txt = v_ISSQN_cMunFG?.InnerText ?? "";
                                    string v_ISSQN_cListServ_txt = v_ISSQN_cListServ?.InnerText ?? "";
                                    decimal v_ISSQN_vDeducao_txt = Convert.ToDecimal(v_ISSQN_vDeducao?.InnerText ?? "0.0000", dtCulture);
                                    decimal v_ISSQN_vOutro_txt = Convert.ToDecimal(v_ISSQN_vOutro?.InnerText ?? "0.0000", dtCulture);
                                    decimal v_ISSQN_vDescIncond_txt = Convert.ToDecimal(v_ISSQN_vDescIncond?.InnerText ?? "0.0000", dtCulture);
                                    decimal v_ISSQN_vDescCond_txt = Convert.ToDecimal(v_ISSQN_vDescCond?.InnerText ?? "0.0000", dtCulture);
                                    decimal v_ISSQN_vISSRet_txt = Convert.ToDecimal(v_ISSQN_vISSRet?.InnerText ?? "0.0000", dtCulture);
                                    string v_ISSQN_indISS_txt = v_ISSQN_indISS?.InnerText ?? "";
                                    string v_ISSQN_cServico_txt = v_ISSQN_cServico?.InnerText ?? "";
                                    string v_ISSQN_cMun_txt = v_ISSQN_cMun?.InnerText ?? "";
                                    string v_ISSQN_cPais_txt = v_ISSQN_cPais?.InnerText ?? "";
                                    string v_ISSQN_nProcesso_txt = v_ISSQN_nProcesso?.InnerText ?? "";
                                    string v_ISSQN_indIncentivo_txt = v_ISSQN_indIncentivo?.InnerText ?? "";

                                    decimal v_IS_CSTIS_txt = Convert.ToDecimal(v_IS_CSTIS?.InnerText ?? "0.0000", dtCulture);
                                    decimal v_IS_cClassTribIS_txt = Convert.ToDecimal(v_IS_cClassTribIS?.InnerText ?? "0.0000", dtCulture);
                                    decimal v_IS_vBCIS_txt = Convert.ToDecimal(v_IS_vBCIS?.InnerText ?? "0.0000", dtCulture);
                                    decimal v_IS_pIS_txt = Convert.ToDecimal(v_IS_pIS?.InnerText ?? "0.0000", dtCulture);
                                    decimal v_IS_pISEspec_txt = Convert.ToDecimal(v_IS_pISEspec?.InnerText ?? "0.0000", dtCulture);
                                    string v_IS_uTrib_txt = v_IS_uTrib?.InnerText ?? "0.0000";
                                    decimal v_IS_qTrib_txt = Convert.ToDecimal(v_IS_qTrib?.InnerText ?? "0.0000", dtCulture);
                                    decimal v_IS_vIS_txt = Convert.ToDecimal(v_IS_vIS?.InnerText ?? "0.0000", dtCulture);


                                    // Each line gets its own connection inside a using block,
                                    // opened and closed around one insert. There is no
                                    // transaction, so each row commits on its own, and a failure
                                    // on a later line leaves earlier rows of the same invoice in
                                    // place.
                                    using (SqlConnection myConnection3 = new SqlConnection(constring))
                                    {
                                        // With pooling on in the connection string, which is the
                                        // default, Open usually takes a pooled physical connection
                                        // rather than creating a new one per line.
                                        myConnection3.Open();

                                        // INSERT ... SELECT with a WHERE and no FROM yields one
                                        // row or none. Columns and SELECT items are matched by
                                        // position, so a new column needs its parameter at the
                                        // same position in both lists and a binding below. The NOT
                                        // EXISTS test on key plus item number means a rerun
                                        // inserts nothing for lines already stored, and a det
                                        // repeating an nItem inside one document is inserted only
                                        // once.
                                        string sql_insert = @"INSERT INTO LORDEVIO_NFEITEM (
                                                    CHAVEACESSO
                                                    ,ITEM 
                                                    ,CODPRD
                                                    ,DESCRICAO
                                                    ,EAN
                                                    ,NCM
                                                    ,CFOP
                                                    ,UCOM
                                                    ,QCOM 
                                                    ,vUnCom
                                                    ,vProd 
                                                    ,cEANTrib 
                                                    ,uTrib 
                                                    ,qTrib 
                                                    ,vUnTrib 
                                                    ,vFrete 
                                                    ,vSeg 
                                                    ,VDESC
                                                    ,vOutro
                                                    ,INDTOT 

                                                    ,DI_nDI
                                                    ,DI_dDI 
                                                    ,DI_xLocDesemb
                                                    ,DI_UFDesemb
                                                    ,DI_dDesemb 
                                                    ,DI_tpViaTransp
                                                    ,DI_vAFRMM
			                                        ,DI_tpIntermedio
			                                        ,DI_CNPJ
			                                        ,DI_UFTerceiro
			                                        ,DI_cExportador

                                                    ,DI_adi_nAdicao
			                                        ,DI_adi_nSeqAdic
			                                        ,DI_adi_cFabricante
			                                        ,DI_adi_vDescDI
			                                        ,DI_adi_nDraw 

                                                    ,detExport_nDraw

                                                    ,detExport_exportInd_nRE
			                                        ,detExport_exportInd_chNFe
			                                        ,detExport_exportInd_qExport
                                                    
                                                    ,xPed
			                                        ,nItemPed
                                                    ,nFCI  
                                                    
                                                    ,rastro_nLote
			                                        ,rastro_qLote
			                                        ,rastro_dFab 
			                                        ,rastro_dVal 
			                                        ,rastro_cAgreg

                                                    ,med_nLote
			                                        ,med_qLote
			                                        ,med_dFab 
			                                        ,med_dVal
			                                        ,med_vPMC

                                                    ,arma_tpArma
			                                        ,arma_nSerie
			                                        ,arma_nCano
			                                        ,arma_descr

                                                    ,comb_cProdANP
			                                        ,comb_pMixGN
			                                        ,comb_CODIF
			                                        ,comb_qTemp
			                                        ,comb_UFCons

			                                        ,comb_CIDE_qBCProd
			                                        ,comb_CIDE_vAliqProd
			                                        ,comb_CIDE_vCIDE


                                                    ,PIS_PISAliq_CST
			                                        ,PIS_PISAliq_vBC
			                                        ,PIS_PISAliq_pPIS
			                                        ,PIS_PISAliq_vPIS


                                                    ,PIS_PISQtde_CST
			                                        ,PIS_PISQtde_qBCProd
			                                        ,PIS_PISQtde_vAliqProd
			                                        ,PIS_PISQtde_vPIS

                                                    ,PIS_PISNT_CST
                                                    ,PIS_PISOutr_CST
                                                    ,PIS_PISOutr_vBC
                                                    ,PIS_PISOutr_pPIS
                                                    ,PIS_PISOutr_qBCProd
                                                    ,PIS_PISOutr_vAliqProd
                                                    ,PIS_PISOutr_vPIS

                                                    ,PISST_vBC
                                                    ,PISST_pPIS
                                                    ,PISST_qBCProd
                                                    ,PISST_vAliqProd
                                                    ,PISST_vPIS
                                                    
                                                    ,COFINS_COFINSAliq_CST
			                                        ,COFINS_COFINSAliq_vBC
			                                        ,COFINS_COFINSAliq_pCOFINS
			                                        ,COFINS_COFINSAliq_vCOFINS

                                                    ,COFINS_COFINSQtde_CST
			                                        ,COFINS_COFINSQtde_qBCProd
			                                        ,COFINS_COFINSQtde_vAliqProd
			                                        ,COFINS_COFINSQtde_vCOFINS

                                                    ,COFINS_COFINSNT_CST
                                                    ,COFINS_COFINSOutr_CST
                                                    ,COFINS_COFINSOutr_vBC
                                                    ,COFINS_COFINSOutr_pCOFINS
                                                    ,COFINS_COFINSOutr_qBCProd
                                                    ,COFINS_COFINSOutr_vAliqProd
                                                    ,COFINS_COFINSOutr_vCOFINS

                                                    

                                                    ,COFINSST_vBC
                                                    ,COFINSST_pCOFINS
                                                    ,COFINSST_qBCProd
                                                    ,COFINSST_vAliqProd
                                                    ,COFINSST_vCOFINS
                                                   
                                                    ,ICMS00_ORIG
                                                    ,ICMS00_CST
                                                    ,ICMS00_MODBC
                                                    ,ICMS00_VBC
                                                    ,ICMS00_PICMS
                                                    ,ICMS00_VICMS

                                                    ,ICMS10_ORIG
                                                    ,ICMS10_CST
			                                        ,ICMS10_modBC
			                                        ,ICMS10_vBC
			                                        ,ICMS10_pICMS
			                                        ,ICMS10_vICMS
			                                        ,ICMS10_modBCST
			                                        ,ICMS10_pMVAST
			                                        ,ICMS10_pRedBCST
			                                        ,ICMS10_vBCST
			                                        ,ICMS10_pICMSST
			                                        ,ICMS10_vICMSST

                                                    ,ICMS20_orig
			                                        ,ICMS20_CST
			                                        ,ICMS20_modBC
			                                        ,ICMS20_pRedBC
			                                        ,ICMS20_vBC
			                                        ,ICMS20_pICMS
			                                        ,ICMS20_vICMS
			                                        ,ICMS20_vICMSDeson
			                                        ,ICMS20_motDesICMS

                                                    ,ICMS30_orig
			                                        ,ICMS30_CST
			                                        ,ICMS30_modBCST
			                                        ,ICMS30_pMVAST
			                                        ,ICMS30_pRedBCST
			                                        ,ICMS30_vBCST
			                                        ,ICMS30_pICMSST
			                                        ,ICMS30_vICMSST
			                                        ,ICMS30_vICMSDeson
			                                        ,ICMS30_motDesICMS

                                                    ,ICMS40_orig
			                                        ,ICMS40_CST
			                                        ,ICMS40_vICMSDeson
			                                        ,ICMS40_motDesICMS

                                                    ,ICMS51_orig
			                                        ,ICMS51_CST
			                                        ,ICMS51_modBC
			                                        ,ICMS51_pRedBC
			                                        ,ICMS51_vBC
			                                        ,ICMS51_pICMS
			                                        ,ICMS51_vICMSOp
			                                        ,ICMS51_pDif
			                                        ,ICMS51_vICMSDif
			                                        ,ICMS51_vICMS

                                                    ,ICMS60_orig
			                                        ,ICMS60_CST
			                                        ,ICMS60_vBCSTRet
			                                        ,ICMS60_vICMSSTRet

                                                    ,ICMS70_orig
			                                        ,ICMS70_CST
			                                        ,ICMS70_modBC
			                                        ,ICMS70_pRedBC
			                                        ,ICMS70_vBC
			                                        ,ICMS70_pICMS
			                                        ,ICMS70_vICMS
			                                        ,ICMS70_modBCST
			                                        ,ICMS70_pMVAST
			                                        ,ICMS70_pRedBCST
			                                        ,ICMS70_vBCST
			                                        ,ICMS70_pICMSST
			                                        ,ICMS70_vICMSST
			                                        ,ICMS70_vICMSDeson
			                                        ,ICMS70_motDesICMS

                                                    ,ICMS90_orig
			                                        ,ICMS90_CST
			                                        ,ICMS90_modBC
			                                        ,ICMS90_pRedBC
			                                        ,ICMS90_vBC
			                                        ,ICMS90_pICMS
			                                        ,ICMS90_vICMS
			                                        ,ICMS90_modBCST
			                                        ,ICMS90_pMVAST
			                                        ,ICMS90_pRedBCST
			                                        ,ICMS90_vBCST
			                                        ,ICMS90_pICMSST
			                                        ,ICMS90_vICMSST
			                                        ,ICMS90_vICMSDeson
			                                        ,ICMS90_motDesICMS

                                                    ,ICMSPart_orig
			                                        ,ICMSPart_CST
			                                        ,ICMSPart_modBC
			                                        ,ICMSPart_pRedBC
			                                        ,ICMSPart_vBC
			                                        ,ICMSPart_pICMS
			                                        ,ICMSPart_vICMS
			                                        ,ICMSPart_modBCST
			                                        ,ICMSPart_pMVAST
			                                        ,ICMSPart_pRedBCST
			                                        ,ICMSPart_vBCST
			                                        ,ICMSPart_pICMSST
			                                        ,ICMSPart_vICMSST
			                                        ,ICMSPart_pBCOp
			                                        ,ICMSPart_UFST

                                                    ,ICMSST_orig
			                                        ,ICMSST_CST
			                                        ,ICMSST_vBCSTRet
			                                        ,ICMSST_vICMSSTRetBCST
			                                        ,ICMSST_vBCSTDest
			                                        ,ICMSST_vICMSSTDest

	                                                ,ICMSSN101_orig
			                                        ,ICMSSN101_CSOSN
			                                        ,ICMSSN101_pCredSN
			                                        ,ICMSSN101_vCredICMSSN

                                                    ,ICMSSN102_ORIG
                                                    ,ICMSSN102_CSOSN

                                                    ,ICMSSN201_orig
			                                        ,ICMSSN201_CSOSN
			                                        ,ICMSSN201_modBCST
			                                        ,ICMSSN201_pMVAST
			                                        ,ICMSSN201_pRedBCST
			                                        ,ICMSSN201_vBCST
			                                        ,ICMSSN201_pICMSST
			                                        ,ICMSSN201_vICMSST
			                                        ,ICMSSN201_pCredSN
			                                        ,ICMSSN201_vCredICMSSN

                                                    ,ICMSSN202_orig
			                                        ,ICMSSN202_CSOSN
			                                        ,ICMSSN202_modBCST
			                                        ,ICMSSN202_pMVAST
			                                        ,ICMSSN202_pRedBCST
			                                        ,ICMSSN202_vBCST
			                                        ,ICMSSN202_pICMSST
			                                        ,ICMSSN202_vICMSST
                                                    
                                                    ,ICMSSN500_orig
			                                        ,ICMSSN500_CSOSN
			                                        ,ICMSSN500_vBCSTRet
			                                        ,ICMSSN500_vICMSSTRet

                                                    ,ICMSSN900_orig
			                                        ,ICMSSN900_CSOSN
			                                        ,ICMSSN900_modBC
			                                        ,ICMSSN900_vBC
			                                        ,ICMSSN900_pRedBC
			                                        ,ICMSSN900_pICMS
			                                        ,ICMSSN900_vICMS
			                                        ,ICMSSN900_modBCST
			                                        ,ICMSSN900_pMVAST
			                                        ,ICMSSN900_pRedBCST
			                                        ,ICMSSN900_vBCST
			                                        ,ICMSSN900_pICMSST
		                                            ,ICMSSN900_vICMSST
			                                        ,ICMSSN900_pCredSN
			                                        ,ICMSSN900_vCredICMSSN
 
                                                    ,IPI_clEnq
			                                        ,IPI_CNPJProd
			                                        ,IPI_cSelo
			                                        ,IPI_qSelo		
                                                    ,IPI_CENQ

                                                    ,IPI_CST

                                                    ,IPITrib_CST
                                                    ,IPITrib_vBC
			                                        ,IPITrib_pIPI
			                                        ,IPITrib_qUnid
			                                        ,IPITrib_vUnid
			                                        ,IPITrib_vIPI
                                                    ,IPI_IPINT_CST

                                                    ,II_vBC
			                                        ,II_vDespAdu
			                                        ,II_vII
			                                        ,II_vIOF

                                                    ,ISSQN_vBC
			                                        ,ISSQN_vAliq
			                                        ,ISSQN_vISSQN
			                                        ,ISSQN_cMunFG
			                                        ,ISSQN_cListServ
			                                        ,ISSQN_vDeducao
			                                        ,ISSQN_vOutro
			                                        ,ISSQN_vDescIncond
			                                        ,ISSQN_vDescCond
			                                        ,ISSQN_vISSRet
			                                        ,ISSQN_indISS
			                                        ,ISSQN_cServico
			                                        ,ISSQN_cMun
			                                        ,ISSQN_cPais
			                                        ,ISSQN_nProcesso
			                                        ,ISSQN_indIncentivo
                                                    ,reccreatedby
                                                    ,reccreatedon
                                                    ,recmodifiedby
                                                    ,recmodifiedon

                            
                                                )
                                                SELECT 
                                                    @chNFe,
                                                    @item,
                                                    @cProd,
                                                    @xProd,
                                                    @cEAN,
                                                    @NCM,
                                                    @CFOP,
                                                    @uCom,
                                                    @qCom,
                                                    @vUnCom,
                                                    @vProd ,
                                                    @eantrib,
                                                    @uTrib , 
                                                    @qTrib ,
                                                    @vUnTrib,
                                                    @vFrete  ,
                                                    @vSeg ,
                                                    @vDesc,
                                                    @vOutro,
                                                    @indTot ,

                                                    @DI_nDI,
                                                    @DI_dDI, 
                                                    @DI_xLocDesemb,
                                                    @DI_UFDesemb,
                                                    @DI_dDesemb,
                                                    @DI_tpViaTransp,
                                                    @DI_vAFRMM,
			                                        @DI_tpIntermedio,
			                                        @DI_CNPJ,
			                                        @DI_UFTerceiro,
			                                        @DI_cExportador,

                                                    

                                                    @DI_adi_nAdicao,
			                                        @DI_adi_nSeqAdic,
			                                        @DI_adi_cFabricante,
			                                        @DI_adi_vDescDI,
			                                        @DI_adi_nDraw ,

                                                    @detExport_nDraw,

                                                    @detExport_exportInd_nRE,
			                                        @detExport_exportInd_chNFe,
			                                        @detExport_exportInd_qExport,

                                                    @xPed,
			                                        @nItemPed,
                                                    @nFCI    ,
                                                   
                                                    @rastro_nLote,
			                                        @rastro_qLote,
			                                        @rastro_dFab, 
			                                        @rastro_dVal, 
			                                        @rastro_cAgreg,

                                                    @med_nLote,
			                                        @med_qLote,
			                                        @med_dFab, 
			                                        @med_dVal,
			                                        @med_vPMC ,

                                                    @arma_tpArma,
			                                        @arma_nSerie,
			                                        @arma_nCano,
			                                        @arma_descr,

                                                    @comb_cProdANP,
			                                        @comb_pMixGN,
			                                        @comb_CODIF,
			                                        @comb_qTemp,
			                                        @comb_UFCons,

			                                        @comb_CIDE_qBCProd,
			                                        @comb_CIDE_vAliqProd,
			                                        @comb_CIDE_vCIDE ,

                                                    @PIS_PISAliq_CST,
			                                        @PIS_PISAliq_vBC,
			                                        @PIS_PISAliq_pPIS,
			                                        @PIS_PISAliq_vPIS,


                                                    @PIS_PISQtde_CST,
			                                        @PIS_PISQtde_qBCProd,
			                                        @PIS_PISQtde_vAliqProd,
			                                        @PIS_PISQtde_vPIS,

                                                    @PIS_PISNT_CST,
                                                    @PIS_PISOutr_CST,
                                                    @PIS_PISOutr_vBC,
                                                    @PIS_PISOutr_pPIS,
                                                    @PIS_PISOutr_qBCProd,
                                                    @PIS_PISOutr_vAliqProd,
                                                    @PIS_PISOutr_vPIS,
 
                                                   

                                                    @PISST_vBC,
                                                    @PISST_pPIS,
                                                    @PISST_qBCProd,
                                                    @PISST_vAliqProd,
                                                    @PISST_vPIS ,

                                                    @COFINS_COFINSAliq_CST,
			                                        @COFINS_COFINSAliq_vBC,
			                                        @COFINS_COFINSAliq_pCOFINS,
			                                        @COFINS_COFINSAliq_vCOFINS,

                                                    @COFINS_COFINSQtde_CST,
			                                        @COFINS_COFINSQtde_qBCProd,
			                                        @COFINS_COFINSQtde_vAliqProd,
			                                        @COFINS_COFINSQtde_vCOFINS,


                                                    @COFINS_COFINSNT_CST,
                                                    @COFINS_COFINSOutr_CST,
                                                    @COFINS_COFINSOutr_vBC,
                                                    @COFINS_COFINSOutr_pCOFINS,
                                                    @COFINS_COFINSOutr_qBCProd,
                                                    @COFINS_COFINSOutr_vAliqProd,
                                                    @COFINS_COFINSOutr_vCOFINS,

                                                   

                                                    @COFINSST_vBC,
                                                    @COFINSST_pCOFINS,
                                                    @COFINSST_qBCProd,
                                                    @COFINSST_vAliqProd,
                                                    @COFINSST_vCOFINS ,


                                                    @ICMS00_orig,
                                                    @ICMS00_CST,
                                                    @ICMS00_modBC,
                                                    @ICMS00_vBC,
                                                    @ICMS00_pICMS,
                                                    @ICMS00_vICMS,

                                                    @ICMS10_orig,
                                                    @ICMS10_CST,
                                                    @ICMS10_modBC,
                                                    @ICMS10_vBC,
                                                    @ICMS10_pICMS,
                                                    @ICMS10_vICMS,
                                                    @ICMS10_modBCST,
                                                    @ICMS10_pMVAST,
                                                    @ICMS10_pRedBCST,
                                                    @ICMS10_vBCST,
                                                    @ICMS10_pICMSST,
                                                    @ICMS10_vICMSST,

                                                    @ICMS20_orig,
			                                        @ICMS20_CST,
			                                        @ICMS20_modBC,
			                                        @ICMS20_pRedBC,
			                                        @ICMS20_vBC,
			                                        @ICMS20_pICMS,
			                                        @ICMS20_vICMS,
			                                        @ICMS20_vICMSDeson,
			                                        @ICMS20_motDesICMS,

                                                    @ICMS30_orig,
			                                        @ICMS30_CST,
			                                        @ICMS30_modBCST,
			                                        @ICMS30_pMVAST,
			                                        @ICMS30_pRedBCST,
			                                        @ICMS30_vBCST,
			                                        @ICMS30_pICMSST,
			                                        @ICMS30_vICMSST,
			                                        @ICMS30_vICMSDeson,
			                                        @ICMS30_motDesICMS,

                                                    @ICMS40_orig,
			                                        @ICMS40_CST,
			                                        @ICMS40_vICMSDeson,
			                                        @ICMS40_motDesICMS,

                                                    @ICMS51_orig,
			                                        @ICMS51_CST,
			                                        @ICMS51_modBC,
			                                        @ICMS51_pRedBC,
			                                        @ICMS51_vBC,
			                                        @ICMS51_pICMS,
			                                        @ICMS51_vICMSOp,
			                                        @ICMS51_pDif,
			                                        @ICMS51_vICMSDif,
			                                        @ICMS51_vICMS,

                                                    @ICMS60_orig,
			                                        @ICMS60_CST,
			                                        @ICMS60_vBCSTRet,
			                                        @ICMS60_vICMSSTRet,

                                                    @ICMS70_orig,
			                                        @ICMS70_CST,
			                                        @ICMS70_modBC,
			                                        @ICMS70_pRedBC,
			                                        @ICMS70_vBC,
			                                        @ICMS70_pICMS,
			                                        @ICMS70_vICMS,
			                                        @ICMS70_modBCST,
			                                        @ICMS70_pMVAST,
			                                        @ICMS70_pRedBCST,
			                                        @ICMS70_vBCST,
			                                        @ICMS70_pICMSST,
			                                        @ICMS70_vICMSST,
			                                        @ICMS70_vICMSDeson,
			                                        @ICMS70_motDesICMS,

                                                    @ICMS90_orig,
			                                        @ICMS90_CST,
			                                        @ICMS90_modBC,
			                                        @ICMS90_pRedBC,
			                                        @ICMS90_vBC,
			                                        @ICMS90_pICMS,
			                                        @ICMS90_vICMS,
			                                        @ICMS90_modBCST,
			                                        @ICMS90_pMVAST,
			                                        @ICMS90_pRedBCST,
			                                        @ICMS90_vBCST,
			                                        @ICMS90_pICMSST,
			                                        @ICMS90_vICMSST,
			                                        @ICMS90_vICMSDeson,
			                                        @ICMS90_motDesICMS,

                                                    @ICMSPart_orig,
			                                        @ICMSPart_CST,
			                                        @ICMSPart_modBC,
			                                        @ICMSPart_pRedBC,
			                                        @ICMSPart_vBC,
			                                        @ICMSPart_pICMS,
			                                        @ICMSPart_vICMS,
			                                        @ICMSPart_modBCST,
			                                        @ICMSPart_pMVAST,
			                                        @ICMSPart_pRedBCST,
			                                        @ICMSPart_vBCST,
			                                        @ICMSPart_pICMSST,
			                                        @ICMSPart_vICMSST,
			                                        @ICMSPart_pBCOp,
			                                        @ICMSPart_UFST,

                                                    @ICMSST_orig,
			                                        @ICMSST_CST,
			                                        @ICMSST_vBCSTRet,
			                                        @ICMSST_vICMSSTRetBCST,
			                                        @ICMSST_vBCSTDest,
			                                        @ICMSST_vICMSSTDest,

                                                    @ICMSSN101_orig,
			                                        @ICMSSN101_CSOSN,
			                                        @ICMSSN101_pCredSN,
			                                        @ICMSSN101_vCredICMSSN,

                                                    @ICMSSN102_orig,
                                                    @ICMSSN102_CSOSN,

                                                    @ICMSSN201_orig,
			                                        @ICMSSN201_CSOSN,
			                                        @ICMSSN201_modBCST,
			                                        @ICMSSN201_pMVAST,
			                                        @ICMSSN201_pRedBCST,
			                                        @ICMSSN201_vBCST,
			                                        @ICMSSN201_pICMSST,
			                                        @ICMSSN201_vICMSST,
			                                        @ICMSSN201_pCredSN,
			                                        @ICMSSN201_vCredICMSSN,

                                                    @ICMSSN202_orig,
			                                        @ICMSSN202_CSOSN,
			                                        @ICMSSN202_modBCST,
			                                        @ICMSSN202_pMVAST,
			                                        @ICMSSN202_pRedBCST,
			                                        @ICMSSN202_vBCST,
			                                        @ICMSSN202_pICMSST,
			                                        @ICMSSN202_vICMSST,

                                                    @ICMSSN500_orig,
			                                        @ICMSSN500_CSOSN,
			                                        @ICMSSN500_vBCSTRet,
			                                        @ICMSSN500_vICMSSTRet,

                                                    @ICMSSN900_orig,
			                                        @ICMSSN900_CSOSN,
			                                        @ICMSSN900_modBC,
			                                        @ICMSSN900_vBC,
			                                        @ICMSSN900_pRedBC,
			                                        @ICMSSN900_pICMS,
			                                        @ICMSSN900_vICMS,
			                                        @ICMSSN900_modBCST,
			                                        @ICMSSN900_pMVAST,
			                                        @ICMSSN900_pRedBCST,
			                                        @ICMSSN900_vBCST,
			                                        @ICMSSN900_pICMSST,
		                                            @ICMSSN900_vICMSST,
			                                        @ICMSSN900_pCredSN,
			                                        @ICMSSN900_vCredICMSSN,
                                                    
                                                    @IPI_clEnq,
			                                        @IPI_CNPJProd,
			                                        @IPI_cSelo,
			                                        @IPI_qSelo,		
                                                    @IPI_cEnq,

                                                    @IPI_CST,

                                                    @IPITrib_CST,
                                                    @IPITrib_vBC,
			                                        @IPITrib_pIPI,
			                                        @IPITrib_qUnid,
			                                        @IPITrib_vUnid,
			                                        @IPITrib_vIPI,
                                                    @IPI_IPINT_CST,

                                                    @II_vBC,
			                                        @II_vDespAdu,
			                                        @II_vII,
			                                        @II_vIOF,

                                                    @ISSQN_vBC,
			                                        @ISSQN_vAliq,
			                                        @ISSQN_vISSQN,
			                                        @ISSQN_cMunFG,
			                                        @ISSQN_cListServ,
			                                        @ISSQN_vDeducao,
			                                        @ISSQN_vOutro,
			                                        @ISSQN_vDescIncond,
			                                        @ISSQN_vDescCond,
			                                        @ISSQN_vISSRet,
			                                        @ISSQN_indISS,
			                                        @ISSQN_cServico,
			                                        @ISSQN_cMun,
			                                        @ISSQN_cPais,
			                                        @ISSQN_nProcesso,
			                                        @ISSQN_indIncentivo,    
                                                    @reccreatedby,
                                                    @reccreatedon,
                                                    @recmodifiedby,
                                                    @recmodifiedon
                                                    

                                                    WHERE NOT EXISTS (SELECT 1 FROM LORDEVIO_NFEITEM WHERE CHAVEACESSO = @chNFe and ITEM = @item)
                                                    ";


                                        // Parameters are bound by name. AddWithValue infers the
                                        // SQL type from the .NET value: string becomes nvarchar,
                                        // decimal becomes decimal and int becomes int. Text fields
                                        // are therefore sent as Unicode strings, and numbers keep
                                        // the scale they were parsed with.
                                        SqlCommand myCommand3 = new SqlCommand(sql_insert, myConnection3);

                                        // @chNFe and @item each appear twice in the statement, as
                                        // inserted values and in the NOT EXISTS test; one binding
                                        // serves both uses.
                                        myCommand3.Parameters.AddWithValue("@chNFe", v_chNFe);
                                        // v_item is an int, so ITEM is compared numerically in the
                                        // duplicate test.
                                        myCommand3.Parameters.AddWithValue("@item", v_item);
                                        // The column names differ from the XML names here: cProd
                                        // goes to CODPRD and xProd to DESCRICAO.
                                        myCommand3.Parameters.AddWithValue("@cProd", v_cProd_txt);
                                        myCommand3.Parameters.AddWithValue("@xProd", v_xProd_txt);
                                        // cEAN, NCM, CFOP and uCom go to the EAN, NCM, CFOP and
                                        // UCOM columns as text.
                                        myCommand3.Parameters.AddWithValue("@cEAN", v_cEAN_txt);
                                        myCommand3.Parameters.AddWithValue("@NCM", v_ncm_txt);
                                        myCommand3.Parameters.AddWithValue("@CFOP", v_cfop_txt);
                                        myCommand3.Parameters.AddWithValue("@uCom", v_ucom_txt);
                                        // The commercial quantity, unit price and line value are
                                        // bound as decimals.
                                        myCommand3.Parameters.AddWithValue("@qCom", v_qCom_txt);
                                        myCommand3.Parameters.AddWithValue("@vUnCom", v_vUnCom_txt);
                                        myCommand3.Parameters.AddWithValue("@vProd", v_vProd_txt);
                                        // The parameter is spelled @eantrib in lowercase and fills
                                        // the cEANTrib column.
                                        myCommand3.Parameters.AddWithValue("@eantrib", v_eanTrib_txt);
                                        myCommand3.Parameters.AddWithValue("@uTrib", v_uTrib_txt);
                                        myCommand3.Parameters.AddWithValue("@qTrib", v_qTrib_txt);
                                        myCommand3.Parameters.AddWithValue("@vUnTrib", v_vUnTrib_txt);
                                        // These four amounts are zero when their elements were
                                        // absent, never NULL.
                                        myCommand3.Parameters.AddWithValue("@vFrete", v_vFrete_txt);
                                        myCommand3.Parameters.AddWithValue("@vSeg", v_vSeg_txt);
                                        myCommand3.Parameters.AddWithValue("@vDesc", v_vDesc_txt);
                                        myCommand3.Parameters.AddWithValue("@vOutro", v_vOutro_txt);
                                        // indTot is bound as text to INDTOT.
                                        myCommand3.Parameters.AddWithValue("@indTot", v_indTot_txt);

                                        // The DI text values are '' when the line has no DI group.
                                        myCommand3.Parameters.AddWithValue("@DI_nDI", v_DI_nDI_txt);
                                        myCommand3.Parameters.AddWithValue("@DI_dDI", v_DI_dDI_txt);
                                        myCommand3.Parameters.AddWithValue("@DI_xLocDesemb", v_DI_xLocDesemb_txt);
                                        myCommand3.Parameters.AddWithValue("@DI_UFDesemb", v_DI_UFDesemb_txt);
                                        myCommand3.Parameters.AddWithValue("@DI_dDesemb", v_DI_dDesemb_txt);
                                        myCommand3.Parameters.AddWithValue("@DI_tpViaTransp", v_DI_tpViaTransp_txt);
                                        // vAFRMM is the only DI decimal binding.
                                        myCommand3.Parameters.AddWithValue("@DI_vAFRMM", v_DI_vAFRMM_txt);
                                        myCommand3.Parameters.AddWithValue("@DI_tpIntermedio", v_DI_tpIntermedio_txt);
                                        myCommand3.Parameters.AddWithValue("@DI_CNPJ", v_DI_CNPJ_txt);
                                        myCommand3.Parameters.AddWithValue("@DI_UFTerceiro", v_DI_UFTerceiro_txt);
                                        myCommand3.Parameters.AddWithValue("@DI_cExportador", v_DI_cExportador_txt);


                                        // These are the first adi's values, including its decimal
                                        // vDescDI.
                                        myCommand3.Parameters.AddWithValue("@DI_adi_nAdicao", v_DI_adi_nAdicao_txt);
                                        myCommand3.Parameters.AddWithValue("@DI_adi_nSeqAdic", v_DI_adi_nSeqAdic_txt);
                                        myCommand3.Parameters.AddWithValue("@DI_adi_cFabricante", v_DI_adi_cFabricante_txt);
                                        myCommand3.Parameters.AddWithValue("@DI_adi_vDescDI", v_DI_adi_vDescDI_txt);
                                        myCommand3.Parameters.AddWithValue("@DI_adi_nDraw", v_DI_adi_nDraw_txt);

                                        // detExport's nDraw has its own parameter, distinct from
                                        // @DI_adi_nDraw.
                                        myCommand3.Parameters.AddWithValue("@detExport_nDraw", v_detExport_nDraw_txt);

                                        // The exportInd values are bound here. qExport is a
                                        // decimal.
                                        myCommand3.Parameters.AddWithValue("@detExport_exportInd_nRE", v_detExport_exportInd_nRE_txt);
                                        myCommand3.Parameters.AddWithValue("@detExport_exportInd_chNFe", v_detExport_exportInd_chNFe_txt);
                                        myCommand3.Parameters.AddWithValue("@detExport_exportInd_qExport", v_detExport_exportInd_qExport_txt);


                                        // The order reference and FCI values are bound as text.
                                        myCommand3.Parameters.AddWithValue("@xPed", v_xPed_txt);
                                        myCommand3.Parameters.AddWithValue("@nItemPed", v_nItemPed_txt);
                                        myCommand3.Parameters.AddWithValue("@nFCI", v_nFCI_txt);

                                        // The rastro values: the lot quantity is a decimal and
                                        // both dates are the raw XML text.
                                        myCommand3.Parameters.AddWithValue("@rastro_nLote", v_rastro_nLote_txt);
                                        myCommand3.Parameters.AddWithValue("@rastro_qLote", v_rastro_qLote_txt);
                                        myCommand3.Parameters.AddWithValue("@rastro_dFab", v_rastro_dFab_txt);
                                        myCommand3.Parameters.AddWithValue("@rastro_dVal", v_rastro_dVal_txt);
                                        myCommand3.Parameters.AddWithValue("@rastro_cAgreg", v_rastro_cAgreg_txt);

                                        // The med lot number and quantity are bound here.
                                        myCommand3.Parameters.AddWithValue("@med_nLote", v_med_nLote_txt);
                                        myCommand3.Parameters.AddWithValue("@med_qLote", v_med_qLote_txt);
                                        // The med dates are bound as the reformatted strings, or
                                        // as the formatted fallback date when absent.
                                        myCommand3.Parameters.AddWithValue("@med_dFab", v_med_dFab_txt);
                                        myCommand3.Parameters.AddWithValue("@med_dVal", v_med_dVal_txt);
                                        myCommand3.Parameters.AddWithValue("@med_vPMC", v_med_vPMC_txt);

                                        // The arma values are bound as text.
                                        myCommand3.Parameters.AddWithValue("@arma_tpArma", v_arma_tpArma_txt);
                                        myCommand3.Parameters.AddWithValue("@arma_nSerie", v_arma_nSerie_txt);
                                        myCommand3.Parameters.AddWithValue("@arma_nCano", v_arma_nCano_txt);
                                        myCommand3.Parameters.AddWithValue("@arma_descr", v_arma_descr_txt);

                                        // The comb values are bound here. pMixGN and qTemp are
                                        // decimals.
                                        myCommand3.Parameters.AddWithValue("@comb_cProdANP", v_comb_cProdANP_txt);
                                        myCommand3.Parameters.AddWithValue("@comb_pMixGN", v_comb_pMixGN_txt);
                                        myCommand3.Parameters.AddWithValue("@comb_CODIF", v_comb_CODIF_txt);
                                        myCommand3.Parameters.AddWithValue("@comb_qTemp", v_comb_qTemp_txt);
                                        myCommand3.Parameters.AddWithValue("@comb_UFCons", v_comb_UFCons_txt);

                                        // The CIDE values are bound as decimals.
                                        myCommand3.Parameters.AddWithValue("@comb_CIDE_qBCProd", v_comb_CIDE_qBCProd_txt);
                                        myCommand3.Parameters.AddWithValue("@comb_CIDE_vAliqProd", v_comb_CIDE_vAliqProd_txt);
                                        myCommand3.Parameters.AddWithValue("@comb_CIDE_vCIDE", v_comb_CIDE_vCIDE_txt);

                                        // The PIS bindings follow the insert's column order: PIS
                                        // before COFINS and both before ICMS, unlike the lookup
                                        // order above. Names, not order, link them to the SQL.
                                        myCommand3.Parameters.AddWithValue("@PIS_PISAliq_CST", v_PIS_PISAliq_CST_txt);
                                        myCommand3.Parameters.AddWithValue("@PIS_PISAliq_vBC", v_PIS_PISAliq_vBC_txt);
                                        myCommand3.Parameters.AddWithValue("@PIS_PISAliq_pPIS", v_PIS_PISAliq_pPIS_txt);
                                        myCommand3.Parameters.AddWithValue("@PIS_PISAliq_vPIS", v_PIS_PISAliq_vPIS_txt);

                                        // PISQtde is bound here.
                                        myCommand3.Parameters.AddWithValue("@PIS_PISQtde_CST", v_PIS_PISQtde_CST_txt);
                                        myCommand3.Parameters.AddWithValue("@PIS_PISQtde_qBCProd", v_PIS_PISQtde_qBCProd_txt);
                                        myCommand3.Parameters.AddWithValue("@PIS_PISQtde_vAliqProd", v_PIS_PISQtde_vAliqProd_txt);
                                        myCommand3.Parameters.AddWithValue("@PIS_PISQtde_vPIS", v_PIS_PISQtde_vPIS_txt);

                                        // PISNT's CST and PISOutr's values are bound here.
                                        myCommand3.Parameters.AddWithValue("@PIS_PISNT_CST", v_PIS_PISNT_CST_txt);
                                        myCommand3.Parameters.AddWithValue("@PIS_PISOutr_CST", v_PIS_PISOutr_CST_txt);
                                        myCommand3.Parameters.AddWithValue("@PIS_PISOutr_vBC", v_PIS_PISOutr_vBC_txt);
                                        myCommand3.Parameters.AddWithValue("@PIS_PISOutr_pPIS", v_PIS_PISOutr_pPIS_txt);
                                        myCommand3.Parameters.AddWithValue("@PIS_PISOutr_qBCProd", v_PIS_PISOutr_qBCProd_txt);
                                        myCommand3.Parameters.AddWithValue("@PIS_PISOutr_vAliqProd", v_PIS_PISOutr_vAliqProd_txt);
                                        myCommand3.Parameters.AddWithValue("@PIS_PISOutr_vPIS", v_PIS_PISOutr_vPIS_txt);


                                        // PISST is bound here.
                                        myCommand3.Parameters.AddWithValue("@PISST_vBC", v_PISST_vBC_txt);
                                        myCommand3.Parameters.AddWithValue("@PISST_pPIS", v_PISST_pPIS_txt);
                                        myCommand3.Parameters.AddWithValue("@PISST_qBCProd", v_PISST_qBCProd_txt);
                                        myCommand3.Parameters.AddWithValue("@PISST_vAliqProd", v_PISST_vAliqProd_txt);
                                        myCommand3.Parameters.AddWithValue("@PISST_vPIS", v_PISST_vPIS_txt);

                                        // COFINSAliq is bound here.
                                        myCommand3.Parameters.AddWithValue("@COFINS_COFINSAliq_CST", v_COFINS_COFINSAliq_CST_txt);
                                        myCommand3.Parameters.AddWithValue("@COFINS_COFINSAliq_vBC", v_COFINS_COFINSAliq_vBC_txt);
                                        myCommand3.Parameters.AddWithValue("@COFINS_COFINSAliq_pCOFINS", v_COFINS_COFINSAliq_pCOFINS_txt);
                                        myCommand3.Parameters.AddWithValue("@COFINS_COFINSAliq_vCOFINS", v_COFINS_COFINSAliq_vCOFINS_txt);

                                        // COFINSQtde is bound here.
                                        myCommand3.Parameters.AddWithValue("@COFINS_COFINSQtde_CST", v_COFINS_COFINSQtde_CST_txt);
                                        myCommand3.Parameters.AddWithValue("@COFINS_COFINSQtde_qBCProd", v_COFINS_COFINSQtde_qBCProd_txt);
                                        myCommand3.Parameters.AddWithValue("@COFINS_COFINSQtde_vAliqProd", v_COFINS_COFINSQtde_vAliqProd_txt);
                                        myCommand3.Parameters.AddWithValue("@COFINS_COFINSQtde_vCOFINS", v_COFINS_COFINSQtde_vCOFINS_txt);

                                        // COFINSNT and COFINSOutr are bound here.
                                        myCommand3.Parameters.AddWithValue("@COFINS_COFINSNT_CST", v_COFINS_COFINSNT_CST_txt);
                                        myCommand3.Parameters.AddWithValue("@COFINS_COFINSOutr_CST", v_COFINS_COFINSOutr_CST_txt);
                                        myCommand3.Parameters.AddWithValue("@COFINS_COFINSOutr_vBC", v_COFINS_COFINSOutr_vBC_txt);
                                        myCommand3.Parameters.AddWithValue("@COFINS_COFINSOutr_pCOFINS", v_COFINS_COFINSOutr_pCOFINS_txt);
                                        myCommand3.Parameters.AddWithValue("@COFINS_COFINSOutr_qBCProd", v_COFINS_COFINSOutr_qBCProd_txt);
                                        myCommand3.Parameters.AddWithValue("@COFINS_COFINSOutr_vAliqProd", v_COFINS_COFINSOutr_vAliqProd_txt);
                                        myCommand3.Parameters.AddWithValue("@COFINS_COFINSOutr_vCOFINS", v_COFINS_COFINSOutr_vCOFINS_txt);


                                        // COFINSST is bound here.
                                        myCommand3.Parameters.AddWithValue("@COFINSST_vBC", v_COFINSST_vBC_txt);
                                        myCommand3.Parameters.AddWithValue("@COFINSST_pCOFINS", v_COFINSST_pCOFINS_txt);
                                        myCommand3.Parameters.AddWithValue("@COFINSST_qBCProd", v_COFINSST_qBCProd_txt);
                                        myCommand3.Parameters.AddWithValue("@COFINSST_vAliqProd", v_COFINSST_vAliqProd_txt);
                                        myCommand3.Parameters.AddWithValue("@COFINSST_vCOFINS", v_COFINSST_vCOFINS_txt);


                                        // Each ICMS variant is bound in full, including the
                                        // variants the line does not use, which receive '' and 0.
                                        myCommand3.Parameters.AddWithValue("@ICMS00_orig", v_ICMS00_orig_txt);
                                        myCommand3.Parameters.AddWithValue("@ICMS00_CST", v_ICMS00_CST_txt);
                                        myCommand3.Parameters.AddWithValue("@ICMS00_modBC", v_ICMS00_modBC_txt);
                                        myCommand3.Parameters.AddWithValue("@ICMS00_vBC", v_ICMS00_vBC_txt);
                                        myCommand3.Parameters.AddWithValue("@ICMS00_pICMS", v_ICMS00_pICMS_txt);
                                        myCommand3.Parameters.AddWithValue("@ICMS00_vICMS", v_ICMS00_vICMS_txt);

                                        // ICMS10 is bound here.
                                        myCommand3.Parameters.AddWithValue("@ICMS10_orig", v_ICMS10_orig_txt);
                                        myCommand3.Parameters.AddWithValue("@ICMS10_CST", v_ICMS10_CST_txt);
                                        myCommand3.Parameters.AddWithValue("@ICMS10_modBC", v_ICMS10_modBC_txt);
                                        myCommand3.Parameters.AddWithValue("@ICMS10_vBC", v_ICMS10_vBC_txt);
                                        myCommand3.Parameters.AddWithValue("@ICMS10_pICMS", v_ICMS10_pICMS_txt);
                                        myCommand3.Parameters.AddWithValue("@ICMS10_vICMS", v_ICMS10_vICMS_txt);
                                        myCommand3.Parameters.AddWithValue("@ICMS10_modBCST", v_ICMS10_modBCST_txt);
                                        myCommand3.Parameters.AddWithValue("@ICMS10_pMVAST", v_ICMS10_pMVAST_txt);
                                        myCommand3.Parameters.AddWithValue("@ICMS10_pRedBCST", v_ICMS10_pRedBCST_txt);
                                        myCommand3.Parameters.AddWithValue("@ICMS10_vBCST", v_ICMS10_vBCST_txt);
                                        myCommand3.Parameters.AddWithValue("@ICMS10_pICMSST", v_ICMS10_pICMSST_txt);
                                        myCommand3.Parameters.AddWithValue("@ICMS10_vICMSST", v_ICMS10_vICMSST_txt);

                                        // ICMS20 is bound here.
                                        myCommand3.Parameters.AddWithValue("@ICMS20_orig", v_ICMS20_orig_txt);
                                        myCommand3.Parameters.AddWithValue("@ICMS20_CST", v_ICMS20_CST_txt);
                                        myCommand3.Parameters.AddWithValue("@ICMS20_modBC", v_ICMS20_modBC_txt);
                                        myCommand3.Parameters.AddWithValue("@ICMS20_pRedBC", v_ICMS20_pRedBC_txt);
                                        myCommand3.Parameters.AddWithValue("@ICMS20_vBC", v_ICMS20_vBC_txt);
                                        myCommand3.Parameters.AddWithValue("@ICMS20_pICMS", v_ICMS20_pICMS_txt);
                                        myCommand3.Parameters.AddWithValue("@ICMS20_vICMS", v_ICMS20_vICMS_txt);
                                        myCommand3.Parameters.AddWithValue("@ICMS20_vICMSDeson", v_ICMS20_vICMSDeson_txt);
                                        myCommand3.Parameters.AddWithValue("@ICMS20_motDesICMS", v_ICMS20_motDesICMS_txt);

                                        // ICMS30 is bound here.
                                        myCommand3.Parameters.AddWithValue("@ICMS30_orig", v_ICMS30_orig_txt);
                                        myCommand3.Parameters.AddWithValue("@ICMS30_CST", v_ICMS30_CST_txt);
                                        myCommand3.Parameters.AddWithValue("@ICMS30_modBCST", v_ICMS30_modBCST_txt);
                                        myCommand3.Parameters.AddWithValue("@ICMS30_pMVAST", v_ICMS30_pMVAST_txt);
                                        myCommand3.Parameters.AddWithValue("@ICMS30_pRedBCST", v_ICMS30_pRedBCST_txt);
                                        myCommand3.Parameters.AddWithValue("@ICMS30_vBCST", v_ICMS30_vBCST_txt);
                                        myCommand3.Parameters.AddWithValue("@ICMS30_pICMSST", v_ICMS30_pICMSST_txt);
                                        myCommand3.Parameters.AddWithValue("@ICMS30_vICMSST", v_ICMS30_vICMSST_txt);
                                        myCommand3.Parameters.AddWithValue("@ICMS30_vICMSDeson", v_ICMS30_vICMSDeson_txt);
                                        myCommand3.Parameters.AddWithValue("@ICMS30_motDesICMS", v_ICMS30_motDesICMS_txt);

                                        // ICMS40 is bound here.
                                        myCommand3.Parameters.AddWithValue("@ICMS40_orig", v_ICMS40_orig_txt);
                                        myCommand3.Parameters.AddWithValue("@ICMS40_CST", v_ICMS40_CST_txt);
                                        myCommand3.Parameters.AddWithValue("@ICMS40_vICMSDeson", v_ICMS40_vICMSDeson_txt);
                                        myCommand3.Parameters.AddWithValue("@ICMS40_motDesICMS", v_ICMS40_motDesICMS_txt);

                                        // ICMS51 is bound here.
                                        myCommand3.Parameters.AddWithValue("@ICMS51_orig", v_ICMS51_orig_txt);
                                        myCommand3.Parameters.AddWithValue("@ICMS51_CST", v_ICMS51_CST_txt);
                                        myCommand3.Parameters.AddWithValue("@ICMS51_modBC", v_ICMS51_modBC_txt);
                                        myCommand3.Parameters.AddWithValue("@ICMS51_pRedBC", v_ICMS51_pRedBC_txt);
                                        myCommand3.Parameters.AddWithValue("@ICMS51_vBC", v_ICMS51_vBC_txt);
                                        myCommand3.Parameters.AddWithValue("@ICMS51_pICMS", v_ICMS51_pICMS_txt);
                                        myCommand3.Parameters.AddWithValue("@ICMS51_vICMSOp", v_ICMS51_vICMSOp_txt);
                                        myCommand3.Parameters.AddWithValue("@ICMS51_pDif", v_ICMS51_pDif_txt);
                                        myCommand3.Parameters.AddWithValue("@ICMS51_vICMSDif", v_ICMS51_vICMSDif_txt);
                                        myCommand3.Parameters.AddWithValue("@ICMS51_vICMS", v_ICMS51_vICMS_txt);

                                        // ICMS60 is bound here.
                                        myCommand3.Parameters.AddWithValue("@ICMS60_orig", v_ICMS60_orig_txt);
                                        myCommand3.Parameters.AddWithValue("@ICMS60_CST", v_ICMS60_CST_txt);
                                        myCommand3.Parameters.AddWithValue("@ICMS60_vBCSTRet", v_ICMS60_vBCSTRet_txt);
                                        myCommand3.Parameters.AddWithValue("@ICMS60_vICMSSTRet", v_ICMS60_vICMSSTRet_txt);

                                        // ICMS70 is bound here.
                                        myCommand3.Parameters.AddWithValue("@ICMS70_orig", v_ICMS70_orig_txt);
                                        myCommand3.Parameters.AddWithValue("@ICMS70_CST", v_ICMS70_CST_txt);
                                        myCommand3.Parameters.AddWithValue("@ICMS70_modBC", v_ICMS70_modBC_txt);
                                        myCommand3.Parameters.AddWithValue("@ICMS70_pRedBC", v_ICMS70_pRedBC_txt);
                                        myCommand3.Parameters.AddWithValue("@ICMS70_vBC", v_ICMS70_vBC_txt);
                                        myCommand3.Parameters.AddWithValue("@ICMS70_pICMS", v_ICMS70_pICMS_txt);
                                        myCommand3.Parameters.AddWithValue("@ICMS70_vICMS", v_ICMS70_vICMS_txt);
                                        myCommand3.Parameters.AddWithValue("@ICMS70_modBCST", v_ICMS70_modBCST_txt);
                                        myCommand3.Parameters.AddWithValue("@ICMS70_pMVAST", v_ICMS70_pMVAST_txt);
                                        myCommand3.Parameters.AddWithValue("@ICMS70_pRedBCST", v_ICMS70_pRedBCST_txt);
                                        myCommand3.Parameters.AddWithValue("@ICMS70_vBCST", v_ICMS70_vBCST_txt);
                                        myCommand3.Parameters.AddWithValue("@ICMS70_pICMSST", v_ICMS70_pICMSST_txt);
                                        myCommand3.Parameters.AddWithValue("@ICMS70_vICMSST", v_ICMS70_vICMSST_txt);
                                        myCommand3.Parameters.AddWithValue("@ICMS70_vICMSDeson", v_ICMS70_vICMSDeson_txt);
                                        myCommand3.Parameters.AddWithValue("@ICMS70_motDesICMS", v_ICMS70_motDesICMS_txt);

                                        // ICMS90 is bound here.
                                        myCommand3.Parameters.AddWithValue("@ICMS90_orig", v_ICMS90_orig_txt);
                                        myCommand3.Parameters.AddWithValue("@ICMS90_CST", v_ICMS90_CST_txt);
                                        myCommand3.Parameters.AddWithValue("@ICMS90_modBC", v_ICMS90_modBC_txt);
                                        myCommand3.Parameters.AddWithValue("@ICMS90_pRedBC", v_ICMS90_pRedBC_txt);
                                        myCommand3.Parameters.AddWithValue("@ICMS90_vBC", v_ICMS90_vBC_txt);
                                        myCommand3.Parameters.AddWithValue("@ICMS90_pICMS", v_ICMS90_pICMS_txt);
                                        myCommand3.Parameters.AddWithValue("@ICMS90_vICMS", v_ICMS90_vICMS_txt);
                                        myCommand3.Parameters.AddWithValue("@ICMS90_modBCST", v_ICMS90_modBCST_txt);
                                        myCommand3.Parameters.AddWithValue("@ICMS90_pMVAST", v_ICMS90_pMVAST_txt);
                                        myCommand3.Parameters.AddWithValue("@ICMS90_pRedBCST", v_ICMS90_pRedBCST_txt);
                                        myCommand3.Parameters.AddWithValue("@ICMS90_vBCST", v_ICMS90_vBCST_txt);
                                        myCommand3.Parameters.AddWithValue("@ICMS90_pICMSST", v_ICMS90_pICMSST_txt);
                                        myCommand3.Parameters.AddWithValue("@ICMS90_vICMSST", v_ICMS90_vICMSST_txt);
                                        myCommand3.Parameters.AddWithValue("@ICMS90_vICMSDeson", v_ICMS90_vICMSDeson_txt);
                                        myCommand3.Parameters.AddWithValue("@ICMS90_motDesICMS", v_ICMS90_motDesICMS_txt);

                                        // ICMSPart is bound here, including pBCOp and UFST.
                                        myCommand3.Parameters.AddWithValue("@ICMSPart_orig", v_ICMSPart_orig_txt);
                                        myCommand3.Parameters.AddWithValue("@ICMSPart_CST", v_ICMSPart_CST_txt);
                                        myCommand3.Parameters.AddWithValue("@ICMSPart_modBC", v_ICMSPart_modBC_txt);
                                        myCommand3.Parameters.AddWithValue("@ICMSPart_pRedBC", v_ICMSPart_pRedBC_txt);
                                        myCommand3.Parameters.AddWithValue("@ICMSPart_vBC", v_ICMSPart_vBC_txt);
                                        myCommand3.Parameters.AddWithValue("@ICMSPart_pICMS", v_ICMSPart_pICMS_txt);
                                        myCommand3.Parameters.AddWithValue("@ICMSPart_vICMS", v_ICMSPart_vICMS_txt);
                                        myCommand3.Parameters.AddWithValue("@ICMSPart_modBCST", v_ICMSPart_modBCST_txt);
                                        myCommand3.Parameters.AddWithValue("@ICMSPart_pMVAST", v_ICMSPart_pMVAST_txt);
                                        myCommand3.Parameters.AddWithValue("@ICMSPart_pRedBCST", v_ICMSPart_pRedBCST_txt);
                                        myCommand3.Parameters.AddWithValue("@ICMSPart_vBCST", v_ICMSPart_vBCST_txt);
                                        myCommand3.Parameters.AddWithValue("@ICMSPart_pICMSST", v_ICMSPart_pICMSST_txt);
                                        myCommand3.Parameters.AddWithValue("@ICMSPart_vICMSST", v_ICMSPart_vICMSST_txt);
                                        myCommand3.Parameters.AddWithValue("@ICMSPart_pBCOp", v_ICMSPart_pBCOp_txt);
                                        myCommand3.Parameters.AddWithValue("@ICMSPart_UFST", v_ICMSPart_UFST_txt);

                                        // ICMSST is bound here.
                                        myCommand3.Parameters.AddWithValue("@ICMSST_orig", v_ICMSST_orig_txt);
                                        myCommand3.Parameters.AddWithValue("@ICMSST_CST", v_ICMSST_CST_txt);
                                        myCommand3.Parameters.AddWithValue("@ICMSST_vBCSTRet", v_ICMSST_vBCSTRet_txt);
                                        // This fills the ICMSST_vICMSSTRetBCST column with the
                                        // group's vICMSSTRet value.
                                        myCommand3.Parameters.AddWithValue("@ICMSST_vICMSSTRetBCST", v_ICMSST_vICMSSTRetBCST_txt);
                                        myCommand3.Parameters.AddWithValue("@ICMSST_vBCSTDest", v_ICMSST_vBCSTDest_txt);
                                        myCommand3.Parameters.AddWithValue("@ICMSST_vICMSSTDest", v_ICMSST_vICMSSTDest_txt);

                                        // ICMSSN101 is bound here.
                                        myCommand3.Parameters.AddWithValue("@ICMSSN101_orig", v_ICMSSN101_orig_txt);
                                        myCommand3.Parameters.AddWithValue("@ICMSSN101_CSOSN", v_ICMSSN101_CSOSN_txt);
                                        myCommand3.Parameters.AddWithValue("@ICMSSN101_pCredSN", v_ICMSSN101_pCredSN_txt);
                                        myCommand3.Parameters.AddWithValue("@ICMSSN101_vCredICMSSN", v_ICMSSN101_vCredICMSSN_txt);

                                        // The parameter is @ICMSSN102_orig and its column in the
                                        // insert is written ICMSSN102_ORIG.
                                        myCommand3.Parameters.AddWithValue("@ICMSSN102_orig", v_ICMSSN102_orig_txt);
                                        myCommand3.Parameters.AddWithValue("@ICMSSN102_CSOSN", v_ICMSSN102_CSOSN_txt);

                                        // ICMSSN201 is bound here.
                                        myCommand3.Parameters.AddWithValue("@ICMSSN201_orig", v_ICMSSN201_orig_txt);
                                        myCommand3.Parameters.AddWithValue("@ICMSSN201_CSOSN", v_ICMSSN201_CSOSN_txt);
                                        myCommand3.Parameters.AddWithValue("@ICMSSN201_modBCST", v_ICMSSN201_modBCST_txt);
                                        myCommand3.Parameters.AddWithValue("@ICMSSN201_pMVAST", v_ICMSSN201_pMVAST_txt);
                                        myCommand3.Parameters.AddWithValue("@ICMSSN201_pRedBCST", v_ICMSSN201_pRedBCST_txt);
                                        myCommand3.Parameters.AddWithValue("@ICMSSN201_vBCST", v_ICMSSN201_vBCST_txt);
                                        myCommand3.Parameters.AddWithValue("@ICMSSN201_pICMSST", v_ICMSSN201_pICMSST_txt);
                                        myCommand3.Parameters.AddWithValue("@ICMSSN201_vICMSST", v_ICMSSN201_vICMSST_txt);
                                        myCommand3.Parameters.AddWithValue("@ICMSSN201_pCredSN", v_ICMSSN201_pCredSN_txt);
                                        myCommand3.Parameters.AddWithValue("@ICMSSN201_vCredICMSSN", v_ICMSSN201_vCredICMSSN_txt);

                                        // ICMSSN202 is bound here.
                                        myCommand3.Parameters.AddWithValue("@ICMSSN202_orig", v_ICMSSN202_orig_txt);
                                        myCommand3.Parameters.AddWithValue("@ICMSSN202_CSOSN", v_ICMSSN202_CSOSN_txt);
                                        myCommand3.Parameters.AddWithValue("@ICMSSN202_modBCST", v_ICMSSN202_modBCST_txt);
                                        myCommand3.Parameters.AddWithValue("@ICMSSN202_pMVAST", v_ICMSSN202_pMVAST_txt);
                                        myCommand3.Parameters.AddWithValue("@ICMSSN202_pRedBCST", v_ICMSSN202_pRedBCST_txt);
                                        myCommand3.Parameters.AddWithValue("@ICMSSN202_vBCST", v_ICMSSN202_vBCST_txt);
                                        myCommand3.Parameters.AddWithValue("@ICMSSN202_pICMSST", v_ICMSSN202_pICMSST_txt);
                                        myCommand3.Parameters.AddWithValue("@ICMSSN202_vICMSST", v_ICMSSN202_vICMSST_txt);

                                        // ICMSSN500 is bound here.
                                        myCommand3.Parameters.AddWithValue("@ICMSSN500_orig", v_ICMSSN500_orig_txt);
                                        myCommand3.Parameters.AddWithValue("@ICMSSN500_CSOSN", v_ICMSSN500_CSOSN_txt);
                                        myCommand3.Parameters.AddWithValue("@ICMSSN500_vBCSTRet", v_ICMSSN500_vBCSTRet_txt);
                                        myCommand3.Parameters.AddWithValue("@ICMSSN500_vICMSSTRet", v_ICMSSN500_vICMSSTRet_txt);

                                        // ICMSSN900 is bound here.
                                        myCommand3.Parameters.AddWithValue("@ICMSSN900_orig", v_ICMSSN900_orig_txt);
                                        myCommand3.Parameters.AddWithValue("@ICMSSN900_CSOSN", v_ICMSSN900_CSOSN_txt);
                                        myCommand3.Parameters.AddWithValue("@ICMSSN900_modBC", v_ICMSSN900_modBC_txt);
                                        myCommand3.Parameters.AddWithValue("@ICMSSN900_vBC", v_ICMSSN900_vBC_txt);
                                        myCommand3.Parameters.AddWithValue("@ICMSSN900_pRedBC", v_ICMSSN900_pRedBC_txt);
                                        myCommand3.Parameters.AddWithValue("@ICMSSN900_pICMS", v_ICMSSN900_pICMS_txt);
                                        myCommand3.Parameters.AddWithValue("@ICMSSN900_vICMS", v_ICMSSN900_vICMS_txt);
                                        myCommand3.Parameters.AddWithValue("@ICMSSN900_modBCST", v_ICMSSN900_modBCST_txt);
                                        myCommand3.Parameters.AddWithValue("@ICMSSN900_pMVAST", v_ICMSSN900_pMVAST_txt);
                                        myCommand3.Parameters.AddWithValue("@ICMSSN900_pRedBCST", v_ICMSSN900_pRedBCST_txt);
                                        myCommand3.Parameters.AddWithValue("@ICMSSN900_vBCST", v_ICMSSN900_vBCST_txt);
                                        myCommand3.Parameters.AddWithValue("@ICMSSN900_pICMSST", v_ICMSSN900_pICMSST_txt);
                                        myCommand3.Parameters.AddWithValue("@ICMSSN900_vICMSST", v_ICMSSN900_vICMSST_txt);
                                        myCommand3.Parameters.AddWithValue("@ICMSSN900_pCredSN", v_ICMSSN900_pCredSN_txt);
                                        myCommand3.Parameters.AddWithValue("@ICMSSN900_vCredICMSSN", v_ICMSSN900_vCredICMSSN_txt);

                                        // The IPI header fields are bound as text.
                                        myCommand3.Parameters.AddWithValue("@IPI_clEnq", v_IPI_clEnq_txt);
                                        myCommand3.Parameters.AddWithValue("@IPI_CNPJProd", v_IPI_CNPJProd_txt);
                                        myCommand3.Parameters.AddWithValue("@IPI_cSelo", v_IPI_cSelo_txt);
                                        myCommand3.Parameters.AddWithValue("@IPI_qSelo", v_IPI_qSelo_txt);
                                        myCommand3.Parameters.AddWithValue("@IPI_cEnq", v_IPI_cEnq_txt);

                                        // IPI_CST receives the IPINT/CST text.
                                        myCommand3.Parameters.AddWithValue("@IPI_CST", v_IPI_CST_txt);

                                        // IPITrib is bound here.
                                        myCommand3.Parameters.AddWithValue("@IPITrib_CST", v_IPITrib_CST_txt);
                                        myCommand3.Parameters.AddWithValue("@IPITrib_vBC", v_IPITrib_vBC_txt);
                                        myCommand3.Parameters.AddWithValue("@IPITrib_pIPI", v_IPITrib_pIPI_txt);
                                        myCommand3.Parameters.AddWithValue("@IPITrib_qUnid", v_IPITrib_qUnid_txt);
                                        myCommand3.Parameters.AddWithValue("@IPITrib_vUnid", v_IPITrib_vUnid_txt);
                                        myCommand3.Parameters.AddWithValue("@IPITrib_vIPI", v_IPITrib_vIPI_txt);
                                        // IPI_IPINT_CST receives the same IPINT/CST text as
                                        // @IPI_CST.
                                        myCommand3.Parameters.AddWithValue("@IPI_IPINT_CST", v_IPI_IPINT_CST_txt);

                                        // II is bound here.
                                        myCommand3.Parameters.AddWithValue("@II_vBC", v_II_vBC_txt);
                                        myCommand3.Parameters.AddWithValue("@II_vDespAdu", v_II_vDespAdu_txt);
                                        myCommand3.Parameters.AddWithValue("@II_vII", v_II_vII_txt);
                                        myCommand3.Parameters.AddWithValue("@II_vIOF", v_II_vIOF_txt);

                                        // ISSQN is bound here: decimals for amounts and text for
                                        // codes.
                                        myCommand3.Parameters.AddWithValue("@ISSQN_vBC", v_ISSQN_vBC_txt);
                                        myCommand3.Parameters.AddWithValue("@ISSQN_vAliq", v_ISSQN_vAliq_txt);
                                        myCommand3.Parameters.AddWithValue("@ISSQN_vISSQN", v_ISSQN_vISSQN_txt);
                                        myCommand3.Parameters.AddWithValue("@ISSQN_cMunFG", v_ISSQN_cMunFG_txt);
                                        myCommand3.Parameters.AddWithValue("@ISSQN_cListServ", v_ISSQN_cListServ_txt);
                                        myCommand3.Parameters.AddWithValue("@ISSQN_vDeducao", v_ISSQN_vDeducao_txt);
                                        myCommand3.Parameters.AddWithValue("@ISSQN_vOutro", v_ISSQN_vOutro_txt);
                                        myCommand3.Parameters.AddWithValue("@ISSQN_vDescIncond", v_ISSQN_vDescIncond_txt);
                                        myCommand3.Parameters.AddWithValue("@ISSQN_vDescCond", v_ISSQN_vDescCond_txt);
                                        myCommand3.Parameters.AddWithValue("@ISSQN_vISSRet", v_ISSQN_vISSRet_txt);
                                        myCommand3.Parameters.AddWithValue("@ISSQN_indISS", v_ISSQN_indISS_txt);
                                        myCommand3.Parameters.AddWithValue("@ISSQN_cServico", v_ISSQN_cServico_txt);
                                        myCommand3.Parameters.AddWithValue("@ISSQN_cMun", v_ISSQN_cMun_txt);
                                        myCommand3.Parameters.AddWithValue("@ISSQN_cPais", v_ISSQN_cPais_txt);
                                        myCommand3.Parameters.AddWithValue("@ISSQN_nProcesso", v_ISSQN_nProcesso_txt);
                                        myCommand3.Parameters.AddWithValue("@ISSQN_indIncentivo", v_ISSQN_indIncentivo_txt);
                                        // The audit parameters reuse the per-document values, so
                                        // all lines of an invoice share them.
                                        myCommand3.Parameters.AddWithValue("@reccreatedby", v_reccreatedby);
                                        // The created-on value is sent as text formatted with the
                                        // current culture's separators.
                                        myCommand3.Parameters.AddWithValue("@reccreatedon", v_reccreatedon);
                                        myCommand3.Parameters.AddWithValue("@recmodifiedby", v_recmodifiedby);
                                        myCommand3.Parameters.AddWithValue("@recmodifiedon", v_recmodifiedon);

                                        // Runs the insert. The affected count (1, or 0 when NOT
                                        // EXISTS finds the line) is discarded, so skipped
                                        // duplicates are silent. Server-side errors, such as text
                                        // longer than its column, throw here and end the document
                                        // in the catch.
                                        myCommand3.ExecuteNonQuery();
                                        // The command is released before its connection, which is
                                        // closed next.
                                        myCommand3.Dispose();

                                        // Close hands the physical connection back to the pool
                                        // when pooling is on.
                                        myConnection3.Close();
                                        // The using block would dispose the connection on leaving
                                        // anyway; the explicit call ends it before the next line's
                                        // iteration.
                                        myConnection3.Dispose();
                                    } //FIM DO INSERT
                                } //FIM DA INSERCAO
                            } //FIM DO FOREACH
                        } //FIM DO SE EXISTIR ITENS

                        myConnection2.Close();
                    } //FIM DO RADIO


                }
                catch (Exception ex)
                {
                    using SqlConnection connection_log = new SqlConnection(constring);
                    // The log write opens its own connection because the batch connection still
                    // holds the reader. It sits outside any try, so if it fails the exception
                    // leaves the method and the rest of the batch is not processed.
                    connection_log.Open();
                    // ID is the current maximum plus one, with ISNULL turning an empty table into
                    // 0: the first entry gets 1, and after ID 41 the next gets 42. The time
                    // columns use the server's GETDATE(), not the application clock used for item
                    // rows.
                    SqlCommand command_log = new SqlCommand(@"INSERT INTO LORDEVIO_LOG (ID,DATAHORA,MENSAGEM,RECCREATEDBY,RECCREATEDON,RECMODIFIEDBY,RECMODIFIEDON)
                                                              SELECT ISNULL((SELECT MAX(ID) FROM LORDEVIO_LOG),0)+1, GETDATE(), @MENSAGEM, 'importador', GETDATE(), 'importador', GETDATE()", connection_log);
                    // Only ex.Message is logged, after a fixed prefix naming the NFe item table;
                    // the message carries no stack trace.
                    command_log.Parameters.AddWithValue("@MENSAGEM", "Erro ao incluir itens da NFe em LORDEVIO_NFEITEM: " + ex.Message);
                    // After the log row is written, the loop continues with the next document from
                    // the reader.
                    command_log.ExecuteNonQuery();
                }
            } //FIM DO WHILE DO SELECT DOS XMLs

            // This is reached once Read returns false. Closing the connection also ends the reader
            // that was left open on it.
            myConnection.Close();



        }

        /// <summary>
        /// Follows the same read, clean, parse and insert flow as Importa_Item, for invoices listed
        /// in the NFC-e table. The XML comes from a separate XML store, and only the prod block of
        /// each line is stored.
        /// </summary>
        public static void Importa_Item_NFCe(string constring, string limiteitens)
        {
            // Dot-decimal parsing applies here as well, with the same en-US culture.
            var dtCulture = new CultureInfo("en-US");
            SqlConnection myConnection;
            // Joins each NFC-e row to the XML store by ID, taking only XML rows tagged 'NFCe', and
            // keeps invoices with no row in the NFC-e item table. An NFC-e row without a matching
            // XML row is never returned and so never imported.
            string sql_select = @"SELECT TOP (@limite) LORDEVIO_XML.XML_TEXTO
                            FROM LORDEVIO_NFCE 
                            INNER JOIN LORDEVIO_XML ON LORDEVIO_XML.ID = LORDEVIO_NFCE.ID AND LORDEVIO_XML.TIPO = 'NFCe'
                            WHERE NOT EXISTS (SELECT 1 FROM LORDEVIO_NFCEITEM WHERE CHAVEACESSO = LORDEVIO_NFCE.CHAVEACESSO)";
            myConnection = new SqlConnection(constring);
            SqlCommand myCommand = new SqlCommand(sql_select, myConnection);
            // As in Importa_Item, a non-numeric limit throws before the loop starts, and a null
            // limit gives TOP (0).
            myCommand.Parameters.AddWithValue("@limite", Convert.ToInt64(limiteitens));
            myConnection.Open();
            // The reader keeps this connection busy for the whole loop, so the inserts and logging
            // use other connections.
            SqlDataReader myReader = myCommand.ExecuteReader();

            // Each document is processed in its own try, so one bad document does not stop the
            // batch.
            while (myReader.Read())
            {
                try
                {
                    string xml = myReader.GetString(0);
                    // This uses the NFC-e cleaning helper, which strips the same leading character
                    // as LimparXml.
                    xml = LimparXmlNFCe(xml);

                    XmlDocument doc = new XmlDocument();
                    doc.LoadXml(xml);
                    XmlElement root = doc.DocumentElement;

                    // NFC-e documents must also have an nfeProc root to be split. Any other root
                    // is skipped silently and stays pending.
                    if ((root.Name == "nfeProc"))
                    {

                        using SqlConnection myConnection2 = new SqlConnection(constring);
                        myConnection2.Open();

                        var nsManager = new XmlNamespaceManager(doc.NameTable);
                        nsManager.AddNamespace("nfe", "http://www.portalfiscal.inf.br/nfe");

                        // The key comes from the same protNFe/infProt/chNFe path. When it is
                        // absent, lines are stored under an empty key, as in Importa_Item.
                        var v_chNFe = doc.SelectSingleNode("//nfe:protNFe/nfe:infProt/nfe:chNFe", nsManager)?.InnerText ?? "";

                        // Only the created-by and created-on audit values are prepared, because
                        // the NFC-e item insert has no modified columns.
                        string v_reccreatedby = "importador";
                        // The timestamp uses the same current-culture pattern and is taken once
                        // for all lines of the document.
                        string v_reccreatedon = System.DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");

                        // Every det in the document is taken, wherever it sits.
                        XmlNodeList produtos = doc.SelectNodes("//nfe:det", nsManager);

                        if (produtos != null)
                        {

                            // Only prod children are looked up for NFC-e lines; no tax group is
                            // read.
                            foreach (XmlNode produto in produtos)
                            {
                                //PRODUTO             
                                var v_cProd = produto.SelectSingleNode("nfe:prod/nfe:cProd", nsManager);
                                // These are the same prod paths as in Importa_Item, relative to
                                // the current det.
                                var v_xProd = produto.SelectSingleNode("nfe:prod/nfe:xProd", nsManager);
                                var v_cEAN = produto.SelectSingleNode("nfe:prod/nfe:cEAN", nsManager);
                                var v_ncm = produto.SelectSingleNode("nfe:prod/nfe:NCM", nsManager);
                                var v_cfop = produto.SelectSingleNode("nfe:prod/nfe:CFOP", nsManager);
                                var v_ucom = produto.SelectSingleNode("nfe:prod/nfe:uCom", nsManager);
                                var v_qcom = produto.SelectSingleNode("nfe:prod/nfe:qCom", nsManager);
                                var v_vUnCom = produto.SelectSingleNode("nfe:prod/nfe:vUnCom", nsManager);
                                var v_vProd = produto.SelectSingleNode("nfe:prod/nfe:vProd", nsManager);
                                var v_eanTrib = produto.SelectSingleNode("nfe:prod/nfe:cEANTrib", nsManager);
                                var v_uTrib = produto.SelectSingleNode("nfe:prod/nfe:uTrib", nsManager);
                                var v_qTrib = produto.SelectSingleNode("nfe:prod/nfe:qTrib", nsManager);
                                var v_vUnTrib = produto.SelectSingleNode("nfe:prod/nfe:vUnTrib", nsManager);
                                var v_vFrete = produto.SelectSingleNode("nfe:prod/nfe:vFrete", nsManager);
                                var v_vSeg = produto.SelectSingleNode("nfe:prod/nfe:vSeg", nsManager);
                                var v_vDesc = produto.SelectSingleNode("nfe:prod/nfe:vDesc", nsManager);
                                var v_vOutro = produto.SelectSingleNode("nfe:prod/nfe:vOutro", nsManager);
                                var v_indTot = produto.SelectSingleNode("nfe:prod/nfe:indTot", nsManager);

                                // As before, a line without cProd or xProd is skipped without a
                                // log entry.
                                if ((v_cProd != null) && (v_xProd != null))
                                {

                                    // A missing or non-integer nItem throws and fails the rest of
                                    // the document, leaving lines already inserted in place.
                                    int v_item = Convert.ToInt32(produto.Attributes["nItem"].Value);

                                    // The same required fields apply: a missing cEAN, NCM, CFOP,
                                    // uCom, cEANTrib, uTrib, indTot or quantity/price element
                                    // throws.
                                    string v_cProd_txt = v_cProd.InnerText;
                                    string v_xProd_txt = v_xProd.InnerText;
                                    string v_cEAN_txt = v_cEAN.InnerText;
                                    string v_ncm_txt = v_ncm.InnerText;
                                    string v_cfop_txt = v_cfop.InnerText;
                                    string v_ucom_txt = v_ucom.InnerText;
                                    // Quantities and prices are parsed with en-US, so the dot is
                                    // the decimal mark.
                                    decimal v_qCom_txt = Convert.ToDecimal(v_qcom.InnerText, dtCulture);
                                    decimal v_vUnCom_txt = Convert.ToDecimal(v_vUnCom.InnerText, dtCulture);
                                    decimal v_vProd_txt = Convert.ToDecimal(v_vProd.InnerText, dtCulture);
                                    string v_eanTrib_txt = v_eanTrib.InnerText;
                                    string v_uTrib_txt = v_uTrib.InnerText;
                                    decimal v_qTrib_txt = Convert.ToDecimal(v_qTrib.InnerText, dtCulture);
                                    decimal v_vUnTrib_txt = Convert.ToDecimal(v_vUnTrib.InnerText, dtCulture);
                                    // The optional amounts default to zero in the same way as for
                                    // NF-e lines.
                                    decimal v_vFrete_txt = Convert.ToDecimal(v_vFrete?.InnerText ?? "0.00", dtCulture);
                                    decimal v_vSeg_txt = Convert.ToDecimal(v_vSeg?.InnerText ?? "0.00", dtCulture);
                                    decimal v_vDesc_txt = Convert.ToDecimal(v_vDesc?.InnerText ?? "0.00", dtCulture);
                                    decimal v_vOutro_txt = Convert.ToDecimal(v_vOutro?.InnerText ?? "0.00", dtCulture);
                                    string v_indTot_txt = v_indTot.InnerText;

                                    // A fresh connection per line, with no transaction: each row
                                    // commits on its own.
                                    using (SqlConnection myConnection3 = new SqlConnection(constring))
                                    {
                                        myConnection3.Open();

                                        // Has the same INSERT ... SELECT ... WHERE NOT EXISTS
                                        // shape as the NF-e insert, limited to the prod columns
                                        // and two audit columns. Columns and values still pair by
                                        // position.
                                        string sql_insert = @"INSERT INTO LORDEVIO_NFCEITEM (
                                                     CHAVEACESSO
                                                    ,ITEM 
                                                    ,CODPRD
                                                    ,DESCRICAO
                                                    ,EAN
                                                    ,NCM
                                                    ,CFOP
                                                    ,UCOM
                                                    ,QCOM 
                                                    ,vUnCom
                                                    ,vProd 
                                                    ,cEANTrib 
                                                    ,uTrib 
                                                    ,qTrib 
                                                    ,vUnTrib 
                                                    ,vFrete 
                                                    ,vSeg 
                                                    ,VDESC
                                                    ,vOutro
                                                    ,INDTOT 

                                                  
                                                    ,reccreatedby
                                                    ,reccreatedon

                            
                                                )
                                                SELECT 
                                                    @chNFe,
                                                    @item,
                                                    @cProd,
                                                    @xProd,
                                                    @cEAN,
                                                    @NCM,
                                                    @CFOP,
                                                    @uCom,
                                                    @qCom,
                                                    @vUnCom,
                                                    @vProd ,
                                                    @eantrib,
                                                    @uTrib , 
                                                    @qTrib ,
                                                    @vUnTrib,
                                                    @vFrete  ,
                                                    @vSeg ,
                                                    @vDesc,
                                                    @vOutro,
                                                    @indTot ,

                                                    @reccreatedby,
                                                    @reccreatedon
                                                    

                                                    WHERE NOT EXISTS (SELECT 1 FROM LORDEVIO_NFCEITEM WHERE CHAVEACESSO = @chNFe and ITEM = @item)
                                                    ";


                                        // Parameters are bound by name, with types inferred from
                                        // the .NET values.
                                        SqlCommand myCommand3 = new SqlCommand(sql_insert, myConnection3);

                                        // The key and item number are used both as values and in
                                        // the duplicate check.
                                        myCommand3.Parameters.AddWithValue("@chNFe", v_chNFe);
                                        myCommand3.Parameters.AddWithValue("@item", v_item);
                                        myCommand3.Parameters.AddWithValue("@cProd", v_cProd_txt);
                                        myCommand3.Parameters.AddWithValue("@xProd", v_xProd_txt);
                                        myCommand3.Parameters.AddWithValue("@cEAN", v_cEAN_txt);
                                        myCommand3.Parameters.AddWithValue("@NCM", v_ncm_txt);
                                        myCommand3.Parameters.AddWithValue("@CFOP", v_cfop_txt);
                                        myCommand3.Parameters.AddWithValue("@uCom", v_ucom_txt);
                                        myCommand3.Parameters.AddWithValue("@qCom", v_qCom_txt);
                                        myCommand3.Parameters.AddWithValue("@vUnCom", v_vUnCom_txt);
                                        myCommand3.Parameters.AddWithValue("@vProd", v_vProd_txt);
                                        myCommand3.Parameters.AddWithValue("@eantrib", v_eanTrib_txt);
                                        myCommand3.Parameters.AddWithValue("@uTrib", v_uTrib_txt);
                                        myCommand3.Parameters.AddWithValue("@qTrib", v_qTrib_txt);
                                        myCommand3.Parameters.AddWithValue("@vUnTrib", v_vUnTrib_txt);
                                        myCommand3.Parameters.AddWithValue("@vFrete", v_vFrete_txt);
                                        myCommand3.Parameters.AddWithValue("@vSeg", v_vSeg_txt);
                                        myCommand3.Parameters.AddWithValue("@vDesc", v_vDesc_txt);
                                        myCommand3.Parameters.AddWithValue("@vOutro", v_vOutro_txt);
                                        myCommand3.Parameters.AddWithValue("@indTot", v_indTot_txt);

                                        // Only the created-by and created-on audit values are
                                        // bound for NFC-e lines.
                                        myCommand3.Parameters.AddWithValue("@reccreatedby", v_reccreatedby);
                                        myCommand3.Parameters.AddWithValue("@reccreatedon", v_reccreatedon);

                                        // The row count is ignored, so a skipped duplicate leaves
                                        // no trace.
                                        myCommand3.ExecuteNonQuery();
                                        myCommand3.Dispose();

                                        // The connection goes back to the pool before the next
                                        // line opens one.
                                        myConnection3.Close();
                                        myConnection3.Dispose();
                                    } //FIM DO INSERT
                                } //FIM DA INSERCAO
                            } //FIM DO FOREACH
                        } //FIM DO SE EXISTIR ITENS

                        myConnection2.Close();
                    } //FIM DO RADIO


                }
                catch (Exception ex)
                {
                    using SqlConnection connection_log = new SqlConnection(constring);
                    // The log connection is separate from the busy batch connection, and a failure
                    // here escapes the method.
                    connection_log.Open();
                    // IDs are allocated as the current maximum plus one, starting at 1 on an empty
                    // table, and times come from the server clock.
                    SqlCommand command_log = new SqlCommand(@"INSERT INTO LORDEVIO_LOG (ID,DATAHORA,MENSAGEM,RECCREATEDBY,RECCREATEDON,RECMODIFIEDBY,RECMODIFIEDON)
                                                              SELECT ISNULL((SELECT MAX(ID) FROM LORDEVIO_LOG),0)+1, GETDATE(), @MENSAGEM, 'importador', GETDATE(), 'importador', GETDATE()", connection_log);
                    // The prefix names the NFC-e item table, which tells these entries apart from
                    // NF-e failures in the shared log.
                    command_log.Parameters.AddWithValue("@MENSAGEM", "Erro ao incluir itens da NFCe em LORDEVIO_NFCEITEM: " + ex.Message);
                    command_log.ExecuteNonQuery();
                }
            } //FIM DO WHILE DO SELECT DOS XMLs

            // Closing the batch connection after the last row also ends its reader.
            myConnection.Close();
        }

        /// <summary>
        /// Removes exactly one leading character whose code is 65279 and returns every other string
        /// unchanged, including null and empty ones. Only position 0 is checked, so such a
        /// character after leading whitespace, or a second one in a row, stays in the text.
        /// </summary>
        internal static string LimparXml(string xml)
        {
            // The IsNullOrEmpty test guards the xml[0] access, which would throw on an empty
            // string or on null.
            if (!string.IsNullOrEmpty(xml) && xml[0] == 65279)
            {
                // Substring(1) returns a new string that starts at the second character, so a
                // 500-character input comes back with 499 characters.
                return xml.Substring(1);
            }

            // Any text that doesn't start with that character is returned as the same reference.
            return xml;
        }

        /// <summary>
        /// Performs the same check as LimparXml, for the NFC-e path. Both return the same result
        /// for any input, but they are separate bodies, so a change to one does not reach the
        /// other.
        /// </summary>
        internal static string LimparXmlNFCe(string xml)
        {
            // The null-or-empty guard comes first so that xml[0] is read only when a character
            // exists.
            if (!string.IsNullOrEmpty(xml) && xml[0] == 65279)
            {
                return xml.Substring(1);
            }

            // Text without the leading character, as well as null or empty input, is returned
            // unchanged.
            return xml;
        }
    }
}
