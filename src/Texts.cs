/*
 * Holds the setup's Portuguese texts: a step caption picked from install progress, a licence date
 * reformatter and the fixed list of feature slides, whose colours are parsed once when the class
 * is initialized.
 */
using System.Drawing;

namespace BipFlowSetup
{
    internal sealed class Slide
    {
        public Color Color;
        public string Pain, Fix, Sub;
        public Slide(string color, string pain, string fix, string sub)
        {
            this.Color = Palette.Hex(color);
            Pain = pain; Fix = fix; Sub = sub;
        }
    }

    internal static class Texts
    {
        /// <summary>
        /// Thresholds are checked from highest to lowest and the first match wins; for example, pct
        /// 85 gives "Copiando a versão nova" for an update but "Criando os atalhos" for a fresh
        /// install.
        /// </summary>
        public static string Step(bool update, int pct)
        {
            if (update)
            {
                if (pct >= 95) return "Terminando";
                if (pct >= 86) return "Criando os atalhos";
                if (pct >= 12) return "Copiando a versão nova";
                return "Fechando a versão antiga";
            }
            if (pct >= 94) return "Terminando";
            if (pct >= 80) return "Criando os atalhos";
            if (pct >= 8) return "Copiando o programa";
            return "Preparando";
        }

        // yyyyMMdd da licença -> dd/MM/yyyy; null/vazio devolve null.
        public static string Date(string yyyymmdd)
        {
            // Only the length is checked, not the digits, so any 8-character string is rearranged
            // as characters 6–7, 4–5, then 0–3.
            if (string.IsNullOrEmpty(yyyymmdd) || yyyymmdd.Length != 8) return null;
            return yyyymmdd.Substring(6, 2) + "/" + yyyymmdd.Substring(4, 2) + "/" + yyyymmdd.Substring(0, 4);
        }

        /// <summary>
        /// The array order is the order the slides are listed in, and each entry runs Palette.Hex
        /// on its colour.
        /// </summary>
        public static readonly Slide[] Slides = new Slide[]
        {
            new Slide("#16a34a", "Fila no caixa?", "Bipou, somou, recebeu.", "Venda em segundos, pelo leitor e pelo teclado."),
            new Slide("#0badd1", "A internet caiu?", "O BipFlow nem percebe.", "Funciona 100% sem internet."),
            new Slide("#4f46e5", "O caixa não bate?", "Fechamento às cegas.", "A diferença aparece na hora, por forma de pagamento."),
            new Slide("#d97706", "Acabou e ninguém viu?", "Lista de Falta.", "Mostra o que zerou e monta a cotação para o WhatsApp."),
            new Slide("#0284c7", "O Pix caiu?", "QR com o valor certo.", "A venda só fecha quando você confirma."),
            new Slide("#db2777", "Cliente que não volta?", "Bônus para a próxima compra.", "Ele volta para usar."),
            new Slide("#475569", "Desconto à vontade no caixa?", "Modo Protegido.", "Desconto e cancelamento só com o PIN do gestor."),
        };
    }
}
