/*
 * Holds the constants that describe this build: its version, its release date as text and as a
 * number, a byte count, and the News items. Version is compared with the installed version in
 * Detection.Decide and written to decision.json. ReleaseDateNumber is the cutoff that
 * Decision.LicenseEnded uses for an expired license.
 */
using System;

namespace BipFlowSetup
{
    static class BuildInfo
    {
        /// <summary>
        /// Parsed by Versions.Compare. It must stay a dotted list of numbers for the comparisons to
        /// order correctly.
        /// </summary>
        public const string Version = "0.5.0";
        /// <summary>
        /// Must name the same day as ReleaseDateNumber.
        /// </summary>
        public const string ReleaseDate = "2026-12-09";
        /// <summary>
        /// The AAAAMMDD form makes plain integer comparison with licenca.ate follow calendar order.
        /// </summary>
        public const int ReleaseDateNumber = 20261209;
        public const long ExpectedInstallBytes = 395452814L;

        // Conteúdo da página de Novidades: título e descrição de cada item.
        public static readonly string[][] News =
        {
            new[] { "Aviso de atualização", "O gestor vê \"Nova atualização\" na barra azul, e o botão abre a página de downloads." },
            new[] { "Instalador novo", "Um arquivo só instala ou atualiza, mostra o andamento e mantém a licença e os dados da loja." },
            new[] { "Vender sem estoque", "A loja escolhe se o caixa vende o que passa do estoque: na loja, por grupo, por categoria ou no produto." },
            new[] { "Liberação do gestor", "Quando o estoque acaba, o caixa vende o que há e o gestor libera o resto com o PIN." },
            new[] { "Cor da margem", "Ao montar o preço: vermelho sem lucro, amarelo até 20%, azul a partir de 50%." },
            new[] { "Código de recuperação", "Vai pelo WhatsApp do computador ou fica guardado num arquivo, com o contato do suporte." },
            new[] { "Termos de Uso", "Aceitos no fim da Configuração Inicial, depois de rolar até o fim. Ficam em Configurações › Atualização, com PDF." },
            new[] { "Pedido de licença", "Na Configuração Inicial, o botão diz o passo: \"Solicitar licença\" e, depois do pedido, \"Inserir\"." },
            new[] { "Primeiros passos", "Na loja nova, boas-vindas e um painel com o que falta fazer; o PDV pede o primeiro produto." },
            new[] { "Rever os primeiros passos", "No menu da foto, o gestor vê de novo as boas-vindas e o painel, quando quiser." },
            new[] { "PLU em sequência", "Todo produto recebe o próximo PLU e ninguém o muda. A balança usa o número do BipFlow." },
            new[] { "Certificado de licença", "PDF da SynoZo com a licença e o código de recuperação, que dá para copiar. Também em Configurações." },
            new[] { "Perdi o código de recuperação", "Em \"Esqueci meu PIN\", a loja pede um código de resgate à SynoZo e cria um PIN novo." },
            new[] { "Novidades", "Esta página, com tudo o que cada versão trouxe." },
        };
    }
}
