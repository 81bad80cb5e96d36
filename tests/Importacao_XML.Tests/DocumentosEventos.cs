namespace Importacao_XML.Tests
{
    // Eventos mínimos, no formato que a Qive entrega, com os campos que os importadores de eventos leem.
    public static class DocumentosEventos
    {
        // Chave de acesso de 44 dígitos com o CNPJ do emitente, o modelo (55 NF-e, 57 CT-e) e o número.
        public static string Chave(string cnpj, int numero, string modelo = "55") => $"352503{cnpj}{modelo}001{numero:000000000}1{numero:00000000}1";

        // procEventoNFe; no cancelamento (110111) o detEvento leva o protocolo da NF-e.
        public static string EventoNFe(string chave, string tpEvento, string descEvento, string nProt,
                                       string dhEvento = "2025-03-12T10:00:00-03:00") => $@"<?xml version=""1.0"" encoding=""UTF-8""?>
<procEventoNFe xmlns=""http://www.portalfiscal.inf.br/nfe"" versao=""1.00""><evento versao=""1.00""><infEvento Id=""ID{tpEvento}{chave}01"">
<cOrgao>35</cOrgao><tpAmb>1</tpAmb><CNPJ>{chave.Substring(6, 14)}</CNPJ><chNFe>{chave}</chNFe><dhEvento>{dhEvento}</dhEvento><tpEvento>{tpEvento}</tpEvento><nSeqEvento>1</nSeqEvento><verEvento>1.00</verEvento>
<detEvento versao=""1.00""><descEvento>{descEvento}</descEvento></detEvento></infEvento></evento>
<retEvento versao=""1.00""><infEvento><tpAmb>1</tpAmb><cStat>135</cStat><xMotivo>Evento registrado e vinculado a NF-e</xMotivo><chNFe>{chave}</chNFe><tpEvento>{tpEvento}</tpEvento>
<xEvento>{descEvento}</xEvento><nSeqEvento>1</nSeqEvento><CNPJDest>22222222000122</CNPJDest><dhRegEvento>{dhEvento}</dhRegEvento><nProt>{nProt}</nProt></infEvento></retEvento></procEventoNFe>";

        // procEventoCTe: os mesmos campos, no namespace do CT-e.
        public static string EventoCTe(string chave, string tpEvento, string descEvento, string nProt,
                                       string dhEvento = "2025-03-12T10:00:00-03:00") => $@"<?xml version=""1.0"" encoding=""UTF-8""?>
<procEventoCTe xmlns=""http://www.portalfiscal.inf.br/cte"" versao=""4.00""><eventoCTe versao=""4.00""><infEvento Id=""ID{tpEvento}{chave}01"">
<cOrgao>35</cOrgao><tpAmb>1</tpAmb><CNPJ>{chave.Substring(6, 14)}</CNPJ><chCTe>{chave}</chCTe><dhEvento>{dhEvento}</dhEvento><tpEvento>{tpEvento}</tpEvento><nSeqEvento>1</nSeqEvento>
<detEvento versaoEvento=""4.00""><evCancCTe><descEvento>{descEvento}</descEvento><nProt>2{chave.Substring(25, 9)}</nProt><xJust>Erro de digitacao</xJust></evCancCTe></detEvento></infEvento></eventoCTe>
<retEventoCTe versao=""4.00""><infEvento><tpAmb>1</tpAmb><cStat>135</cStat><xMotivo>Evento registrado e vinculado a CT-e</xMotivo><chCTe>{chave}</chCTe><tpEvento>{tpEvento}</tpEvento>
<xEvento>{descEvento}</xEvento><nSeqEvento>1</nSeqEvento><dhRegEvento>{dhEvento}</dhRegEvento><nProt>{nProt}</nProt></infEvento></retEventoCTe></procEventoCTe>";

        // Evento da NFS-e Nacional (raiz evento), como em events-nfse.
        public static string EventoNFSe(string chave, string xDesc, string dhEvento = "2025-03-12T10:00:00-03:00") => $@"<?xml version=""1.0"" encoding=""UTF-8""?>
<evento xmlns=""http://www.sped.fazenda.gov.br/nfse"" versao=""1.00""><infEvento Id=""EVT{chave}101101001""><nSeqEvento>1</nSeqEvento>
<pedRegEvento versao=""1.00""><infPedReg Id=""PRE{chave}101101""><tpAmb>1</tpAmb><dhEvento>{dhEvento}</dhEvento><chNFSe>{chave}</chNFSe><nPedRegEvento>1</nPedRegEvento>
<e101101><xDesc>{xDesc}</xDesc><cMotivo>1</cMotivo><xMotivo>Erro na emissao</xMotivo></e101101></infPedReg></pedRegEvento></infEvento></evento>";
    }
}
