/*
 * Checks NF-e import choices driven by configuration: TPNF_ENTRADA admits tpNF 0 notes, DATAINICIO
 * drops older ones, and the tribute and NFC-e switches fill their tables from the same XML. Rows
 * that fail or are filtered out stay at STATUS 0 in LORDEVIO_XML.
 */
namespace Importacao_XML.Tests
{
    public class ImportaNFeEntradaTests
    {
        const string Filial = "22222222000122", Fornecedor = "11111111000111";
        const string Chave0 = "35250311111111000111550010000001011000001011", Chave1 = "35250311111111000111550010000001021000001021";

        [Fact]
        public void Entradas_tributos_e_NFCe_importados()
        {
            using var amb = new Ambiente();
            amb.Config("DESABILITA_API", "1");
            amb.Config("TPNF_ENTRADA", "1");
            amb.Config("DESABILITA_TRIBUTO_NFE", "0");
            amb.Config("DESABILITA_NFCE", "0");
            // Leading byte-order mark: this row must still be parsed and imported.
            amb.InsereXml(1, "NFe", "\uFEFF" + Documentos.NFe(Chave0, "101", Fornecedor, Filial, "10.00", tpNF: "0"));
            amb.InsereXml(2, "NFe", Documentos.NFe(Chave1, "102", Fornecedor, Filial, "20.00"));
            amb.InsereXml(1, "NFCe", Documentos.NFe("35250311111111000111650010000002011000002011", "201", Fornecedor, Filial, "5.00"));

            // Sem MARS: cada leitura é fechada antes do UPDATE de STATUS na mesma conexão.
            ImportaDocs.Importa_Docs(amb.ConnectionString.Replace("MultipleActiveResultSets=True", "MultipleActiveResultSets=False"));

            // TIPONF follows tpNF: 101 was built with "0" and 102 with the default "1", and with
            // TPNF_ENTRADA 1 both are imported.
            Assert.Equal(new[] { "101 0", "102 1" }, amb.Linhas("SELECT NUMERONFE, TIPONF FROM LORDEVIO_NFE ORDER BY NUMERONFE").Select(l => $"{l[0]} {l[1]}"));
            var tributos = amb.Linhas("SELECT CHAVEACESSO, ICMSTot_vNF, ICMSTot_vICMS FROM LORDEVIO_TRIBUTO_NFE ORDER BY ICMSTot_vNF");
            // Both values come from the template: vNF is the total passed in, and vICMS is fixed
            // at 1.00.
            Assert.Equal(new object[] { Chave0, 10.00m, 1.00m }, tributos[0]);
            Assert.Equal(new object[] { Chave1, 20.00m, 1.00m }, tributos[1]);
            Assert.Equal(new object[] { 1L, "201", 5.00m }, amb.Linhas("SELECT ID, NUMERONFCE, VLNFTOTAL FROM LORDEVIO_NFCE").Single());
            Assert.All(amb.Linhas("SELECT STATUS FROM LORDEVIO_XML"), l => Assert.Equal(1, Convert.ToInt32(l[0])));
        }

        [Fact]
        public void TPNF_ENTRADA_e_DATAINICIO_escolhem_as_notas()
        {
            using var amb = new Ambiente();
            amb.Config("DESABILITA_API", "1");
            amb.Config("DATAINICIO", "01/01/2025");
            // XML truncado lido primeiro: fica com STATUS 0 e não impede as demais.
            amb.InsereXml(3, "NFe", Documentos.NFe("35250311111111000111550010000001031000001031", "103", Fornecedor, Filial, "30.00", tpNF: "0")[..300]);
            amb.InsereXml(1, "NFe", Documentos.NFe(Chave0, "101", Fornecedor, Filial, "10.00", tpNF: "0"));
            amb.InsereXml(2, "NFe", Documentos.NFe(Chave1, "102", Fornecedor, Filial, "20.00", tpNF: "0", dhEmi: "2024-12-31T10:00:00-03:00"));

            ImportaDocs.Importa_Docs(amb.ConnectionString);
            // TPNF_ENTRADA is unset and all three notes have tpNF 0, so the first run imports
            // nothing.
            Assert.Empty(amb.Linhas("SELECT ID FROM LORDEVIO_NFE"));

            amb.Config("TPNF_ENTRADA", "1");
            // Second run over the same rows, still at STATUS 0, after the configuration change.
            ImportaDocs.Importa_Docs(amb.ConnectionString);
            Assert.Equal("101", amb.Linhas("SELECT NUMERONFE FROM LORDEVIO_NFE").Single()[0].ToString());
            // ID 1 is imported. ID 2, dated 2024-12-31, is before DATAINICIO, and ID 3, cut to its
            // first 300 characters, cannot be parsed, so both stay 0.
            Assert.Equal(new[] { "1=1", "2=0", "3=0" }, amb.Linhas("SELECT ID, STATUS FROM LORDEVIO_XML ORDER BY ID").Select(l => l[0] + "=" + l[1]));
        }
    }
}
