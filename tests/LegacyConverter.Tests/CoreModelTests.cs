/*
 * Checks the text each enum value prints as; by the test's name these are the names that get
 * persisted, so renaming a member fails here.
 */
using WpdConverter.Core.Conversion;
using WpdConverter.Core.Licensing;

namespace LegacyConverter.Tests;

public class CoreModelTests
{
    [Fact]
    public void PersistedEnumNamesAreTheCanonicalOnes()
    {
        Assert.Equal("Auto", OutputFormat.Auto.ToString());
        Assert.Equal("InPlaceAlongside", OutputMode.InPlaceAlongside.ToString());
        Assert.Equal("AutoRename", ConflictResolution.AutoRename.ToString());
        Assert.Equal("Expired", LicenseState.TrialExpired.ToString());
    }
}
