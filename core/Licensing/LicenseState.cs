namespace WpdConverter.Core.Licensing;

/// <summary>
/// TrialExpired is an alias with the same value as Expired, so the two compare equal.
/// </summary>
public enum LicenseState { Licensed, Trial, Expired, TrialExpired = Expired }
