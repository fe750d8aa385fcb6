using Licensing;
using Xunit;

namespace SollaRex.Tests;

/// <summary>
/// The licence check as OnInitialize runs it, against the Cryptolens stand-in, which refuses every
/// key as the licence server does for a key it does not hold.
/// </summary>
public class LicenseServiceTests
{
    [Fact]
    public void AKeyIsRefusedAndTheMessageSaysSo()
    {
        var result = LicenseService.ValidateKey("abcd-efgh-ijkl-mnop");

        Assert.False(result.IsValid);
        Assert.Equal(LicenseStatus.Invalid, result.Status);
        Assert.Equal("❌ Invalid license key - please check your entry", result.Message);
    }

    [Fact]
    public void AnEmptyKeyAsksForAKeyAndShowsTheMachineId()
    {
        var result = LicenseService.ValidateKey("   ");

        Assert.False(result.IsValid);
        Assert.Equal("❌ Please enter your License Key in the settings panel  |  Machine ID: " + MachineIdentity.ComputeMachineId(), result.Message);
    }

    [Fact]
    public void AResultNotYetCheckedIsNotValid()
    {
        Assert.False(new LicenseResult { Message = "Not initialized" }.IsValid);
    }
}
