/*
 * Runs the installer's screens and paints everything they show onto the window's Graphics. Each
 * frame the host calls Tick to advance hover fades, the progress bar and the slides, and to react
 * when the install job ends; then Render draws the background, title bar, header, the outgoing and
 * current screens and the news overlay. Render rebuilds the clickable areas and the Enter and
 * Escape actions on every pass, so mouse and key input acts on exactly what the last frame drew.
 * Every screen change goes through Show, which keeps the previous model for a cross-fade. Before
 * starting or retrying an install, Detection.Decide runs again so the action matches what is on
 * disk at that moment.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace BipFlowSetup
{
    // Todas as telas e tudo o que é pintado: tudo o que aparece é desenho sobre o Graphics da janela.
    internal sealed class View
    {
        // A área do conteúdo, na unidade do desenho (a janela tem 760 por 480).
        public const float W = 760f;
        public const float H = 480f;
        /// <summary>
        /// The stage spans x 36 to 724 and y 96 to 444; screens lay out their content inside it.
        /// </summary>
        const float StageX = 36f, StageR = W - StageX, StageTop = 96f, StageBottom = 444f;
        const float CenterX = W / 2f;
        /// <summary>
        /// 444 - 50.61 = 393.39, so every button is 50.61 tall and its bottom sits exactly on
        /// StageBottom.
        /// </summary>
        const float ButtonY = StageBottom - 50.61f;               // a linha dos botões

        /// <summary>
        /// Replaced whenever detection runs again; ShowBlocked and the open and install handlers
        /// read the installed version, folder and license from it.
        /// </summary>
        public Decision Dec;
        readonly Options opt;
        readonly IHost host;
        /// <summary>
        /// prev is read only during the 0.45 s cross-fade in Render; after that only cur matters.
        /// </summary>
        ScreenModel cur, prev;
        /// <summary>
        /// Starting far in the past means Tick sees no screen change in progress on the first
        /// frames.
        /// </summary>
        double transStart = -100;                 // início da troca de tela

        /// <summary>
        /// Non-null only while an install runs; Tick polls it and clears it through OnJobExit or
        /// OnJobDone.
        /// </summary>
        InstallJob job;
        /// <summary>
        /// The bar's fill fraction; DrawInstalling clamps it to 1 before drawing it or turning it
        /// into a percentage.
        /// </summary>
        double shown;             // o que a barra mostra
        double installStart;      // o brilho da barra e o pulso do slide contam a partir daqui
        /// <summary>
        /// finishFrom below zero means the closing run to 100% has not begun; fullAt stays -1 until
        /// the bar reaches full.
        /// </summary>
        double finishFrom = -1;   // de onde a barra acaba quando o instalador termina
        double finishStart, fullAt = -1;
        /// <summary>
        /// prevSlide -1 tells DrawInstalling there is no outgoing slide to fade out.
        /// </summary>
        int slide, prevSlide = -1;
        double slideAt = -100;    // início da troca de slide

        /// <summary>
        /// newsMax and the thumb geometry are written by DrawNews during painting, and the mouse
        /// handlers read them on the next input event.
        /// </summary>
        bool newsOpen; double newsAt = -100; float newsScroll, newsMax, newsThumbY, newsThumbH, newsTrackH;
        /// <summary>
        /// dragStartY is stored on every press, not only on thumb drags, because the track click
        /// reads it.
        /// </summary>
        bool draggingThumb; float dragStartY, dragStartScroll;
        /// <summary>
        /// A null chosenFolder means the default folder. launchFolder is set when the install
        /// succeeds. hoverId names the clickable hit under the mouse.
        /// </summary>
        string chosenFolder, launchFolder, hoverId;

        // o que as teclas e a roda andam no instante: a tela ou as novidades
        Action primary, escape;

        /// <summary>
        /// Filled during Render; later entries sit on top, since HitAt searches from the end.
        /// </summary>
        readonly List<Hit> hits = new List<Hit>();
        /// <summary>
        /// Fade level from 0 to 1 for each id the mouse has touched; entries stay and simply fade
        /// back to 0.
        /// </summary>
        readonly Dictionary<string, double> hover = new Dictionary<string, double>();

        public double Now;      // o relógio da janela
        /// <summary>
        /// Starts at 0, so the first Tick's elapsed time is capped at 0.1 s.
        /// </summary>
        double lastTick;        // o Now do quadro anterior

        public View(Options opt, IHost host, Decision dec)
        {
            // The first screen comes straight from the decision, and ShownAt 0 anchors its
            // entrance animations to time 0.
            this.opt = opt;
            this.host = host;
            Dec = dec;
            cur = ModelFor(dec);
            cur.ShownAt = 0;
        }

        public string WindowTitle
        {
            // Same always reads as install; a blocked screen reads as update when the decision
            // found an installation; any other screen follows its Update flag. For example, a
            // Caixa block over an installed copy gives "Atualizar o BipFlow".
            get { return (cur.Kind == ScreenKind.Same ? false : cur.Kind == ScreenKind.Blocked ? Dec != null && Dec.IsInstalled : cur.Update) ? "Atualizar o BipFlow" : "Instalar o BipFlow"; }
        }

        // Instalando não fecha.
        public bool CanClose { get { return cur.Kind != ScreenKind.Installing; } }

        // ---------------- telas

        ScreenModel ModelFor(Decision d)
        {
            // New and Update both open on the welcome screen, the latter flagged as an update;
            // Same has its own screen; every other case is treated as a block whose reason is
            // stored in Block.
            var m = new ScreenModel { Installed = d.InstalledVersion, LicenseUntil = d.Ini.LicenseUntil };
            switch (d.Case)
            {
                case Case.New: m.Kind = ScreenKind.Welcome; break;
                case Case.Update: m.Kind = ScreenKind.Welcome; m.Update = true; break;
                case Case.Same: m.Kind = ScreenKind.Same; break;
                default: m.Kind = ScreenKind.Blocked; m.Block = d.Case; m.Update = d.IsInstalled; break;
            }
            return m;
        }

        public void Show(ScreenModel m)
        {
            // The old model becomes prev and both timestamps reset, which starts the cross-fade in
            // Render and the entrance timing in Tick.
            prev = cur; cur = m; m.ShownAt = Now; transStart = Now;
            // Any open news panel and any hover are dropped, so the new screen starts without
            // stale highlight or overlay.
            newsOpen = false; hoverId = null;
            host.Changed();
        }

        /// <summary>
        /// Dec is set first because the blocked screen built by ModelFor, and later handlers, read
        /// it.
        /// </summary>
        void GoTo(Decision d) { Dec = d; Show(ModelFor(d)); }

        void ShowBlocked(Case kind)
        {
            // Built from Dec, so callers must refresh Dec before calling this.
            Show(new ScreenModel { Kind = ScreenKind.Blocked, Block = kind, Installed = Dec.InstalledVersion, LicenseUntil = Dec.Ini.LicenseUntil, Update = Dec.IsInstalled });
        }

        /// <summary>
        /// Both the title-bar button and Escape pass through here, so neither can close the window
        /// mid-install.
        /// </summary>
        void Close() { if (CanClose) host.CloseWindow(); }

        void OnInstall()
        {
            // Voltar ao computador pode ter trocado o que estava instalado.
            bool wasUpdate = cur.Update;
            // Detection runs again at the moment of the click.
            var d = Detection.Decide(opt);
            // The fresh result must still match what the welcome screen offered: an update screen
            // needs Update, an install screen needs New.
            bool consistent = wasUpdate ? d.Case == Case.Update : d.Case == Case.New;
            // Example: the welcome offered an update, but the copy was removed meanwhile and
            // detection now says New; the user gets the install welcome instead of an install
            // started blind.
            if (!consistent) { GoTo(d); return; }          // classificação surpresa pede a decisão de novo
            Dec = d; StartInstall(wasUpdate, false);
        }

        void OnReinstall()
        {
            // Reinstalling only proceeds while the same version is still installed; anything else
            // re-shows the screen for the new situation.
            var d = Detection.Decide(opt);
            if (d.Case != Case.Same) { GoTo(d); return; }
            Dec = d;
            // A reinstall can still be blocked; the block reason comes back as a nullable value.
            var block = d.Blocker();
            if (block != null) { ShowBlocked(block.Value); return; }
            StartInstall(false, true);
        }

        /// <summary>
        /// Whatever detection finds now decides the screen, which may be the same block again.
        /// </summary>
        void OnRetryBlocked() { GoTo(Detection.Decide(opt)); }

        void OnRetryError()
        {
            var d = Detection.Decide(opt);
            // After an error, New or Update restart the install directly without passing through
            // the welcome screen; any other result shows its own screen.
            if (d.Case == Case.New || d.Case == Case.Update) { Dec = d; StartInstall(d.Case == Case.Update, false); }
            else GoTo(d);
        }

        void OnPickFolder()
        {
            // The dialog opens on the current choice or the default; an empty or null result means
            // it was cancelled.
            var f = host.PickFolder(chosenFolder ?? Detection.DefaultFolder());
            if (string.IsNullOrEmpty(f)) return;
            // The trailing backslash is trimmed so GetFileName sees the last folder name. For
            // example, "D:\Lojas\" becomes "D:\Lojas" and then "D:\Lojas\BipFlow". A drive's root
            // keeps it, so "D:\" gives "D:\BipFlow" and not the drive-relative "D:BipFlow".
            if (!f.EndsWith(":\\")) f = f.TrimEnd('\\');
            // Se a pasta escolhida não se chama BipFlow, o instalador usa uma BipFlow dentro dela.
            if (!string.Equals(System.IO.Path.GetFileName(f), "BipFlow", StringComparison.OrdinalIgnoreCase))
                f = System.IO.Path.Combine(f, "BipFlow");
            // Choosing the default again stores null, so the link goes back to "Escolher a pasta"
            // and the job receives no folder.
            chosenFolder = string.Equals(f, Detection.DefaultFolder(), StringComparison.OrdinalIgnoreCase) ? null : f;
            host.Changed();
        }

        /// <summary>
        /// Passes null when the decision has no install record.
        /// </summary>
        void OnOpenInstalled() { host.Launch(Dec.Installed != null ? Dec.Installed.Folder : null); host.CloseWindow(); }
        /// <summary>
        /// launchFolder is the folder settled in OnJobDone.
        /// </summary>
        void OnOpenAfterInstall() { host.Launch(launchFolder); host.CloseWindow(); }

        /// <summary>
        /// Opening always returns to the top and stamps newsAt for the 0.2 s fade.
        /// </summary>
        void OpenNews() { newsOpen = true; newsAt = Now; newsScroll = 0; host.Changed(); }
        /// <summary>
        /// Also ends any thumb drag, so a release after closing does not keep scrolling.
        /// </summary>
        void CloseNews() { newsOpen = false; newsAt = Now; draggingThumb = false; host.Changed(); }

        void StartInstall(bool update, bool reinstall)
        {
            // Atualizar ou repor vai para a pasta onde o BipFlow já está.
            string folder = (update || reinstall) && Dec.Installed != null && !string.IsNullOrEmpty(Dec.Installed.Folder)
                ? Dec.Installed.Folder : (chosenFolder ?? Detection.DefaultFolder());

            // The chosen folder is forwarded only for a fresh install; updates and reinstalls pass
            // null and use the existing folder.
            job = new InstallJob(opt.Demo, opt.DemoExit, folder, update || reinstall ? null : chosenFolder);
            // Resets all progress and slide state from any earlier run, so a retry starts from 0%.
            shown = 0; finishFrom = -1; fullAt = -1; slide = 0; prevSlide = -1;
            slideAt = Now; installStart = Now;
            // Switching to the installing screen before starting matters because Tick only polls
            // the job while cur is Installing.
            Show(new ScreenModel { Kind = ScreenKind.Installing, Update = update || reinstall, Reinstall = reinstall });
            job.Start();
        }

        void OnJobExit(int code)
        {
            // Read before Show replaces cur, so the error screen keeps the update wording.
            bool wasUpdate = cur.Update;
            job = null;
            // Reads again what is installed, so a blocked screen shows the current version and
            // license date.
            Dec = Detection.Decide(opt);        // releitura da instalação depois do processo
            // Exit codes 3, 4 and 5 map to the license, downgrade and Caixa blocks; every other
            // non-zero code shows the error screen with its number.
            switch (code)
            {
                case 3: ShowBlocked(Case.License); break;
                case 4: ShowBlocked(Case.Downgrade); break;
                case 5: ShowBlocked(Case.Caixa); break;
                default: Show(new ScreenModel { Kind = ScreenKind.Error, Code = code, Update = wasUpdate }); break;
            }
        }

        void OnJobDone()
        {
            // Read before Show replaces cur with the done screen.
            bool wasUpdate = cur.Update, reinstall = cur.Reinstall;
            // A pasta escolhida; sem ela, a pasta onde o BipFlow já estava, ou a sugerida.
            launchFolder = chosenFolder ?? (Dec.Installed != null ? Dec.Installed.Folder : null) ?? Detection.DefaultFolder();
            job = null;
            // Fora do ensaio, vale a pasta onde o BipFlow ficou de fato no disco.
            // In demo or simulated runs nothing was really installed, so the computed folder
            // stands.
            if (!opt.Simulated && !opt.Demo)
            {
                // Outside demo and simulation, the installation found on disk overrides the
                // computed folder whenever it has a folder.
                var now = Detection.FindInstalled();
                if (now != null && !string.IsNullOrEmpty(now.Folder)) launchFolder = now.Folder;
            }
            Show(new ScreenModel { Kind = ScreenKind.Done, Update = wasUpdate, Reinstall = reinstall });
        }

        // Cada quadro anda o quanto passou desde o anterior, no máximo 0,1 s.
        public bool Tick(double now)
        {
            // Elapsed time is clamped to 0..0.1 s. Example: after a 2 s stall, now - lastTick = 2
            // gives dt 0.1; a clock that steps backwards gives 0.
            double dt = Math.Max(0, Math.Min(0.1, now - lastTick));
            lastTick = now; Now = now;
            bool animating = false;

            // o realce do que o mouse encosta: 0,15 s
            var keys = new List<string>(hover.Keys);
            // A newly hovered id enters at level 0 and fades up from there.
            if (hoverId != null && !hover.ContainsKey(hoverId)) { hover[hoverId] = 0; keys.Add(hoverId); }
            foreach (string key in keys)
            {
                double to = key == hoverId ? 1 : 0, level = hover[key];
                if (level != to)
                {
                    // With easing on, a full fade takes 0.15 s. Example: at dt 0.05 the step is
                    // 0.333, so 0 reaches 1 in three frames. With easing off the level jumps
                    // straight to its target.
                    double step = Ease.Enabled ? dt / 0.15 : 1;
                    level = to > level ? Math.Min(to, level + step) : Math.Max(to, level - step);
                    hover[key] = level;
                    animating = true;
                }
            }

            // Progress, completion and slides advance only while the installing screen is current
            // and a job exists.
            if (cur.Kind == ScreenKind.Installing && job != null)
            {
                animating = true;
                // A non-zero exit switches screens at once without finishing the bar.
                if (job.Finished && job.ExitCode != 0) { OnJobExit(job.ExitCode); return true; }
                if (job.Finished)
                {
                    // Quando o instalador termina a barra acaba de verdade, em 0,7 s, e só então segue.
                    if (finishFrom < 0) { finishFrom = shown; finishStart = now; }
                    // Example: if the bar showed 0.6 when the job ended, it eases from 0.6 to 1
                    // over 0.7 s.
                    shown = finishFrom + (1 - finishFrom) * Ease.Css(Ease.Progress(now, finishStart, 0.7));
                    // The 0.9999 tolerance lets the eased value count as full even if it never
                    // lands exactly on 1.
                    if (shown >= 0.9999 && fullAt < 0) fullAt = now;
                    // The bar rests at 100% for 0.45 s before the done screen appears.
                    if (fullAt >= 0 && now - fullAt > 0.45)
                    {
                        OnJobDone();
                        return true;
                    }
                }
                else
                {
                    // A barra nunca anda para trás.
                    double est = job.Estimate();
                    // Moves a share of 1 - e^(-3·dt) of the gap toward the estimate. Example: dt
                    // 0.1 gives about 0.26, so shown 0.2 with estimate 0.6 becomes about 0.304. A
                    // lower estimate changes nothing.
                    if (est > shown) shown += (est - shown) * (1 - Math.Exp(-dt * 3.0));
                }

                // troca de slide a cada 4,2 s
                if (now - slideAt >= 4.2)
                {
                    // The outgoing index is kept for the slide cross-fade and the shrinking dot.
                    prevSlide = slide;
                    // Wraps back to the first slide after the last.
                    slide = (slide + 1) % Texts.Slides.Length;
                    slideAt = now;
                }
            }

            // These windows run slightly past the 0.45 s and 0.2 s animations, so the frame that
            // reaches the end state is still requested.
            if (now - transStart < 0.5) animating = true;   // a troca de tela (0,45 s)
            if (now - newsAt < 0.25) animating = true;      // a abertura das novidades (0,20 s)

            // As figuras das mensagens finais entram um pouco depois da tela.
            if ((cur.Kind == ScreenKind.Done || cur.Kind == ScreenKind.Same || cur.Kind == ScreenKind.Blocked || cur.Kind == ScreenKind.Error)
                && now - cur.ShownAt < 1.0) animating = true;

            return animating;
        }

        // ---------------- entrada

        Hit HitAt(float x, float y)
        {
            // Searched from the end, so whatever was added last, and so drawn on top, wins.
            for (int i = hits.Count - 1; i >= 0; i--) if (hits[i].Rect.Contains(x, y)) return hits[i];
            return null;
        }

        public bool MouseDown(float x, float y)
        {
            var hit = HitAt(x, y);
            // The click fires later on MouseUp only if the release lands on a hit with this same
            // id.
            pressId = hit != null ? hit.Id : null;
            // The press's y also tells a click on the news track which way to page.
            dragStartY = y;
            // Pressing the thumb starts a drag from the current scroll position.
            if (hit != null && hit.Id == "news-thumb") { draggingThumb = true; dragStartScroll = newsScroll; }
            // True when the press landed on any hit area.
            return hit != null;
        }

        public bool MouseMove(float x, float y)
        {
            if (draggingThumb)
            {
                // The distance the thumb can travel; the drag maps that distance onto the whole
                // scroll range.
                float track = newsTrackH - newsThumbH;
                // Example: newsMax 300 and a travel of 200 means each unit dragged scrolls 1.5
                // units; the result is clamped to 0..newsMax.
                if (track > 0) newsScroll = Math.Max(0, Math.Min(newsMax, dragStartScroll + (y - dragStartY) * newsMax / track));
                host.Changed();
                return true;
            }
            var hit = HitAt(x, y);
            // Only hits with a click action count as hover, so the panel background never
            // highlights.
            string id = hit != null && hit.Click != null ? hit.Id : null;
            if (id != hoverId) { hoverId = id; host.Changed(); }
            // The return value tells the host whether to show the hand cursor; the scrim is
            // clickable but sets Hand to false.
            return hit != null && hit.Click != null && hit.Hand;
        }

        public void MouseLeave() { if (hoverId != null) { hoverId = null; host.Changed(); } }

        public void MouseUp(float x, float y)
        {
            // Ending a drag never counts as a click.
            if (draggingThumb) { draggingThumb = false; pressId = null; return; }
            var hit = HitAt(x, y);
            // Pressing one control and releasing over another does nothing.
            if (hit != null && hit.Id == pressId && hit.Click != null) hit.Click();
            pressId = null;
        }

        public void Wheel(int delta)
        {
            if (!newsOpen) return;
            // Each 120-unit wheel notch scrolls 60 units; a positive delta (wheel away from the
            // user) scrolls up.
            ScrollNews(-delta / 120f * 60f);
        }

        /// <summary>
        /// Clamped to 0..newsMax, the limit computed in the last DrawNews.
        /// </summary>
        void ScrollNews(float by) { newsScroll = Math.Max(0, Math.Min(newsMax, newsScroll + by)); host.Changed(); }

        /// <summary>
        /// Id of the hit under the last MouseDown; cleared on every MouseUp.
        /// </summary>
        string pressId;

        public void Key(Keys key)
        {
            // While news is open, navigation keys scroll it; any other key falls through to Enter
            // and Escape, which DrawNews set to close the panel.
            if (newsOpen)
            {
                switch (key)
                {
                    case Keys.Up: ScrollNews(-40); return;
                    case Keys.Down: ScrollNews(40); return;
                    case Keys.PageUp: ScrollNews(-260); return;
                    case Keys.PageDown: case Keys.Space: ScrollNews(260); return;
                    // The huge offsets are clamped by ScrollNews to the top or to newsMax.
                    case Keys.Home: ScrollNews(-100000); return;
                    case Keys.End: ScrollNews(100000); return;
                }
            }
            // primary and escape come from the last Render, so Enter always does what the visible
            // screen offers.
            if (key == Keys.Return) { if (primary != null) primary(); return; }
            if (key == Keys.Escape && escape != null) escape();
        }

        // ---------------- desenho

        public void Render(Graphics g, float scale, int devW, int devH)
        {
            // Painter applies the scale factor, the alpha and the vertical offset to everything
            // drawn through it.
            var p = new Painter(g, scale);
            // Everything that is clickable or reacts to keys is decided anew by this pass.
            hits.Clear();
            primary = null; escape = null;

            // O fundo: a arte no tamanho da janela; sem ela, a cor de fundo.
            var bg = Art.Scaled("background", devW, devH);
            // The background is scaled to device pixels and drawn without the drawing scale.
            if (bg != null) p.DrawBitmap(bg, new Rectangle(0, 0, devW, devH), 1f);
            else g.Clear(Color.FromArgb(12, 42, 79));

            DrawTitleBar(p);
            DrawHeader(p);

            // Troca de tela em 0,45 s: a anterior some descendo, a nova entra subindo.
            double st = Ease.Css(Ease.Progress(Now, transStart, 0.45));
            // The outgoing screen is drawn inactive, so it records no hits and no key actions.
            if (prev != null && st < 1)
            {
                p.Alpha = (float)(1 - st);
                p.Dy = (float)(18 * st);
                // Example at st 0.5: the old screen is drawn at half alpha, 9 units lower, and the
                // new one at half alpha, 9 units below its resting place.
                DrawScreen(p, prev, false);
            }
            p.Alpha = (float)st;
            p.Dy = (float)(18 * (1 - st));
            // The current screen is interactive only when the news panel is closed.
            DrawScreen(p, cur, !newsOpen);
            // Reset so the news panel is not affected by the screen's fade.
            p.Alpha = 1; p.Dy = 0;

            // Drawn last so it covers the screen and its hits take precedence.
            DrawNews(p);
        }

        void AddHit(string id, RectangleF r, Action click) { hits.Add(new Hit { Id = id, Rect = r, Click = click }); }

        /// <summary>
        /// Ids that were never hovered read as 0.
        /// </summary>
        double HoverOf(string id) { double v; return hover.TryGetValue(id, out v) ? v : 0; }

        // A altura de linha natural da fonte, na unidade do desenho.
        static float NormalLH(Painter p, Weight w, float size) { return Fonts.Cell(p.Font(w, size)) / p.S; }

        void DrawTitleBar(Painter p)
        {
            // Faded title at size 13, drawn in the 40-unit title band.
            p.Text(WindowTitle, Weight.Regular, 13, Palette.WithAlpha(Color.White, 0.75), 16, 0, 40);

            // O botão de fechar é um alvo de 34 por 28, com um x de 14 pixels.
            var r = new RectangleF(W - 42, 6, 34, 28);
            // During install the close button is dimmed and records no hit, so it cannot be
            // clicked.
            bool enabled = CanClose;
            if (enabled && hoverId == "close") p.FillRound(r, 6, Palette.WithAlpha(Color.White, 0.12));
            Color ink = Palette.WithAlpha(Color.White, enabled ? 0.75 : 0.28);
            // Centers a 14-unit icon box inside the 34 by 28 target.
            float iconX = r.X + (r.Width - 14) / 2f, iconY = r.Y + (r.Height - 14) / 2f;
            // 7/12 maps a 24-unit icon grid onto 14 units; the cross runs from 6 to 18 on that
            // grid.
            float k = 7f / 12f;
            p.Line(iconX + 6 * k, iconY + 6 * k, iconX + 18 * k, iconY + 18 * k, ink, 2 * k);
            p.Line(iconX + 18 * k, iconY + 6 * k, iconX + 6 * k, iconY + 18 * k, ink, 2 * k);
            // Close is registered only when enabled.
            if (enabled) AddHit("close", r, Close);
        }

        // A pastilha da versão cresce com o texto.
        void DrawHeader(Painter p)
        {
            // The logo is 42 tall and centered on y 67.
            p.Image("logo", StageX, 68 - 22, 168, 42);
            string txt = "Versão " + BuildInfo.Version;
            float w = p.Measure(txt, Weight.Semibold, 12);
            float lh = NormalLH(p, Weight.Semibold, 12);
            // The pill's height is the font's line height plus 5 above and 5 below.
            float h = 10 + lh;
            float chipW = w + 20;
            // Right-aligned to the stage edge and centered on y 67, so it grows leftward with
            // longer version text.
            var r = new RectangleF(W - StageX - chipW, 67 - h / 2, chipW, h);
            p.FillRound(r, h / 2, Palette.WithAlpha(Color.White, 0.12));
            p.Text(txt, Weight.Semibold, 12, Palette.WithAlpha(Color.White, 0.9), r.X + 10, r.Y + 5, lh);
        }

        void DrawScreen(Painter p, ScreenModel m, bool active)
        {
            // Screens that are fully faded out are skipped.
            if (p.Alpha <= 0.002f) return;
            switch (m.Kind)
            {
                case ScreenKind.Welcome: DrawWelcome(p, m, active); break;
                case ScreenKind.Installing: DrawInstalling(p, m); break;
                default: DrawMessage(p, m, active); break;
            }
        }

        // ---------------- botões e ligações

        float ButtonWidth(Painter p, string label, bool green)
        {
            // Label width plus 28 on each side; green buttons use bold, so they measure wider.
            // DrawMessage and Button both rely on this to agree on widths.
            return p.Measure(label, green ? Weight.Bold : Weight.Semibold, 17) + 28 * 2;
        }

        // y e a altura do botão são a mesma em toda tela, para o clique não pular.
        void Button(Painter p, string id, string label, bool green, float x, float y, Action click, bool active)
        {
            // Every button's bottom sits on the stage bottom at 444.
            float w = ButtonWidth(p, label, green), h = StageBottom - ButtonY;

            // Inactive buttons, such as those of the outgoing screen, show no hover.
            double hoverLevel = active ? HoverOf(id) : 0;
            // At full hover the button rises 2 units; the eased level makes the motion smooth.
            float lift = (float)(-2 * Ease.Css(hoverLevel));      // o realce empurra o botão 2 px para cima

            var rect = new RectangleF(x, y + lift, w, h);
            if (green)
            {
                // The green glow is drawn first so the button covers it.
                p.Shadow(rect, 12, 0, 10, 22, -10, Palette.GreenGlow);
                p.FillRoundV(rect, 12, Palette.GreenTop, Palette.GreenBottom);
            }
            else
            {
                // The plain button brightens from 0.10 to 0.15 white with hover.
                p.FillRound(rect, 12, Palette.WithAlpha(Color.White, 0.10 + 0.05 * hoverLevel));
            }
            Weight fw = green ? Weight.Bold : Weight.Semibold;
            float tw = p.Measure(label, fw, 17);
            // The label is centered horizontally, 14 units below the lifted top.
            p.Text(label, fw, 17, Color.White, x + (w - tw) / 2, rect.Y + 14, NormalLH(p, fw, 17));
            // The hit area stays at the unlifted position, stretched 2 units up, so the rising
            // button never slides out from under the cursor.
            if (active) AddHit(id, new RectangleF(x, y - 2, w, h + 2), click);
        }

        // Ligação sublinhada, clicável.
        void Link(Painter p, string id, string label, float x, float centerY, Action click, bool active)
        {
            float lh = NormalLH(p, Weight.Regular, 14);
            float top = centerY - lh / 2;
            double hoverLevel = active ? HoverOf(id) : 0;
            Color c = Palette.WithAlpha(Color.White, 0.7 + 0.25 * hoverLevel);
            float baseline = p.Text(label, Weight.Regular, 14, c, x, top, lh);
            float tw = p.Measure(label, Weight.Regular, 14);
            // One device pixel in drawing units, never less than one pixel. Example: at scale
            // 1.25, Round gives 1, so 0.8 units.
            float pw = Math.Max(1, (float)Math.Round(p.S)) / p.S;
            // The underline sits 3 units under the baseline that Text returns.
            p.FillRect(new RectangleF(x, baseline + 3 - pw / 2 + 0.5f / p.S, tw, pw), c);  // sublinhado de 1 pixel
            // Padded 4 units left and right and 6 above and below, so the thin text is easier to
            // click.
            if (active) AddHit(id, new RectangleF(x - 4, top - 6, tw + 8, lh + 12), click);
        }

        // ---------------- tela: boas-vindas

        void DrawWelcome(Painter p, ScreenModel m, bool active)
        {
            // An update names both versions when the installed one is known.
            string title = !m.Update ? "Vamos instalar o BipFlow"
                : !string.IsNullOrEmpty(m.Installed) ? "Atualizar da " + m.Installed + " para a " + BuildInfo.Version
                : "Atualizar para a versão " + BuildInfo.Version;
            string sub = m.Update ? "Seus produtos, vendas e caixas continuam aqui."
                : "Leva menos de um minuto. Depois é só criar a loja.";
            // Both chip sets have two entries, matching the two icons by index.
            string[] chips = m.Update ? new[] { "Cópia dos dados antes", "Leva menos de um minuto" }
                : new[] { "Funciona sem internet", "Pagamento único" };
            string[] chipImg = { "fact-shield", "fact-check" };

            float y = StageTop + 26;                                   // 122
            float titleLh = NormalLH(p, Weight.Black, 34);
            // Title wraps at the full stage width of 688 units.
            foreach (string l in p.Wrap(title, Weight.Black, 34, StageR - StageX))
            {
                p.Text(l, Weight.Black, 34, Color.White, StageX, y, titleLh);
                y += titleLh;
            }
            y += 10;
            foreach (string l in p.Wrap(sub, Weight.Regular, 17, 520))
            {
                p.Text(l, Weight.Regular, 17, Palette.WithAlpha(Color.White, 0.78), StageX, y, 24.65f);
                y += 24.65f;
            }
            y += 26;

            // Selos lado a lado, cada um da largura do seu texto.
            float chipX = StageX;
            float chipFont = 14f, chipIcon = 16f, chipGap = 8f, chipPadX = 13f;
            float chipLh = NormalLH(p, Weight.Regular, chipFont);
            // Chip height is the line height plus 9 above and 9 below.
            float chipH = 9 * 2 + chipLh;
            for (int i = 0; i < chips.Length; i++)
            {
                float tw = p.Measure(chips[i], Weight.Regular, chipFont);
                // Each chip's width is padding, icon, gap and its own text width.
                var r = new RectangleF(chipX, y, chipPadX * 2 + chipIcon + chipGap + tw, chipH);
                p.FillRound(r, 10, Palette.WithAlpha(Color.White, 0.08));
                p.StrokeRound(r, 10, Palette.WithAlpha(Color.White, 0.12), 1);
                p.Image(chipImg[i], chipX + chipPadX, y + (chipH - chipIcon) / 2, chipIcon, chipIcon);
                p.Text(chips[i], Weight.Regular, chipFont, Palette.WithAlpha(Color.White, 0.85), chipX + chipPadX + chipIcon + chipGap, y + 9, chipLh);
                // The next chip starts 10 units after this one.
                chipX += r.Width + 10;
            }

            // Botão à direita; à esquerda, na altura dele, a ligação das novidades ou da pasta.
            string primaryTxt = m.Update ? "Atualizar" : "Instalar";
            float pw = ButtonWidth(p, primaryTxt, true);
            // The button is right-aligned to the stage edge.
            Button(p, "go", primaryTxt, true, StageR - pw, ButtonY, OnInstall, active);
            if (m.Update)
            {
                // 444 - 25.31 is the vertical middle of the button row, so the link lines up with
                // the button.
                Link(p, "news", "Ver as novidades", StageX, StageBottom - 25.31f, OpenNews, active);
            }
            else
            {
                string label = chosenFolder == null
                             ? "Escolher a pasta"
                             : "Pasta: " + p.EllipsizeMiddle(chosenFolder, Weight.Regular, 14, 420);
                Link(p, "folder", label, StageX, StageBottom - 25.31f, OnPickFolder, active);
            }

            // Enter installs and Escape asks to close.
            if (active) { primary = OnInstall; escape = Close; }
        }

        // ---------------- tela: instalando

        void DrawInstalling(Painter p, ScreenModel m)
        {
            // The screen's own fade and offset are saved so the slide animation multiplies with
            // them instead of replacing them.
            float baseAlpha = p.Alpha, baseDy = p.Dy;
            double sst = Ease.Css(Ease.Progress(Now, slideAt, 0.55));   // 0,55 s
            // The outgoing slide rises 26 units and fades over 0.55 s.
            if (prevSlide >= 0 && sst < 1)                 // saída sobe 26 px
            {
                p.Alpha = baseAlpha * (float)(1 - sst);
                p.Dy = baseDy + (float)(-26 * sst);
                DrawSlide(p, prevSlide);
            }
            p.Alpha = baseAlpha * (float)sst;              // entrada sobe de 26 px abaixo
            p.Dy = baseDy + (float)(26 * (1 - sst));
            DrawSlide(p, slide);
            p.Alpha = baseAlpha; p.Dy = baseDy;

            // Os pontinhos acompanham o slide (0,30 s).
            double pt = Ease.Css(Ease.Progress(Now, slideAt, 0.3));
            float dx = StageX;
            for (int i = 0; i < Texts.Slides.Length; i++)
            {
                // The current dot grows from 7 to 22 units wide over 0.3 s while the previous one
                // shrinks back.
                double pop = i == slide ? pt : i == prevSlide ? 1 - pt : 0;
                float w = 7 + 15 * (float)pop;
                p.FillRound(new RectangleF(dx, 336, w, 7), 3.5f, Palette.WithAlpha(Color.White, 0.25 + 0.75 * pop));
                dx += w + 6;
            }

            // The small epsilon guards against floating error. Example: 0.29 × 100 is
            // 28.999999999999996, which floors to 28 alone but to 29 with the epsilon.
            int pct = (int)Math.Floor(Math.Min(1, shown) * 100 + 1e-6);
            float lhS = NormalLH(p, Weight.Regular, 14);
            // The 12-unit bar ends exactly on StageBottom.
            float barY = StageBottom - 12;                                     // a barra no 432
            float labelY = barY - 8 - lhS;                                     // o texto termina 8 acima dela
            // Step text uses the update wording only for real updates, not reinstalls.
            p.Text(Texts.Step(m.Update && !m.Reinstall, pct), Weight.Regular, 14, Palette.WithAlpha(Color.White, 0.80), StageX, labelY, lhS);
            string pctTxt = pct + "%";
            // The percentage is right-aligned to the stage edge.
            p.Text(pctTxt, Weight.Bold, 14, Color.White, StageR - p.Measure(pctTxt, Weight.Bold, 14), labelY, lhS);

            var bar = new RectangleF(StageX, barY, StageR - StageX, 12);
            p.FillRound(bar, 6, Palette.WithAlpha(Color.White, 0.12));
            float fillW = (float)(bar.Width * Math.Min(1, shown));
            // Fills under half a unit are not drawn.
            if (fillW > 0.5f)
            {
                var fill = new RectangleF(bar.X, bar.Y, fillW, bar.Height);
                // The path and brushes work in device pixels, converted from drawing units here.
                var dfill = p.Dev(fill);
                // The radius is capped at half the fill's width, so a very short fill stays a
                // valid rounded shape.
                using (var path = Painter.RoundRect(dfill, Math.Min(6f * p.S, dfill.Width / 2)))
                {
                    // The brush rectangle is widened by one pixel on each side, so the fill's edge
                    // pixels fall inside the gradient's span.
                    using (var b = new LinearGradientBrush(new RectangleF(dfill.X - 1, dfill.Y, dfill.Width + 2, dfill.Height), p.C(Palette.FillFrom), p.C(Palette.FillTo), LinearGradientMode.Horizontal))
                        p.G.FillPath(b, path);

                    // O brilho da barra passa a cada 1,6 s: varre de -w a +w (branco 0,55 no centro),
                    // recortado pela forma da barra.
                    if (Ease.Enabled)
                    {
                        // Phase in 0..1 of a 1.6 s cycle. Example: 2.0 s after start gives 0.4 /
                        // 1.6 = 0.25.
                        double period = 1.6, t = (Now - installStart) % period / period;
                        // The glow band moves from one fill width left of the fill to one width
                        // right of it.
                        float x = (float)(-1 + 2 * Ease.InOut(t)) * dfill.Width;
                        var glow = new RectangleF(dfill.X + x, dfill.Y, dfill.Width, dfill.Height);
                        // The graphics state is saved so the clip to the bar's shape is undone
                        // after the glow.
                        var state = p.G.Save();
                        p.G.SetClip(path, CombineMode.Intersect);
                        using (var b = new LinearGradientBrush(new RectangleF(glow.X - 1, glow.Y, glow.Width + 2, glow.Height), Color.Transparent, Color.Transparent, LinearGradientMode.Horizontal))
                        {
                            // The three-stop blend is transparent at both ends and 0.55 white in
                            // the middle.
                            var blend = new ColorBlend(3);
                            blend.Colors = new[] { p.C(Color.White, 0), p.C(Color.White, 0.55), p.C(Color.White, 0) };
                            blend.Positions = new[] { 0f, 0.5f, 1f };
                            b.InterpolationColors = blend;
                            p.G.FillRectangle(b, glow);
                        }
                        p.G.Restore(state);
                    }
                }
            }
        }

        void DrawSlide(Painter p, int index)
        {
            // Fully faded slides are skipped.
            if (p.Alpha <= 0.002f) return;
            Slide item = Texts.Slides[index];
            float top = 151f;
            // The 228-unit figure hangs slightly past the left edge of the stage.
            p.Image("slide-" + (index + 1), -12, top - 48, 228, 228);

            // o pulso em volta da figura, a cada 2,4 s
            if (Ease.Enabled)
            {
                // Phase of a 2.4 s cycle counted from installStart.
                double t = (Now - installStart) % 2.4 / 2.4;
                double e = Ease.Out(t);
                // The ring grows from 0.92 to 1.12 of its size while its alpha falls from 0.5 to
                // 0.
                float grow = (float)(0.92 + 0.2 * e);
                double ringAlpha = 0.5 * (1 - e);
                // The ring is centered on the figure at x 102.
                float cx = 102f, cy = top + 66, half = 76 * grow;
                p.StrokeRound(new RectangleF(cx - half, cy - half, half * 2, half * 2), 42 * grow, Palette.WithAlpha(item.Color, ringAlpha), 2 * grow);
            }

            float textX = 196f;
            float textW = StageR - textX;
            float painLh = NormalLH(p, Weight.Regular, 17);
            float fixLh = 35.65f, subLh = 23.2f;
            List<string> fixLines = p.Wrap(item.Fix, Weight.Black, 31, textW);
            List<string> subLines = p.Wrap(item.Sub, Weight.Regular, 16, 430);
            // Total text height: the struck-through line, 6 gap, the wrapped title lines, 8 gap,
            // the wrapped subtitle lines.
            float blockH = painLh + 6 + fixLines.Count * fixLh + 8 + subLines.Count * subLh;
            // Centers that block vertically in a 230-unit band starting at y 102.
            float y = 102 + (230 - blockH) / 2;

            // a dor vem riscada
            Color painInk = Palette.WithAlpha(Color.White, 0.7);
            float baseline = p.Text(item.Pain, Weight.Regular, 17, painInk, textX, y, painLh);
            float painW = p.Measure(item.Pain, Weight.Regular, 17);
            float pw = Math.Max(1, (float)Math.Round(p.S)) / p.S;
            // The strike line sits 4.59 units above the baseline and is one device pixel thick.
            p.FillRect(new RectangleF(textX, baseline - 4.59f - pw / 2, painW, pw), Palette.WithAlpha(Color.White, 0.45));
            y += painLh + 6;

            foreach (string l in fixLines)
            {
                p.Text(l, Weight.Black, 31, Color.White, textX, y, fixLh);
                y += fixLh;
            }
            y += 8;
            foreach (string l in subLines)
            {
                p.Text(l, Weight.Regular, 16, Palette.WithAlpha(Color.White, 0.8), textX, y, subLh);
                y += subLh;
            }
        }

        // ---------------- telas de mensagem: pronto, já instalado, erro e bloqueios

        void DrawMessage(Painter p, ScreenModel m, bool active)
        {
            // code stays null except on the error screen; icon stays null only on the done screen,
            // which draws the animated check instead.
            string circle, icon = null, title, sub = null, code = null;
            var buttons = new List<Btn>();
            // Enter closes unless a case below sets another action.
            Action enter = Close;

            switch (m.Kind)
            {
                case ScreenKind.Done:
                    circle = "green";
                    // The done screen says "Atualizado!" only for a real update; fresh installs
                    // and reinstalls both say "Tudo pronto!".
                    title = m.Update ? m.Reinstall ? "Tudo pronto!" : "Atualizado!" : "Tudo pronto!";
                    sub = m.Update ? "O BipFlow está na versão " + BuildInfo.Version + "." : "O BipFlow está no seu computador.";
                    buttons.Add(new Btn("close-btn", "Fechar", false, Close));
                    buttons.Add(new Btn("open", "Abrir o BipFlow", true, OnOpenAfterInstall));
                    enter = OnOpenAfterInstall;
                    break;
                case ScreenKind.Same:
                    circle = "blue";
                    icon = "icon-check";
                    title = "O BipFlow " + BuildInfo.Version + " já está instalado.";
                    buttons.Add(new Btn("reinstall", "Instalar de novo", false, OnReinstall));
                    buttons.Add(new Btn("open", "Abrir o BipFlow", true, OnOpenInstalled));
                    enter = OnOpenInstalled;
                    break;
                case ScreenKind.Error:
                    circle = "red";
                    icon = "icon-alert";
                    title = "Não deu para instalar.";
                    code = "Código " + m.Code;
                    buttons.Add(new Btn("close-btn", "Fechar", false, Close));
                    buttons.Add(new Btn("retry", "Tentar de novo", true, OnRetryError));
                    enter = OnRetryError;
                    break;
                default:
                    // The blocked screens branch on the reason stored in the model.
                    switch (m.Block)
                    {
                        case Case.License:
                            circle = "amber";
                            icon = "icon-calendarX";
                            // A null date from Texts.Date selects the wording without a date.
                            string until = Texts.Date(m.LicenseUntil);
                            title = until != null ? "As atualizações desta loja terminaram em " + until + "." : "As atualizações desta loja terminaram.";
                            sub = "Fale com a SynoZo para renovar.";
                            buttons.Add(new Btn("close-btn", "Fechar", false, Close));
                            break;
                        case Case.Downgrade:
                            circle = "blue";
                            icon = "icon-info";
                            title = !string.IsNullOrEmpty(m.Installed) ? "Este computador já tem a versão " + m.Installed + ", mais nova." : "Este computador já tem uma versão mais nova.";
                            buttons.Add(new Btn("close-btn", "Fechar", false, Close));
                            break;
                        case Case.Caixa:
                            circle = "amber";
                            icon = "icon-cash";
                            title = "Feche o caixa no BipFlow antes de atualizar.";
                            buttons.Add(new Btn("close-btn", "Fechar", false, Close));
                            buttons.Add(new Btn("retry", "Tentar de novo", true, OnRetryBlocked));
                            enter = OnRetryBlocked;
                            break;
                        default:
                            circle = "amber";
                            icon = "icon-window";
                            title = "Feche o BipFlow para continuar.";
                            buttons.Add(new Btn("close-btn", "Fechar", false, Close));
                            buttons.Add(new Btn("retry", "Tentar de novo", true, OnRetryBlocked));
                            enter = OnRetryBlocked;
                            break;
                    }
                    break;
            }

            // a figura entra com um pulo, 0,1 s depois da tela
            double pop = Ease.Pop(Ease.Progress(Now, m.ShownAt + 0.1, 0.5));
            // The figure scales from 0.6 to full size as pop goes from 0 to 1.
            float scale = (float)(0.6 + 0.4 * pop);
            float baseAlpha = p.Alpha;
            // The figure's alpha is clamped to 0..1 while its scale uses pop as it is.
            p.Alpha = baseAlpha * (float)Ease.Clamp01(pop);
            p.ImageScaled("circle-" + circle, CenterX, 166, 200, 200, scale);
            if (icon != null) p.ImageScaled(icon, CenterX, 166, 54, 54, scale);
            else DrawCheck(p, 166, scale, Ease.Css(Ease.Progress(Now, m.ShownAt + 0.45, 0.45)));
            p.Alpha = baseAlpha;

            // o título numa linha; se não couber, menor e em linhas equilibradas
            float size = 32;
            // First try: size 32 within 640 units.
            List<string> lines = p.Wrap(title, Weight.Black, size, 640);
            float lh = NormalLH(p, Weight.Black, size);
            // If the title does not fit on one line, it drops to size 28, is balanced within 620
            // units, and uses a line height of 1.2 times the size.
            if (lines.Count > 1)
            {
                size = 28;
                lines = Balanced(p, title, Weight.Black, size, 620);
                lh = size * 1.2f;
            }
            float y = 240;
            foreach (string l in lines)
            {
                p.Text(l, Weight.Black, size, Color.White, CenterX - p.Measure(l, Weight.Black, size) / 2, y, lh);
                y += lh;
            }
            if (sub != null)
            {
                y += 8;
                float subLh = NormalLH(p, Weight.Regular, 17);
                foreach (string l in p.Wrap(sub, Weight.Regular, 17, 600))
                {
                    p.Text(l, Weight.Regular, 17, Palette.WithAlpha(Color.White, 0.78), CenterX - p.Measure(l, Weight.Regular, 17) / 2, y, subLh);
                    y += subLh;
                }
            }
            if (code != null)
            {
                y += 8;
                p.Text(code, Weight.Regular, 12, Palette.WithAlpha(Color.White, 0.5), CenterX - p.Measure(code, Weight.Regular, 12) / 2, y, NormalLH(p, Weight.Regular, 12));
            }

            // os botões centralizados, 12 entre eles
            float total = 0;
            // Total row width is the sum of button widths plus 12 for each gap; two buttons of
            // widths a and b need a + b + 12.
            foreach (Btn b in buttons) total += ButtonWidth(p, b.Label, b.Green);
            total += 12 * (buttons.Count - 1);
            float x = CenterX - total / 2;
            foreach (Btn b in buttons)
            {
                // Every button uses ButtonY, the same row as on the welcome screen.
                Button(p, b.Id, b.Label, b.Green, x, ButtonY, b.Click, active);
                x += ButtonWidth(p, b.Label, b.Green) + 12;
            }

            // Enter runs the screen's main action and Escape closes.
            if (active) { primary = enter; escape = Close; }
        }

        // Estreita a largura enquanto o número de linhas não muda: as linhas ficam parecidas.
        static List<string> Balanced(Painter p, string text, Weight w, float size, float maxWidth)
        {
            // Starts from the widest wrap and remembers its line count.
            List<string> best = p.Wrap(text, w, size, maxWidth);
            // Narrows 8 units at a time, down to a third of the width, and keeps the narrowest
            // width that gives the same line count. Example: if 620 gives two lines and 540 gives
            // three, the result is the wrap at 548.
            for (float width = maxWidth - 8; width > maxWidth / 3; width -= 8)
            {
                List<string> next = p.Wrap(text, w, size, width);
                if (next.Count != best.Count) break;
                best = next;
            }
            return best;
        }

        // O visto, desenhado aos poucos conforme drawn vai de 0 a 1.
        static void DrawCheck(Painter p, float cy, float scale, double drawn)
        {
            // Nothing is drawn before the animation starts.
            if (drawn <= 0) return;
            // 2.25 maps the 24-unit icon grid onto 54 units, matching the other icons, and scales
            // with the pop.
            float k = 2.25f * scale;
            var pts = new[] { new PointF(20, 6), new PointF(9, 17), new PointF(4, 12) };
            // The two strokes measure about 15.56 and 7.07, about 22.6 in total, so with a budget
            // of 40 × drawn the check is complete once drawn is about 0.57.
            double left = 40 * drawn;
            var line = new List<PointF> { Map(p, pts[0], k, cy) };
            for (int i = 1; i < pts.Length && left > 0; i++)
            {
                double len = Math.Sqrt(Math.Pow(pts[i].X - pts[i - 1].X, 2) + Math.Pow(pts[i].Y - pts[i - 1].Y, 2));
                // The current stroke is cut partway when the remaining length runs out.
                double f = Math.Min(1, left / len);
                var pt = new PointF((float)(pts[i - 1].X + (pts[i].X - pts[i - 1].X) * f), (float)(pts[i - 1].Y + (pts[i].Y - pts[i - 1].Y) * f));
                line.Add(Map(p, pt, k, cy));
                left -= len;
            }
            // A single point cannot form a line.
            if (line.Count < 2) return;
            // The pen width is in device pixels: 3 grid units scaled by k and by the drawing
            // scale.
            using (var pen = new Pen(p.C(Color.White), 3 * k * p.S))
            {
                pen.StartCap = pen.EndCap = LineCap.Round;
                pen.LineJoin = LineJoin.Round;
                p.G.DrawLines(pen, line.ToArray());
            }
        }

        static PointF Map(Painter p, PointF pt, float k, float cy)
        {
            // Grid point 12,12 lands on the screen center at height cy.
            return new PointF(p.X(CenterX + (pt.X - 12) * k), p.Y(cy + (pt.Y - 12) * k));
        }

        // ---------------- painel das novidades

        void DrawNews(Painter p)
        {
            // Opening and closing both use the same 0.2 s timer.
            double t = Ease.Css(Ease.Progress(Now, newsAt, 0.2));
            // Visibility rises with t when opening and falls with t when closing.
            double vis = newsOpen ? t : 1 - t;
            if (vis <= 0.002) return;

            p.Alpha = (float)vis;
            // The dark scrim starts at y 40, below the title bar, which stays visible.
            p.FillRect(new RectangleF(0, 40, W, 440), Color.FromArgb(170, 4, 12, 26));
            var panel = new RectangleF(24, 46, 712, 418);
            // Only the opening slides the panel down 12 units into place; closing just fades.
            p.Dy = newsOpen ? (float)(12 * (1 - t)) : 0;
            p.Shadow(panel, 16, 0, 24, 48, -8, Color.FromArgb(150, 0, 0, 0));
            p.FillRound(panel, 16, Palette.Panel);
            p.StrokeRound(panel, 16, Palette.WithAlpha(Color.White, 0.1), 1);

            float titleLh = NormalLH(p, Weight.Black, 22);
            float titleY = panel.Y + 24;
            p.Text("Novidades da versão " + BuildInfo.Version, Weight.Black, 22, Color.White, panel.X + 28, titleY, titleLh);

            // The 34 by 32 close button is centered on the title's line.
            var closeR = new RectangleF(panel.Right - 16 - 34, titleY + (titleLh - 32) / 2, 34, 32);
            if (newsOpen && hoverId == "news-close") p.FillRound(closeR, 8, Palette.WithAlpha(Color.White, 0.12));
            // 2/3 maps the 24-unit icon grid onto a 16-unit icon.
            float k = 2f / 3f;
            float iconX = closeR.X + (closeR.Width - 16) / 2, iconY = closeR.Y + (closeR.Height - 16) / 2;
            Color ink = Palette.WithAlpha(Color.White, 0.8);
            p.Line(iconX + 6 * k, iconY + 6 * k, iconX + 18 * k, iconY + 18 * k, ink, 2 * k);
            p.Line(iconX + 18 * k, iconY + 6 * k, iconX + 6 * k, iconY + 18 * k, ink, 2 * k);

            float top = titleY + titleLh + 16;
            // The text area leaves 40 units on the right for the scroll bar.
            var area = new RectangleF(panel.X + 28, top, panel.Width - 28 - 40, panel.Bottom - 20 - top);
            float textW = area.Width - 20;
            float headLh = 21, lineLh = 20, gap = 14;
            var items = new List<KeyValuePair<string, List<string>>>();
            float contentH = 0;
            foreach (string[] n in BuildInfo.News)
            {
                List<string> lines = p.Wrap(n[1], Weight.Regular, 14, textW);
                items.Add(new KeyValuePair<string, List<string>>(n[0], lines));
                // Each entry's height is its heading, its wrapped lines and the gap after it.
                contentH += headLh + lines.Count * lineLh + gap;
            }
            // The last entry's trailing gap is removed; with no entries the height stays 0.
            contentH = Math.Max(0, contentH - gap);
            // Content that fits the area gives newsMax 0, meaning no scrolling and no scroll bar.
            newsMax = Math.Max(0, contentH - area.Height);
            // Keeps the scroll in range if the content got shorter.
            newsScroll = Math.Min(newsScroll, newsMax);

            var state = p.G.Save();
            // Clipped to the area so scrolled text does not spill out; the state is saved for the
            // restore below.
            p.G.SetClip(p.Dev(area), CombineMode.Intersect);
            float y = area.Y - newsScroll;
            foreach (var item in items)
            {
                p.Text(item.Key, Weight.Semibold, 15, Color.White, area.X, y, headLh);
                y += headLh;
                foreach (string l in item.Value)
                {
                    p.Text(l, Weight.Regular, 14, Palette.WithAlpha(Color.White, 0.75), area.X, y, lineLh);
                    y += lineLh;
                }
                y += gap;
            }
            // as bordas esmaecem onde ainda há texto para rolar
            if (newsScroll > 0.5f) FadeEdge(p, new RectangleF(area.X, area.Y, area.Width, 22), true);
            if (newsScroll < newsMax - 0.5f) FadeEdge(p, new RectangleF(area.X, area.Bottom - 26, area.Width, 26), false);
            p.G.Restore(state);

            if (newsMax > 0)
            {
                newsTrackH = area.Height;
                // The thumb is proportional to the visible share, at least 32. Example: area 300,
                // content 600 gives 150.
                newsThumbH = Math.Max(32, area.Height * area.Height / contentH);
                newsThumbY = area.Y + (area.Height - newsThumbH) * (newsMax > 0 ? newsScroll / newsMax : 0);
                var thumb = new RectangleF(area.Right + 10, newsThumbY, 5, newsThumbH);
                bool lit = newsOpen && (hoverId == "news-thumb" || draggingThumb);
                p.FillRound(thumb, 2.5f, Palette.WithAlpha(Color.White, lit ? 0.45 : 0.25));
                if (newsOpen)
                {
                    // A track click pages 260 units toward where the press landed, comparing the
                    // press y recorded in MouseDown with the thumb's top.
                    AddHit("news-track", new RectangleF(area.Right + 4, area.Y, 17, area.Height), () => ScrollNews(dragStartY > newsThumbY ? 260 : -260));
                    // The empty action makes the thumb count as clickable for hover and the hand
                    // cursor; the drag itself happens in MouseMove.
                    AddHit("news-thumb", new RectangleF(area.Right + 4, newsThumbY, 17, newsThumbH), () => { });
                }
            }

            if (newsOpen)
            {
                // Inserting at the start puts the scrim and the panel under every other hit; the
                // panel ends above the scrim, so clicks inside it hit the panel, which does
                // nothing, while clicks outside hit the scrim and close.
                hits.Insert(0, new Hit { Id = "news-panel", Rect = panel, Click = null });
                hits.Insert(0, new Hit { Id = "news-scrim", Rect = new RectangleF(0, 40, W, 440), Click = CloseNews, Hand = false });
                AddHit("news-close", closeR, CloseNews);
                // While open, both Enter and Escape close the panel.
                primary = CloseNews;
                escape = CloseNews;
            }
            p.Alpha = 1; p.Dy = 0;
        }

        static void FadeEdge(Painter p, RectangleF r, bool top)
        {
            // Fades from the panel's solid color to transparent, toward the inside of the area.
            var d = p.Dev(r);
            Color solid = p.C(Palette.Panel);
            Color clear = p.C(Palette.Panel, 0);
            // The brush rectangle is one pixel taller above and below, so the fill's edge pixels
            // fall inside the gradient's span.
            using (var b = new LinearGradientBrush(new RectangleF(d.X, d.Y - 1, d.Width, d.Height + 2), top ? solid : clear, top ? clear : solid, LinearGradientMode.Vertical))
                p.G.FillRectangle(b, d);
        }

        // ---------------- quadros parados, para as imagens de cada tela

        public void SnapshotScreen(ScreenModel m)
        {
            // Puts the view in a still state: with every timestamp far in the past, all time-based
            // animations are long past their start.
            prev = null;
            cur = m;
            m.ShownAt = -100;
            transStart = -100;
            newsOpen = false;
            newsAt = -100;
            job = null;
            Now = 0;
        }

        public void SnapshotInstalling(bool update, double progress, int slideIndex)
        {
            // Builds an installing frame at a given progress and slide with no job behind it.
            SnapshotScreen(new ScreenModel { Kind = ScreenKind.Installing, Update = update });
            shown = progress;
            slide = slideIndex;
            prevSlide = -1;
            slideAt = -100;
            // With Now at 0 this fixes the glow halfway through its 1.6 s cycle and the pulse a
            // third through its 2.4 s cycle.
            installStart = -0.8;
        }

        public void SnapshotNews()
        {
            newsOpen = true;
            // A far-past timestamp shows the panel fully open at the top.
            newsAt = -100;
            newsScroll = 0;
        }

        public void SnapshotFolder(string folder)
        {
            chosenFolder = folder;
        }

        /// <summary>
        /// One button on a message screen: its hit id, label, green style and click action.
        /// </summary>
        sealed class Btn
        {
            public string Id;
            public string Label;
            public bool Green;
            public Action Click;

            public Btn(string id, string label, bool green, Action click)
            {
                Id = id;
                Label = label;
                Green = green;
                Click = click;
            }
        }
    }
}
