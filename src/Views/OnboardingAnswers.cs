/*
 * Holds onboarding answers: picked files and folders, output formats, output mode and directory,
 * and whether conversion should start.
 */
using System.Collections.Generic;
using WpdConverter.Core.Conversion;

namespace LegacyConverter.App.Views;

internal sealed class OnboardingAnswers
{
    public List<string> Files { get; } = new();
    public List<string> Folders { get; } = new();
    public bool IncludeSubfolders { get; set; } = true;
    /// <summary>
    /// Starts with PDF preselected, so the list is non-empty until a caller removes it.
    /// </summary>
    public List<OutputFormat> Formats { get; } = new() { OutputFormat.Pdf };
    public OutputMode OutputMode { get; set; }
    public string? OutputDirectory { get; set; }
    public bool StartConversion { get; set; }
}
