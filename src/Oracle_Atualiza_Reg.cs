/*
 * Reconciles imported fiscal-document staging tables in an Oracle database with the ERP tables
 * they feed, and also resets, logs and archives them. Every method is static, takes a connection
 * string, opens its own OracleConnection and runs fixed SQL text in a set order. Nearly every
 * statement is an anonymous PL/SQL block that ends in its own COMMIT, so each step persists on its
 * own, and a failure part-way leaves the earlier steps applied. The methods share no C# state and
 * interact only through the tables, chiefly LORDEVIO_NFE, LORDEVIO_NFSE, LORDEVIO_CTE,
 * LORDEVIO_XML, TNFEENTRADA and LORDEVIO_CONFIG. Most reset methods delete their LORDEVIO_CONFIG
 * key as the last step, so the key disappears only after the preceding steps have succeeded.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using Oracle.ManagedDataAccess.Client;

namespace Importacao_XML
{
    /// <summary>
    /// Holds only static methods and no fields, so calls are independent except through the rows
    /// they leave in the database. Oracle_ExpXML archives only rows whose STATUS_IMPORTACAO holds
    /// one of three texts that Oracle_Atualiza_Registros writes, so running the status update first
    /// lets more rows qualify for archiving.
    /// </summary>
    class Oracle_Atualiza_Reg
    {
        /// <summary>
        /// Recomputes status_importacao on the NFe, NFSe and CTe staging tables through 32
        /// consecutive blocks over one connection. It then tags matching LORDEVIO_XML rows, prunes
        /// and cancels TNFEENTRADA records, links NFSe movements and adjusts one config value.
        /// Status steps run in a fixed precedence: supplier or carrier missing, imported,
        /// cancellation event, integrated, branch missing, and then manifest confirmed. For a
        /// document that meets several conditions, the last matching step wins. Example: an NFe
        /// whose TNFEENTRADA record has IDMOV set, and whose destination branch is missing, ends
        /// the run as 'Filial não cadastrada'.
        /// </summary>
        public static void Oracle_Atualiza_Registros(string constring)
        {
            // The seven status texts are stored verbatim in status_importacao. Several of them are
            // also spelled out as literals in later SQL: the TNFEENTRADA cancellation near the end
            // of this method, the NFSe movement steps, and the archive filter in Oracle_ExpXML.
            // Renaming one here without changing those literals makes the later comparisons stop
            // matching.
            string statusFilialNaoCadastrada = "Filial não cadastrada";
            string statusFornecedorNaoCadastrado = "Fornecedor não cadastrado";
            string statusImportadoTNFEENTRADA = "Importado TNFEENTRADA";
            string statusEventoCancelamento = "Evento de Cancelamento";
            string statusIntegradoMovimento = "Integrado a movimento";
            string statusManifestoConfirmado = "Manifesto Confirmado";
            string statusTransportadoraNaoCadastrada = "Transportadora não cadastrada";
            string recmodifiedby = "importador";
            // The timestamp text is taken once, before any statement runs. Every row touched by
            // this call therefore carries the same recmodifiedon, even if the whole run takes a
            // long time.
            string recmodifiedon = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
            string reccreatedby = "importador";
            string reccreatedon = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");

            // A single connection is opened here and reused by every command below. Each block
            // commits itself, so no transaction stays open between steps.
            OracleConnection OracleCn = new OracleConnection(constring);

            OracleCn.Open();
            
                
            // Marks NFe rows whose issuer is not in fcfo. Only fcfo.cgccfo is stripped of '.', '/'
            // and '-', so cnpj_emissor must already be digits only: '12.345.678/0001-90' in fcfo
            // becomes '12345678000190' and matches only that exact stored value. The guard
            // status_importacao <> :Status stops rows already in this status from being rewritten
            // and re-stamped on each run. A row whose status is NULL also fails that comparison in
            // SQL and is skipped.
            string SQLString = @"BEGIN UPDATE LORDEVIO_NFE z
                                    SET status_importacao = :Status, 
                                        recmodifiedby = :recmodifiedby, 
                                        recmodifiedon = :recmodifiedon
                                    WHERE NOT EXISTS (
                                            SELECT 1 
                                            FROM fcfo f
                                            WHERE REPLACE(REPLACE(REPLACE(f.cgccfo, '.', ''), '/', ''), '-', '') = z.cnpj_emissor
                                          )
                                      AND z.status_importacao <> :Status;
                                    COMMIT; END; ";

            using (OracleCommand myCommand = new OracleCommand(SQLString, OracleCn))
            {
                // Parameters are added in the order their placeholders first appear in the block.
                // OracleCommand binds by position unless BindByName is set, so reordering these
                // Add calls against the placeholders would bind the wrong values.
                myCommand.Parameters.Add("Status", OracleDbType.Varchar2).Value = statusFornecedorNaoCadastrado;
                myCommand.Parameters.Add("recmodifiedby", OracleDbType.Varchar2).Value = recmodifiedby;
                myCommand.Parameters.Add("recmodifiedon", OracleDbType.Date).Value = recmodifiedon;
                // An Oracle error raised inside the block surfaces here as an exception. The later
                // steps of this method then do not run, while the blocks already committed stay
                // committed.
                myCommand.ExecuteNonQuery();
            }

             // Runs the same supplier test for NFSe, again on cnpj_emissor. This step only sets
             // the status: an NFSe whose issuer later appears in fcfo changes only when a later
             // step in this method assigns another status.
             SQLString = @"BEGIN UPDATE LORDEVIO_NFSE z
                                    SET status_importacao = :Status, 
                                        recmodifiedby = :recmodifiedby, 
                                        recmodifiedon = :recmodifiedon
                                    WHERE NOT EXISTS (
                                            SELECT 1 
                                            FROM fcfo f
                                            WHERE REPLACE(REPLACE(REPLACE(f.cgccfo, '.', ''), '/', ''), '-', '') = z.cnpj_emissor
                                          )
                                      AND z.status_importacao <> :Status;
                                        COMMIT; 
                                        END;";

            using (OracleCommand myCommand = new OracleCommand(SQLString, OracleCn))
            {
                myCommand.Parameters.Add("Status", OracleDbType.Varchar2).Value = statusFornecedorNaoCadastrado;
                myCommand.Parameters.Add("recmodifiedby", OracleDbType.Varchar2).Value = recmodifiedby;
                myCommand.Parameters.Add("recmodifiedon", OracleDbType.Date).Value = recmodifiedon;
                myCommand.ExecuteNonQuery();
            }

            // For CTe, the party looked up in fcfo is the carrier (cnpj_transp), and the status
            // written is the carrier-missing text rather than the supplier one. The same one-sided
            // stripping and NULL-status rules apply.
            SQLString = @"BEGIN UPDATE LORDEVIO_CTE z
                                    SET status_importacao = :Status, 
                                        recmodifiedby = :recmodifiedby, 
                                        recmodifiedon = :recmodifiedon
                                    WHERE NOT EXISTS (
                                            SELECT 1 
                                            FROM fcfo f
                                            WHERE REPLACE(REPLACE(REPLACE(f.cgccfo, '.', ''), '/', ''), '-', '') = z.cnpj_transp
                                          )
                                      AND z.status_importacao <> :Status;
                                        COMMIT; END;
                                        ";

            using (OracleCommand myCommand = new OracleCommand(SQLString, OracleCn))
            {
                myCommand.Parameters.Add("Status", OracleDbType.Varchar2).Value = statusTransportadoraNaoCadastrada;
                myCommand.Parameters.Add("recmodifiedby", OracleDbType.Varchar2).Value = recmodifiedby;
                myCommand.Parameters.Add("recmodifiedon", OracleDbType.Date).Value = recmodifiedon;
                myCommand.ExecuteNonQuery();
            }


            // From here on, documents found in TNFEENTRADA by exact chaveacesso are marked as
            // imported. There is no <> guard, so every matching row has its status and
            // recmodifiedon rewritten on every run. Any supplier-missing status set just above is
            // overwritten whenever the key is present.
            SQLString = @"BEGIN UPDATE lordevio_nfe z
                                    SET status_importacao = :Status, 
                                        recmodifiedby = :recmodifiedby, 
                                        recmodifiedon = :recmodifiedon
                                    WHERE EXISTS (
                                            SELECT 1 
                                            FROM tnfeentrada t
                                            WHERE z.chaveacesso = t.chaveacesso);
                                    COMMIT; END;
                                          ";
            using (OracleCommand myCommand = new OracleCommand(SQLString, OracleCn))
            {
                myCommand.Parameters.Add("Status", OracleDbType.Varchar2).Value = statusImportadoTNFEENTRADA;
                myCommand.Parameters.Add("recmodifiedby", OracleDbType.Varchar2).Value = recmodifiedby;
                myCommand.Parameters.Add("recmodifiedon", OracleDbType.Date).Value = recmodifiedon;
                myCommand.ExecuteNonQuery();
            }

            // NFSe rows match TNFEENTRADA on the first 45 characters of chaveacesso and, in
            // addition, on NUMERONFE equal to NUMERO. Both must hold, so two NFSe that share that
            // prefix are told apart by their number.
            SQLString = @"BEGIN UPDATE lordevio_nfse z
                                    SET status_importacao = :Status, 
                                        recmodifiedby = :recmodifiedby, 
                                        recmodifiedon = :recmodifiedon
                                    WHERE EXISTS (
                                        SELECT 1 
                                        FROM tnfeentrada t
                                        WHERE SUBSTR(z.chaveacesso, 1, 45) = SUBSTR(t.chaveacesso, 1, 45)
                                          AND z.NUMERONFE = t.NUMERO);
                                    COMMIT; END;
                                    ";
            using (OracleCommand myCommand = new OracleCommand(SQLString, OracleCn))
            {
                myCommand.Parameters.Add("Status", OracleDbType.Varchar2).Value = statusImportadoTNFEENTRADA;
                myCommand.Parameters.Add("recmodifiedby", OracleDbType.Varchar2).Value = recmodifiedby;
                myCommand.Parameters.Add("recmodifiedon", OracleDbType.Date).Value = recmodifiedon;
                myCommand.ExecuteNonQuery();
            }

            // CTe uses an exact chaveacesso match like NFe, with no prefix or number test.
            SQLString = @"BEGIN UPDATE lordevio_cte z
                                    SET status_importacao = :Status, 
                                        recmodifiedby = :recmodifiedby, 
                                        recmodifiedon = :recmodifiedon
                                    WHERE EXISTS (
                                        SELECT 1 
                                        FROM tnfeentrada t
                                        WHERE z.chaveacesso = t.chaveacesso); 
                                    COMMIT; END;
                                    ";
            using (OracleCommand myCommand = new OracleCommand(SQLString, OracleCn))
            {
                myCommand.Parameters.Add("Status", OracleDbType.Varchar2).Value = statusImportadoTNFEENTRADA;
                myCommand.Parameters.Add("recmodifiedby", OracleDbType.Varchar2).Value = recmodifiedby;
                myCommand.Parameters.Add("recmodifiedon", OracleDbType.Date).Value = recmodifiedon;
                myCommand.ExecuteNonQuery();
            }

            // Marks an NFe as having a cancellation event when LORDEVIO_EVENTOS holds a row for
            // the same key whose EVENTO or DESCEVENTO equals one of the five listed texts. The
            // comparison is exact string equality, so a different case, accent or trailing space
            // does not match. Because this runs after the imported step, a document that is both
            // imported and cancelled ends this stage as 'Evento de Cancelamento'.
            SQLString = @"BEGIN UPDATE LORDEVIO_NFE A
                                    SET STATUS_IMPORTACAO = :Status, 
                                        recmodifiedby = :recmodifiedby, 
                                        recmodifiedon = :recmodifiedon
                                    WHERE EXISTS (
                                        SELECT 1 
                                        FROM LORDEVIO_EVENTOS B
                                        WHERE A.CHAVEACESSO = B.CHAVEACESSO 
                                          AND (B.EVENTO IN ('Desconhecimento da Operacao', 
                                                            'Cancelamento homologado', 
                                                            'Cancelamento registrado', 
                                                            'Cancelamento', 
                                                            'Operacao nao Realizada') 
                                          OR B.DESCEVENTO IN ('Desconhecimento da Operacao', 
                                                              'Cancelamento homologado', 
                                                              'Cancelamento registrado', 
                                                              'Cancelamento', 
                                                              'Operacao nao Realizada'))
                                    );
                                    COMMIT; END;";

            using (OracleCommand myCommand = new OracleCommand(SQLString, OracleCn))
            {
                myCommand.Parameters.Add("Status", OracleDbType.Varchar2).Value = statusEventoCancelamento;
                myCommand.Parameters.Add("recmodifiedby", OracleDbType.Varchar2).Value = recmodifiedby;
                myCommand.Parameters.Add("recmodifiedon", OracleDbType.Date).Value = recmodifiedon;
                myCommand.ExecuteNonQuery();
            }

            // Runs the same event test for NFSe. The five texts are repeated in each of these
            // blocks and in the TNFEENTRADA block below, so a new event text must be added to
            // every list to be treated alike.
            SQLString = @"BEGIN UPDATE LORDEVIO_NFSE A
                                    SET STATUS_IMPORTACAO = :Status, 
                                        recmodifiedby = :recmodifiedby, 
                                        recmodifiedon = :recmodifiedon
                                    WHERE EXISTS (
                                        SELECT 1 
                                        FROM LORDEVIO_EVENTOS B
                                        WHERE A.CHAVEACESSO = B.CHAVEACESSO 
                                          AND (B.EVENTO IN ('Desconhecimento da Operacao', 
                                                            'Cancelamento homologado', 
                                                            'Cancelamento registrado', 
                                                            'Cancelamento', 
                                                            'Operacao nao Realizada') 
                                          OR B.DESCEVENTO IN ('Desconhecimento da Operacao', 
                                                              'Cancelamento homologado', 
                                                              'Cancelamento registrado', 
                                                              'Cancelamento', 
                                                              'Operacao nao Realizada')));
                                    COMMIT; END;";

            using (OracleCommand myCommand = new OracleCommand(SQLString, OracleCn))
            {
                myCommand.Parameters.Add("Status", OracleDbType.Varchar2).Value = statusEventoCancelamento;
                myCommand.Parameters.Add("recmodifiedby", OracleDbType.Varchar2).Value = recmodifiedby;
                myCommand.Parameters.Add("recmodifiedon", OracleDbType.Date).Value = recmodifiedon;
                myCommand.ExecuteNonQuery();
            }

            // This is the CTe counterpart. The closing parentheses are laid out differently from
            // the NFe block, but the condition is the same OR of EVENTO and DESCEVENTO.
            SQLString = @"BEGIN UPDATE LORDEVIO_CTE A
                                    SET STATUS_IMPORTACAO = :Status, 
                                        recmodifiedby = :recmodifiedby, 
                                        recmodifiedon = :recmodifiedon
                                    WHERE EXISTS (
                                        SELECT 1 
                                        FROM LORDEVIO_EVENTOS B
                                        WHERE A.CHAVEACESSO = B.CHAVEACESSO 
                                          AND (B.EVENTO IN ('Desconhecimento da Operacao', 
                                                            'Cancelamento homologado', 
                                                            'Cancelamento registrado', 
                                                            'Cancelamento', 
                                                            'Operacao nao Realizada') 
                                          OR B.DESCEVENTO IN ('Desconhecimento da Operacao', 
                                                              'Cancelamento homologado', 
                                                              'Cancelamento registrado', 
                                                              'Cancelamento', 
                                                              'Operacao nao Realizada')));
                                        COMMIT; END;";

            using (OracleCommand myCommand = new OracleCommand(SQLString, OracleCn))
            {
                myCommand.Parameters.Add("Status", OracleDbType.Varchar2).Value = statusEventoCancelamento;
                myCommand.Parameters.Add("recmodifiedby", OracleDbType.Varchar2).Value = recmodifiedby;
                myCommand.Parameters.Add("recmodifiedon", OracleDbType.Date).Value = recmodifiedon;
                myCommand.ExecuteNonQuery();
            }

            // Sets TNFEENTRADA.STATUS to 'C' for records still without a movement (IDMOV IS NULL)
            // whose key has a listed event. Only EVENTO is tested here, not DESCEVENTO. An event
            // whose text appears only in DESCEVENTO therefore flags the staging document above but
            // leaves TNFEENTRADA untouched. Records already linked to a movement are never changed
            // by this step. No :Status placeholder appears, so only the two audit parameters are
            // bound.
            SQLString = @"BEGIN UPDATE TNFEENTRADA A
                                    SET STATUS = 'C', 
                                        recmodifiedby = :recmodifiedby, 
                                        recmodifiedon = :recmodifiedon
                                    WHERE A.IDMOV IS NULL
                                      AND EXISTS (
                                        SELECT 1 
                                        FROM LORDEVIO_EVENTOS B
                                        WHERE A.CHAVEACESSO = B.CHAVEACESSO 
                                          AND B.EVENTO IN ('Desconhecimento da Operacao', 
                                                           'Cancelamento homologado', 
                                                           'Cancelamento registrado', 
                                                           'Cancelamento', 
                                                           'Operacao nao Realizada'));
                                        COMMIT; END;";


            using (OracleCommand myCommand = new OracleCommand(SQLString, OracleCn))
            {
                myCommand.Parameters.Add("recmodifiedby", OracleDbType.Varchar2).Value = recmodifiedby;
                myCommand.Parameters.Add("recmodifiedon", OracleDbType.Date).Value = recmodifiedon;
                myCommand.ExecuteNonQuery();
            }


            // Marks NFe rows whose TNFEENTRADA record has a movement (IDMOV IS NOT NULL). Because
            // it runs after the event step, it overrides it: an NFe with a cancellation event
            // whose TNFEENTRADA record already has IDMOV ends as 'Integrado a movimento'. The <>
            // guard keeps already-integrated rows from being re-stamped.
            SQLString = @"BEGIN UPDATE LORDEVIO_NFE B
                                    SET B.STATUS_IMPORTACAO = :Status, 
                                        B.recmodifiedby = :recmodifiedby, 
                                        B.recmodifiedon = :recmodifiedon
                                    WHERE EXISTS (
                                        SELECT 1 
                                        FROM TNFEENTRADA A 
                                        WHERE A.CHAVEACESSO = B.CHAVEACESSO 
                                          AND A.IDMOV IS NOT NULL
                                    ) 
                                    AND B.STATUS_IMPORTACAO <> :Status;
                                    COMMIT; END;";

            using (OracleCommand myCommand = new OracleCommand(SQLString, OracleCn))
            {
                myCommand.Parameters.Add("Status", OracleDbType.Varchar2).Value = statusIntegradoMovimento;
                myCommand.Parameters.Add("recmodifiedby", OracleDbType.Varchar2).Value = recmodifiedby;
                myCommand.Parameters.Add("recmodifiedon", OracleDbType.Date).Value = recmodifiedon;
                myCommand.ExecuteNonQuery();
            }


            // NFSe is matched here on the exact chaveacesso, not on the 45-character prefix plus
            // number used by the imported step. An NFSe found by prefix above may therefore not be
            // found here.
            SQLString = @"BEGIN UPDATE LORDEVIO_NFSE B
                                    SET B.STATUS_IMPORTACAO = :Status, 
                                        B.recmodifiedby = :recmodifiedby, 
                                        B.recmodifiedon = :recmodifiedon
                                    WHERE EXISTS (
                                        SELECT 1 
                                        FROM TNFEENTRADA A 
                                        WHERE A.CHAVEACESSO = B.CHAVEACESSO 
                                          AND A.IDMOV IS NOT NULL
                                    ) 
                                    AND B.STATUS_IMPORTACAO <> :Status;
                                    COMMIT; END;";

            using (OracleCommand myCommand = new OracleCommand(SQLString, OracleCn))
            {
                myCommand.Parameters.Add("Status", OracleDbType.Varchar2).Value = statusIntegradoMovimento;
                myCommand.Parameters.Add("recmodifiedby", OracleDbType.Varchar2).Value = recmodifiedby;
                myCommand.Parameters.Add("recmodifiedon", OracleDbType.Date).Value = recmodifiedon;
                myCommand.ExecuteNonQuery();
            }


            // This is the CTe counterpart of the integrated step, with the same exact-key match
            // and <> guard.
            SQLString = @"BEGIN UPDATE LORDEVIO_CTE B
                                    SET B.STATUS_IMPORTACAO = :Status, 
                                        B.recmodifiedby = :recmodifiedby, 
                                        B.recmodifiedon = :recmodifiedon
                                    WHERE EXISTS (
                                        SELECT 1 
                                        FROM TNFEENTRADA A 
                                        WHERE A.CHAVEACESSO = B.CHAVEACESSO 
                                          AND A.IDMOV IS NOT NULL
                                    ) 
                                    AND B.STATUS_IMPORTACAO <> :Status;
                                    COMMIT; END;   ";

            using (OracleCommand myCommand = new OracleCommand(SQLString, OracleCn))
            {
                myCommand.Parameters.Add("Status", OracleDbType.Varchar2).Value = statusIntegradoMovimento;
                myCommand.Parameters.Add("recmodifiedby", OracleDbType.Varchar2).Value = recmodifiedby;
                myCommand.Parameters.Add("recmodifiedon", OracleDbType.Date).Value = recmodifiedon;
                myCommand.ExecuteNonQuery();
            }

            // Marks NFe rows whose destination CNPJ is not a branch in GFILIAL. Unlike the
            // supplier checks, both sides are stripped of '.', '/' and '-', so formatted and
            // unformatted CNPJs compare equal. There is no <> guard, and the step runs after the
            // integrated step, so a missing branch overrides every earlier status in this run. A
            // NULL CNPJ_DESTINATARIO never equals anything, so that row is marked.
            SQLString = @"BEGIN UPDATE LORDEVIO_NFE A
                                    SET A.STATUS_IMPORTACAO = :Status, 
                                        A.recmodifiedby = :recmodifiedby, 
                                        A.recmodifiedon = :recmodifiedon
                                    WHERE NOT EXISTS (
                                        SELECT 1 
                                        FROM GFILIAL 
                                        WHERE REPLACE(REPLACE(REPLACE(GFILIAL.CGC,'.',''),'/',''),'-','') = 
                                              REPLACE(REPLACE(REPLACE(A.CNPJ_DESTINATARIO,'.',''),'/',''),'-',''));
                                        COMMIT; END;";

            using (OracleCommand myCommand = new OracleCommand(SQLString, OracleCn))
            {
                myCommand.Parameters.Add("Status", OracleDbType.Varchar2).Value = statusFilialNaoCadastrada;
                myCommand.Parameters.Add("recmodifiedby", OracleDbType.Varchar2).Value = recmodifiedby;
                myCommand.Parameters.Add("recmodifiedon", OracleDbType.Date).Value = recmodifiedon;
                myCommand.ExecuteNonQuery();
            }

            // Runs the same branch test for NFSe on CNPJ_DESTINATARIO, with both sides stripped.
            SQLString = @"BEGIN UPDATE LORDEVIO_NFSE A
                                    SET A.STATUS_IMPORTACAO = :Status, 
                                        A.recmodifiedby = :recmodifiedby, 
                                        A.recmodifiedon = :recmodifiedon
                                    WHERE NOT EXISTS (
                                        SELECT 1 
                                        FROM GFILIAL 
                                        WHERE REPLACE(REPLACE(REPLACE(GFILIAL.CGC,'.',''),'/',''),'-','') = 
                                              REPLACE(REPLACE(REPLACE(A.CNPJ_DESTINATARIO,'.',''),'/',''),'-',''));
                                        COMMIT; END;";

            using (OracleCommand myCommand = new OracleCommand(SQLString, OracleCn))
            {
                myCommand.Parameters.Add("Status", OracleDbType.Varchar2).Value = statusFilialNaoCadastrada;
                myCommand.Parameters.Add("recmodifiedby", OracleDbType.Varchar2).Value = recmodifiedby;
                myCommand.Parameters.Add("recmodifiedon", OracleDbType.Date).Value = recmodifiedon;
                myCommand.ExecuteNonQuery();
            }

            // For CTe, the party checked against GFILIAL depends on TOMA3. Value 0 uses CNPJ_REMET
            // here, and the next three blocks use CNPJ_EXPED for 1, CNPJ_RECEB for 2 and CNPJ_DEST
            // for 3. A CTe whose TOMA3 is NULL or any other value is checked by none of the four
            // and keeps its earlier status.
            SQLString = @"BEGIN
                                    UPDATE LORDEVIO_CTE A
                                    SET A.STATUS_IMPORTACAO = :Status, 
                                        A.recmodifiedby = :recmodifiedby, 
                                        A.recmodifiedon = :recmodifiedon
                                    WHERE A.TOMA3 = 0 
                                    AND NOT EXISTS (
                                        SELECT 1 
                                        FROM GFILIAL 
                                        WHERE REPLACE(REPLACE(REPLACE(GFILIAL.CGC,'.',''),'/',''),'-','') = 
                                              REPLACE(REPLACE(REPLACE(A.CNPJ_REMET,'.',''),'/',''),'-',''));
                                        COMMIT; END;";

            using (OracleCommand myCommand = new OracleCommand(SQLString, OracleCn))
            {
                myCommand.Parameters.Add("Status", OracleDbType.Varchar2).Value = statusFilialNaoCadastrada;
                myCommand.Parameters.Add("recmodifiedby", OracleDbType.Varchar2).Value = recmodifiedby;
                myCommand.Parameters.Add("recmodifiedon", OracleDbType.Date).Value = recmodifiedon;
                myCommand.ExecuteNonQuery();
            }

            // For TOMA3 = 1, the branch is looked up by CNPJ_EXPED.
            SQLString = @"BEGIN
                                    UPDATE LORDEVIO_CTE A
                                    SET A.STATUS_IMPORTACAO = :Status, 
                                        A.recmodifiedby = :recmodifiedby, 
                                        A.recmodifiedon = :recmodifiedon
                                    WHERE A.TOMA3 = 1 
                                    AND NOT EXISTS (
                                        SELECT 1 
                                        FROM GFILIAL 
                                        WHERE REPLACE(REPLACE(REPLACE(GFILIAL.CGC,'.',''),'/',''),'-','') = 
                                              REPLACE(REPLACE(REPLACE(A.CNPJ_EXPED,'.',''),'/',''),'-',''));
                                        COMMIT; END;";

            using (OracleCommand myCommand = new OracleCommand(SQLString, OracleCn))
            {
                myCommand.Parameters.Add("Status", OracleDbType.Varchar2).Value = statusFilialNaoCadastrada;
                myCommand.Parameters.Add("recmodifiedby", OracleDbType.Varchar2).Value = recmodifiedby;
                myCommand.Parameters.Add("recmodifiedon", OracleDbType.Date).Value = recmodifiedon;
                myCommand.ExecuteNonQuery();
            }

            // For TOMA3 = 2, the branch is looked up by CNPJ_RECEB.
            SQLString = @"BEGIN
                                    UPDATE LORDEVIO_CTE A
                                    SET A.STATUS_IMPORTACAO = :Status, 
                                        A.recmodifiedby = :recmodifiedby, 
                                        A.recmodifiedon = :recmodifiedon
                                    WHERE A.TOMA3 = 2 
                                    AND NOT EXISTS (
                                        SELECT 1 
                                        FROM GFILIAL 
                                        WHERE REPLACE(REPLACE(REPLACE(GFILIAL.CGC,'.',''),'/',''),'-','') = 
                                              REPLACE(REPLACE(REPLACE(A.CNPJ_RECEB,'.',''),'/',''),'-',''));
                                        COMMIT; END;";

            using (OracleCommand myCommand = new OracleCommand(SQLString, OracleCn))
            {
                myCommand.Parameters.Add("Status", OracleDbType.Varchar2).Value = statusFilialNaoCadastrada;
                myCommand.Parameters.Add("recmodifiedby", OracleDbType.Varchar2).Value = recmodifiedby;
                myCommand.Parameters.Add("recmodifiedon", OracleDbType.Date).Value = recmodifiedon;
                myCommand.ExecuteNonQuery();
            }

            // For TOMA3 = 3, the branch is looked up by CNPJ_DEST.
            SQLString = @"BEGIN
                                    UPDATE LORDEVIO_CTE A
                                    SET A.STATUS_IMPORTACAO = :Status, 
                                        A.recmodifiedby = :recmodifiedby, 
                                        A.recmodifiedon = :recmodifiedon
                                    WHERE A.TOMA3 = 3 
                                    AND NOT EXISTS (
                                        SELECT 1 
                                        FROM GFILIAL 
                                        WHERE REPLACE(REPLACE(REPLACE(GFILIAL.CGC,'.',''),'/',''),'-','') = 
                                              REPLACE(REPLACE(REPLACE(A.CNPJ_DEST,'.',''),'/',''),'-',''));
                                        COMMIT; END;";

            using (OracleCommand myCommand = new OracleCommand(SQLString, OracleCn))
            {
                myCommand.Parameters.Add("Status", OracleDbType.Varchar2).Value = statusFilialNaoCadastrada;
                myCommand.Parameters.Add("recmodifiedby", OracleDbType.Varchar2).Value = recmodifiedby;
                myCommand.Parameters.Add("recmodifiedon", OracleDbType.Date).Value = recmodifiedon;
                myCommand.ExecuteNonQuery();
            }

            // Marks an NFe as manifest-confirmed when LORDEVIO_API has a row for its key with
            // STATUS = 2. This is the last status step for NFe, so it overrides even the
            // missing-branch status. There is no CTe version, so a CTe never receives this status
            // from this method.
            SQLString = @"BEGIN
                                    UPDATE LORDEVIO_NFE A
                                    SET A.STATUS_IMPORTACAO = :Status, 
                                        A.recmodifiedby = :recmodifiedby, 
                                        A.recmodifiedon = :recmodifiedon
                                    WHERE EXISTS (
                                        SELECT 1 
                                        FROM LORDEVIO_API B 
                                        WHERE A.CHAVEACESSO = B.CHAVEACESSO
                                        AND B.STATUS = 2 );
                                    COMMIT; END;";

            using (OracleCommand myCommand = new OracleCommand(SQLString, OracleCn))
            {
                myCommand.Parameters.Add("Status", OracleDbType.Varchar2).Value = statusManifestoConfirmado;
                myCommand.Parameters.Add("recmodifiedby", OracleDbType.Varchar2).Value = recmodifiedby;
                myCommand.Parameters.Add("recmodifiedon", OracleDbType.Date).Value = recmodifiedon;
                myCommand.ExecuteNonQuery();
            }

            // This is the NFSe counterpart. NFSe statuses can still change again in the movement
            // steps near the end of this method.
            SQLString = @"BEGIN
                                    UPDATE LORDEVIO_NFSE A
                                    SET A.STATUS_IMPORTACAO = :Status, 
                                        A.recmodifiedby = :recmodifiedby, 
                                        A.recmodifiedon = :recmodifiedon
                                    WHERE EXISTS (
                                        SELECT 1 
                                        FROM LORDEVIO_API B 
                                        WHERE A.CHAVEACESSO = B.CHAVEACESSO
                                        AND B.STATUS = 2  );
                                        COMMIT; END;";

            using (OracleCommand myCommand = new OracleCommand(SQLString, OracleCn))
            {
                myCommand.Parameters.Add("Status", OracleDbType.Varchar2).Value = statusManifestoConfirmado;
                myCommand.Parameters.Add("recmodifiedby", OracleDbType.Varchar2).Value = recmodifiedby;
                myCommand.Parameters.Add("recmodifiedon", OracleDbType.Date).Value = recmodifiedon;
                myCommand.ExecuteNonQuery();
            }

            // Tags raw XML rows still at status 0 whose text starts with '<nfeProc' and whose 44
            // characters from position 130 equal a key in LORDEVIO_NFE. Matching rows get status 1
            // and tipo 'NFe'. Under Oracle's default binary comparison, the LIKE prefix is
            // case-sensitive. Rows that match leave status 0, so the later passes at other
            // positions skip them. No parameters are bound.
            SQLString = @"BEGIN
                                            UPDATE LORDEVIO_XML
                                            SET status = 1, 
                                                tipo = 'NFe'
                                            WHERE status = 0 
                                              AND XML_TEXTO LIKE '<nfeProc%'
                                              AND EXISTS (
                                                  SELECT 1 
                                                  FROM LORDEVIO_NFE 
                                                  WHERE chaveacesso = SUBSTR(lordevio_xml.XML_TEXTO, 130, 44));
                                            COMMIT; END;";

            using (OracleCommand myCommand = new OracleCommand(SQLString, OracleCn))
            {
                myCommand.ExecuteNonQuery();
            }

            // This CTe pass reads the key at position 144.
            SQLString = @"BEGIN
                                            UPDATE LORDEVIO_XML
                                            SET status = 1, 
                                                tipo = 'CTe'
                                            WHERE status = 0 
                                              AND XML_TEXTO LIKE '<cteProc%'
                                              AND EXISTS (
                                                  SELECT 1 
                                                  FROM LORDEVIO_CTE 
                                                  WHERE chaveacesso = SUBSTR(lordevio_xml.XML_TEXTO, 144, 44));
                                            COMMIT; END;";

            using (OracleCommand myCommand = new OracleCommand(SQLString, OracleCn))
            {
                myCommand.ExecuteNonQuery();
            }

            // This second CTe pass reads position 130. Only rows that the position-144 pass left
            // at status 0 can match, and a row matched by neither pass stays at 0 with its tipo
            // unchanged.
            SQLString = @"BEGIN
                                            UPDATE LORDEVIO_XML
                                            SET status = 1, 
                                                tipo = 'CTe'
                                            WHERE status = 0 
                                              AND XML_TEXTO LIKE '<cteProc%'
                                              AND EXISTS (
                                                  SELECT 1 
                                                  FROM LORDEVIO_CTE 
                                                  WHERE chaveacesso = SUBSTR(lordevio_xml.XML_TEXTO, 130, 44));
                                            COMMIT; END;";

            using (OracleCommand myCommand = new OracleCommand(SQLString, OracleCn))
            {
                myCommand.ExecuteNonQuery();
            }

            // This second NFe pass reads position 87 and runs after the CTe passes. An '<nfeProc'
            // row whose key sits at neither 130 nor 87 stays at status 0.
            SQLString = @"BEGIN
                                            UPDATE LORDEVIO_XML
                                            SET status = 1, 
                                                tipo = 'NFe'
                                            WHERE status = 0 
                                              AND XML_TEXTO LIKE '<nfeProc%'
                                              AND EXISTS (
                                                  SELECT 1 
                                                  FROM LORDEVIO_NFE 
                                                  WHERE chaveacesso = SUBSTR(lordevio_xml.XML_TEXTO, 87, 44));
                                                COMMIT; END;";

            using (OracleCommand myCommand = new OracleCommand(SQLString, OracleCn))
            {
                myCommand.ExecuteNonQuery();
            }

            // Deletes TNFEENTRADA records created by 'importador' that have no movement and have
            // CODCOLCFO = 0. The delete is limited to the CODCOLIGADA values that FPARAM lists
            // with ID = 78 and INTEIRO = 0. It runs after the status steps that read TNFEENTRADA,
            // so a document marked imported earlier in this run keeps that status even though the
            // record it matched is now gone.
            SQLString = @"BEGIN
                                    DELETE FROM TNFEENTRADA 
                                    WHERE CODCOLCFO = 0 
                                      AND CODCOLIGADA IN (
                                          SELECT CODCOLIGADA 
                                          FROM FPARAM 
                                          WHERE ID = 78 AND INTEIRO = 0
                                      ) 
                                      AND RECCREATEDBY = 'importador' 
                                      AND idmov IS NULL;
                                    COMMIT; END;";

            using (OracleCommand myCommand = new OracleCommand(SQLString, OracleCn))
            {
                myCommand.ExecuteNonQuery();
            }

            // Cancels TNFEENTRADA records whose NFe in LORDEVIO_NFE was created by 'importador'
            // and currently holds the literal 'Evento de Cancelamento', with IDMOV null and STATUS
            // not already 'C'. The status steps above run first, and later ones overwrite earlier
            // ones. Only NFe whose final status in this run is still the cancellation text
            // qualify; one overridden by the missing-branch or manifest step does not.
            SQLString = @"BEGIN UPDATE TNFEENTRADA A
                                    SET STATUS = 'C'
                                    WHERE EXISTS (
                                        SELECT 1
                                        FROM LORDEVIO_NFE B
                                        WHERE A.CHAVEACESSO = B.CHAVEACESSO 
                                          AND STATUS_IMPORTACAO = 'Evento de Cancelamento' 
                                          AND IDMOV IS NULL 
                                          AND STATUS <> 'C' 
                                          AND B.RECCREATEDBY = 'importador');
                                    COMMIT; END;";

            using (OracleCommand myCommand = new OracleCommand(SQLString, OracleCn))
            {
                myCommand.ExecuteNonQuery();
            }

            // This is the CTe counterpart. There is no NFSe version, so NFSe cancellations reach
            // TNFEENTRADA only through the event-based update above.
            SQLString = @"BEGIN UPDATE TNFEENTRADA A
                                        SET STATUS = 'C'
                                        WHERE EXISTS (
                                            SELECT 1
                                            FROM LORDEVIO_CTE B
                                            WHERE A.CHAVEACESSO = B.CHAVEACESSO 
                                              AND STATUS_IMPORTACAO = 'Evento de Cancelamento' 
                                              AND IDMOV IS NULL 
                                              AND STATUS <> 'C' 
                                              AND B.RECCREATEDBY = 'importador');
                                          COMMIT; END;";

            using (OracleCommand myCommand = new OracleCommand(SQLString, OracleCn))
            {
                myCommand.ExecuteNonQuery();
            }

            // Copies a movement id into TNFEENTRADA for NFSe. It joins TMOV to LORDEVIO_NFSE on
            // CHAVEACESSONFE = CODIGOVERIFICACAO, ignores movements with status 'C', and takes the
            // IDMOV for the record's key. The EXISTS clause limits the update to records that have
            // a match, so the others keep their IDMOV instead of becoming NULL. The SET subquery
            // must yield at most one row. If two live movements match one key, Oracle raises an
            // error, the block fails and the remaining steps do not run.
            SQLString = @"BEGIN
                                    UPDATE tnfeentrada c
                                    SET idmov = (
                                        SELECT a.idmov
                                        FROM tmov a
                                        INNER JOIN lordevio_nfse b ON a.CHAVEACESSONFE = b.CODIGOVERIFICACAO
                                        WHERE b.chaveacesso = c.chaveacesso 
                                          AND a.status <> 'C'
                                    )
                                    WHERE EXISTS (
                                        SELECT 1
                                        FROM tmov a
                                        INNER JOIN lordevio_nfse b ON a.CHAVEACESSONFE = b.CODIGOVERIFICACAO
                                        WHERE b.chaveacesso = c.chaveacesso 
                                          AND a.status <> 'C');
                                    COMMIT; END;";

            using (OracleCommand myCommand = new OracleCommand(SQLString, OracleCn))
            {
                myCommand.ExecuteNonQuery();
            }

            // Marks NFSe rows as integrated directly from TMOV when their CODIGOVERIFICACAO is
            // found there, skipping the code '0'. Unlike the earlier integrated step, it uses a
            // literal instead of the constant. It also does not check TMOV.status and leaves
            // recmodifiedby and recmodifiedon unchanged.
            SQLString = @"BEGIN
                                    UPDATE lordevio_nfse b
                                    SET STATUS_IMPORTACAO = 'Integrado a movimento'
                                    WHERE b.codigoverificacao <> '0'
                                      AND EXISTS (
                                          SELECT 1
                                          FROM tmov a
                                          WHERE a.CHAVEACESSONFE = b.CODIGOVERIFICACAO);
                                        COMMIT; END;";

            using (OracleCommand myCommand = new OracleCommand(SQLString, OracleCn))
            {
                myCommand.ExecuteNonQuery();
            }

            // Sets NFSe rows back to the imported text when their TNFEENTRADA record still has no
            // movement. The IDMOV fill above runs first, so the records it linked are no longer
            // NULL and keep 'Integrado a movimento'. An NFSe whose only TMOV match has status 'C'
            // was marked integrated just above but not linked, so it ends as 'Importado
            // TNFEENTRADA'.
            SQLString = @"BEGIN
                                    UPDATE LORDEVIO_NFSE b
                                    SET STATUS_IMPORTACAO = 'Importado TNFEENTRADA'
                                    WHERE EXISTS (
                                        SELECT 1
                                        FROM TNFEENTRADA a
                                        WHERE b.CHAVEACESSO = a.CHAVEACESSO
                                          AND a.IDMOV IS NULL);
                                    COMMIT; END;";

            using (OracleCommand myCommand = new OracleCommand(SQLString, OracleCn))
            {
                myCommand.ExecuteNonQuery();
            }

            // Replaces one specific AMBIENTE value in LORDEVIO_CONFIG with another. Once replaced,
            // the WHERE clause no longer matches, so repeated runs change nothing, and any other
            // value is left as it is. The value check in Oracle_GeraLog accepts both texts.
            SQLString = @"BEGIN
                                    UPDATE LORDEVIO_CONFIG
                                    SET VALOR = 'QIVE'
                                    WHERE VALOR = 'ARQUIVEI' AND CHAVE = 'AMBIENTE';
                                    COMMIT; END;";

            using (OracleCommand myCommand = new OracleCommand(SQLString, OracleCn))
            {
                myCommand.ExecuteNonQuery();
            }
            OracleCn.Close();
        }

        /// <summary>
        /// Undoes NFe imports that never became movements, in four committed steps. It deletes
        /// staged NFe not tied to a linked TNFEENTRADA record, deletes the importer's unlinked
        /// TIPOXML = 1 records, returns the freed raw XML rows to status 0, and removes the
        /// RESETNFE key. The key is deleted last, so if an earlier step throws, the key remains.
        /// </summary>
        public static void Oracle_ResetNFE(string constring)
        {
            OracleConnection OracleCn = new OracleConnection(constring);

            OracleCn.Open();

            // Keeps an NFe only when TNFEENTRADA has a TIPOXML = 1 record with a movement for the
            // same key. Every other NFe row is removed, including those with no TNFEENTRADA record
            // at all and those whose record has IDMOV NULL.
            string SQLString = @"BEGIN DELETE FROM lordevio_nfe z
                                            WHERE NOT EXISTS (
                                                SELECT 1
                                                FROM tnfeentrada t
                                                WHERE t.TIPOXML = 1
                                                  AND t.idmov IS NOT NULL
                                                  AND t.chaveacesso = z.chaveacesso
                                            ); COMMIT; END;";

            using (OracleCommand myCommand = new OracleCommand(SQLString, OracleCn))
            {
                myCommand.ExecuteNonQuery();
            }

            // Deletes only records created by 'importador' that have no movement, so records
            // entered by other users or already linked are kept. Running this after the NFe delete
            // does not change what that delete kept, because it considered only records with a
            // movement.
            SQLString = @"BEGIN DELETE FROM tnfeentrada
                                            WHERE TIPOXML = 1
                                              AND idmov IS NULL
                                              AND RECCREATEDBY = 'importador'; COMMIT ; END;";

            using (OracleCommand myCommand = new OracleCommand(SQLString, OracleCn))
            {
                myCommand.ExecuteNonQuery();
            }


            // Raw XML rows typed 'NFe' whose id no longer exists in lordevio_nfe go back to status
            // 0, the state that the tagging steps in Oracle_Atualiza_Registros select. This must
            // follow the NFe delete; otherwise the rows just removed would still be found and
            // their XML would keep its old status. Matching is by id, not by key.
            SQLString = @"BEGIN UPDATE lordevio_xml x
                                        SET status = 0
                                        WHERE tipo = 'NFe'
                                          AND NOT EXISTS (
                                              SELECT 1
                                              FROM lordevio_nfe n
                                              WHERE n.id = x.id
                                          ); COMMIT; END;";

            using (OracleCommand myCommand = new OracleCommand(SQLString, OracleCn))
            {
                myCommand.ExecuteNonQuery();
            }

            // Deleting a key that is absent affects zero rows and raises nothing, so the method
            // also completes when RESETNFE was never set.
            SQLString = @"BEGIN DELETE FROM LORDEVIO_CONFIG WHERE chave = 'RESETNFE'; COMMIT; END;";

            using (OracleCommand myCommand = new OracleCommand(SQLString, OracleCn))
            {
                myCommand.ExecuteNonQuery();
            }

            OracleCn.Close();
        }

        /// <summary>
        /// Performs the same four-step reset as Oracle_ResetNFE, but for NFSe: TIPOXML = 2, raw XML
        /// tipo 'NFSe' and config key RESETNFSE.
        /// </summary>
        public static void Oracle_ResetNFSe(string constring)
        {
            OracleConnection OracleCn = new OracleConnection(constring);

            OracleCn.Open();

            // An NFSe survives only if a TIPOXML = 2 record with a movement shares its exact
            // chaveacesso. The 45-character prefix match used in Oracle_Atualiza_Registros plays
            // no part here.
            string SQLString = @"BEGIN DELETE FROM lordevio_nfse z
                                            WHERE NOT EXISTS (
                                                SELECT 1
                                                FROM tnfeentrada t
                                                WHERE t.TIPOXML = 2
                                                  AND t.idmov IS NOT NULL
                                                  AND t.chaveacesso = z.chaveacesso
                                            ); COMMIT; END;";

            using (OracleCommand myCommand = new OracleCommand(SQLString, OracleCn))
            {
                myCommand.ExecuteNonQuery();
            }

            SQLString = @"BEGIN     DELETE FROM tnfeentrada
                                                WHERE TIPOXML = 2
                                                  AND idmov IS NULL
                                                  AND RECCREATEDBY = 'importador'; COMMIT ; END;";

            using (OracleCommand myCommand = new OracleCommand(SQLString, OracleCn))
            {
                myCommand.ExecuteNonQuery();
            }

            // The tipo must equal 'NFSe' exactly; raw rows carrying another spelling are not
            // returned to status 0.
            SQLString = @"BEGIN  UPDATE lordevio_xml x
                                                SET status = 0
                                                WHERE tipo = 'NFSe'
                                                  AND NOT EXISTS (
                                                      SELECT 1
                                                      FROM lordevio_nfse n
                                                      WHERE n.id = x.id
                                                  ); COMMIT; END;";

            using (OracleCommand myCommand = new OracleCommand(SQLString, OracleCn))
            {
                myCommand.ExecuteNonQuery();
            }

            SQLString = @"BEGIN   DELETE FROM LORDEVIO_CONFIG WHERE chave = 'RESETNFSE'; COMMIT; END;";

            using (OracleCommand myCommand = new OracleCommand(SQLString, OracleCn))
            {
                myCommand.ExecuteNonQuery();
            }

            OracleCn.Close();
        }

        /// <summary>
        /// Resets CTe imports with a narrower rule than the NFe and NFSe resets. Only CTe whose key
        /// belongs to an importer-created, unlinked TIPOXML = 3 record are deleted, so a CTe with
        /// no TNFEENTRADA record at all is kept. The method also clears both RESETCTE and RESETALL.
        /// </summary>
        public static void Oracle_ResetCTe(string constring)
        {
            OracleConnection OracleCn = new OracleConnection(constring);

            OracleCn.Open();

            // This must run before the TNFEENTRADA delete below. Its subquery finds the CTe to
            // remove through exactly the records that delete removes, so reversing the two would
            // leave nothing to match and no CTe would be deleted.
            string SQLString = @"BEGIN DELETE FROM lordevio_cte 
                                            WHERE chaveacesso IN (
                                                SELECT chaveacesso 
                                                FROM tnfeentrada 
                                                WHERE TIPOXML = 3 
                                                  AND idmov IS NULL 
                                                  AND RECCREATEDBY = 'importador'
                                            ); COMMIT; 
                                            END;";

            using (OracleCommand myCommand = new OracleCommand(SQLString, OracleCn))
            {
                myCommand.ExecuteNonQuery();
            }

            SQLString = @"BEGIN DELETE FROM tnfeentrada 
                                        WHERE TIPOXML = 3 
                                          AND idmov IS NULL 
                                          AND RECCREATEDBY = 'importador'; COMMIT;
                                            END;";

            using (OracleCommand myCommand = new OracleCommand(SQLString, OracleCn))
            {
                myCommand.ExecuteNonQuery();
            }

            // Raw rows typed 'CTe' whose id is now gone from lordevio_cte return to status 0, so
            // the CTe tagging passes can pick them up again.
            SQLString = @"BEGIN UPDATE lordevio_xml x
                                        SET x.status = 0
                                        WHERE x.tipo = 'CTe'
                                          AND NOT EXISTS (
                                              SELECT 1 
                                              FROM lordevio_cte c 
                                              WHERE c.id = x.id
                                          ); COMMIT;
                                            END;";

            using (OracleCommand myCommand = new OracleCommand(SQLString, OracleCn))
            {
                myCommand.ExecuteNonQuery();
            }

            SQLString = @"BEGIN DELETE FROM LORDEVIO_CONFIG 
                                        WHERE chave = 'RESETCTE'; COMMIT;
                                        END;";

            using (OracleCommand myCommand = new OracleCommand(SQLString, OracleCn))
            {
                myCommand.ExecuteNonQuery();
            }

            // RESETALL is cleared here, at the end of the CTe reset, and by no other method in
            // this class.
            SQLString = @"BEGIN DELETE FROM LORDEVIO_CONFIG 
                                        WHERE chave = 'RESETALL'; COMMIT;
                                        END;";

            using (OracleCommand myCommand = new OracleCommand(SQLString, OracleCn))
            {
                myCommand.ExecuteNonQuery();
            }

            OracleCn.Close();

        }

        /// <summary>
        /// Empties LORDEVIO_EVENTOS completely and, unlike the other resets, removes no config key.
        /// After this, the event-based steps in Oracle_Atualiza_Registros match nothing. Statuses
        /// they set earlier remain until other steps overwrite them.
        /// </summary>
        public static void Oracle_ResetEventos(string constring)
        {
            OracleConnection OracleCn = new OracleConnection(constring);

            OracleCn.Open();

            string SQLString = @"BEGIN
                                              DELETE FROM lordevio_eventos;
                                              COMMIT;
                                            END;";

            using (OracleCommand myCommand = new OracleCommand(SQLString, OracleCn))
            {
                myCommand.ExecuteNonQuery();
            }

            OracleCn.Close();
        }

        /// <summary>
        /// Deletes every raw XML row and then sets CONEXAONFE_ULTIMOID to '0'. The update only
        /// changes an existing key; if the key is missing, no row is inserted, and the presence
        /// check in Oracle_GeraLog then logs it as missing.
        /// </summary>
        public static void Oracle_ResetXML(string constring)
        {
            OracleConnection OracleCn = new OracleConnection(constring);

            OracleCn.Open();

            string SQLString = @"BEGIN DELETE FROM lordevio_xml; COMMIT; END;";

            using (OracleCommand myCommand = new OracleCommand(SQLString, OracleCn))
            {
                myCommand.ExecuteNonQuery();
            }

            SQLString = @"BEGIN UPDATE LORDEVIO_CONFIG 
                                        SET VALOR = '0' 
                                        WHERE CHAVE = 'CONEXAONFE_ULTIMOID'; COMMIT; END;";

            using (OracleCommand myCommand = new OracleCommand(SQLString, OracleCn))
            {
                myCommand.ExecuteNonQuery();
            }

            OracleCn.Close();
        }

        /// <summary>
        /// Deletes every importer-created TNFEENTRADA record without a movement, whatever its
        /// TIPOXML, and then clears RESETTNFE. Records linked to a movement or created by anyone
        /// else are kept. Staged NFe, NFSe and CTe rows are not touched.
        /// </summary>
        public static void Oracle_ResetTNFEENTRADA(string constring)
        {
            OracleConnection OracleCn = new OracleConnection(constring);

            OracleCn.Open();

            string SQLString = @"BEGIN DELETE FROM tnfeentrada 
                                                    WHERE idmov IS NULL AND reccreatedby = 'importador'; COMMIT; END;";

            using (OracleCommand myCommand = new OracleCommand(SQLString, OracleCn))
            {
                myCommand.ExecuteNonQuery();
            }

            SQLString = @"BEGIN DELETE FROM LORDEVIO_CONFIG 
                                                    WHERE chave = 'RESETTNFE'; COMMIT; END;";

            using (OracleCommand myCommand = new OracleCommand(SQLString, OracleCn))
            {
                myCommand.ExecuteNonQuery();
            }

            OracleCn.Close();
        }

        /// <summary>
        /// Empties LORDEVIO_API and clears RESETAPI. With the table empty, the manifest-confirmed
        /// steps in Oracle_Atualiza_Registros match nothing, while rows already carrying that
        /// status keep it.
        /// </summary>
        public static void Oracle_ResetAPI(string constring)
        {
            OracleConnection OracleCn = new OracleConnection(constring);

            OracleCn.Open();

            string SQLString = @"BEGIN DELETE FROM LORDEVIO_API; COMMIT; END;";

            using (OracleCommand myCommand = new OracleCommand(SQLString, OracleCn))
            {
                myCommand.ExecuteNonQuery();
            }

            SQLString = @"BEGIN DELETE FROM LORDEVIO_CONFIG 
                                            WHERE chave = 'RESETAPI'; COMMIT; END;";

            using (OracleCommand myCommand = new OracleCommand(SQLString, OracleCn))
            {
                myCommand.ExecuteNonQuery();
            }

            OracleCn.Close();
        }

        /// <summary>
        /// Records the results of nine LORDEVIO_CONFIG checks in LORDEVIO_LOG and refreshes a
        /// version row. Each check owns a pair of IDs: 1001 to 1009 for failure and 5001 to 5009
        /// for success, paired by their last digit, so 1003 pairs with 5003. Checks run as separate
        /// committed blocks, so one that raises an error stops the remaining checks but leaves
        /// earlier log rows in place.
        /// </summary>
        public static void Oracle_GeraLog(string constring)
        {
            OracleConnection OracleCn = new OracleConnection(constring);

            OracleCn.Open();

            // Every check block follows one pattern. A scalar subquery yields the success ID when
            // the config row exists, and NVL turns its NULL into the failure ID. Two AMBIENTE rows
            // would make the subquery raise a more-than-one-row error. The chosen ID is inserted
            // only if no log row has that ID yet, so its DATAHORA keeps the first time the result
            // was seen. When both IDs are then present, a success row newer than the failure row
            // deletes both, while an older success row alone is deleted.
            string SQLString = @"BEGIN DECLARE
                                          ID NUMBER;
                                          MENSAGEM VARCHAR2(255);
                                          DATAERRO DATE;
                                          DATAACERTO DATE;
                                        BEGIN
                                         
                                          SELECT NVL((SELECT 5001 FROM LORDEVIO_CONFIG WHERE CHAVE = 'AMBIENTE'), 1001) INTO ID FROM DUAL;
  
                                          
                                          IF ID = 1001 THEN
                                            MENSAGEM := 'Não existe chave AMBIENTE na configuração';
                                          ELSE
                                            MENSAGEM := 'CHAVE CONFIGURACAO AMBIENTE OK';
                                          END IF;

                                          
                                          INSERT INTO LORDEVIO_LOG (ID, MENSAGEM, DATAHORA)
                                          SELECT ID, MENSAGEM, SYSDATE FROM DUAL
                                          WHERE ID NOT IN (SELECT L.ID FROM LORDEVIO_LOG L WHERE L.ID IS NOT NULL);

                                          
                                          BEGIN
                                            SELECT DATAHORA INTO DATAERRO FROM LORDEVIO_LOG WHERE ID = 1001;
                                          EXCEPTION
                                            WHEN NO_DATA_FOUND THEN
                                              DATAERRO := NULL;
                                          END;

                                          BEGIN
                                            SELECT DATAHORA INTO DATAACERTO FROM LORDEVIO_LOG WHERE ID = 5001;
                                          EXCEPTION
                                            WHEN NO_DATA_FOUND THEN
                                              DATAACERTO := NULL;
                                          END;

                                         
                                          IF DATAACERTO IS NOT NULL AND DATAERRO IS NOT NULL THEN
                                            DELETE FROM LORDEVIO_LOG WHERE ID IN (1001, 5001) AND DATAACERTO > DATAERRO;
                                            DELETE FROM LORDEVIO_LOG WHERE ID = 5001 AND DATAACERTO < DATAERRO;
                                          END IF;
                                        END;
                                        
                                         COMMIT; END;";

            // Worked example: on a first run AMBIENTE is missing, so 1001 is logged. After the key
            // is added, the next run inserts 5001 with a later DATAHORA; both rows now exist and
            // 5001 is newer, so both are deleted. A further run inserts 5001 again, and it stays
            // alone while the key remains. If instead 5001 existed first and the key was later
            // removed, 1001 is inserted with the newer time, and the older 5001 is deleted,
            // leaving only the failure row.
            using (OracleCommand myCommand = new OracleCommand(SQLString, OracleCn))
            {
                myCommand.ExecuteNonQuery();
            }

            // Checks that a config row with CHAVE 'ID' exists, using IDs 5002 and 1002. The NOT IN
            // subquery filters out NULL IDs, because a single NULL in a NOT IN list makes the
            // condition unknown for every candidate and would block every insert.
            SQLString = @"BEGIN DECLARE
                                          ID NUMBER;
                                          MENSAGEM VARCHAR2(255);
                                          DATAERRO DATE;
                                          DATAACERTO DATE;
                                        BEGIN
                                          
                                          SELECT NVL((SELECT 5002 FROM LORDEVIO_CONFIG WHERE CHAVE = 'ID'), 1002) INTO ID FROM DUAL;
  
                                         
                                          IF ID = 1002 THEN
                                            MENSAGEM := 'Não existe chave ID na configuração';
                                          ELSE
                                            MENSAGEM := 'CHAVE CONFIGURACAO ID OK';
                                          END IF;

                                         
                                          INSERT INTO LORDEVIO_LOG (ID, MENSAGEM, DATAHORA)
                                          SELECT ID, MENSAGEM, SYSDATE FROM DUAL
                                          WHERE ID NOT IN (SELECT L.ID FROM LORDEVIO_LOG L WHERE L.ID IS NOT NULL);

                                          
                                          BEGIN
                                            SELECT DATAHORA INTO DATAERRO FROM LORDEVIO_LOG WHERE ID = 1002;
                                          EXCEPTION
                                            WHEN NO_DATA_FOUND THEN
                                              DATAERRO := NULL;
                                          END;

                                          BEGIN
                                            SELECT DATAHORA INTO DATAACERTO FROM LORDEVIO_LOG WHERE ID = 5002;
                                          EXCEPTION
                                            WHEN NO_DATA_FOUND THEN
                                              DATAACERTO := NULL;
                                          END;

                                          
                                          IF DATAACERTO IS NOT NULL AND DATAERRO IS NOT NULL THEN
                                            DELETE FROM LORDEVIO_LOG WHERE ID IN (1002, 5002) AND DATAACERTO > DATAERRO;
                                            DELETE FROM LORDEVIO_LOG WHERE ID = 5002 AND DATAACERTO < DATAERRO;
                                          END IF;
                                        END;
                                        
                                         COMMIT; END;";

            using (OracleCommand myCommand = new OracleCommand(SQLString, OracleCn))
            {
                myCommand.ExecuteNonQuery();
            }

            // This presence check for KEY uses IDs 5003 and 1003. If the success and failure rows
            // carry the same DATAHORA, neither delete condition holds and both rows remain.
            SQLString = @"BEGIN DECLARE
                                          ID NUMBER;
                                          MENSAGEM VARCHAR2(255);
                                          DATAERRO DATE;
                                          DATAACERTO DATE;
                                        BEGIN
                                          
                                          SELECT NVL((SELECT 5003 FROM LORDEVIO_CONFIG WHERE CHAVE = 'KEY'), 1003) INTO ID FROM DUAL;
  
                                          
                                          IF ID = 1003 THEN
                                            MENSAGEM := 'Não existe chave KEY na configuração';
                                          ELSE
                                            MENSAGEM := 'CHAVE CONFIGURACAO KEY OK';
                                          END IF;

                                          
                                          INSERT INTO LORDEVIO_LOG (ID, MENSAGEM, DATAHORA)
                                          SELECT ID, MENSAGEM, SYSDATE FROM DUAL
                                          WHERE ID NOT IN (SELECT L.ID FROM LORDEVIO_LOG L WHERE L.ID IS NOT NULL);

                                          
                                          BEGIN
                                            SELECT DATAHORA INTO DATAERRO FROM LORDEVIO_LOG WHERE ID = 1003;
                                          EXCEPTION
                                            WHEN NO_DATA_FOUND THEN
                                              DATAERRO := NULL;
                                          END;

                                          BEGIN
                                            SELECT DATAHORA INTO DATAACERTO FROM LORDEVIO_LOG WHERE ID = 5003;
                                          EXCEPTION
                                            WHEN NO_DATA_FOUND THEN
                                              DATAACERTO := NULL;
                                          END;

                                          
                                          IF DATAACERTO IS NOT NULL AND DATAERRO IS NOT NULL THEN
                                            DELETE FROM LORDEVIO_LOG WHERE ID IN (1003, 5003) AND DATAACERTO > DATAERRO;
                                            DELETE FROM LORDEVIO_LOG WHERE ID = 5003 AND DATAACERTO < DATAERRO;
                                          END IF;
                                        END;
                                        
                                          COMMIT; END;";

            using (OracleCommand myCommand = new OracleCommand(SQLString, OracleCn))
            {
                myCommand.ExecuteNonQuery();
            }

            // This presence check for CONEXAONFE_ID uses IDs 5004 and 1004. Only the existence of
            // a row is tested, not its value.
            SQLString = @"BEGIN DECLARE
                                          ID NUMBER;
                                          MENSAGEM VARCHAR2(255);
                                          DATAERRO DATE;
                                          DATAACERTO DATE;
                                        BEGIN
                                          
                                          SELECT NVL((SELECT 5004 FROM LORDEVIO_CONFIG WHERE CHAVE = 'CONEXAONFE_ID'), 1004) INTO ID FROM DUAL;
  
                                          
                                          IF ID = 1004 THEN
                                            MENSAGEM := 'Não existe chave CONEXAONFE_ID na configuração';
                                          ELSE
                                            MENSAGEM := 'CHAVE CONFIGURACAO CONEXAONFE_ID OK';
                                          END IF;

                                          
                                          INSERT INTO LORDEVIO_LOG (ID, MENSAGEM, DATAHORA)
                                          SELECT ID, MENSAGEM, SYSDATE FROM DUAL
                                          WHERE ID NOT IN (SELECT L.ID FROM LORDEVIO_LOG L WHERE L.ID IS NOT NULL);

                                         
                                          BEGIN
                                            SELECT DATAHORA INTO DATAERRO FROM LORDEVIO_LOG WHERE ID = 1004;
                                          EXCEPTION
                                            WHEN NO_DATA_FOUND THEN
                                              DATAERRO := NULL;
                                          END;

                                          BEGIN
                                            SELECT DATAHORA INTO DATAACERTO FROM LORDEVIO_LOG WHERE ID = 5004;
                                          EXCEPTION
                                            WHEN NO_DATA_FOUND THEN
                                              DATAACERTO := NULL;
                                          END;

                                         
                                          IF DATAACERTO IS NOT NULL AND DATAERRO IS NOT NULL THEN
                                            DELETE FROM LORDEVIO_LOG WHERE ID IN (1004, 5004) AND DATAACERTO > DATAERRO;
                                            DELETE FROM LORDEVIO_LOG WHERE ID = 5004 AND DATAACERTO < DATAERRO;
                                          END IF;
                                        END;
                                        
                                         COMMIT; END;";


            using (OracleCommand myCommand = new OracleCommand(SQLString, OracleCn))
            {
                myCommand.ExecuteNonQuery();
            }

            // This presence check for CONEXAONFE_MANIFESTO uses IDs 5005 and 1005. Its value is
            // validated separately by the 5008/1008 block.
            SQLString = @"BEGIN DECLARE
                                            ID NUMBER;
                                            MENSAGEM VARCHAR2(255);
                                            DATAERRO DATE;
                                            DATAACERTO DATE;
                                        BEGIN
                                            
                                            SELECT NVL((SELECT 5005 FROM LORDEVIO_CONFIG WHERE CHAVE = 'CONEXAONFE_MANIFESTO'), 1005) INTO ID FROM DUAL;
  
                                            IF ID = 1005 THEN
                                            MENSAGEM := 'Não existe chave CONEXAONFE_MANIFESTO na configuração';
                                            ELSE
                                            MENSAGEM := 'CHAVE CONFIGURACAO CONEXAONFE_MANIFESTO OK';
                                            END IF;

                                            INSERT INTO LORDEVIO_LOG (ID, MENSAGEM, DATAHORA)
                                            SELECT ID, MENSAGEM, SYSDATE FROM DUAL
                                            WHERE ID NOT IN (SELECT L.ID FROM LORDEVIO_LOG L WHERE L.ID IS NOT NULL);

                                            BEGIN
                                            SELECT DATAHORA INTO DATAERRO FROM LORDEVIO_LOG WHERE ID = 1005;
                                            EXCEPTION
                                            WHEN NO_DATA_FOUND THEN
                                                DATAERRO := NULL;
                                            END;

                                            BEGIN
                                            SELECT DATAHORA INTO DATAACERTO FROM LORDEVIO_LOG WHERE ID = 5005;
                                            EXCEPTION
                                            WHEN NO_DATA_FOUND THEN
                                                DATAACERTO := NULL;
                                            END;

                                            IF DATAACERTO IS NOT NULL AND DATAERRO IS NOT NULL THEN
                                            DELETE FROM LORDEVIO_LOG WHERE ID IN (1005, 5005) AND DATAACERTO > DATAERRO;
                                            DELETE FROM LORDEVIO_LOG WHERE ID = 5005 AND DATAACERTO < DATAERRO;
                                            END IF;
                                        END;
                                        
                                            COMMIT; END;";


            using (OracleCommand myCommand = new OracleCommand(SQLString, OracleCn))
            {
                myCommand.ExecuteNonQuery();
            }

            // This presence check for CONEXAONFE_ULTIMOID uses IDs 5006 and 1006. Oracle_ResetXML
            // updates this key's value but never creates it, so a missing key shows up here as
            // 1006.
            SQLString = @"BEGIN  DECLARE
                                          ID NUMBER;
                                          MENSAGEM VARCHAR2(255);
                                          DATAERRO DATE;
                                          DATAACERTO DATE;
                                        BEGIN
                                          SELECT NVL((SELECT 5006 FROM LORDEVIO_CONFIG WHERE CHAVE = 'CONEXAONFE_ULTIMOID'), 1006) INTO ID FROM DUAL;
  
                                          IF ID = 1006 THEN
                                            MENSAGEM := 'Não existe chave CONEXAONFE_ULTIMOID na configuração';
                                          ELSE
                                            MENSAGEM := 'CHAVE CONFIGURACAO CONEXAONFE_ULTIMOID OK';
                                          END IF;

                                          INSERT INTO LORDEVIO_LOG (ID, MENSAGEM, DATAHORA)
                                          SELECT ID, MENSAGEM, SYSDATE FROM DUAL
                                          WHERE ID NOT IN (SELECT L.ID FROM LORDEVIO_LOG L WHERE L.ID IS NOT NULL);

                                          BEGIN
                                            SELECT DATAHORA INTO DATAERRO FROM LORDEVIO_LOG WHERE ID = 1006;
                                          EXCEPTION
                                            WHEN NO_DATA_FOUND THEN
                                              DATAERRO := NULL;
                                          END;

                                          BEGIN
                                            SELECT DATAHORA INTO DATAACERTO FROM LORDEVIO_LOG WHERE ID = 5006;
                                          EXCEPTION
                                            WHEN NO_DATA_FOUND THEN
                                              DATAACERTO := NULL;
                                          END;

                                          IF DATAACERTO IS NOT NULL AND DATAERRO IS NOT NULL THEN
                                            DELETE FROM LORDEVIO_LOG WHERE ID IN (1006, 5006) AND DATAACERTO > DATAERRO;
                                            DELETE FROM LORDEVIO_LOG WHERE ID = 5006 AND DATAACERTO < DATAERRO;
                                          END IF;
                                        END;
                                        
                                         COMMIT; END;";

            using (OracleCommand myCommand = new OracleCommand(SQLString, OracleCn))
            {
                myCommand.ExecuteNonQuery();
            }

            // This first value check requires AMBIENTE to hold one of the three listed texts;
            // otherwise it logs 1007. A missing key also yields 1007, so a missing AMBIENTE is
            // logged by both 1001 and 1007. A present but unlisted value gives 5001 together with
            // 1007.
            SQLString = @"BEGIN DECLARE
                                          ID NUMBER;
                                          MENSAGEM VARCHAR2(255);
                                          DATAERRO DATE;
                                          DATAACERTO DATE;
                                        BEGIN
                                          SELECT NVL((SELECT 5007 FROM LORDEVIO_CONFIG WHERE CHAVE = 'AMBIENTE' AND VALOR IN ('CONEXAONFE', 'ARQUIVEI', 'QIVE')), 1007) INTO ID FROM DUAL;
  
                                          IF ID = 1007 THEN
                                            MENSAGEM := 'Não existe valor válido na configuração da chave AMBIENTE';
                                          ELSE
                                            MENSAGEM := 'VALOR DA CHAVE AMBIENTE CONFIGURACAO OK';
                                          END IF;

                                          INSERT INTO LORDEVIO_LOG (ID, MENSAGEM, DATAHORA)
                                          SELECT ID, MENSAGEM, SYSDATE FROM DUAL
                                          WHERE ID NOT IN (SELECT L.ID FROM LORDEVIO_LOG L WHERE L.ID IS NOT NULL);

                                          BEGIN
                                            SELECT DATAHORA INTO DATAERRO FROM LORDEVIO_LOG WHERE ID = 1007;
                                          EXCEPTION
                                            WHEN NO_DATA_FOUND THEN
                                              DATAERRO := NULL;
                                          END;

                                          BEGIN
                                            SELECT DATAHORA INTO DATAACERTO FROM LORDEVIO_LOG WHERE ID = 5007;
                                          EXCEPTION
                                            WHEN NO_DATA_FOUND THEN
                                              DATAACERTO := NULL;
                                          END;

                                          IF DATAACERTO IS NOT NULL AND DATAERRO IS NOT NULL THEN
                                            DELETE FROM LORDEVIO_LOG WHERE ID IN (1007, 5007) AND DATAACERTO > DATAERRO;
                                            DELETE FROM LORDEVIO_LOG WHERE ID = 5007 AND DATAACERTO < DATAERRO;
                                          END IF;
                                        END;
                                        
                                          COMMIT; END;";

            using (OracleCommand myCommand = new OracleCommand(SQLString, OracleCn))
            {
                myCommand.ExecuteNonQuery();
            }

            // This check passes, with 5008, only when CONEXAONFE_MANIFESTO equals 1 or 0; any
            // other value, or a missing key, leads to 1008.
            SQLString = @"BEGIN  DECLARE
                                              ID NUMBER;
                                              MENSAGEM VARCHAR2(255);
                                              DATAERRO DATE;
                                              DATAACERTO DATE;
                                            BEGIN
                                              SELECT NVL((SELECT 5008 FROM LORDEVIO_CONFIG WHERE CHAVE = 'CONEXAONFE_MANIFESTO' AND VALOR IN (1, 0)), 1008) INTO ID FROM DUAL;
  
                                              IF ID = 1008 THEN
                                                MENSAGEM := 'Não existe valor válido na configuração da chave CONEXAONFE_MANIFESTO';
                                              ELSE
                                                MENSAGEM := 'VALOR DA CHAVE CONEXAONFE_MANIFESTO CONFIGURACAO OK';
                                              END IF;

                                              INSERT INTO LORDEVIO_LOG (ID, MENSAGEM, DATAHORA)
                                              SELECT ID, MENSAGEM, SYSDATE FROM DUAL
                                              WHERE ID NOT IN (SELECT L.ID FROM LORDEVIO_LOG L WHERE L.ID IS NOT NULL);

                                              BEGIN
                                                SELECT DATAHORA INTO DATAERRO FROM LORDEVIO_LOG WHERE ID = 1008;
                                              EXCEPTION
                                                WHEN NO_DATA_FOUND THEN
                                                  DATAERRO := NULL;
                                              END;

                                              BEGIN
                                                SELECT DATAHORA INTO DATAACERTO FROM LORDEVIO_LOG WHERE ID = 5008;
                                              EXCEPTION
                                                WHEN NO_DATA_FOUND THEN
                                                  DATAACERTO := NULL;
                                              END;

                                              IF DATAACERTO IS NOT NULL AND DATAERRO IS NOT NULL THEN
                                                DELETE FROM LORDEVIO_LOG WHERE ID IN (1008, 5008) AND DATAACERTO > DATAERRO;
                                                DELETE FROM LORDEVIO_LOG WHERE ID = 5008 AND DATAACERTO < DATAERRO;
                                              END IF;
                                            END;
                                            
                                             COMMIT; END;";

            using (OracleCommand myCommand = new OracleCommand(SQLString, OracleCn))
            {
                myCommand.ExecuteNonQuery();
            }

            // CONEXAONFE_ULTIMOID must be zero or greater to log 5009 rather than 1009. The value
            // '0' written by Oracle_ResetXML passes this check.
            SQLString = @"BEGIN DECLARE
                                          ID NUMBER;
                                          MENSAGEM VARCHAR2(255);
                                          DATAERRO DATE;
                                          DATAACERTO DATE;
                                        BEGIN
                                          SELECT NVL((SELECT 5009 FROM LORDEVIO_CONFIG WHERE CHAVE = 'CONEXAONFE_ULTIMOID' AND VALOR >= 0), 1009) INTO ID FROM DUAL;
  
                                          IF ID = 1009 THEN
                                            MENSAGEM := 'Não existe valor válido na configuração da chave CONEXAONFE_ULTIMOID';
                                          ELSE
                                            MENSAGEM := 'VALOR DA CHAVE CONEXAONFE_ULTIMOID CONFIGURACAO OK';
                                          END IF;

                                          INSERT INTO LORDEVIO_LOG (ID, MENSAGEM, DATAHORA)
                                          SELECT ID, MENSAGEM, SYSDATE FROM DUAL
                                          WHERE ID NOT IN (SELECT L.ID FROM LORDEVIO_LOG L WHERE L.ID IS NOT NULL);

                                          BEGIN
                                            SELECT DATAHORA INTO DATAERRO FROM LORDEVIO_LOG WHERE ID = 1009;
                                          EXCEPTION
                                            WHEN NO_DATA_FOUND THEN
                                              DATAERRO := NULL;
                                          END;

                                          BEGIN
                                            SELECT DATAHORA INTO DATAACERTO FROM LORDEVIO_LOG WHERE ID = 5009;
                                          EXCEPTION
                                            WHEN NO_DATA_FOUND THEN
                                              DATAACERTO := NULL;
                                          END;

                                          IF DATAACERTO IS NOT NULL AND DATAERRO IS NOT NULL THEN
                                            DELETE FROM LORDEVIO_LOG WHERE ID IN (1009, 5009) AND DATAACERTO > DATAERRO;
                                            DELETE FROM LORDEVIO_LOG WHERE ID = 5009 AND DATAACERTO < DATAERRO;
                                          END IF;
                                        END;
                                        
                                          COMMIT; END;";

            using (OracleCommand myCommand = new OracleCommand(SQLString, OracleCn))
            {
                myCommand.ExecuteNonQuery();
            }

            // The version row 5020 is deleted and re-inserted on each call rather than guarded by
            // NOT IN. After a successful call, one such row exists, and its DATAHORA and audit
            // columns show the latest run. The message holds a fixed version text.
            SQLString = @"BEGIN  BEGIN
                                          DELETE FROM LORDEVIO_LOG WHERE ID = 5020;

                                          INSERT INTO LORDEVIO_LOG (
                                            ID,
                                            DATAHORA,
                                            MENSAGEM,
                                            RECCREATEDBY,
                                            RECCREATEDON,
                                            RECMODIFIEDBY,
                                            RECMODIFIEDON
                                          ) VALUES (
                                            5020,
                                            SYSDATE,
                                            'Versão DLL 2024.10.1',
                                            'importador',
                                            SYSDATE,
                                            'importador',
                                            SYSDATE
                                          );
                                        END;
                                        
                                         COMMIT; END;";

            using (OracleCommand myCommand = new OracleCommand(SQLString, OracleCn))
            {
                myCommand.ExecuteNonQuery();
            }

            OracleCn.Close();
        }

        /// <summary>
        /// Archives finished staging documents older than a configured number of days, then removes
        /// them from the working tables. It reads EXPURGO_DIAS on one connection and closes it. On
        /// a second connection it copies qualifying NFe, NFSe and CTe rows into LORDEVIO_EXPXML,
        /// then deletes the raw XML, NFe, NFSe and CTe rows by id, and the NFe items by key,
        /// wherever an archive copy now exists. The copies must precede the deletes, because every
        /// delete finds its rows through LORDEVIO_EXPXML.
        /// </summary>
        public static void Oracle_ExpXML(string constring)
        {
            // These audit values are bound as plain string parameters into every archive insert,
            // so all rows archived by one call share the same creation and modification text.
            string reccreatedby = "importador";
            string reccreatedon = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
            string recmodifiedby = "importador";
            string recmodifiedon = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
            OracleConnection OracleCn = new OracleConnection(constring);
            // The day count read from config is the only value carried from the first connection
            // to the second.
            int expurgo_dias;

            OracleCn.Open();

            // NVL maps a missing EXPURGO_DIAS row to 0, so without the key every qualifying
            // document emitted before the current moment is archived. A value that TO_NUMBER
            // cannot read raises an error, and nothing is archived.
            string selectQuery = "SELECT NVL(TO_NUMBER((SELECT VALOR FROM LORDEVIO_CONFIG WHERE CHAVE = 'EXPURGO_DIAS')), 0) AS EXPURGO_DIAS FROM DUAL";

            using (OracleCommand selectCommand = new OracleCommand(selectQuery, OracleCn))
            {
                using (OracleDataReader reader = selectCommand.ExecuteReader())
                {
                    selectCommand.ExecuteReader();

                    // Read the value from the reader
                    reader.Read();
                    // A select from DUAL returns exactly one row, so Read finds it. GetInt32 takes
                    // the day count: a VALOR of '90' gives expurgo_dias = 90.
                    expurgo_dias = reader.GetInt32(0);
                }
            }

            OracleCn.Close();

            // A fresh connection carries all the archive inserts and deletes that follow.
            OracleConnection OracleCn1 = new OracleConnection(constring);

            OracleCn1.Open();

            // Copies NFe rows emitted more than expurgo_dias days ago whose status is integrated,
            // cancellation event or manifest confirmed. With expurgo_dias = 90, the cutoff is
            // SYSDATE - 90, and only earlier DATAEMISSAO values qualify. The NOT EXISTS on tipo
            // 'NFE' and chaveacesso stops a second run from archiving the same key twice. This is
            // plain SQL without COMMIT; ODP.NET commits it automatically because no transaction
            // was started.
            string insertQuery = @"INSERT INTO LORDEVIO_EXPXML (
                                                                CHAVEACESSO,
                                                                DATAEMISSAO,
                                                                TIPO,
                                                                CNPJ_EMISSOR,
                                                                CNPJ_DESTINATARIO,
                                                                NUMERO,
                                                                ID,
                                                                XML_TEXTO,
                                                                RECCREATEDBY,
                                                                RECCREATEDON,
                                                                RECMODIFIEDBY,
                                                                RECMODIFIEDON
                                                            )
                                                            SELECT 
                                                                CHAVEACESSO,
                                                                DATAEMISSAO,
                                                                'NFE' AS TIPO,
                                                                CNPJ_EMISSOR,
                                                                CNPJ_DESTINATARIO,
                                                                NUMERONFE,
                                                                ID,
                                                                XML_TEXTO,
                                                                :reccreatedby,        
                                                                :reccreatedon,         
                                                                :recmodifiedby,        
                                                                :recmodifiedon         
                                                            FROM 
                                                                lordevio_nfe 
                                                            WHERE 
                                                                DATAEMISSAO < (SYSDATE - :expurgo_dias)   
                                                                AND NOT EXISTS (
                                                                    SELECT id 
                                                                    FROM lordevio_expxml 
                                                                    WHERE tipo = 'NFE' 
                                                                        AND chaveacesso = lordevio_nfe.chaveacesso
                                                                )
                                                                AND STATUS_IMPORTACAO IN ('Integrado a movimento', 'Evento de Cancelamento', 'Manifesto Confirmado')
                                                            ";

            using (OracleCommand myCommand = new OracleCommand(insertQuery, OracleCn1))
            {
                // Parameters are added in the order their placeholders appear in the statement,
                // which is how OracleCommand binds them unless BindByName is set.
                myCommand.Parameters.Add(new OracleParameter(":reccreatedby", reccreatedby));
                myCommand.Parameters.Add(new OracleParameter(":reccreatedon", reccreatedon));
                myCommand.Parameters.Add(new OracleParameter(":recmodifiedby", recmodifiedby));
                myCommand.Parameters.Add(new OracleParameter(":recmodifiedon", recmodifiedon));
                myCommand.Parameters.Add(new OracleParameter(":expurgo_dias", expurgo_dias));

                myCommand.ExecuteNonQuery();
            }



            // NFSe rows are archived only if LORDEVIO_XML has a row with the same ID and a tipo of
            // exactly 'NFSe'. NFSe without one are not copied and so are not deleted later. The
            // archive's XML_TEXTO comes from the raw XML row, while the NFSe row's own XML_TEXTO
            // goes into the extra XML column.
            string insertQuery1 = @"INSERT INTO LORDEVIO_EXPXML (
                                                                CHAVEACESSO,
                                                                DATAEMISSAO,
                                                                TIPO,
                                                                CNPJ_EMISSOR,
                                                                CNPJ_DESTINATARIO,
                                                                NUMERO,
                                                                ID,
                                                                XML_TEXTO,
                                                                XML_NEOGRID,
                                                                RECCREATEDBY,
                                                                RECCREATEDON,
                                                                RECMODIFIEDBY,
                                                                RECMODIFIEDON
                                                            )
                                                            SELECT 
                                                                CHAVEACESSO,
                                                                DATAEMISSAO,
                                                                'NFSE' AS TIPO,
                                                                CNPJ_EMISSOR,
                                                                CNPJ_DESTINATARIO,
                                                                NUMERONFE,
                                                                LORDEVIO_NFSE.ID,
                                                                LORDEVIO_XML.XML_TEXTO,
                                                                LORDEVIO_NFSE.XML_TEXTO,
                                                                :reccreatedby,  -- Use bind variables instead of @parameters
                                                                :reccreatedon,
                                                                :recmodifiedby,
                                                                :recmodifiedon
                                                            FROM 
                                                                LORDEVIO_NFSE 
                                                            INNER JOIN 
                                                                LORDEVIO_XML ON LORDEVIO_NFSE.ID = LORDEVIO_XML.ID AND LORDEVIO_XML.TIPO = 'NFSe'
                                                            WHERE 
                                                                DATAEMISSAO < (SYSDATE - :expurgo_dias)  -- Use SYSDATE instead of GETDATE()
                                                                AND NOT EXISTS (
                                                                    SELECT 1 
                                                                    FROM lordevio_expxml 
                                                                    WHERE tipo = 'NFSE' 
                                                                    AND chaveacesso = lordevio_nfse.chaveacesso 
                                                                )
                                                                AND STATUS_IMPORTACAO IN ('Integrado a movimento', 'Evento de Cancelamento', 'Manifesto Confirmado')
                                                            ";

            using (OracleCommand myCommand = new OracleCommand(insertQuery1, OracleCn1))
            {
                myCommand.Parameters.Add(new OracleParameter(":reccreatedby", reccreatedby));
                myCommand.Parameters.Add(new OracleParameter(":reccreatedon", reccreatedon));
                myCommand.Parameters.Add(new OracleParameter(":recmodifiedby", recmodifiedby));
                myCommand.Parameters.Add(new OracleParameter(":recmodifiedon", recmodifiedon));
                myCommand.Parameters.Add(new OracleParameter(":expurgo_dias", expurgo_dias));

                myCommand.ExecuteNonQuery();
            }

            // CTe columns are mapped onto the archive's generic ones: CNPJ_TRANSP becomes the
            // issuer, CNPJ_DEST the recipient and NCT the number. The same cutoff, duplicate guard
            // and status filter apply.
            string insertQuery2 = @"INSERT INTO LORDEVIO_EXPXML (
                                                                CHAVEACESSO,
                                                                DATAEMISSAO,
                                                                TIPO,
                                                                CNPJ_EMISSOR,
                                                                CNPJ_DESTINATARIO,
                                                                NUMERO,
                                                                ID,
                                                                XML_TEXTO,
                                                                RECCREATEDBY,
                                                                RECCREATEDON,
                                                                RECMODIFIEDBY,
                                                                RECMODIFIEDON
                                                            )
                                                            SELECT 
                                                                CHAVEACESSO,
                                                                DATAEMISSAO,
                                                                'CTE' AS TIPO,
                                                                CNPJ_TRANSP,
                                                                CNPJ_DEST,
                                                                NCT,
                                                                ID,
                                                                XML_TEXTO,
                                                                :reccreatedby,  
                                                                :reccreatedon,
                                                                :recmodifiedby,
                                                                :recmodifiedon
                                                            FROM 
                                                                lordevio_CTe 
                                                            WHERE 
                                                                DATAEMISSAO < (SYSDATE - :expurgo_dias)  
                                                                AND NOT EXISTS (
                                                                    SELECT 1 
                                                                    FROM lordevio_expxml 
                                                                    WHERE tipo = 'CTE' 
                                                                    AND chaveacesso = lordevio_cte.chaveacesso 
                                                                )
                                                                AND STATUS_IMPORTACAO IN ('Integrado a movimento', 'Evento de Cancelamento', 'Manifesto Confirmado')
                                                            ";

            using (OracleCommand myCommand = new OracleCommand(insertQuery2, OracleCn1))
            {
                myCommand.Parameters.Add(new OracleParameter(":reccreatedby", reccreatedby));
                myCommand.Parameters.Add(new OracleParameter(":reccreatedon", reccreatedon));
                myCommand.Parameters.Add(new OracleParameter(":recmodifiedby", recmodifiedby));
                myCommand.Parameters.Add(new OracleParameter(":recmodifiedon", recmodifiedon));
                myCommand.Parameters.Add(new OracleParameter(":expurgo_dias", expurgo_dias));

                myCommand.ExecuteNonQuery();
            }

            // Deletes raw XML rows whose id is archived under the same type, comparing the archive
            // tipo with the uppercased raw tipo, so 'NFSe' becomes 'NFSE'. The WHEN OTHERS handler
            // rolls back and ends the block normally. An error here therefore deletes nothing,
            // raises nothing to ExecuteNonQuery, and the following deletes still run.
            string deleteQuery = @"BEGIN
                                            DELETE FROM lordevio_xml 
                                            WHERE EXISTS (
                                                SELECT 1 
                                                FROM lordevio_expxml 
                                                WHERE lordevio_expxml.id = lordevio_xml.id 
                                                AND lordevio_expxml.tipo = UPPER(lordevio_xml.tipo)
                                            );

                                            COMMIT; 
                                        EXCEPTION
                                            WHEN OTHERS THEN
                                                ROLLBACK;  
                                      END; ";

            using (OracleCommand myCommand = new OracleCommand(deleteQuery, OracleCn1))
            {
                myCommand.ExecuteNonQuery();
            }


            // Removes archived NFe by id. The ids come only from archive rows of tipo 'NFE', so an
            // NFSe or CTe sharing the same numeric id does not delete an NFe.
            deleteQuery = @"BEGIN
                                           DELETE FROM lordevio_nfe 
                                                WHERE EXISTS (
                                                    SELECT 1 
                                                    FROM lordevio_expxml 
                                                    WHERE lordevio_nfe.id = lordevio_expxml.id 
                                                    AND tipo = 'NFE'
                                                );

                                            COMMIT; 
                                        EXCEPTION
                                            WHEN OTHERS THEN
                                                ROLLBACK;  
                                      END; ";

            using (OracleCommand myCommand = new OracleCommand(deleteQuery, OracleCn1))
            {
                myCommand.ExecuteNonQuery();
            }

            // Removes archived NFSe by id, limited to archive rows of tipo 'NFSE', with the same
            // roll-back-and-continue handler.
            deleteQuery = @"BEGIN
                                           DELETE FROM lordevio_nfse 
                                            WHERE EXISTS (
                                                SELECT 1 
                                                FROM lordevio_expxml 
                                                WHERE lordevio_nfse.id = lordevio_expxml.id 
                                                AND tipo = 'NFSE'
                                            );

                                            COMMIT; 
                                        EXCEPTION
                                            WHEN OTHERS THEN
                                                ROLLBACK;  
                                      END; ";

            using (OracleCommand myCommand = new OracleCommand(deleteQuery, OracleCn1))
            {
                myCommand.ExecuteNonQuery();
            }

            // Removes archived CTe by id, limited to archive rows of tipo 'CTE'.
            deleteQuery = @"BEGIN
                                            DELETE FROM lordevio_cte 
                                            WHERE EXISTS (
                                                SELECT 1 
                                                FROM lordevio_expxml 
                                                WHERE lordevio_cte.id = lordevio_expxml.id 
                                                AND tipo = 'CTE'
                                            );

                                            COMMIT;
                                        EXCEPTION
                                            WHEN OTHERS THEN
                                                ROLLBACK;
                                                
                                        END;";

            using (OracleCommand myCommand = new OracleCommand(deleteQuery, OracleCn1))
            {
                myCommand.ExecuteNonQuery();
            }

            // NFe items are deleted by key against archive rows of any tipo. Items whose key
            // matches an archived NFSe or CTe key are therefore removed as well.
            deleteQuery = @"BEGIN
                                        DELETE FROM LORDEVIO_NFEITEM 
                                        WHERE EXISTS (
                                            SELECT 1 
                                            FROM lordevio_expxml 
                                            WHERE chaveacesso = LORDEVIO_NFEITEM.chaveacesso
                                        );

                                        COMMIT;  
                                    EXCEPTION
                                        WHEN OTHERS THEN
                                            ROLLBACK;  
                                            
                                    END;";

            using (OracleCommand myCommand = new OracleCommand(deleteQuery, OracleCn1))
            {
                myCommand.ExecuteNonQuery();
            }

            OracleCn1.Close();
        }

        /// <summary>
        /// Sets the GAUTOINC counter for CODAUTOINC 'ID', CODCOLIGADA 0 and CODSISTEMA 'T' to one
        /// past the highest TNFEENTRADA.ID, so a MAX(ID) of 500 makes it 501. An empty TNFEENTRADA
        /// makes MAX return NULL, so the counter is set to NULL. Any exception, from opening the
        /// connection through the update, is caught and discarded, so callers cannot tell whether
        /// the counter changed.
        /// </summary>
        public static void Oracle_Atualiza_Gautoinc(string constring)
        {
            try
            {
                string recmodifiedby = "importador";
                string recmodifiedon = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");

                OracleConnection OracleCn = new OracleConnection(constring);

                OracleCn.Open();

                string SQLString = @"BEGIN
                                        UPDATE GAUTOINC 
                                        SET VALAUTOINC = (SELECT MAX(ID) + 1 FROM TNFEENTRADA), 
                                            RECMODIFIEDBY = :recmodifiedby, 
                                            RECMODIFIEDON = :recmodifiedon
                                        WHERE CODAUTOINC = 'ID' 
                                          AND CODCOLIGADA = 0 
                                          AND CODSISTEMA = 'T';

                                        COMMIT;
                                    END;";

                using (OracleCommand myCommand = new OracleCommand(SQLString, OracleCn))
                {
                    myCommand.Parameters.Add(new OracleParameter("@recmodifiedby", recmodifiedby));
                    myCommand.Parameters.Add(new OracleParameter("@recmodifiedon", recmodifiedon));

                    myCommand.ExecuteNonQuery();
                }

                OracleCn.Close();
            }
            catch (Exception)
            {
            }
        }
    }
}
