/*
 * Reads one row of switches from LORDEVIO_CONFIG and uses it to drive a single import run against
 * Oracle. Importa_Docs logs first, then applies any requested resets, then branches on AMBIENTE to
 * run either the CONEXAONFE steps or the ARQUIVEI/QIVE steps, and finally runs supplier
 * registration, item splitting and purge, each when its flag allows it. Every step gets the same
 * connection string and they run one after another in the fixed order written here, so a step that
 * throws stops every later step.
 */
using Oracle.ManagedDataAccess.Client;

namespace Importacao_XML
{ 
    public class Oracle_ImportaDocs
    {
        public static void Importa_Docs(string constring)
        {
            // Runs before the configuration is read, so it happens on every run, even when every
            // step below is disabled.
            Oracle_Atualiza_Reg.Oracle_GeraLog(constring);

            // Builds exactly one row from dual, with one scalar subquery per CHAVE. NVL supplies
            // the default when a key is absent: 0 for most flags, 1 for CICLOS and '1000' for
            // LIMITEITENS. A VALOR that TO_NUMBER cannot convert, or a CHAVE stored twice, makes
            // the whole query raise an Oracle error.
            var query1 = @"SELECT
                                    NVL((SELECT UPPER(VALOR) FROM LORDEVIO_CONFIG WHERE CHAVE = 'AMBIENTE'), '') AS AMBIENTE,
                                    NVL(TO_NUMBER((SELECT VALOR FROM LORDEVIO_CONFIG WHERE CHAVE = 'CONEXAONFE_MANIFESTO')), 0) AS MANIFESTO_CONEXAONFE,
                                    NVL(TO_NUMBER((SELECT VALOR FROM LORDEVIO_CONFIG WHERE CHAVE = 'RESETNFE')), 0) AS RESETNFE,
                                    NVL(TO_NUMBER((SELECT VALOR FROM LORDEVIO_CONFIG WHERE CHAVE = 'RESETNFSE')), 0) AS RESETNFSE,
                                    NVL(TO_NUMBER((SELECT VALOR FROM LORDEVIO_CONFIG WHERE CHAVE = 'RESETCTE')), 0) AS RESETCTE,
                                    NVL(TO_NUMBER((SELECT VALOR FROM LORDEVIO_CONFIG WHERE CHAVE = 'RESETALL')), 0) AS RESETALL,
                                    NVL(TO_NUMBER((SELECT VALOR FROM LORDEVIO_CONFIG WHERE CHAVE = 'CADFOR_AUTO')), 0) AS CADFOR_AUTO,
                                    NVL(TO_NUMBER((SELECT VALOR FROM LORDEVIO_CONFIG WHERE CHAVE = 'DESABILITA_NFE')), 0) AS DESABILITA_NFE,
                                    NVL(TO_NUMBER((SELECT VALOR FROM LORDEVIO_CONFIG WHERE CHAVE = 'DESABILITA_NFSE')), 0) AS DESABILITA_NFSE,
                                    NVL(TO_NUMBER((SELECT VALOR FROM LORDEVIO_CONFIG WHERE CHAVE = 'DESABILITA_CTE')), 0) AS DESABILITA_CTE,
                                    NVL(TO_NUMBER((SELECT VALOR FROM LORDEVIO_CONFIG WHERE CHAVE = 'DESABILITA_EVENTOS')), 0) AS DESABILITA_EVENTOS,
                                    NVL(TO_NUMBER((SELECT VALOR FROM LORDEVIO_CONFIG WHERE CHAVE = 'DESABILITA_TNFEENTRADA')), 0) AS DESABILITA_TNFEENTRADA,
                                    NVL(TO_NUMBER((SELECT VALOR FROM LORDEVIO_CONFIG WHERE CHAVE = 'DESABILITA_STATUS')), 0) AS DESABILITA_STATUS,
                                    NVL(TO_NUMBER((SELECT VALOR FROM LORDEVIO_CONFIG WHERE CHAVE = 'ITEM_NFE')), 0) AS ITEM_NFE,
                                    NVL(TO_NUMBER((SELECT VALOR FROM LORDEVIO_CONFIG WHERE CHAVE = 'RESETTNFE')), 0) AS RESETTNFE,
                                    NVL(TO_NUMBER((SELECT VALOR FROM LORDEVIO_CONFIG WHERE CHAVE = 'DESABILITA_API')), 0) AS DESABILITA_API,
                                    NVL(TO_NUMBER((SELECT VALOR FROM LORDEVIO_CONFIG WHERE CHAVE = 'DESABILITA_ATUREG')), 0) AS DESABILITA_ATUREG,
                                    NVL(TO_NUMBER((SELECT VALOR FROM LORDEVIO_CONFIG WHERE CHAVE = 'RESETAPI')), 0) AS RESETAPI,
                                    NVL(TO_NUMBER((SELECT VALOR FROM LORDEVIO_CONFIG WHERE CHAVE = 'ATUALIZA_STATS')), 0) AS ATUSTATS,
                                    NVL(TO_NUMBER((SELECT VALOR FROM LORDEVIO_CONFIG WHERE CHAVE = 'ATUALIZA_IDX')), 0) AS ATUIDX,
                                    NVL(TO_NUMBER((SELECT VALOR FROM LORDEVIO_CONFIG WHERE CHAVE = 'CICLOS')), 1) AS CICLOS,
                                    NVL(TO_NUMBER((SELECT VALOR FROM LORDEVIO_CONFIG WHERE CHAVE = 'MANIFESTO')), 0) AS MANIFESTO,
                                    NVL(TO_NUMBER((SELECT VALOR FROM LORDEVIO_CONFIG WHERE CHAVE = 'EXPURGO_DIAS')), 0) AS EXPURGO_DIAS,
                                    NVL((SELECT VALOR FROM LORDEVIO_CONFIG WHERE CHAVE = 'LIMITEITENS'), '1000') AS LIMITEITENS,
                                    NVL(TO_NUMBER((SELECT VALOR FROM LORDEVIO_CONFIG WHERE CHAVE = 'TPNF_ENTRADA')), 0) AS TPNF_ENTRADA

                                FROM dual
                                ";


            using OracleConnection DBconn1 = new OracleConnection(constring);
            // The connection, command and reader are using declarations, so they are disposed only
            // when the method returns and stay open while every step below runs.
            DBconn1.Open();
            using OracleCommand CmdSQL1 = new OracleCommand(query1, DBconn1);
            using OracleDataReader dr = CmdSQL1.ExecuteReader();

            // The dual query always yields one row, so the result of Read is not checked.
            dr.Read();
            // Ordinals must follow the SELECT list order exactly; adding or moving a column means
            // renumbering every read below it.
            var ambiente = dr.GetString(0);
            var manifestoConexao = dr.GetInt32(1);
            var resetNFE = dr.GetInt32(2);
            var resetNFSE = dr.GetInt32(3);
            var resetCTE = dr.GetInt32(4);
            var resetAll = dr.GetInt32(5);
            var CadforAuto = dr.GetInt32(6);
            var desNFE = dr.GetInt32(7);
            var desNFSE = dr.GetInt32(8);
            var desCTE = dr.GetInt32(9);
            var desEventos = dr.GetInt32(10);
            var desTNFE = dr.GetInt32(11);
            var desStatus = dr.GetInt32(12);
            var itemNFE = dr.GetInt32(13);
            var resetTNFE = dr.GetInt32(14);
            var desAPI = dr.GetInt32(15);
            var desATUREG = dr.GetInt32(16);
            var resetAPI = dr.GetInt32(17);
            var atuStats = dr.GetInt32(18);
            var atuIDX = dr.GetInt32(19);
            // Defaults to 1 when CICLOS is missing, and is used as a loop count in both
            // environment branches.
            var ciclos = dr.GetInt32(20);
            var manifesto = dr.GetInt32(21);
            var expDias = dr.GetInt32(22);
            // Read as text and handed unchanged to Desmembra_Item.Importa_Item further down.
            var limItens = dr.GetString(23);
            var tpnfEntrada = dr.GetInt32(24);

            //Verifica reset
            if (resetNFE == 1)
            {
                // Every flag is compared with exactly 1, so a value such as 2 does not trigger the
                // reset.
                Oracle_Atualiza_Reg.Oracle_ResetNFE(constring);
            }

            if (resetNFSE == 1)
            {
                Oracle_Atualiza_Reg.Oracle_ResetNFSe(constring);
            }

            if (resetCTE == 1)
            {
                Oracle_Atualiza_Reg.Oracle_ResetCTe(constring);
            }

            if (resetTNFE == 1)
            {
                Oracle_Atualiza_Reg.Oracle_ResetTNFEENTRADA(constring);
            }

            if (resetAPI == 1)
            {
                Oracle_Atualiza_Reg.Oracle_ResetAPI(constring);
            }

            // Runs after the individual resets. With RESETNFE=1 and RESETALL=1, Oracle_ResetNFE
            // runs twice. RESETALL also covers Eventos and XML, which have no flag of their own
            // here, but it does not call Oracle_ResetAPI.
            if (resetAll == 1)
            {
                Oracle_Atualiza_Reg.Oracle_ResetNFE(constring);
                Oracle_Atualiza_Reg.Oracle_ResetNFSe(constring);
                Oracle_Atualiza_Reg.Oracle_ResetCTe(constring);
                Oracle_Atualiza_Reg.Oracle_ResetEventos(constring);
                Oracle_Atualiza_Reg.Oracle_ResetXML(constring);
                Oracle_Atualiza_Reg.Oracle_ResetTNFEENTRADA(constring);
            }

            // AMBIENTE is upper-cased in the query, so the stored value may use any case. A value
            // matching neither branch skips all integration and import steps, but the CADFOR, item
            // and purge steps after the branches still run.
            if (ambiente == "CONEXAONFE")
            {

                //Integra API
                if (desAPI == 0)
                {
                    // Only this branch multiplies the cycle count. For example, CICLOS=2 calls
                    // integra 10 times. A CICLOS of 0 or below makes the loop run zero times.
                    ciclos *= 5;
                    for (int i = 0; i < ciclos; i++)
                    {
                        Importacao_XML.Integra.integra(constring);
                    }
                }

                // The DESABILITA flags work the other way round from the reset flags: only 0 runs
                // the step, and any other value skips it.
                if (desNFE == 0)
                {
                    API_CONEXAO_NFE_SQLSERVER.Importa_LORDEVIO_NFe(constring);
                }

                if (desCTE == 0)
                {
                    API_CONEXAO_CTE_SQLSERVER.Importa_LordeVio_CTe(constring);
                }

                if (desNFSE == 0)
                {
                    API_CONEXAO_NFSE_SQLSERVER.Importa_LordeVio_NFSe(constring);
                }

                if (desEventos == 0)
                {
                    API_CONEXAO_EVENTOS_SQLSERVER.Importa_LordeVio_Eventos(constring);
                    API_CONEXAO_EVENTOS_SQLSERVER.Importa_LordeVio_Eventos_Cancel_NFSe(constring);
                    API_CONEXAO_EVENTOS_SQLSERVER.Importa_Evento_Cte(constring);
                }

                if (desATUREG == 0)
                {
                    Atualiza_Reg.Atualiza_Registros(constring);
                }

                if (desStatus == 0)
                {
                    AtualizaStatus_ConexaoNFe.atualiza_lordevio_api(constring);
                    AtualizaStatus_ConexaoNFe.atualizastatus_conexaonfe(constring);
                    AtualizaStatus_ConexaoNFe.atualizastatus_conexaonfse(constring);
                }

                // This branch reads the CONEXAONFE_MANIFESTO key, while the ARQUIVEI/QIVE branch
                // reads MANIFESTO.
                if (manifestoConexao == 1)
                {
                    AtualizaStatus_ConexaoNFe.manifesto(constring);

                }

            }
            else if (ambiente == "ARQUIVEI" || ambiente == "QIVE")
            {
                //Integra API
                if (desAPI == 0)
                {
                    // Runs CICLOS times with no multiplier. Each pass downloads NFe, CTe, NFSe and
                    // Eventos in that order. With CICLOS=3 there are 12 download calls.
                    for (int i = 0; i < ciclos; i++)
                    {
                        Oracle.Oracle_BaixaXmls.Oracle_Baixa_NFe_Arquivei_API(constring);
                        Oracle.Oracle_BaixaXmls.Oracle_Baixa_CTe_Arquivei_API(constring);
                        Oracle.Oracle_BaixaXmls.Oracle_Baixa_NFSe_Arquivei_API(constring);
                        Oracle.Oracle_BaixaXmls.Oracle_Baixa_Eventos_Arquivei_API(constring);
                    }
                }

                if (desNFE == 0)
                {
                    Oracle.Oracle_Qive_NFe.Oracle_Importa_LordeVio_NFe(constring);
                    // The entrada import is reached only when NFe is enabled and TPNF_ENTRADA is
                    // exactly 1.
                    if (tpnfEntrada == 1)
                    {
                        Oracle.Oracle_Qive_NFe.Oracle_Importa_LordeVio_NFe_Entrada(constring);
                    }
                }

                if (desCTE == 0)
                {
                    Oracle.Oracle_Qive_CTe.Oracle_Importa_LordeVio_CTe(constring);
                }

                if (desNFSE == 0)
                {
                    Oracle.Oracle_Qive_NFSe.Oracle_Importa_LordeVio_NFse(constring);
                }

                if (desEventos == 0)
                {
                    Oracle.Oracle_Qive_Eventos.Oracle_Importa_LordeVio_Eventos(constring);
                }

                if (desTNFE == 0)
                {
                    // Gated by DESABILITA_TNFEENTRADA, and this step exists only in the
                    // ARQUIVEI/QIVE branch.
                    Oracle_Atualiza_Reg.Oracle_Atualiza_Gautoinc(constring);
                }

                if (desATUREG == 0)
                {
                    Oracle_Atualiza_Reg.Oracle_Atualiza_Registros(constring);
                }

                if (desStatus == 0)
                {
                    Oracle.Oracle_BaixaXmls.Oracle_atualiza_lordevio_api(constring);
                }

                if (manifesto == 1)
                {
                    Oracle.Oracle_BaixaXmls.Oracle_manifesto_arquivei_nfe(constring);
                }

            }

            // Runs whatever AMBIENTE is. The Cadfor calls all run before the FCFO calls.
            if (CadforAuto == 1)
            {
                Importa_CADFOR.Cadfor_NFe(constring);
                Importa_CADFOR.Cadfor_NFSe(constring);
                Importa_CADFOR.Cadfor_CTe(constring);
                Importa_CADFOR.FCFO_NFSe(constring);
                Importa_CADFOR.FCFO_NFe(constring);
                Importa_CADFOR.FCFO_CTe(constring);
                Importa_CADFOR.FCFO_CTe_Remet(constring);

            }

            if (itemNFE == 1)
            {
                // Receives LIMITEITENS exactly as stored, or '1000' when the key is absent.
                Desmembra_Item.Importa_Item(constring, limItens);
            }


            // EXPURGO_DIAS only decides whether the purge runs. The day count itself is not passed
            // to Oracle_ExpXML here.
            if (expDias > 0)
            {
                Oracle_Atualiza_Reg.Oracle_ExpXML(constring);
            }



        }
    }
}
