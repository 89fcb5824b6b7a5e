/*
 * Renders preview PNGs of the pill UI for English and Russian: every sample state as a standalone
 * pill, scene compositions on a fixed virtual screen, the context menu and a contact sheet of all
 * states. RenderStates makes sure the work runs on an STA thread, then RenderAll loops over the
 * languages. For each language, Samples feeds both the per-state files and Sheet, and Scenes
 * supplies the lazily built scene renderers. Every output ends in SaveVisual, which rasterizes a
 * visual and writes the PNG. The static Screen is shared by the scene geometry and by
 * BackdropElement, so no output depends on the real monitors.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Selnerex.Pill;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using System.Runtime.ExceptionServices;
using System.Windows.Media.Imaging;

namespace Selnerex.Pill;

public static class PillRenderer
{
    /// <summary>
    /// Name becomes both the PNG file name and the sheet label. Microphone is passed on to
    /// PillSpec.Make, so only the one sample that sets it carries a microphone name.
    /// </summary>
    public sealed record Sample(string Name, PillState State, string? Microphone = null);

    /// <summary>
    /// The virtual display is a 1920x1080 frame whose work area is 1032 tall, leaving a 48-pixel
    /// strip at the bottom outside the work area. BackdropElement draws exactly these two
    /// rectangles.
    /// </summary>
    static readonly PillScreen Screen = new(
        "render",
        new PillRect(0, 0, 1920, 1080),
        new PillRect(0, 0, 1920, 1032),
        1);

    /// <summary>
    /// The returned order is the file order and also the row order in Sheet, which calls this again
    /// for the same language. The long sample repeats the phrase four times to overflow the pill,
    /// and the one-long-word sample joins two words with no space to test an unbreakable run.
    /// </summary>
    public static IReadOnlyList<Sample> Samples(PillLang lang)
    {
        var ru = lang == PillLang.Ru;
        var phrase = ru ? "давай встретимся в четверг в полдень у главного входа" : "let's meet on Thursday at noon by the main entrance";
        var prefix = ru ? "привет, это" : "hi, this is";
        var words = string.Join(" ", Enumerable.Repeat(phrase, 4));
        var rule = ru ? "сэй дрифт → Selnerex" : "say drift → Selnerex";
        var samples = new List<Sample>
        {
            new("listening-empty", new PillState.Listening("", 0.02f)),
            new("listening-short", new PillState.Listening(prefix, 0.35f)),
            new("listening-words", new PillState.Listening(phrase, 0.6f)),
            new("listening-long-loud", new PillState.Listening(words, 1f)),
            new("listening-one-long-word", new PillState.Listening("Pneumonoultramicroscopicsilicovolcanoconiosis" + "Supercalifragilistic", 0.5f)),
            new("polishing", new PillState.Polishing()),
            new("inserted", new PillState.Inserted("Notepad")),
        };
        samples.Add(new("handsFree-start", new PillState.HandsFree(0, "")));
        samples.Add(new("handsFree-words", new PillState.HandsFree(74, phrase)));
        samples.Add(new("handsFree-ending", new PillState.HandsFree(541, phrase, 59)));
        samples.Add(new("voiceEdit-1", new PillState.VoiceEdit(1)));
        samples.Add(new("voiceEdit-3", new PillState.VoiceEdit(3)));
        samples.Add(new("voiceEdit-12", new PillState.VoiceEdit(12)));
        samples.Add(new("copied", new PillState.Copied()));
        samples.Add(new("learned", new PillState.Learned(ru ? "Сэйдрифт" : "Selnerex")));
        samples.Add(new("learned-long", new PillState.Learned("Pneumonoultramicroscopicsilicovolcanoconiosis")));
        samples.Add(new("learned-rule", new PillState.Learned(rule)));
        samples.Add(new("offline", new PillState.Offline()));
        samples.Add(new("draft", new PillState.Draft()));
        samples.Add(new("silence-mic", new PillState.Silence(), "Microphone Array"));
        samples.Add(new("silence", new PillState.Silence()));
        // Adds one sample per RefuseReason value, named for example "refused-tooBrief" via Camel,
        // so a new enum member produces a new file without editing this list.
        samples.AddRange(Enum.GetValues<RefuseReason>().Select(r => new Sample("refused-" + Camel(r.ToString()), new PillState.Refused(r))));
        samples.Add(new("limit", new PillState.Limit()));
        samples.Add(new("cancelled", new PillState.Cancelled(true)));
        samples.Add(new("cancelled-menu", new PillState.Cancelled(false)));
        samples.Add(new("undo-deleted", new PillState.Undo(new UndoPill.Deleted())));
        samples.Add(new("undo-asSaid", new PillState.Undo(new UndoPill.AsSaid())));
        // Each UndoRefusal value is paired with false here; the next line adds the single true
        // variant, for Same only, under its own asSaid name.
        samples.AddRange(Enum.GetValues<UndoRefusal>().Select(w => new Sample("undo-refused-" + Camel(w.ToString()), new PillState.Undo(new UndoPill.Refused(false, w)))));
        samples.Add(new("asSaid-refused-same", new PillState.Undo(new UndoPill.Refused(true, UndoRefusal.Same))));
        return samples;
    }

    /// Render every state pill and chrome view in both languages to PNG files,
    /// on an STA thread.
    public static IReadOnlyList<string> RenderStates(string dir, double scale = 2)
    {
        // Throws for a null or empty directory before any thread is started.
        ArgumentException.ThrowIfNullOrEmpty(dir);
        // WPF visuals and bitmaps need an STA thread, so a caller that is already on one renders
        // inline.
        if (Thread.CurrentThread.GetApartmentState() == ApartmentState.STA)
        {
            return RenderAll(dir, scale);
        }
        IReadOnlyList<string>? result = null;
        Exception? error = null;
        // Otherwise a dedicated STA thread does the work, and the result or exception is captured
        // into locals because a thread body cannot return a value.
        var thread = new Thread(() =>
        {
            try { result = RenderAll(dir, scale); }
            catch (Exception e) { error = e; }
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();
        // Rethrows on the caller's thread while keeping the original stack trace. If no error was
        // captured, RenderAll returned normally, so result is set.
        if (error is not null) ExceptionDispatchInfo.Throw(error);
        return result!;
    }

    /// <summary>
    /// Writes into "en" and "ru" subfolders, creating them as needed, while each sheet goes to the
    /// root as sheet-en.png or sheet-ru.png. Paths are returned in the order they were written.
    /// </summary>
    static IReadOnlyList<string> RenderAll(string dir, double scale)
    {
        var paths = new List<string>();
        foreach (var lang in new[] { PillLang.En, PillLang.Ru })
        {
            var text = new PillText(lang);
            var dirForLang = Path.Combine(dir, lang == PillLang.Ru ? "ru" : "en");
            Directory.CreateDirectory(dirForLang);
            foreach (var (name, state, microphone) in Samples(lang))
            {
                var spec = PillSpec.Make(state, text, PillFonts.Measurer, microphone: microphone);
                // Make can return null, and such states are skipped here and left without a pill
                // in Sheet.
                if (spec is null) continue;
                // Adds an 8-pixel margin on every side: for a spec 200 wide the canvas is 216x60,
                // and the pill is drawn at (8,8) with height PillLayout.Height.
                var size = new System.Windows.Size(spec.Width + 16, 60);
                var levels = Levels(state);
                paths.Add(Save(
                    Path.Combine(dirForLang, name + ".png"),
                    size,
                    scale,
                    dc => PillPaint.StatePill(dc, spec, new System.Windows.Rect(8, 8, spec.Width, PillLayout.Height), levels)));
            }
            foreach (var (name, render) in Scenes(text))
            {
                paths.Add(render(Path.Combine(dirForLang, "motion-" + name + ".png"), scale));
            }
            paths.Add(Menu(text, Path.Combine(dirForLang, "menu.png"), scale));
            paths.Add(Sheet(text, Path.Combine(dir, "sheet-" + (lang == PillLang.Ru ? "ru" : "en") + ".png"), scale));
        }
        return paths;
    }

    /// <summary>
    /// Only Listening gets meter bars: four fractions scaled by its level, so level 0.6 gives 0.21,
    /// 0.36, 0.48, 0.6. Every other state gets an empty array.
    /// </summary>
    static float[] Levels(PillState state) =>
        state is PillState.Listening l
            ? new[] { 0.35f, 0.6f, 0.8f, 1f }.Select(f => f * l.Level).ToArray()
            : Array.Empty<float>();

    /// <summary>
    /// Turns an enum name like "TooBrief" into "tooBrief" for file names. An empty string is
    /// returned unchanged.
    /// </summary>
    static string Camel(string pascal) => pascal.Length == 0 ? pascal : char.ToLowerInvariant(pascal[0]) + pascal[1..];

    /// <summary>
    /// Disposing the context closes the recording, which must happen before the visual is rendered
    /// to a bitmap.
    /// </summary>
    static string Save(string path, System.Windows.Size size, double scale, Action<DrawingContext> draw)
    {
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen()) draw(dc);
        return SaveVisual(path, size, scale, visual);
    }

    static string SaveVisual(string path, System.Windows.Size size, double scale, Visual visual)
    {
        // Pixel size is the logical size times scale, rounded up, and at least 1. The DPI is set
        // to 96 times scale so logical units map onto the enlarged bitmap: 216x60 at scale 2
        // becomes 432x120 pixels at 192 DPI.
        var width = Math.Max(1, (int)Math.Ceiling(size.Width * scale));
        var height = Math.Max(1, (int)Math.Ceiling(size.Height * scale));
        var bitmap = new RenderTargetBitmap(width, height, 96 * scale, 96 * scale, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        bitmap.Freeze();
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        // Encodes into a ".tmp" sibling first and then moves it over the target, so a failed
        // encode leaves no half-written PNG at the real path.
        var temp = path + ".tmp";
        using (var stream = File.Create(temp)) encoder.Save(stream);
        File.Move(temp, path, overwrite: true);
        return path;
    }

    delegate string SceneRender(string path, double scale);

    /// <summary>
    /// The lambdas capture text, the sample words and the key name, and nothing is rendered until
    /// RenderAll invokes each one with a "motion-" file name.
    /// </summary>
    static IEnumerable<(string Name, SceneRender Render)> Scenes(PillText text)
    {
        var words = new PillState.Listening(text.Lang == PillLang.Ru ? "давай встретимся в четверг" : "let's meet on Thursday", 0.6f);
        var key = text.KeyName("rightOption");

        yield return ("idle", (p, s) => Rest(p, s, text, PillSpot.BottomCenter, PillStage.Bar, key));
        yield return ("hover", (p, s) => Rest(p, s, text, PillSpot.BottomCenter, PillStage.Hover, key));
        yield return ("drop", (p, s) => Rest(p, s, text, PillSpot.BottomCenter, PillStage.Drop, key));
        yield return ("listening", (p, s) => Dictation(p, s, text, PillSpot.BottomCenter, words));

        yield return ("spot-tc-hover", (p, s) => Rest(p, s, text, PillSpot.TopCenter, PillStage.Hover, key));
        yield return ("spot-tl-hover", (p, s) => Rest(p, s, text, PillSpot.TopLeft, PillStage.Hover, key));
        yield return ("spot-br-hover", (p, s) => Rest(p, s, text, PillSpot.BottomRight, PillStage.Hover, key));
        yield return ("spot-mr-idle", (p, s) => Rest(p, s, text, PillSpot.MiddleRight, PillStage.Bar, key));
        yield return ("spot-mr-hover", (p, s) => Rest(p, s, text, PillSpot.MiddleRight, PillStage.Hover, key));
        yield return ("spot-ml-hover", (p, s) => Rest(p, s, text, PillSpot.MiddleLeft, PillStage.Hover, key));
        yield return ("spot-mr-listening", (p, s) => Dictation(p, s, text, PillSpot.MiddleRight, words));

        yield return ("spot-bc-drag", (p, s) => DragScene(p, s, text, PillSpot.BottomCenter));
        yield return ("drag", (p, s) => DragScene(p, s, text, PillSpot.MiddleRight));
    }

    /// <summary>
    /// Every scene starts from a fresh PillScene with ReduceMotion set.
    /// </summary>
    static PillScene NewScene() => new() { ReduceMotion = true };

    /// <summary>
    /// Crops the image to the spot's home box and places the capsule at the stage's target. Only
    /// the Hover stage adds the mic content and a bubble whose width is measured from the hover
    /// lead text plus the key name.
    /// </summary>
    static string Rest(string path, double scale, PillText text, PillSpot spot, PillStage stage, string key)
    {
        var scene = NewScene();
        var home = PillGeometry.HomeBox(spot, Screen);
        scene.SetWindow(home);
        scene.SetAlign(PillGeometry.ContentAlign(spot, false));
        scene.Move(PillGeometry.Target(stage, spot, Screen));
        scene.SetOpacity(1);
        scene.SetScale(1);
        if (stage.Kind == PillStageKind.Hover)
        {
            scene.ShowContent(new PillLayerKind.Mic(text.MicButton, PillGeometry.IsSide(spot)), 0);
            var frame = PillGeometry.Target(PillStage.Hover, spot, Screen).Frame;
            var width = PillGeometry.BubbleWidth(text.HoverLead, key, PillFonts.Measurer);
            scene.SetBubble(new PillBubble(PillGeometry.BubbleFrame(frame, spot, width), text.HoverLead, key, PillGeometry.BubbleSlide(spot)));
            scene.ShowBubble(true);
        }
        return SaveScene(path, scale, scene, home);
    }

    /// <summary>
    /// The null-forgiving Make assumes a Listening state always yields a spec. Its width sizes the
    /// capsule through PillStage.Pill.
    /// </summary>
    static string Dictation(string path, double scale, PillText text, PillSpot spot, PillState state)
    {
        var scene = NewScene();
        var home = PillGeometry.HomeBox(spot, Screen);
        var spec = PillSpec.Make(state, text, PillFonts.Measurer)!;
        scene.SetWindow(home);
        scene.SetAlign(PillGeometry.ContentAlign(spot, false));
        scene.Move(PillGeometry.Target(PillStage.Pill(spec.Width), spot, Screen));
        scene.SetOpacity(1);
        scene.SetScale(1);
        scene.SetLevels(Levels(state));
        scene.ShowContent(new PillLayerKind.State(spec), 0);
        return SaveScene(path, scale, scene, home);
    }

    /// <summary>
    /// Shows the whole screen with a ghost for every slot and marks near as hot. The lifted capsule
    /// is pushed away from the screen edge: right column -70, left +70, centre +40; bottom row -60,
    /// top +60, middle -30. For MiddleRight, the capsule is centred 70 left of and 30 above the
    /// slot's centre.
    /// </summary>
    static string DragScene(string path, double scale, PillText text, PillSpot near)
    {
        var scene = NewScene();
        scene.SetWindow(Screen.Frame);
        scene.SetGhosts(PillGeometry.Ghosts(Screen).Select(g => new PillGhost(g.Spot, g.Target)));
        scene.ShowGhosts(true);
        scene.SetHot(near, animated: false);
        var slot = PillGeometry.Target(PillStage.Hover, near, Screen).Frame;
        var lifted = PillGeometry.LiftedSize(near);
        var dx = PillSpots.Column(near) == PillColumn.Right ? -70 : PillSpots.Column(near) == PillColumn.Left ? 70 : 40;
        var dy = PillSpots.Row(near) == PillRow.Bottom ? -60 : PillSpots.Row(near) == PillRow.Top ? 60 : -30;
        var box = new PillRect(slot.MidX + dx - lifted.Width / 2, slot.MidY + dy - lifted.Height / 2, lifted.Width, lifted.Height);
        scene.SetAlign(PillContentAlign.Centered);
        scene.Move(PillGeometry.Capsule(box));
        scene.SetOpacity(1);
        scene.SetScale(PillGeometry.LiftScale);
        scene.SetLift(1);
        scene.ShowContent(new PillLayerKind.Mic(text.MicButton, PillGeometry.IsSide(near)), 0);
        // Scale is halved because this image covers the full 1920x1080 frame, so the default scale
        // 2 yields 1920x1080 pixels.
        return SaveScene(path, scale / 2, scene, Screen.Frame);
    }

    /// <summary>
    /// Stacks the backdrop under a non-live scene view in a grid sized to box. The element is never
    /// hosted in a window, so Measure, Arrange and UpdateLayout are called by hand before
    /// RenderNow, or the view would have no size.
    /// </summary>
    static string SaveScene(string path, double scale, PillScene scene, PillRect box)
    {
        var size = new System.Windows.Size(box.Width, box.Height);
        var root = new Grid { Width = size.Width, Height = size.Height };
        root.Children.Add(new BackdropElement(box));
        var view = new PillSceneView { Live = false, Scene = scene };
        root.Children.Add(view);
        root.Measure(size);
        root.Arrange(new System.Windows.Rect(size));
        root.UpdateLayout();
        view.RenderNow();
        TextOptions.SetTextFormattingMode(root, TextFormattingMode.Ideal);
        return SaveVisual(path, size, scale, root);
    }

    /// <summary>
    /// Paints black, then the screen frame, then the work area, and finally a dashed outline of the
    /// work area. Local shifts every rectangle so that box's top-left corner is the origin: with
    /// box at (1000,900), the screen frame is drawn from (-1000,-900) and the bitmap clips it.
    /// </summary>
    sealed class BackdropElement : FrameworkElement
    {
        readonly PillRect box;
        public BackdropElement(PillRect box) => this.box = box;
        protected override void OnRender(System.Windows.Media.DrawingContext dc)
        {
            System.Windows.Rect Local(PillRect r) => new(r.X - box.X, r.Y - box.Y, r.Width, r.Height);
            dc.DrawRectangle(System.Windows.Media.Brushes.Black, null, new System.Windows.Rect(0, 0, box.Width, box.Height));
            dc.DrawRectangle(PillPaint.Brush(new PillRgba(32, 32, 36, 1)), null, Local(Screen.Frame));
            dc.DrawRectangle(PillPaint.Brush(new PillRgba(120, 128, 150, 1)), null, Local(Screen.WorkArea));
            var pen = new System.Windows.Media.Pen(PillPaint.Brush(new PillRgba(255, 255, 255, 0.35)), 1) { DashStyle = System.Windows.Media.DashStyles.Dash };
            pen.Freeze();
            var work = Local(Screen.WorkArea);
            // The half-pixel offset and the width and height reduced by 1 keep the 1-pixel stroke
            // on whole pixels just inside the work area edge, and Math.Max stops the size from
            // going negative.
            dc.DrawRectangle(null, pen, new System.Windows.Rect(work.X + 0.5, work.Y + 0.5, Math.Max(0, work.Width - 1), Math.Max(0, work.Height - 1)));
        }
    }

    static string Menu(PillText text, string path, double scale)
    {
        // Two made-up microphones with "b" selected, plus a fixed last-dictation menu, give the
        // menu representative content.
        var microphone = new PillMicrophoneMenu(new[] { new PillMicrophone("a", "Microphone Array"), new PillMicrophone("b", "Headset Microphone") }, "b");
        var audio = PillMenu.Items(text, microphone, new PillLastDictationMenu(true, false, true));
        // The popup gets a throwaway anchor element and no-op callbacks, because only its panels
        // are used here.
        var popup = new PillMenuPopup(
            audio,
            new System.Windows.FrameworkElement(),
            _ => { },
            () => { });
        var panels = popup.Panels;
        var host = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Background = PillPaint.Brush(new PillRgba(120, 128, 150, 1)) };
        foreach (var panel in panels)
        {
            // An element can have only one logical parent, so each panel is detached from its
            // Popup before it is added to the horizontal host.
            if (LogicalTreeHelper.GetParent(panel) is Popup parent) parent.Child = null;
            panel.VerticalAlignment = VerticalAlignment.Top;
            host.Children.Add(panel);
        }
        // Measuring with infinite space gives the panels' natural size, which then becomes the
        // bitmap size.
        host.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
        var size = host.DesiredSize;
        host.Arrange(new System.Windows.Rect(size));
        host.UpdateLayout();
        return SaveVisual(path, size, scale, host);
    }

    /// <summary>
    /// Each sample takes a 72-pixel row, with a 16-pixel margin at top and bottom, so 40 samples
    /// give a 1144x2912 sheet. The label sits at x 16, centred in 60 pixels. The pill is drawn
    /// twice, on a dark card at x 216 and on a light card at x 672, each 444 wide, so the cards end
    /// at 1116.
    /// </summary>
    static string Sheet(PillText text, string path, double scale)
    {
        var samples = Samples(text.Lang);
        var rowHeight = 72;
        var size = new System.Windows.Size(1144, 32 + samples.Count * rowHeight);
        var label = new Typeface(new System.Windows.Media.FontFamily("Consolas, Courier New"), FontStyles.Normal, FontWeights.Medium, FontStretches.Normal);
        return Save(path, size, scale, dc =>
        {
            dc.DrawRectangle(PillPaint.Brush(new PillRgba(23, 22, 31, 1)), null, new System.Windows.Rect(size));
            var y = 16.0;
            foreach (var (name, state, microphone) in samples)
            {
                var formatted = new FormattedText(name, CultureInfo.InvariantCulture, System.Windows.FlowDirection.LeftToRight, label, 12, PillPaint.Brush(PillPalette.Muted), 1);
                dc.DrawText(formatted, new System.Windows.Point(16, y + (60 - formatted.Height) / 2));
                var spec = PillSpec.Make(state, text, PillFonts.Measurer, microphone: microphone);
                if (spec is not null)
                {
                    var levels = Levels(state);
                    var x = 216.0;
                    foreach (var theme in new[] { new PillRgba(14, 14, 20, 1), new PillRgba(246, 246, 250, 1) })
                    {
                        dc.DrawRoundedRectangle(PillPaint.Brush(theme), null, new System.Windows.Rect(x, y, 444, 60), 8, 8);
                        PillPaint.StatePill(dc, spec, new System.Windows.Rect(x + 12, y + 8, spec.Width, PillLayout.Height), levels);
                        x += 444 + 12;
                    }
                }
                // Rows advance even when Make returned null, so such states keep their label on an
                // otherwise empty row.
                y += rowHeight;
            }
        });
    }
}
