/*
 * Checks that the view paints every screen in its place and answers input, drawing into 760 by 480
 * bitmaps and reading private fields by reflection. A title counts as painted when Lit finds a
 * near-white pixel in the expected rectangle, so no reference images are needed. Further tests
 * drive the news scrollbar, the folder link, wrapping and middle ellipsis, the program's snapshot
 * mode, and a real SetupForm shown without activation.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using BipFlowSetup;
using Xunit;
using View = BipFlowSetup.View;

public class ScreenTests
{
    static Decision Update()
    {
        // Installed 0.4.1 with an empty app-data folder, so no ini applies to the decision.
        return Detection.Decide(new Options { Simulated = true, InstalledVersion = "0.4.1", AppData = DetectionTests.TempDir(), RunningOverride = false });
    }

    // Algum pixel quase branco (o texto do título) na área dada.
    static bool Lit(Bitmap b, RectangleF r)
    {
        for (int y = (int)r.Top; y < (int)r.Bottom; y++)
            for (int x = (int)r.Left; x < (int)r.Right; x++)
            {
                Color c = b.GetPixel(x, y);
                // A sum above 600 needs an average over 200 per channel, for example 220 + 210 +
                // 200 = 630, so only near-white pixels count. Edges are cut to int, and right and
                // bottom are excluded.
                if (c.R + c.G + c.B > 600) return true;
            }
        return false;
    }

    static Bitmap Render(View v)
    {
        // Same size and scale 1 as the window's client area, so the fixed rectangles in the tests
        // line up with it.
        Bitmap b = new Bitmap(760, 480);
        using (Graphics g = Graphics.FromImage(b)) v.Render(g, 1f, 760, 480);
        return b;
    }

    [Fact]
    public void Every_screen_paints_its_title_where_the_view_lays_it_out()
    {
        Decision dec = Update();
        // A null host is enough here, because these screens are only painted and never clicked.
        View v = new View(new Options(), null, dec);
        // Welcome titles sit near the top left and message titles lower and indented, and every
        // blocked case shares the message rectangle.
        RectangleF welcome = new RectangleF(36, 122, 600, 40), message = new RectangleF(80, 240, 600, 40);
        var screens = new List<KeyValuePair<ScreenModel, RectangleF>>
        {
            new KeyValuePair<ScreenModel, RectangleF>(new ScreenModel { Kind = ScreenKind.Welcome }, welcome),
            new KeyValuePair<ScreenModel, RectangleF>(new ScreenModel { Kind = ScreenKind.Welcome, Update = true, Installed = "0.4.1" }, welcome),
            new KeyValuePair<ScreenModel, RectangleF>(new ScreenModel { Kind = ScreenKind.Done }, message),
            new KeyValuePair<ScreenModel, RectangleF>(new ScreenModel { Kind = ScreenKind.Same }, message),
            new KeyValuePair<ScreenModel, RectangleF>(new ScreenModel { Kind = ScreenKind.Error, Code = 9 }, message),
        };
        foreach (Case block in new[] { Case.License, Case.Downgrade, Case.Caixa, Case.Running })
            screens.Add(new KeyValuePair<ScreenModel, RectangleF>(new ScreenModel { Kind = ScreenKind.Blocked, Block = block, LicenseUntil = "20261130" }, message));
        foreach (var s in screens)
        {
            v.SnapshotScreen(s.Key);
            // The message names the kind and block, so a failure shows which screen painted no
            // title.
            using (Bitmap b = Render(v)) Assert.True(Lit(b, s.Value), s.Key.Kind + " " + s.Key.Block);
        }

        v.SnapshotInstalling(false, 0.4, 2);
        using (Bitmap b = Render(v)) Assert.True(Lit(b, new RectangleF(196, 150, 500, 90)));
        v.SnapshotScreen(screens[1].Key);
        v.SnapshotNews();
        using (Bitmap b = Render(v)) Assert.True(Lit(b, new RectangleF(52, 70, 400, 30)));
    }

    [Fact]
    public void A_click_on_the_news_track_pages_toward_the_click()
    {
        View v = new View(new Options(), new InstallTests.Host(), Update());
        v.SnapshotScreen(new ScreenModel { Kind = ScreenKind.Welcome, Update = true, Installed = "0.4.1" });
        v.SnapshotNews();
        // Reads a private float of the view by name, so the three fields used here must keep their
        // names and float type.
        Func<string, float> field = n => (float)typeof(View).GetField(n, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(v);
        // The track lies at x 700 to 717; each click is painted before the next reads the thumb.
        Action<float> click = y =>
        {
            v.MouseDown(708, y);
            v.MouseUp(708, y);
            Render(v).Dispose();
        };
        Render(v).Dispose();
        // Four pixels under the thumb lies on the track below it and must scroll down. Four pixels
        // above it, after the repaint, must scroll all the way back to 0.
        click(field("newsThumbY") + field("newsThumbH") + 4);
        Assert.True(field("newsScroll") > 0);
        click(field("newsThumbY") - 4);
        Assert.Equal(0, field("newsScroll"));
    }

    [Fact]
    public void A_picked_folder_gets_BipFlow_inside_it_even_at_a_drive_root()
    {
        InstallTests.Host host = new InstallTests.Host();
        Options opt = new Options { Simulated = true, NoInstalled = true, AppData = DetectionTests.TempDir(), RunningOverride = false };
        View v = new View(opt, host, Detection.Decide(opt));
        FieldInfo chosen = typeof(View).GetField("chosenFolder", BindingFlags.Instance | BindingFlags.NonPublic);
        // The folder link sits at the left of the button row.
        foreach (var pick in new[] { new[] { @"D:\Lojas\", Path.Combine(@"D:\Lojas", "BipFlow") }, new[] { @"D:\", Path.Combine(@"D:\", "BipFlow") } })
        {
            // The host hands back this folder when the view asks, so the click on the link takes
            // it without a dialog.
            host.Picked = pick[0];
            Render(v).Dispose();
            v.MouseDown(40, 418);
            v.MouseUp(40, 418);
            // The expected value uses Path.Combine too, so a pick ending in a separator, such as a
            // drive root, gives a single separator before BipFlow.
            Assert.Equal(pick[1], chosen.GetValue(v));
        }
    }

    [Fact]
    public void Wrap_and_EllipsizeMiddle_keep_within_the_width()
    {
        // The 1 by 1 bitmap only supplies a Graphics to measure with.
        Painter p = new Painter(Graphics.FromImage(new Bitmap(1, 1)), 1.5f);
        string title = "As atualizações desta loja terminaram em 30/11/2026.";
        List<string> lines = p.Wrap(title, Weight.Black, 32, 640);
        Assert.True(lines.Count > 1);
        // Joining the lines with single spaces gives back the title, so wrapping only breaks at
        // spaces and loses no word.
        Assert.Equal(title, string.Join(" ", lines));
        Assert.All(lines, l => Assert.True(p.Measure(l, Weight.Black, 32) <= 640));
        // A word wider than the width is not split; it gets a line of its own even though it
        // overflows.
        Assert.Equal(new[] { "Supercalifragilístico", "a" }, p.Wrap("Supercalifragilístico a", Weight.Black, 34, 50));

        string path = "/home/usuario/Documentos/Lojas/Filial Centro/Programas de Caixa/Instalações/BipFlow";
        string cut = p.EllipsizeMiddle(path, Weight.Regular, 14, 420);
        Assert.True(p.Measure(path, Weight.Regular, 14) > 420);
        Assert.True(p.Measure(cut, Weight.Regular, 14) <= 420);
        // The cut keeps the start and end of the path with an ellipsis between them, and a path
        // that already fits comes back unchanged.
        Assert.StartsWith("/home/usuario/", cut);
        Assert.EndsWith("/BipFlow", cut);
        Assert.Contains("…", cut);
        Assert.Equal("/lojas/BipFlow", p.EllipsizeMiddle("/lojas/BipFlow", Weight.Regular, 14, 420));
    }

    [Fact]
    public void Snapshots_write_every_still()
    {
        string appData = DetectionTests.TempDir(), output = DetectionTests.TempDir();
        Directory.CreateDirectory(Path.Combine(appData, "BipFlow"));
        File.WriteAllText(Path.Combine(appData, "BipFlow", "atualizacoes.ini"), "[licenca]\nate=20261130\n");
        // --snapshots makes the program write one PNG per still into the output folder and exit
        // with 0.
        Assert.Equal(0, DetectionTests.RunSetup("--simulate --installed 0.4.1 --appdata \"" + appData + "\" --snapshots \"" + output + "\""));
        string[] names = { "welcome-new", "welcome-folder", "welcome-update", "news", "installing-update", "done-new", "done-update", "same", "error",
                           "blocked-license", "blocked-downgrade", "blocked-caixa", "blocked-running" };
        var installing = Enumerable.Range(1, 7).Select(i => "installing-" + i).ToArray();
        foreach (string n in names.Concat(installing))
            using (Image img = Image.FromFile(Path.Combine(output, n + ".png")))
                Assert.Equal(new Size(760, 480), img.Size);
        Func<string, byte[]> bytes = n => File.ReadAllBytes(Path.Combine(output, n + ".png"));
        Assert.NotEqual(bytes("welcome-update"), bytes("news"));
        // Comparing base64 strings of the file bytes checks that each installing frame, including
        // the update one, is a different image.
        var all = installing.Concat(new[] { "installing-update" }).Select(n => Convert.ToBase64String(bytes(n))).ToList();
        Assert.Equal(all.Count, all.Distinct().Count());
    }

    /// <summary>
    /// Finds a non-public Form method by name and parameter count and invokes it, and the call
    /// still dispatches to SetupForm's override. When nothing matches, it returns without calling
    /// anything.
    /// </summary>
    static void Invoke(Form f, string method, params object[] args)
    {
        foreach (MethodInfo m in typeof(Form).GetMethods(BindingFlags.Instance | BindingFlags.NonPublic))
            if (m.Name == method && m.GetParameters().Length == args.Length) { m.Invoke(f, args); return; }
    }

    [Fact]
    public void Enter_after_the_window_was_idle_starts_the_install_now()
    {
        Options opt = new Options { Simulated = true, NoInstalled = true, Demo = true, AppData = DetectionTests.TempDir(), RunningOverride = false, NoActivate = true };
        using (Form f = new SetupForm(opt, Detection.Decide(opt)))
        {
            f.Show();
            Application.DoEvents();
            // No message reaches the window while this thread sleeps, as when it is idle.
            System.Threading.Thread.Sleep(1500);
            Invoke(f, "ProcessCmdKey", new Message(), Keys.Enter);
            object v = typeof(SetupForm).GetField("view", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(f);
            // A value above 1.4 shows the transition was timed from the clock at the key press,
            // after the 1.5 s sleep, not from an earlier moment.
            Assert.True((double)typeof(View).GetField("transStart", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(v) > 1.4);
        }
    }

    [Fact]
    public void Window_opens_and_closes_by_the_button_and_escape()
    {
        Options opt = new Options { Simulated = true, NoInstalled = true, AppData = DetectionTests.TempDir(), RunningOverride = false, NoActivate = true };
        foreach (bool byKey in new[] { false, true })
        {
            // There is no using block, because closing the window must dispose it, which the
            // IsDisposed check at the end confirms.
            Form f = new SetupForm(opt, Detection.Decide(opt));
            f.Show();
            f.Refresh();
            Application.DoEvents();
            Assert.Equal("Instalar o BipFlow", f.Text);
            Assert.Equal(new Size(760, 480), f.ClientSize);
            // The placeholder app.ico is 16x16; the form's default icon is larger.
            Assert.Equal(new Size(16, 16), f.Icon.Size);
            // A press on the body goes to the system as a title-bar press, which does nothing here.
            Invoke(f, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 300, 300, 0));
            Invoke(f, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, 300, 300, 0));
            Application.DoEvents();
            Assert.True(f.Visible);
            if (byKey) Invoke(f, "ProcessCmdKey", new Message(), Keys.Escape);
            else
            {
                // A click near the top right corner must close the window just as Escape does.
                Invoke(f, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 735, 20, 0));
                Invoke(f, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, 735, 20, 0));
            }
            Application.DoEvents();
            Assert.True(f.IsDisposed);
        }
    }
}
