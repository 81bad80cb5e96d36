/*
 * Runs one import pass controlled by flags stored in LORDEVIO_CONFIG. Importa_Docs has
 * Atualiza_Reg create missing keys and write the log, reads every setting in one row, and applies
 * the requested resets and statistics or index calls. It then branches on AMBIENTE: CONEXAONFE
 * runs one sequence of API, import, TNFEENTRADA, record, status and manifest calls, and ARQUIVEI,
 * QIVE and DEV run another. The CADFOR, item, expurge and MD steps follow for any AMBIENTE value.
 * The last three methods call the boleto and utilities routines directly, with no flag checks.
 */
using System;
using System.Data.SqlClient;
using System.Globalization;
using Importacao_XML.LORDEVIO_API_ARQUIVEI;

namespace Importacao_XML
{
    public class ImportaDocs
    {
        /// <summary>
        /// Order matters: the keys must exist before the settings query reads them, and every reset
        /// runs before any import call in the same pass.
        /// </summary>
        public static void Importa_Docs(string constring)
        {

            //Cria em LORDEVIO_CONFIG as chaves de configuração que faltam
            Atualiza_Reg.Cria_Chaves(constring);

            //Limpa LORDEVIO_LOG e registra nela a verificação das chaves de configuração
            Atualiza_Reg.GeraLog(constring);

            // Each column is a scalar subquery on one CHAVE, so the query returns exactly one row
            // even when the table is empty. A missing key falls back to its ISNULL default: 0 for
            // most flags, 1 for CICLOS, '1000' for LIMITEITENS and '01/01/1900' for
            // ATUALIZACAO_INDICE. A non-numeric VALOR under an INT key makes CONVERT fail, and a
            // CHAVE stored twice makes its subquery fail; either error aborts the whole query.
            String strSQL = @"SELECT
                                ISNULL((SELECT UPPER(VALOR) FROM LORDEVIO_CONFIG WHERE CHAVE='AMBIENTE'),'') AS AMBIENTE
                               ,ISNULL(CONVERT(INT,(SELECT VALOR FROM LORDEVIO_CONFIG WHERE CHAVE='CONEXAONFE_MANIFESTO')),0) AS MANIFESTO_CONEXAONFE
                               ,ISNULL(CONVERT(INT,(SELECT VALOR FROM LORDEVIO_CONFIG WHERE CHAVE='RESETNFE')),0) AS RESETNFE
                               ,ISNULL(CONVERT(INT,(SELECT VALOR FROM LORDEVIO_CONFIG WHERE CHAVE='RESETNFSE')),0) AS RESETNFSE
                               ,ISNULL(CONVERT(INT,(SELECT VALOR FROM LORDEVIO_CONFIG WHERE CHAVE='RESETCTE')),0) AS RESETCTE
                               ,ISNULL(CONVERT(INT,(SELECT VALOR FROM LORDEVIO_CONFIG WHERE CHAVE='RESETALL')),0) AS RESETALL
                               ,ISNULL(CONVERT(INT,(SELECT VALOR FROM LORDEVIO_CONFIG WHERE CHAVE = 'CADFOR_AUTO')),0) AS CADFOR_AUTO
                               ,ISNULL(CONVERT(INT,(SELECT VALOR FROM LORDEVIO_CONFIG WHERE CHAVE = 'DESABILITA_NFE')),0) AS DESABILITA_NFE
                               ,ISNULL(CONVERT(INT,(SELECT VALOR FROM LORDEVIO_CONFIG WHERE CHAVE = 'DESABILITA_NFSE')),0) AS DESABILITA_NFSE
                               ,ISNULL(CONVERT(INT,(SELECT VALOR FROM LORDEVIO_CONFIG WHERE CHAVE = 'DESABILITA_CTE')),0) AS DESABILITA_CTE
                               ,ISNULL(CONVERT(INT,(SELECT VALOR FROM LORDEVIO_CONFIG WHERE CHAVE = 'DESABILITA_EVENTOS')),0) AS DESABILITA_EVENTOS 
                               ,ISNULL(CONVERT(INT,(SELECT VALOR FROM LORDEVIO_CONFIG WHERE CHAVE = 'DESABILITA_TNFEENTRADA')),0) AS DESABILITA_TNFEENTRADA
                               ,ISNULL(CONVERT(INT,(SELECT VALOR FROM LORDEVIO_CONFIG WHERE CHAVE = 'DESABILITA_STATUS')),0) AS DESABILITA_STATUS 
                               ,ISNULL(CONVERT(INT,(SELECT VALOR FROM LORDEVIO_CONFIG WHERE CHAVE = 'ITEM_NFE')),0) AS ITEM_NFE
                               ,ISNULL(CONVERT(INT,(SELECT VALOR FROM LORDEVIO_CONFIG WHERE CHAVE = 'RESETTNFE')),0) AS RESETTNFE
                               ,ISNULL(CONVERT(INT,(SELECT VALOR FROM LORDEVIO_CONFIG WHERE CHAVE = 'DESABILITA_API')),0) AS DESABILITA_API
                               ,ISNULL(CONVERT(INT,(SELECT VALOR FROM LORDEVIO_CONFIG WHERE CHAVE = 'DESABILITA_ATUREG')),0) AS DESABILITA_ATUREG
                               ,ISNULL(CONVERT(INT,(SELECT VALOR FROM LORDEVIO_CONFIG WHERE CHAVE = 'RESETAPI')),0) AS RESETAPI
                               ,ISNULL(CONVERT(INT,(SELECT VALOR FROM LORDEVIO_CONFIG WHERE CHAVE = 'ATUALIZA_STATS')),0) AS ATUSTATS
                               ,ISNULL(CONVERT(INT,(SELECT VALOR FROM LORDEVIO_CONFIG WHERE CHAVE = 'ATUALIZA_IDX')),0) AS ATUIDX
                               ,ISNULL(CONVERT(INT,(SELECT VALOR FROM LORDEVIO_CONFIG WHERE CHAVE = 'CICLOS')),1) AS CICLOS
                               ,ISNULL(CONVERT(INT,(SELECT VALOR FROM LORDEVIO_CONFIG WHERE CHAVE = 'MANIFESTO')),0) AS MANIFESTO 
                               ,ISNULL(CONVERT(INT,(SELECT VALOR FROM LORDEVIO_CONFIG WHERE CHAVE = 'EXPURGO_DIAS')),0) AS EXPURGO_DIAS
                               ,ISNULL(CONVERT(INT,(SELECT VALOR FROM LORDEVIO_CONFIG WHERE CHAVE = 'ATUALIZA_STATUS_PORTAL')),0) AS ATUALIZA_STATUS_PORTAL
                               ,ISNULL(CONVERT(INT,(SELECT VALOR FROM LORDEVIO_CONFIG WHERE CHAVE = 'TPNF_ENTRADA')),0) AS TPNF_ENTRADA
                               ,ISNULL(CONVERT(INT,(SELECT VALOR FROM LORDEVIO_CONFIG WHERE CHAVE = 'ATUALIZA_MD')),0) AS ATUALIZA_MD
                               ,ISNULL(CONVERT(VARCHAR,(SELECT VALOR FROM LORDEVIO_CONFIG WHERE CHAVE = 'LIMITEITENS')),'1000') AS LIMITEITENS
                               ,ISNULL(CONVERT(INT,(SELECT VALOR FROM LORDEVIO_CONFIG WHERE CHAVE = 'MANIFESTO_210220')),0) AS MANIFESTO_210220
                               ,ISNULL(CONVERT(INT,(SELECT VALOR FROM LORDEVIO_CONFIG WHERE CHAVE = 'MANIFESTO_210240')),0) AS MANIFESTO_210240
                               ,ISNULL(CONVERT(INT,(SELECT VALOR FROM LORDEVIO_CONFIG WHERE CHAVE = 'FLAG_ERP')),0) AS FLAG_ERP
                               ,ISNULL(CONVERT(INT,(SELECT VALOR FROM LORDEVIO_CONFIG WHERE CHAVE = 'DESABILITA_EVENTOS_CTE')),0) AS DESABILITA_EVENTOS_CTE
                               ,ISNULL(CONVERT(INT,(SELECT VALOR FROM LORDEVIO_CONFIG WHERE CHAVE = 'DESABILITA_TRIBUTO_NFE')),0) AS DESABILITA_TRIBUTO_NFE
                               ,ISNULL(CONVERT(VARCHAR(200),(SELECT VALOR FROM LORDEVIO_CONFIG WHERE CHAVE = 'MANIFESTO_STATUS_MOVIMENTO')),0) AS MANIFESTO_STATUS_MOVIMENTO
                               ,ISNULL(CONVERT(INT,(SELECT VALOR FROM LORDEVIO_CONFIG WHERE CHAVE = 'DESABILITA_NFCE')),0) AS DESABILITA_NFCE 
                               ,ISNULL(CONVERT(INT,(SELECT VALOR FROM LORDEVIO_CONFIG WHERE CHAVE = 'DESABILITA_BOLETOS')),0) AS DESABILITA_BOLETOS 
                               ,ISNULL(CONVERT(VARCHAR,(SELECT VALOR FROM LORDEVIO_CONFIG WHERE CHAVE = 'ATUALIZACAO_INDICE')),'01/01/1900') AS ATUALIZACAO_INDICE 
                               ,ISNULL(CONVERT(INT,(SELECT VALOR FROM LORDEVIO_CONFIG WHERE CHAVE = 'DESABILITA_UTILITIES')),0) AS DESABILITA_UTILITIES
                               ,ISNULL(CONVERT(INT,(SELECT VALOR FROM LORDEVIO_CONFIG WHERE CHAVE = 'DESABILITA_EVENTOS_NFSE')),0) AS DESABILITA_EVENTOS_NFSE


                               

";

            using SqlConnection myConnection = new SqlConnection(constring);
            myConnection.Open();

            using SqlCommand myCommand = new SqlCommand(strSQL, myConnection);
            using SqlDataReader myReader = myCommand.ExecuteReader();

            // The return value is not checked because the query above always yields exactly one
            // row.
            myReader.Read();

            // Reads are by position: adding or reordering a column in strSQL means shifting every
            // ordinal from that column onward.
            String AMBIENTE = myReader.GetString(0);
            int MANIFESTO_CONEXAONFE = myReader.GetInt32(1);
            int RESETNFE = myReader.GetInt32(2);
            int RESETNFSE = myReader.GetInt32(3);
            int RESETCTE = myReader.GetInt32(4);
            int RESETALL = myReader.GetInt32(5);

            int CADFOR_AUTO = myReader.GetInt32(6);

            int DESABILITA_NFE = myReader.GetInt32(7);
            int DESABILITA_NFSE = myReader.GetInt32(8);
            int DESABILITA_CTE = myReader.GetInt32(9);
            int DESABILITA_EVENTOS = myReader.GetInt32(10);

            int DESABILITA_TNFEENTRADA = myReader.GetInt32(11);
            int DESABILITA_STATUS = myReader.GetInt32(12);
            int ITEM_NFE = myReader.GetInt32(13);

            int RESETTNFE = myReader.GetInt32(14);

            int DESABILITA_API = myReader.GetInt32(15);
            int DESABILITA_ATUREG = myReader.GetInt32(16);
            int RESETAPI = myReader.GetInt32(17);
            int ATUSTATS = myReader.GetInt32(18);
            int ATUIDX = myReader.GetInt32(19);
            int CICLOS = myReader.GetInt32(20);
            int MANIFESTO = myReader.GetInt32(21);
            int EXPURGO_DIAS = myReader.GetInt32(22);
            int ATUALIZA_STATUS_PORTAL = myReader.GetInt32(23);
            int TPNF_ENTRADA = myReader.GetInt32(24);
            int ATUALIZA_MD = myReader.GetInt32(25);
            // LIMITEITENS is kept as the raw string from config and passed unchanged to both
            // Desmembra_Item calls.
            string LIMITEITENS = myReader.GetString(26);

            int MANIFESTO_210220 = myReader.GetInt32(27);
            int MANIFESTO_210240 = myReader.GetInt32(28);

            int FLAG_ERP = myReader.GetInt32(29);
            int DESABILITA_EVENTOS_CTE = myReader.GetInt32(30);

            int DESABILITA_TRIBUTO_NFE = myReader.GetInt32(31);
            string MANIFESTO_STATUS_MOVIMENTO = myReader.GetString(32);
            int DESABILITA_NFCE = myReader.GetInt32(33);
            int DESABILITA_BOLETOS = myReader.GetInt32(34);
            // ATUALIZACAO_INDICE stays as text and is parsed only in the ATUSTATS == 2 case.
            string ATUALIZACAO_INDICE = myReader.GetString(35);
            int DESABILITA_UTILITIES = myReader.GetInt32(36);
            int DESABILITA_EVENTOS_NFSE = myReader.GetInt32(37);


            // Each reset flag acts only on the exact value 1; any other number leaves that reset
            // off.
            if (RESETNFE == 1) { Atualiza_Reg.ResetNFE(constring); }
            if (RESETNFSE == 1) { Atualiza_Reg.ResetNFSe(constring); }
            if (RESETCTE == 1) { Atualiza_Reg.ResetCTe(constring); }


            if (RESETTNFE == 1) { Atualiza_Reg.ResetTNFEENTRADA(constring); }
            if (RESETAPI == 1) { Atualiza_Reg.ResetAPI(constring); }

            // RESETALL calls the NFe, NFSe and CTe resets again even if their own flags already
            // ran them. It adds ResetEventos and ResetXML, which no single flag triggers, and it
            // does not include ResetAPI.
            if (RESETALL == 1)
            {
                Atualiza_Reg.ResetNFE(constring);
                Atualiza_Reg.ResetNFSe(constring);
                Atualiza_Reg.ResetCTe(constring);
                Atualiza_Reg.ResetEventos(constring);
                Atualiza_Reg.ResetXML(constring);
                Atualiza_Reg.ResetTNFEENTRADA(constring);
            }

            // ATUSTATS 1 runs Atualiza_Stats and Atualiza_Idx on every pass. A value of 2 runs
            // only Atualiza_Idx, and only when ATUALIZACAO_INDICE is more than seven days old. Any
            // other value runs neither.
            if (ATUSTATS == 1)
            {
                Atualiza_Reg.Atualiza_Stats(constring);
                Atualiza_Reg.Atualiza_Idx(constring);
            }
            if (ATUSTATS == 2)
            {
                // ParseExact requires exactly dd/MM/yyyy. The default 01/01/1900 parses to a date
                // far more than seven days old, so a missing key triggers Atualiza_Idx. A value in
                // any other layout throws FormatException out of Importa_Docs.
                DateTime dataConvertida = DateTime.ParseExact(ATUALIZACAO_INDICE, "dd/MM/yyyy", CultureInfo.InvariantCulture);
                TimeSpan diferenca = DateTime.Now - dataConvertida;
                if (diferenca.TotalDays > 7.0)
                {
                    Atualiza_Reg.Atualiza_Idx(constring);
                }
            }
            // AMBIENTE was upper-cased in SQL, so the stored value matches in any letter case. A
            // value outside the listed names skips both branches but still reaches the common
            // steps below.
            if (AMBIENTE == "CONEXAONFE")
            {
                if (DESABILITA_API == 0)
                {
                    // In this branch CICLOS is multiplied by five: the default of 1 runs
                    // Integra.integra five times, a setting of 3 runs it fifteen times, and zero
                    // or a negative value runs it not at all.
                    CICLOS *= 5;
                    for (int ciclo = 0; ciclo < CICLOS; ciclo++)
                    {
                        Integra.integra(constring);
                    }
                }

                // Importa_LORDEVIO_NFe_Entrada runs after the base NFe import and only when
                // TPNF_ENTRADA is 1, so DESABILITA_NFE switches it off as well.
                if (DESABILITA_NFE == 0)
                {
                    API_CONEXAO_NFE_SQLSERVER.Importa_LORDEVIO_NFe(constring);
                    if (TPNF_ENTRADA == 1)
                    {
                        API_CONEXAO_NFE_SQLSERVER.Importa_LORDEVIO_NFe_Entrada(constring);
                    }
                }
                if (DESABILITA_CTE == 0)
                {
                    API_CONEXAO_CTE_SQLSERVER.Importa_LordeVio_CTe(constring);
                }

                if (DESABILITA_NFSE == 0)
                {
                    API_CONEXAO_NFSE_SQLSERVER.Importa_LordeVio_NFSe(constring);
                }

                // In this branch one flag gates all three event imports, including the NFSe and
                // CTe ones that have separate flags in the other branch.
                if (DESABILITA_EVENTOS == 0)
                {
                    API_CONEXAO_EVENTOS_SQLSERVER.Importa_LordeVio_Eventos(constring);
                    API_CONEXAO_EVENTOS_SQLSERVER.Importa_LordeVio_Eventos_Cancel_NFSe(constring);
                    API_CONEXAO_EVENTOS_SQLSERVER.Importa_Evento_Cte(constring);
                }

                // The TNFEENTRADA inserts follow every import in this branch and end with
                // Atualiza_Gautoinc. Here NFSe runs before CTe; the other branch runs them in the
                // opposite order.
                if (DESABILITA_TNFEENTRADA == 0)
                {
                    Insere_TNFEENTRADA.Insere_TNFEENTRADA_NFE(constring);
                    Insere_TNFEENTRADA.Insere_TNFEENTRADA_NFSE(constring);
                    Insere_TNFEENTRADA.Insere_TNFEENTRADA_CTE(constring);
                    Atualiza_Reg.Atualiza_Gautoinc(constring);
                }

                if (DESABILITA_ATUREG == 0)
                {
                    Atualiza_Reg.Atualiza_Registros(constring);
                }

                if (DESABILITA_STATUS == 0)
                {
                    AtualizaStatus_ConexaoNFe.atualiza_lordevio_api(constring);
                    AtualizaStatus_ConexaoNFe.atualizastatus_conexaonfe(constring);
                    AtualizaStatus_ConexaoNFe.atualizastatus_conexaonfse(constring);
                }
                // This branch checks MANIFESTO_CONEXAONFE, not the MANIFESTO key that the other
                // branch uses.
                if (MANIFESTO_CONEXAONFE == 1)
                {
                    AtualizaStatus_ConexaoNFe.manifesto(constring);
                }
            }
            else if (AMBIENTE == "ARQUIVEI" || AMBIENTE == "QIVE" || AMBIENTE == "DEV")
            {
                // Here CICLOS is used as stored, and DESABILITA_API is tested inside the loop, so
                // with the API disabled the loop still iterates without calling anything. Each
                // cycle makes the enabled download calls in the same order.
                for (int ciclo = 0; ciclo < CICLOS; ciclo++)
                {
                    if (DESABILITA_API == 0)
                    {
                        if (DESABILITA_NFE == 0) { API_ARQUIVEI_BAIXAXML.Baixa_NFe_Arquivei_API(constring); }
                        if (DESABILITA_CTE == 0) { API_ARQUIVEI_BAIXAXML.Baixa_CTe_Arquivei_API(constring); }
                        if (DESABILITA_NFSE == 0) { API_ARQUIVEI_BAIXAXML.Baixa_NFSe_Arquivei_API(constring); }
                        if (DESABILITA_EVENTOS == 0) { API_ARQUIVEI_BAIXAXML.Baixa_Eventos_NFe_Arquivei_API(constring); }
                        if (DESABILITA_EVENTOS_CTE == 0) { API_ARQUIVEI_BAIXAXML.Baixa_Eventos_CTe_Arquivei_API(constring); }
                        if (DESABILITA_EVENTOS_NFSE == 0) { API_ARQUIVEI_BAIXAXML.Baixa_Eventos_NFSe_Arquivei_API(constring); }
                        if (DESABILITA_NFCE == 0) { API_ARQUIVEI_BAIXAXML.Baixa_NFCe_Arquivei_API(constring); }
                    }
                }
                // The import phase runs once, after all cycles. The entrada and tributo follow-ups
                // depend on TPNF_ENTRADA and DESABILITA_TRIBUTO_NFE, and DESABILITA_NFE skips all
                // three calls.
                if (DESABILITA_NFE == 0)
                {
                    API_ARQUIVEI_NFE_SQLSERVER.Importa_LordeVio_NFe(constring);
                    if (TPNF_ENTRADA == 1)
                    {
                        API_ARQUIVEI_NFE_SQLSERVER.Importa_LordeVio_NFe_Entrada(constring);
                    }
                    if (DESABILITA_TRIBUTO_NFE == 0)
                    {
                        API_ARQUIVEI_NFE_SQLSERVER.Importa_LORDEVIO_TRIBUTO_NFE(constring);
                    }
                }

                // These two calls depend only on DESABILITA_UTILITIES, not on DESABILITA_API.
                if (DESABILITA_UTILITIES == 0)
                {
                    API_ARQUIVEI_BAIXAXML.Baixa_Utilities_API(constring);
                    API_QIVE_UTILITIES.Importa_LORDEVIO_Utilities(constring);
                }

                // DESABILITA_NFCE gates both this import and the NFCe call inside the cycle loop.
                if (DESABILITA_NFCE == 0)
                {
                    API_ARQUIVEI_NFE_SQLSERVER.Importa_LordeVio_NFCe(constring);
                }

                if (DESABILITA_CTE == 0)
                {
                    API_ARQUIVEI_CTE_SQLSERVER.Importa_LordeVio_CTe(constring);
                }

                if (DESABILITA_NFSE == 0)
                {
                    API_ARQUIVEI_NFSE_SQLSERVER.Importa_LordeVio_NFse(constring);
                }

                if (DESABILITA_EVENTOS == 0)
                {
                    API_ARQUIVEI_EVENTOS_SQLSERVER.Importa_LordeVio_Eventos(constring);
                }
                if (DESABILITA_EVENTOS_NFSE == 0)
                {
                    API_ARQUIVEI_EVENTOS_SQLSERVER.Importa_LordeVio_Eventos_NFSe(constring);
                }
                if (DESABILITA_EVENTOS_CTE == 0)
                {
                    API_ARQUIVEI_EVENTOS_SQLSERVER.Importa_LordeVio_Eventos_CTe(constring);
                }

                if (DESABILITA_TNFEENTRADA == 0)
                {
                    Insere_TNFEENTRADA.Insere_TNFEENTRADA_NFE(constring);
                    Insere_TNFEENTRADA.Insere_TNFEENTRADA_CTE(constring);
                    Insere_TNFEENTRADA.Insere_TNFEENTRADA_NFSE(constring);
                    Atualiza_Reg.Atualiza_Gautoinc(constring);
                }

                if (DESABILITA_ATUREG == 0)
                {
                    Atualiza_Reg.Atualiza_Registros(constring);
                }

                if (DESABILITA_STATUS == 0)
                {
                    API_ARQUIVEI_BAIXAXML.atualiza_lordevio_api(constring);
                }
                // ATUALIZA_STATUS_PORTAL and FLAG_ERP are tested independently, so either group,
                // both or neither may run.
                if (ATUALIZA_STATUS_PORTAL == 1)
                {
                    API_ARQUIVEI_BAIXAXML.flagerp_nfe(constring);
                    API_ARQUIVEI_BAIXAXML.flagerp_nfse(constring);
                    API_ARQUIVEI_BAIXAXML.flagerp_cte(constring);
                }

                if (FLAG_ERP == 1)
                {
                    API_ARQUIVEI_BAIXAXML.atualiza_lordevio_api_tnfeentrada(constring);
                    API_ARQUIVEI_BAIXAXML.flagerp_nfe_tnfeentrada(constring);
                    API_ARQUIVEI_BAIXAXML.flagerp_nfse_tnfeentrada(constring);
                    API_ARQUIVEI_BAIXAXML.flagerp_cte_tnfeentrada(constring);
                }

                // MANIFESTO selects one of two routines, 1 or 2, and any other value runs neither.
                // The 210220 and 210240 flags add their calls independently, so up to three
                // manifest calls can run in one pass.
                if (MANIFESTO == 1)
                {
                    API_ARQUIVEI_BAIXAXML.manifesto_arquivei_nfe(constring);
                }
                else if (MANIFESTO == 2)
                {
                    API_ARQUIVEI_BAIXAXML.manifesto_arquivei_nfe2(constring);
                }
                if (MANIFESTO_210220 == 1)
                {
                    API_ARQUIVEI_BAIXAXML.manifesto_arquivei_nfe_210220(constring);
                }
                if (MANIFESTO_210240 == 1)
                {
                    API_ARQUIVEI_BAIXAXML.manifesto_arquivei_nfe_210240(constring);
                }
            }


            // The steps from here on run for every AMBIENTE value, including one that matched
            // neither branch.
            if (CADFOR_AUTO == 1)
            {
                Importa_CADFOR.Cadfor_NFe(constring);
                Importa_CADFOR.Cadfor_NFSe(constring);
                Importa_CADFOR.Cadfor_CTe(constring);
                Importa_CADFOR.FCFO_NFSe(constring);
                Importa_CADFOR.FCFO_NFe(constring);
                Importa_CADFOR.FCFO_CTe(constring);
                Importa_CADFOR.FCFO_CTe_Remet(constring);
            }

            // Both item routines receive the same LIMITEITENS string, which is '1000' when the key
            // is absent.
            if (ITEM_NFE == 1)
            {
                Desmembra_Item.Importa_Item(constring, LIMITEITENS);
                Desmembra_Item.Importa_Item_NFCe(constring, LIMITEITENS);
            }

            // Any positive EXPURGO_DIAS enables ExpXML, but the number itself is not passed to it;
            // zero or a negative value skips the call.
            if (EXPURGO_DIAS > 0)
            {
                Atualiza_Reg.ExpXML(constring);
            }
            // The MD update is the last step of the pass, after the item and expurge steps.
            if (ATUALIZA_MD == 1)
            {
                Atualiza_Reg.Atualiza_MD(constring);
            }
        }

        //Bollets

        public static void Baixa_Boleto_NFe(string constring)
        {
            // Importa_Docs never calls this method or the two below, so no config flag controls
            // them and the caller decides when they run.
            API_ARQUIVEI_BAIXAXML.Boleto_NFe(constring);
        }

        public static void Baixa_Boleto_NFSe(string constring)
        {
            API_ARQUIVEI_BAIXAXML.Boleto_NFSe(constring);
        }

        public static void Baixa_Utilities(string constring)
        {
            // Makes the same two calls, in the same order, as the DESABILITA_UTILITIES step in
            // Importa_Docs, without checking any flag.
            API_ARQUIVEI_BAIXAXML.Baixa_Utilities_API(constring);
            API_QIVE_UTILITIES.Importa_LORDEVIO_Utilities(constring);
        }
    }
}
