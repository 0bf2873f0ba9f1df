/*
 * Checks AccountLossLimits: how a percent of a baseline and a fixed amount combine into one limit,
 * which inputs make it invalid, that the limit counts as reached at equality, and how Normalize
 * replaces an out-of-range percent.
 */
namespace bianokxnew.Tests;

public class AccountLossLimitsTests
{
    /// <summary>
    /// With both set, the smaller wins: 10% of 1000 is 100 against an amount of 50, giving 50;
    /// against 500 it stays 100.
    /// </summary>
    [Theory]
    [InlineData(10, null, 1000, 100)]
    [InlineData(null, 50, 1000, 50)]
    [InlineData(10, 50, 1000, 50)]
    [InlineData(10, 500, 1000, 100)]
    public void LimitTakesTheSmallerOfPercentAndAmount(int? percent, int? amount, int baseline, int limit)
    {
        var limits = new AccountLossLimits((decimal?)percent, (decimal?)amount);
        Assert.True(limits.IsValid);
        Assert.Equal((decimal)limit, limits.GetLimit((decimal)baseline));
    }

    [Theory]
    [InlineData(null, null)]
    [InlineData(0, null)]
    [InlineData(101, null)]
    [InlineData(null, 0)]
    [InlineData(10, -5)]
    public void InvalidLimitsAreRejected(int? percent, int? amount) =>
        Assert.False(new AccountLossLimits((decimal?)percent, (decimal?)amount).IsValid);

    [Fact]
    public void LossIsReachedAtTheLimit()
    {
        var limits = new AccountLossLimits(10m, null);
        Assert.False(limits.IsReached(1000m, 900.01m));
        Assert.True(limits.IsReached(1000m, 900m));
    }

    [Theory]
    [InlineData(0, 100)]
    [InlineData(101, 100)]
    [InlineData(20, 200)]
    public void NormalizeFallsBackToTheDefaultPercent(int percent, int limit) =>
        Assert.Equal((decimal)limit, AccountLossLimits.Normalize(percent).GetLimit(1000m));
}
