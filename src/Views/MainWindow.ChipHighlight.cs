/*
 * Main-window helper that paints a chip button as selected or unselected, plus two init-only row
 * types: a recent library folder with display and meta text, and an output-plan line grouping its
 * converter files.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using WpdConverter.Core.Conversion;

namespace LegacyConverter.App.Views;

public partial class MainWindow : Window
{
    private static void ApplyChipHighlight(Button? button, bool active, Brush? accent, Brush? muted)
    {
        // A null button is ignored, so nothing is painted.
        if (button == null)
        {
            return;
        }

        // When active, a null accent falls back to SteelBlue; inactive chips get a transparent
        // background.
        button.Background = active ? accent ?? Brushes.SteelBlue : Brushes.Transparent;
        button.Foreground = active ? Brushes.White : muted;
    }

    private sealed class RecentLibraryRow
    {
        public required string DisplayName { get; init; }
        public required string FolderPath { get; init; }
        public required string MetaLine { get; init; }
    }

    private sealed class OutputPlanTypeRow
    {
        public required string LineText { get; init; }
        public required List<WpdFileInfo> Files { get; init; }
    }
}
