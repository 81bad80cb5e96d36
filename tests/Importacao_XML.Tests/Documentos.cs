/*
 * Builds complete, fixed XML documents as strings for the import tests: an authorized NF-e
 * (nfeProc), a CT-e (cteProc) and an NFS-e (CompNfse). Only the key, number, CNPJs, value and
 * emission date are interpolated, and every other field is constant. Tests store the returned text
 * as LORDEVIO_XML rows or serve it as a file, then assert on the values they passed in. The CT-e
 * puts valor in both vTPrest and vRec and uses "2" plus the number as its protocol. The NFS-e
 * takes no access key and derives its Id, CodigoVerificacao (CV plus number) and RPS number (7
 * plus number) from numero.
 */
namespace Importacao_XML.Tests
{
    // Documentos fiscais mínimos, feitos para os testes, com os campos que os importadores leem.
    public static class Documentos
    {
        /// <summary>
        /// The same total string fills vUnCom, the item vProd, vBC, the totals vProd and vNF, while
        /// qCom stays 2.0000 and vICMS stays 1.00. So NFe(..., "10.00") gives a tribute row with
        /// vNF 10.00 and vICMS 1.00, which is what ImportaNFeEntradaTests expects. The Id is "NFe"
        /// plus chave and the protocol is "1" plus numero. Passing dhEmi "" writes an empty dhEmi
        /// element, which tests use to force an import error. The item holds only these fields, and
        /// DocumentosUtilities.NFeComItem adds the rest by text replacement, so the
        /// "&lt;/vProd&gt;&lt;/prod&gt;" sequence must stay exactly as written.
        /// </summary>
        public static string NFe(string chave, string numero, string cnpjEmitente, string cnpjDestinatario, string total,
                                 string tpNF = "1", string dhEmi = "2025-03-10T10:00:00-03:00") => $@"<?xml version=""1.0"" encoding=""UTF-8""?>
<nfeProc xmlns=""http://www.portalfiscal.inf.br/nfe"" versao=""4.00""><NFe><infNFe Id=""NFe{chave}"" versao=""4.00"">
<ide><natOp>VENDA</natOp><serie>1</serie><nNF>{numero}</nNF><dhEmi>{dhEmi}</dhEmi><tpNF>{tpNF}</tpNF></ide>
<emit><CNPJ>{cnpjEmitente}</CNPJ><xNome>EMITENTE {cnpjEmitente}</xNome><IE>111</IE></emit>
<dest><CNPJ>{cnpjDestinatario}</CNPJ><xNome>DESTINATARIO {cnpjDestinatario}</xNome><enderDest><UF>SP</UF></enderDest><IE>222</IE></dest>
<det nItem=""1""><prod><cProd>P1</cProd><xProd>PRODUTO 1</xProd><NCM>12345678</NCM><CFOP>5102</CFOP><uCom>UN</uCom><qCom>2.0000</qCom><vUnCom>{total}</vUnCom><vProd>{total}</vProd></prod>
<imposto><ICMS><ICMS00><orig>0</orig><CST>00</CST><vBC>{total}</vBC><pICMS>18.00</pICMS><vICMS>1.00</vICMS></ICMS00></ICMS></imposto></det>
<total><ICMSTot><vICMS>1.00</vICMS><vProd>{total}</vProd><vFrete>0.00</vFrete><vDesc>0.00</vDesc><vII>0.00</vII><vIPI>0.00</vIPI><vPIS>0.00</vPIS><vCOFINS>0.00</vCOFINS><vOutro>0.00</vOutro><vNF>{total}</vNF><vTotTrib>0.00</vTotTrib></ICMSTot></total>
</infNFe></NFe><protNFe versao=""4.00""><infProt><chNFe>{chave}</chNFe><nProt>1{numero}</nProt></infProt></protNFe></nfeProc>";

        // CT-e (cteProc); o tomador é o destinatário (toma3 = 3).
        public static string CTe(string chave, string numero, string cnpjTransportadora, string cnpjTomador, string valor,
                                 string dhEmi = "2025-03-10T10:00:00-03:00") => $@"<?xml version=""1.0"" encoding=""UTF-8""?>
<cteProc xmlns=""http://www.portalfiscal.inf.br/cte"" versao=""4.00""><CTe><infCte Id=""CTe{chave}"" versao=""4.00"">
<ide><CFOP>5353</CFOP><natOp>PRESTACAO DE SERVICO</natOp><mod>57</mod><serie>1</serie><nCT>{numero}</nCT><dhEmi>{dhEmi}</dhEmi><tpAmb>1</tpAmb>
<xMunEnv>SAO PAULO</xMunEnv><UFEnv>SP</UFEnv><xMunIni>SAO PAULO</xMunIni><UFIni>SP</UFIni><xMunFim>CAMPINAS</xMunFim><UFFim>SP</UFFim><toma3><toma>3</toma></toma3></ide>
<compl><xObs>OBS</xObs></compl><emit><CNPJ>{cnpjTransportadora}</CNPJ><xNome>TRANSPORTADORA {cnpjTransportadora}</xNome></emit>
<rem><CNPJ>33333333000133</CNPJ><xNome>REMETENTE</xNome></rem><dest><CNPJ>{cnpjTomador}</CNPJ><xNome>TOMADOR {cnpjTomador}</xNome></dest>
<vPrest><vTPrest>{valor}</vTPrest><vRec>{valor}</vRec></vPrest><imp><vTotTrib>0.00</vTotTrib></imp>
<infCTeNorm><infCarga><vCarga>1000.00</vCarga><proPred>DIVERSOS</proPred><infQ><cUnid>01</cUnid><tpMed>PESO</tpMed><qCarga>10.0000</qCarga></infQ></infCarga></infCTeNorm>
</infCte></CTe><protCTe versao=""4.00""><infProt><chCTe>{chave}</chCTe><nProt>2{numero}</nProt></infProt></protCTe></cteProc>";

        // NFS-e como a Qive entrega: CompNfse no namespace ABRASF.
        public static string NFSe(string numero, string cnpjPrestador, string cnpjTomador, string valor,
                                  string dataEmissao = "2025-03-10T14:22:05") => $@"<?xml version=""1.0"" encoding=""UTF-8""?>
<CompNfse xmlns=""http://www.abrasf.org.br/nfse.xsd""><Nfse versao=""2.02""><InfNfse Id=""nfse_{numero}"">
<Numero>{numero}</Numero><CodigoVerificacao>CV{numero}</CodigoVerificacao><DataEmissao>{dataEmissao}</DataEmissao>
<ValoresNfse><BaseCalculo>{valor}</BaseCalculo><Aliquota>2.00</Aliquota><ValorIss>0.00</ValorIss><ValorLiquidoNfse>{valor}</ValorLiquidoNfse></ValoresNfse>
<PrestadorServico><IdentificacaoPrestador><CpfCnpj><Cnpj>{cnpjPrestador}</Cnpj></CpfCnpj><InscricaoMunicipal>998877</InscricaoMunicipal></IdentificacaoPrestador>
<RazaoSocial>PRESTADOR {cnpjPrestador}</RazaoSocial><Endereco><Endereco>RUA A</Endereco><Numero>100</Numero><Bairro>CENTRO</Bairro><CodigoMunicipio>4106902</CodigoMunicipio><Uf>PR</Uf><Cep>80000000</Cep></Endereco></PrestadorServico>
<OrgaoGerador><CodigoMunicipio>4106902</CodigoMunicipio><Uf>PR</Uf></OrgaoGerador>
<DeclaracaoPrestacaoServico><InfDeclaracaoPrestacaoServico><Rps><IdentificacaoRps><Numero>7{numero}</Numero><Serie>A1</Serie><Tipo>1</Tipo></IdentificacaoRps><DataEmissao>2025-03-10</DataEmissao><Status>1</Status></Rps>
<Competencia>2025-03-01</Competencia><Servico><Valores><ValorServicos>{valor}</ValorServicos><ValorDeducoes>0.00</ValorDeducoes><ValorPis>0.00</ValorPis><ValorCofins>0.00</ValorCofins><ValorInss>0.00</ValorInss><ValorIr>0.00</ValorIr><ValorCsll>0.00</ValorCsll><OutrasRetencoes>0.00</OutrasRetencoes><ValorIss>0.00</ValorIss><Aliquota>2.00</Aliquota><DescontoIncondicionado>0.00</DescontoIncondicionado><DescontoCondicionado>0.00</DescontoCondicionado></Valores>
<IssRetido>2</IssRetido><ItemListaServico>17.01</ItemListaServico><CodigoCnae>6204000</CodigoCnae><Discriminacao>CONSULTORIA</Discriminacao><CodigoMunicipio>4106902</CodigoMunicipio><ExigibilidadeISS>1</ExigibilidadeISS></Servico>
<Prestador><CpfCnpj><Cnpj>{cnpjPrestador}</Cnpj></CpfCnpj></Prestador>
<Tomador><IdentificacaoTomador><CpfCnpj><Cnpj>{cnpjTomador}</Cnpj></CpfCnpj></IdentificacaoTomador><RazaoSocial>TOMADOR {cnpjTomador}</RazaoSocial>
<Endereco><Endereco>AV B</Endereco><Numero>200</Numero><Bairro>BATEL</Bairro><CodigoMunicipio>4106902</CodigoMunicipio><Uf>PR</Uf><Cep>80420000</Cep></Endereco></Tomador>
</InfDeclaracaoPrestacaoServico></DeclaracaoPrestacaoServico></InfNfse></Nfse></CompNfse>";
    }
}
