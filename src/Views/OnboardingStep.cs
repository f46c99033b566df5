namespace LegacyConverter.App.Views;

/// <summary>The pages of the first-run wizard, in order.</summary>
internal enum OnboardingStep { Files, Formats, Destination }
