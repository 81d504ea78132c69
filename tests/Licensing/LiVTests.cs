/*
 * Tests LiV.Validate against a fixed build date and a fixed current time, and LiV.GetBuildDateTime
 * on the library assembly. A licence that expires on or after the build is valid and reports
 * whether it has expired or is expiring. A licence that expires before the build passes only as a
 * trial, and only when the trial window contains the current time.
 */
namespace MassTransit.Tests.Licensing;

using MassTransit.Licensing;


public class LiVTests
{
    static readonly DateTime BuildDate = new(2025, 3, 1);
    /// <summary>
    /// The current time is nine and a half days after the build. Offsets below start from its date,
    /// so they fall at midnight.
    /// </summary>
    static readonly DateTime Now = new(2025, 3, 10, 12, 0, 0);

    /// <summary>
    /// Expiry offsets in days from today: 400 is neither expired nor expiring; -1 has expired yet
    /// is still valid because it covers the build; 10 counts as expiring.
    /// </summary>
    [Theory]
    [InlineData(400, false, false)]
    [InlineData(-1, true, false)]
    [InlineData(10, false, true)]
    public void A_licence_covering_the_build_is_valid_and_tells_its_expiry(int expiresInDays, bool expired, bool expiring)
    {
        var licence = new LicenseInfo { Expires = Now.Date.AddDays(expiresInDays) };

        var result = LiV.Validate(licence, Now, BuildDate);

        Assert.True(result.IsValid);
        Assert.False(result.IsTrial);
        Assert.Equal(licence.Expires, result.Expires);
        Assert.Equal(expired, result.IsExpired);
        Assert.Equal(expiring, result.IsExpiring);
    }

    /// <summary>
    /// Trial windows: from 9 days ago to 20 days ahead contains now, so it is valid and expires at
    /// the trial's end. A window that ended 10 days ago fails, and one that starts after it ends is
    /// reported as invalid.
    /// </summary>
    [Theory]
    [InlineData(-9, 20, null)]
    [InlineData(-40, -10, "trial is not valid on")]
    [InlineData(20, -9, "trial window is invalid")]
    public void A_licence_older_than_the_build_passes_only_inside_its_trial_window(int startsInDays, int endsInDays, string? failure)
    {
        var trial = new LicenseTrial { Starts = Now.Date.AddDays(startsInDays), Ends = Now.Date.AddDays(endsInDays) };
        // Expiring the day before the build means the licence itself does not cover it, so the
        // trial decides the outcome.
        var licence = new LicenseInfo { Expires = BuildDate.AddDays(-1), Trial = trial };

        var result = LiV.Validate(licence, Now, BuildDate);

        Assert.Equal(failure == null, result.IsValid);
        Assert.Equal(failure == null, result.IsTrial);
        if (failure == null)
            Assert.Equal(trial.Ends, result.Expires);
        else
            Assert.Contains(failure, result.FailureMessage);
    }

    [Fact]
    public void The_library_assembly_carries_its_build_stamp()
    {
        var buildDate = LiV.GetBuildDateTime(typeof(MassTransitBus).Assembly);

        Assert.NotNull(buildDate);
        // The stamp must fall between 30 days ago and five minutes ahead of the current UTC time,
        // so a recently built assembly is expected.
        Assert.InRange(buildDate.Value, DateTime.UtcNow.AddDays(-30), DateTime.UtcNow.AddMinutes(5));
    }
}
