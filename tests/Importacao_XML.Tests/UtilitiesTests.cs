/*
 * Runs ImportaDocs.Baixa_Utilities against JSON documents that Ambiente serves under "utilities",
 * built with the DocumentosUtilities helpers. The tests check three things: each account type
 * lands in its own tables, repeated calls import only documents not yet seen, and a failing
 * document is logged to LORDEVIO_LOG without duplicating accounts already saved.
 */
using static Importacao_XML.Tests.DocumentosUtilities;

namespace Importacao_XML.Tests
{
    public class UtilitiesTests
    {
        [Fact]
        public void Contas_baixadas_e_importadas_por_tipo()
        {
            using var amb = new Ambiente();
            // The two descriptions passed here should become two LORDEVIO_ELETRO_ITEM rows for
            // document 1001.
            amb.Serve("utilities", "1.json", Energia("1001", "EL1", "123.45", "CONSUMO", "TAXA"));
            amb.Serve("utilities", "2.json", Telecom("1002", "TE1", "99.90"));
            amb.Serve("utilities", "3.json", Generico("1003", "7.50"));
            amb.Serve("utilities", "4.json", Latam("1004", "8.25"));

            ImportaDocs.Baixa_Utilities(amb.ConnectionString);

            // Filial comes from DocumentosUtilities and is expected as CNPJ_TOMADOR on the energy
            // row.
            Assert.Equal(new object[] { "1001", "EL1", 123.45m, Filial }, amb.Linhas("SELECT ID_DOCUMENTO, CHAVEACESSO, TOTAL, CNPJ_TOMADOR FROM LORDEVIO_ELETRO").Single());
            Assert.Equal(new[] { "1001 CONSUMO", "1001 TAXA" }, amb.Linhas("SELECT ID_DOCUMENTO, DESCRICAO FROM LORDEVIO_ELETRO_ITEM ORDER BY DESCRICAO").Select(l => $"{l[0]} {l[1]}"));
            Assert.Equal(new object[] { "TE1", 99.90m }, amb.Linhas("SELECT CHAVEACESSO, VALOR FROM LORDEVIO_TELECOM").Single());
            // The single PLANO item with value 1 comes from the Telecom builder itself, not from
            // the 99.90 argument.
            Assert.Equal(new object[] { "PLANO", 1m }, amb.Linhas("SELECT DESCRICAO, VALOR FROM LORDEVIO_TELECOM_ITEM").Single());
            Assert.Equal(7.50m, amb.Valor("SELECT TOTAL FROM LORDEVIO_GENERIC"));
            Assert.Equal(8.25m, amb.Valor("SELECT TOTAL FROM LORDEVIO_LATAM"));
            // After a successful run, the utilities entry in LORDEVIO_XML is expected to have
            // STATUS 1.
            Assert.Equal(1, Convert.ToInt32(amb.Valor("SELECT STATUS FROM LORDEVIO_XML WHERE TIPO = 'utilities'")));
        }

        // A chamada seguinte só baixa o que veio depois da última página guardada.
        [Fact]
        public void Nova_chamada_traz_so_as_contas_novas()
        {
            using var amb = new Ambiente();
            amb.Serve("utilities", "1.json", Energia("1001", "EL1", "10.00", "CONSUMO"));
            ImportaDocs.Baixa_Utilities(amb.ConnectionString);
            amb.Serve("utilities", "2.json", Energia("1002", "EL2", "20.00", "CONSUMO"));

            ImportaDocs.Baixa_Utilities(amb.ConnectionString);
            // This third call has no new documents, so it must add no rows; the asserts expect
            // just one row each for EL1 and EL2.
            ImportaDocs.Baixa_Utilities(amb.ConnectionString);

            Assert.Equal(new[] { "EL1", "EL2" }, amb.Linhas("SELECT CHAVEACESSO FROM LORDEVIO_ELETRO ORDER BY CHAVEACESSO").Select(l => l[0]));
            Assert.Equal(2, amb.Linhas("SELECT ID FROM LORDEVIO_ELETRO_ITEM").Count);
        }

        // A conta de telecom com a base do ICMS vazia falha a importação: o erro vai para LORDEVIO_LOG e a conta de energia, já gravada, não se repete.
        [Fact]
        public void Erro_na_importacao_nao_duplica_contas()
        {
            using var amb = new Ambiente();
            amb.Serve("utilities", "1.json", Energia("1001", "EL1", "10.00", "CONSUMO"));
            // Swapping the numeric base 0 for an empty string is what makes this telecom document
            // fail to import.
            amb.Serve("utilities", "2.json", Telecom("1002", "TE1", "99.90").Replace(@"""base"": 0", @"""base"": """""));

            ImportaDocs.Baixa_Utilities(amb.ConnectionString);
            // Calling again after the failure must not insert EL1 or its item a second time.
            ImportaDocs.Baixa_Utilities(amb.ConnectionString);

            Assert.Equal("EL1", amb.Linhas("SELECT CHAVEACESSO FROM LORDEVIO_ELETRO").Single()[0]);
            Assert.Single(amb.Linhas("SELECT ID FROM LORDEVIO_ELETRO_ITEM"));
            // The check uses only the message prefix, so any error text may follow it.
            Assert.Contains(amb.Linhas("SELECT MENSAGEM FROM LORDEVIO_LOG"), l => l[0].ToString().StartsWith("Erro ao importar utilities de LORDEVIO_XML: "));
        }
    }
}
