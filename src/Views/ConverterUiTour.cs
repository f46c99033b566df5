using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;

namespace LegacyConverter.App.Views;

/// <summary>
/// First-run coach marks: a step card in a popup beside the step's targets, which get an accent
/// outline. Skip and Done both finish the tour (onFinished runs once); Dispose ends it silently.
/// </summary>
public sealed class ConverterUiTour : IDisposable
{
    /// <summary>
    /// StepFormat gets the 1-based step number as {0} and the step count as {1}. For example, "Step
    /// {0} of {1}" on the second of five steps reads "Step 2 of 5".
    /// </summary>
    public sealed record ChromeText(string StepFormat, string Skip, string Back, string Next, string Done,
        string GraphicKeepBoth, string GraphicReplace, string GraphicKeepFolders);

    public sealed class Step
    {
        /// <summary>
        /// Targets may be empty. The card is then centred over the window content.
        /// </summary>
        public Step(string title, string body, params FrameworkElement[] targets)
        {
            Title = title;
            Body = body;
            Targets = targets;
        }

        public string Title { get; }
        public string Body { get; }
        public IReadOnlyList<FrameworkElement> Targets { get; }
        public bool PlaceAbove { get; init; }
        public bool ShowDestinationGraphic { get; init; }
    }

    private readonly Window _owner;
    private readonly ChromeText _chrome;
    private readonly IReadOnlyList<Step> _steps;
    private readonly Action _onFinished;
    private readonly Popup _popup = new() { StaysOpen = true, AllowsTransparency = true };
    private readonly List<(AdornerLayer Layer, Adorner Adorner)> _highlights = [];
    /// <summary>
    /// Completes once, on the first Finish or End. Later TrySetResult calls are ignored.
    /// </summary>
    private readonly TaskCompletionSource _done = new();
    private int _index;

    public ConverterUiTour(Window owner, ChromeText chrome, IReadOnlyList<Step> steps, Action onFinished)
    {
        _owner = owner;
        _chrome = chrome;
        _steps = steps;
        _onFinished = onFinished;
    }

    /// <summary>Shows the first step; the task ends when the tour is finished or disposed.</summary>
    public Task Start()
    {
        // With no steps, onFinished still runs and the task completes at once, and the window
        // handlers are never attached.
        if (_steps.Count == 0)
        {
            Finish();
            return _done.Task;
        }
        _owner.LocationChanged += Owner_Moved;
        _owner.SizeChanged += Owner_Moved;
        ShowStep(0);
        return _done.Task;
    }

    public void Dispose() => End();

    private void ShowStep(int index)
    {
        _index = index;
        var step = _steps[index];
        ClearHighlights();
        // Hidden targets get no outline. Only the first visible target anchors the card.
        var visibleTargets = step.Targets.Where(t => t.IsVisible).ToList();
        foreach (var target in visibleTargets)
        {
            var layer = AdornerLayer.GetAdornerLayer(target);
            if (layer == null)
                continue;
            var adorner = new HighlightAdorner(target);
            layer.Add(adorner);
            _highlights.Add((layer, adorner));
        }

        // Closing before swapping the child and the placement makes the reopen measure the new
        // card and position it against the new target.
        _popup.IsOpen = false;
        _popup.Child = BuildCard(step, index);
        if (visibleTargets.Count > 0)
        {
            _popup.PlacementTarget = visibleTargets[0];
            _popup.Placement = step.PlaceAbove ? PlacementMode.Top : PlacementMode.Bottom;
        }
        else
        {
            _popup.PlacementTarget = _owner.Content as UIElement ?? _owner;
            _popup.Placement = PlacementMode.Center;
        }
        _popup.IsOpen = true;
    }

    private Border BuildCard(Step step, int index)
    {
        var panel = new StackPanel { Width = 340 };
        panel.Children.Add(Text(string.Format(_chrome.StepFormat, index + 1, _steps.Count), "TextSecondaryBrush", 12));
        var title = Text(step.Title, "TextPrimaryBrush", 16);
        title.FontWeight = FontWeights.SemiBold;
        panel.Children.Add(title);
        panel.Children.Add(Text(step.Body, "TextPrimaryBrush", 13));
        if (step.ShowDestinationGraphic)
            panel.Children.Add(DestinationGraphic());

        var buttons = new DockPanel { Margin = new Thickness(0, 12, 0, 0), LastChildFill = false };
        // The last step has no Skip button, and its Next button becomes Done.
        var last = index == _steps.Count - 1;
        if (!last)
            buttons.Children.Add(MakeButton(_chrome.Skip, Finish));
        var next = MakeButton(last ? _chrome.Done : _chrome.Next, () =>
        {
            if (last)
                Finish();
            else
                ShowStep(_index + 1);
        });
        // Right-docked children stack from the right in the order added, so Next is rightmost with
        // Back to its left. Skip stays at the left because LastChildFill is false.
        DockPanel.SetDock(next, Dock.Right);
        buttons.Children.Add(next);
        if (index > 0)
        {
            var back = MakeButton(_chrome.Back, () => ShowStep(_index - 1));
            DockPanel.SetDock(back, Dock.Right);
            buttons.Children.Add(back);
        }
        panel.Children.Add(buttons);

        var card = new Border
        {
            Child = panel,
            Padding = new Thickness(16),
            Margin = new Thickness(8),
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(2),
        };
        card.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
        card.SetResourceReference(Border.BorderBrushProperty, "AccentBrush");
        return card;
    }

    /// <summary>The three destination choices side by side: keep both, replace, keep folders.</summary>
    private UIElement DestinationGraphic()
    {
        var row = new UniformGrid { Columns = 3, Margin = new Thickness(0, 10, 0, 0) };
        foreach (var (glyph, label) in new[] { ("📄 📄", _chrome.GraphicKeepBoth), ("📄 ➜ 📄", _chrome.GraphicReplace), ("📁 ➜ 📁", _chrome.GraphicKeepFolders) })
        {
            var cell = new StackPanel { Margin = new Thickness(4) };
            var glyphText = Text(glyph, "AccentBrush", 18);
            glyphText.HorizontalAlignment = HorizontalAlignment.Center;
            var labelText = Text(label, "TextSecondaryBrush", 12);
            labelText.TextAlignment = TextAlignment.Center;
            cell.Children.Add(glyphText);
            cell.Children.Add(labelText);
            row.Children.Add(cell);
        }
        return row;
    }

    private static TextBlock Text(string text, string brushKey, double size)
    {
        var block = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, FontSize = size, Margin = new Thickness(0, 0, 0, 4) };
        block.SetResourceReference(TextBlock.ForegroundProperty, brushKey);
        return block;
    }

    private static Button MakeButton(string text, Action onClick)
    {
        var button = new Button { Content = text, MinWidth = 70, Margin = new Thickness(6, 0, 0, 0) };
        button.Click += (_, _) => onClick();
        return button;
    }

    /// <summary>A popup does not follow its window; nudging the offset makes it re-place itself.</summary>
    private void Owner_Moved(object? sender, EventArgs e)
    {
        if (!_popup.IsOpen)
            return;
        // The net offset is unchanged, but each assignment makes the open popup recompute its
        // position.
        _popup.HorizontalOffset += 1;
        _popup.HorizontalOffset -= 1;
    }

    private void Finish()
    {
        // Skip and Done both land here. If Dispose already completed the task, onFinished never
        // runs.
        if (_done.Task.IsCompleted)
            return;
        End();
        _onFinished();
    }

    private void End()
    {
        // Safe to repeat: removing handlers that were never added does nothing, and TrySetResult
        // ignores a second call.
        _popup.IsOpen = false;
        ClearHighlights();
        _owner.LocationChanged -= Owner_Moved;
        _owner.SizeChanged -= Owner_Moved;
        _done.TrySetResult();
    }

    private void ClearHighlights()
    {
        foreach (var (layer, adorner) in _highlights)
            layer.Remove(adorner);
        _highlights.Clear();
    }

    /// <summary>An accent outline drawn around a target element.</summary>
    private sealed class HighlightAdorner : Adorner
    {
        /// <summary>
        /// Not hit-testable, so clicks pass through the outline to the target.
        /// </summary>
        public HighlightAdorner(UIElement target) : base(target) => IsHitTestVisible = false;

        protected override void OnRender(DrawingContext drawingContext)
        {
            // Uses DodgerBlue when no AccentBrush resource is found.
            var brush = (AdornedElement as FrameworkElement)?.TryFindResource("AccentBrush") as Brush ?? Brushes.DodgerBlue;
            var rect = new Rect(AdornedElement.RenderSize);
            // Grows the rect by 3 on each side, so a 100×30 element gets a 106×36 outline.
            rect.Inflate(3, 3);
            drawingContext.DrawRoundedRectangle(null, new Pen(brush, 2.5), rect, 6, 6);
        }
    }
}
