// Bloco "meta" das respostas da API Qive (paginação); Root.meta o recebe e nada lê seus membros.
public class Meta
{
}
