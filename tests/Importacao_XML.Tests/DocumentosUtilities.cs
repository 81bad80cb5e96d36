/*
 * Adds builders on top of Documentos: an NF-e whose single item carries extra item fields, and
 * JSON items of the utilities API for electricity, telecom, generic and latam documents, all built
 * by string interpolation. The builders that name a taker or destination all use Filial.
 */
namespace Importacao_XML.Tests
{
    // Builders além de Documentos.cs: NF-e com o item completo (campos obrigatórios do leiaute lidos por Desmembra_Item)
    // e itens da API de utilities (/v1/utilities), como descritos em api_arquivei_baixaxml.md §7.4.
    public static class DocumentosUtilities
    {
        /// <summary>
        /// Branch CNPJ used as the NF-e destination in NFeComItem and as the electricity and
        /// telecom taker. ItensNFeTests also uses it as the destination of its plain NF-e.
        /// </summary>
        public const string Filial = "22222222000122";

        /// <summary>
        /// Inserts the extra fields right after the item's vProd, the only place
        /// "&lt;/vProd&gt;&lt;/prod&gt;" occurs in Documentos.NFe; the totals vProd is followed by
        /// vFrete and is left alone. If the template stops matching, Replace changes nothing and
        /// the item lacks these fields.
        /// </summary>
        public static string NFeComItem(string chave, string numero, string cnpjEmitente, string total) =>
            Documentos.NFe(chave, numero, cnpjEmitente, Filial, total).Replace("</vProd></prod>",
                $"</vProd><cEAN>SEM GTIN</cEAN><cEANTrib>SEM GTIN</cEANTrib><uTrib>UN</uTrib><qTrib>2.0000</qTrib><vUnTrib>{total}</vUnTrib><indTot>1</indTot></prod>");

        /// <summary>
        /// Each itens entry becomes an item with that description and amount 1.5, and no entries
        /// give "items": []. total is written unquoted as a JSON number, and no value is escaped,
        /// so arguments must not contain quotes.
        /// </summary>
        public static string Energia(string id, string chave, string total, params string[] itens) =>
            $@"{{""id"": ""{id}"", ""document_type"": ""electricity"", ""electricity"": {{""access_key"": ""{chave}"", ""consumer_unit"": ""UC{id}"",
                ""total_amount"": {total}, ""due_date"": ""2025-02-10"", ""emission_date"": ""2025-01-20"", ""currency"": ""BRL"",
                ""emitter"": {{""tax_id"": ""88888888000188"", ""name"": ""ENERGIA""}}, ""taker"": {{""tax_id"": ""{Filial}"", ""name"": ""FILIAL""}},
                ""taxes"": {{""icms"": {{""base"": {total}, ""tax_rate"": 18.0, ""amount"": 1.0}}}}, ""boleto"": {{""digitable_line"": ""L{id}""}}, ""nf_number"": ""{id}"",
                ""items"": [{string.Join(",", itens.Select(i => $@"{{""description"": ""{i}"", ""amount"": 1.5}}"))}]}}}}";

        public static string Telecom(string id, string chave, string total) =>
            $@"{{""id"": ""{id}"", ""document_type"": ""telecom"", ""telecom"": {{""access_key"": ""{chave}"", ""total_amount"": {total}, ""currency"": ""BRL"",
                ""due_date"": ""2025-02-11"", ""emission_date"": ""2025-01-21"", ""nf_number"": ""{id}"", ""serie"": ""A"",
                ""taker"": {{""tax_id"": ""{Filial}"", ""name"": ""FILIAL""}}, ""emitter"": {{""tax_id"": ""99999999000199"", ""name"": ""TELE""}},
                ""additional_information"": ""INFO"", ""boleto"": {{""digitable_line"": ""L{id}""}}, ""taxes"": {{""icms"": {{""base"": 0, ""tax_rate"": 0, ""amount"": 0}}}},
                ""items"": [{{""description"": ""PLANO"", ""amount"": 1}}]}}}}";

        public static string Generico(string id, string total) =>
            $@"{{""id"": ""{id}"", ""document_type"": ""generic"", ""generic"": {{""parsed_document"": {{""sub_type"": ""agua"", ""emission_date"": ""2025-01-22"", ""document_id"": ""D{id}"", ""total_amount"": {total}}}}}}}";

        public static string Latam(string id, string total) =>
            $@"{{""id"": ""{id}"", ""document_type"": ""latam"", ""latam"": {{""parsed_document"": {{""country"": ""CL"", ""total"": {total}, ""emission_date"": ""2025-01-23"", ""status"": ""ok""}}}}}}";
    }
}
