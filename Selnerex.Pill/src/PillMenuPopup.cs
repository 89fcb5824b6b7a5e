using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace Selnerex.Pill;

/// <summary>
/// The pill's right-click menu: a popup at the pointer with one row per item, and a submenu popup
/// beside each item that has children. It stays open until an action is picked or Close runs; the
/// pill window closes it on a press outside (see <see cref="Contains"/>).
/// </summary>
internal sealed class PillMenuPopup
{
    private const double RowHeight = 30;
    private const double SeparatorHeight = 9;
    private const double Inset = 4;

    private readonly Popup main;
    private readonly Action<PillMenuAction> pick;
    private readonly List<Popup> popups = [];
    private readonly List<FrameworkElement> panels = [];
    private Row? openRow;

    public PillMenuPopup(IReadOnlyList<PillMenuItem> items, FrameworkElement target, Action<PillMenuAction> pick, Action onClosed)
    {
        this.pick = pick;
        main = NewPopup(target, PlacementMode.MousePoint, items);
        main.Closed += (_, _) =>
        {
            CloseSubmenu();
            onClosed();
        };
    }

    /// <summary>The main panel first, then one panel per submenu; each one's parent is its popup.</summary>
    public IReadOnlyList<FrameworkElement> Panels => panels;

    public bool IsOpen => main.IsOpen;

    public void Open() => main.IsOpen = true;

    public void Close()
    {
        CloseSubmenu();
        main.IsOpen = false;
    }

    /// <summary>Whether a pointer in screen pixels lies on an open panel.</summary>
    public bool Contains(PillPoint physicalPointer)
    {
        for (var i = 0; i < popups.Count; i++)
        {
            var panel = panels[i];
            if (!popups[i].IsOpen || PresentationSource.FromVisual(panel) is null) continue;
            var topLeft = panel.PointToScreen(new Point(0, 0));
            var bottomRight = panel.PointToScreen(new Point(panel.ActualWidth, panel.ActualHeight));
            if (PillRect.FromLtrb(topLeft.X, topLeft.Y, bottomRight.X, bottomRight.Y).Contains(physicalPointer)) return true;
        }
        return false;
    }

    private Popup NewPopup(UIElement target, PlacementMode placement, IReadOnlyList<PillMenuItem> items)
    {
        var shadow = PillPalette.MenuShadow;
        // The margin leaves room for the shadow inside the transparent popup.
        var margin = new Thickness(shadow.Blur / 2, shadow.Blur / 2, shadow.Blur / 2, shadow.Blur / 2 + shadow.Y);
        var list = new StackPanel();
        var panel = new Border
        {
            Background = PillPaint.Brush(PillPalette.Background),
            BorderBrush = PillPaint.Brush(PillPalette.Edge),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(Inset),
            Margin = margin,
            MinWidth = 180,
            Effect = PillSceneView.Shadow(shadow),
            Child = list,
        };
        var popup = new Popup
        {
            PlacementTarget = target,
            Placement = placement,
            AllowsTransparency = true,
            StaysOpen = true,
            Focusable = false,
            PopupAnimation = PopupAnimation.None,
            Child = panel,
        };
        // A submenu's first row lines up with the row that opened it.
        if (placement == PlacementMode.Right)
        {
            popup.HorizontalOffset = -margin.Left + Inset;
            popup.VerticalOffset = -margin.Top - Inset - 1;
        }
        popups.Add(popup);
        panels.Add(panel);
        foreach (var item in items)
        {
            var row = new Row(item);
            list.Children.Add(row);
            if (item.IsSeparator) continue;
            if (item.HasChildren) row.Submenu = NewPopup(row, PlacementMode.Right, item.Children!);
            row.MouseEnter += (_, _) => Entered(row, placement == PlacementMode.MousePoint);
            row.MouseLeave += (_, _) => row.SetHot(row == openRow);
            row.MouseLeftButtonDown += (_, e) => e.Handled = true;
            row.MouseLeftButtonUp += (_, e) =>
            {
                e.Handled = true;
                Picked(row);
            };
        }
        return popup;
    }

    private void Entered(Row row, bool inMain)
    {
        row.SetHot(row.Item.Enabled);
        // Moving to another row of the main panel closes the open submenu, and a row with children
        // opens its own.
        if (!inMain || row == openRow) return;
        CloseSubmenu();
        if (row.Submenu is { } sub && row.Item.Enabled)
        {
            openRow = row;
            sub.IsOpen = true;
        }
    }

    private void Picked(Row row)
    {
        if (!row.Item.Enabled) return;
        if (row.Submenu is not null)
        {
            Entered(row, true);
            return;
        }
        if (row.Item.Action is not { } action) return;
        Close();
        pick(action);
    }

    private void CloseSubmenu()
    {
        if (openRow is not { } row) return;
        openRow = null;
        row.Submenu!.IsOpen = false;
        row.SetHot(row.IsMouseOver);
    }

    /// <summary>One line of the menu: tick, title and chevron, or a separator.</summary>
    private sealed class Row(PillMenuItem item) : FrameworkElement
    {
        private bool hot;

        public PillMenuItem Item { get; } = item;
        public Popup? Submenu { get; set; }

        public void SetHot(bool value)
        {
            if (value == hot) return;
            hot = value;
            InvalidateVisual();
        }

        protected override Size MeasureOverride(Size available) => Item.IsSeparator
            ? new Size(0, SeparatorHeight)
            : new Size(28 + PillFonts.Width(Item.Title, PillLayout.TextSize, 500) + 32, RowHeight);

        protected override void OnRender(DrawingContext dc)
        {
            var size = RenderSize;
            if (Item.IsSeparator)
            {
                dc.DrawRectangle(PillPaint.Brush(PillPalette.MenuSeparator), null, new Rect(8, Math.Floor(size.Height / 2), Math.Max(0, size.Width - 16), 1));
                return;
            }
            // A transparent ground so the whole row takes the pointer.
            dc.DrawRoundedRectangle(hot ? PillPaint.Brush(PillPalette.MenuHighlight) : Brushes.Transparent, null, new Rect(size), 6, 6);
            var ink = PillPaint.Brush(!Item.Enabled ? PillPalette.MenuDisabled : hot ? PillPalette.White : PillPalette.Foreground);
            var middle = size.Height / 2;
            if (Item.Checked) PillIcons.DrawTick(dc, new Point(15, middle), 14, ink);
            var title = PillFonts.Text(Item.Title, PillLayout.TextSize, 500, ink);
            title.MaxTextWidth = Math.Max(1, size.Width - 28 - 32);
            title.MaxLineCount = 1;
            title.Trimming = TextTrimming.CharacterEllipsis;
            dc.DrawText(title, new Point(28, middle - title.Height / 2));
            if (Item.HasChildren)
            {
                // The chevron points down as drawn; turned a quarter it points at the submenu.
                var at = new Point(size.Width - 16, middle);
                dc.PushTransform(new RotateTransform(-90, at.X, at.Y));
                PillIcons.DrawChevron(dc, at, 14, ink);
                dc.Pop();
            }
        }
    }
}
