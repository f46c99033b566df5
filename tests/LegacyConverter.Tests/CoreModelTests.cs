using WpdConverter.Core.Conversion;
using WpdConverter.Core.Licensing;

namespace LegacyConverter.Tests;

public class CoreModelTests
{
    [Fact]
    public void PersistedEnumNamesAreTheCanonicalOnes()
    {
        Assert.Equal("Auto", OutputFormat.Smart.ToString());
        Assert.Equal("InPlaceAlongside", OutputMode.NextToOriginal.ToString());
        Assert.Equal("AutoRename", ConflictResolution.KeepBothNumbered.ToString());
        Assert.Equal("Expired", LicenseState.TrialExpired.ToString());
    }
}
