/*
 * Builds the minimal fiscal XML texts that the Oracle tests serve through Ambiente.Serve: an NF-e
 * and a CT-e with their authorization protocol, an NFS-e in ABRASF CompNfse form, and an NF-e
 * cancellation event. Each builder is one interpolated verbatim string in which doubled quotes
 * produce the attribute quotes; only the parameters vary and every other field is fixed text. NF-e
 * and CT-e reuse the access key in the Id attribute and in chNFe or chCTe, and take the document
 * number from it. Tests later edit the text with string Replace, so they rely on fixed fragments
 * such as <vOutro>0.00</vOutro> and <toma3><toma>3</toma></toma3> appearing exactly once.
 */
namespace Importacao_XML.OracleTests
{
    // Documentos fiscais mínimos, feitos para os testes, com os campos que os importadores Oracle leem.
    public static class Documentos
    {
        /// <summary>
        /// nNF is the nine characters from index 25 of the key with leading zeros removed: for
        /// ImportaDocsTests.ChaveNFe the slice is 000000101, giving 101, and CTe does the same to
        /// get 201 for ChaveCTe. Substring throws if the key has fewer than 34 characters, and a
        /// slice of all zeros yields an empty nNF. total fills both vProd and vNF. The default
        /// dhEmi and tpNF are overridden only by the DATAINICIO and TPNF_ENTRADA tests.
        /// </summary>
        public static string NFe(string chave, string cnpjEmitente, string cnpjDestinatario, string total, string dhEmi = "2025-03-10T10:00:00-03:00", string tpNF = "1") => $@"<?xml version=""1.0"" encoding=""UTF-8""?>
<nfeProc xmlns=""http://www.portalfiscal.inf.br/nfe"" versao=""4.00""><NFe><infNFe Id=""NFe{chave}"" versao=""4.00"">
<ide><natOp>VENDA</natOp><serie>1</serie><nNF>{chave.Substring(25, 9).TrimStart('0')}</nNF><dhEmi>{dhEmi}</dhEmi><tpNF>{tpNF}</tpNF></ide>
<emit><CNPJ>{cnpjEmitente}</CNPJ><xNome>EMITENTE</xNome><IE>111</IE></emit>
<dest><CNPJ>{cnpjDestinatario}</CNPJ><xNome>DESTINATARIO</xNome><IE>222</IE></dest>
<total><ICMSTot><vICMS>1.00</vICMS><vProd>{total}</vProd><vFrete>0.00</vFrete><vDesc>0.00</vDesc><vII>0.00</vII><vIPI>0.00</vIPI><vPIS>0.00</vPIS><vCOFINS>0.00</vCOFINS><vOutro>0.00</vOutro><vNF>{total}</vNF><vTotTrib>0.00</vTotTrib></ICMSTot></total>
</infNFe></NFe><protNFe versao=""4.00""><infProt><chNFe>{chave}</chNFe><nProt>135250000000001</nProt></infProt></protNFe></nfeProc>";

        // CT-e (cteProc); o tomador é o destinatário (toma3 = 3).
        public static string CTe(string chave, string cnpjTransportadora, string cnpjTomador, string valor) => $@"<?xml version=""1.0"" encoding=""UTF-8""?>
<cteProc xmlns=""http://www.portalfiscal.inf.br/cte"" versao=""4.00""><CTe><infCte Id=""CTe{chave}"" versao=""4.00"">
<ide><CFOP>5353</CFOP><natOp>PRESTACAO DE SERVICO</natOp><mod>57</mod><serie>1</serie><nCT>{chave.Substring(25, 9).TrimStart('0')}</nCT><dhEmi>2025-03-10T10:00:00-03:00</dhEmi><tpAmb>1</tpAmb>
<xMunEnv>SAO PAULO</xMunEnv><UFEnv>SP</UFEnv><xMunIni>SAO PAULO</xMunIni><UFIni>SP</UFIni><xMunFim>CAMPINAS</xMunFim><UFFim>SP</UFFim><toma3><toma>3</toma></toma3></ide>
<emit><CNPJ>{cnpjTransportadora}</CNPJ><xNome>TRANSPORTADORA</xNome></emit>
<rem><CNPJ>33333333000133</CNPJ><xNome>REMETENTE</xNome></rem><dest><CNPJ>{cnpjTomador}</CNPJ><xNome>TOMADOR</xNome></dest>
<vPrest><vTPrest>{valor}</vTPrest><vRec>{valor}</vRec></vPrest>
<infCTeNorm><infCarga><vCarga>1000.00</vCarga><proPred>DIVERSOS</proPred><infQ><cUnid>01</cUnid><tpMed>PESO</tpMed><qCarga>10.0000</qCarga></infQ></infCarga></infCTeNorm>
</infCte></CTe><protCTe versao=""4.00""><infProt><chCTe>{chave}</chCTe><nProt>235250000000001</nProt></infProt></protCTe></cteProc>";

        // NFS-e como a Qive entrega: CompNfse no namespace ABRASF.
        public static string NFSe(string numero, string cnpjPrestador, string cnpjTomador, string valor, string pis = "0.00") => $@"<?xml version=""1.0"" encoding=""UTF-8""?>
<CompNfse xmlns=""http://www.abrasf.org.br/nfse.xsd""><Nfse versao=""2.02""><InfNfse Id=""nfse_{numero}"">
<Numero>{numero}</Numero><CodigoVerificacao>CV{numero}</CodigoVerificacao><DataEmissao>2025-03-10T14:22:05</DataEmissao>
<ValoresNfse><ValorIss>0.00</ValorIss><ValorLiquidoNfse>{valor}</ValorLiquidoNfse></ValoresNfse>
<PrestadorServico><IdentificacaoPrestador><CpfCnpj><Cnpj>{cnpjPrestador}</Cnpj></CpfCnpj><InscricaoMunicipal>998877</InscricaoMunicipal></IdentificacaoPrestador>
<RazaoSocial>PRESTADOR</RazaoSocial><Endereco><Endereco>RUA A</Endereco><Numero>100</Numero><Bairro>CENTRO</Bairro><CodigoMunicipio>4106902</CodigoMunicipio><Uf>PR</Uf><Cep>80000000</Cep></Endereco></PrestadorServico>
<OrgaoGerador><CodigoMunicipio>4106902</CodigoMunicipio><Uf>PR</Uf></OrgaoGerador>
<DeclaracaoPrestacaoServico><InfDeclaracaoPrestacaoServico><Rps><IdentificacaoRps><Numero>7{numero}</Numero><Serie>A1</Serie><Tipo>1</Tipo></IdentificacaoRps><Status>1</Status></Rps>
<Competencia>2025-03-01</Competencia><Servico><Valores><ValorServicos>{valor}</ValorServicos><ValorPis>{pis}</ValorPis><ValorCofins>0.00</ValorCofins><ValorInss>0.00</ValorInss><ValorIr>0.00</ValorIr><ValorCsll>0.00</ValorCsll><ValorIss>0.00</ValorIss><Aliquota>2.00</Aliquota></Valores>
<IssRetido>2</IssRetido><ItemListaServico>17.01</ItemListaServico><Discriminacao>CONSULTORIA</Discriminacao><CodigoMunicipio>4106902</CodigoMunicipio></Servico>
<Tomador><IdentificacaoTomador><CpfCnpj><Cnpj>{cnpjTomador}</Cnpj></CpfCnpj></IdentificacaoTomador><RazaoSocial>TOMADOR</RazaoSocial></Tomador>
</InfDeclaracaoPrestacaoServico></DeclaracaoPrestacaoServico></InfNfse></Nfse></CompNfse>";

        // Evento de NF-e (procEventoNFe) como a SEFAZ o devolve: cancelamento, 110111.
        public static string Cancelamento(string chave) => $@"<?xml version=""1.0"" encoding=""UTF-8""?>
<procEventoNFe xmlns=""http://www.portalfiscal.inf.br/nfe"" versao=""1.00""><evento versao=""1.00""><infEvento Id=""ID110111{chave}01"">
<chNFe>{chave}</chNFe><dhEvento>2025-03-11T09:00:00-03:00</dhEvento><tpEvento>110111</tpEvento><nSeqEvento>1</nSeqEvento>
<detEvento versao=""1.00""><descEvento>Cancelamento</descEvento><nProt>135250000000001</nProt><xJust>Nota emitida com erro</xJust></detEvento></infEvento></evento>
<retEvento versao=""1.00""><infEvento><cStat>135</cStat><xMotivo>Evento registrado e vinculado a NF-e</xMotivo><chNFe>{chave}</chNFe><tpEvento>110111</tpEvento>
<xEvento>Cancelamento registrado</xEvento><nSeqEvento>1</nSeqEvento><dhRegEvento>2025-03-11T09:00:05-03:00</dhRegEvento><nProt>135250000000099</nProt></infEvento></retEvento></procEventoNFe>";
    }
}
