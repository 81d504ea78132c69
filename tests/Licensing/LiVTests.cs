namespace MassTransit.Tests.Licensing;

using MassTransit.Licensing;


public class LiVTests
{
    [Fact]
    public void The_library_assembly_carries_its_build_stamp()
    {
        var buildDate = LiV.GetBuildDateTime(typeof(MassTransitBus).Assembly);

        Assert.NotNull(buildDate);
        Assert.InRange(buildDate.Value, DateTime.UtcNow.AddDays(-30), DateTime.UtcNow.AddMinutes(5));
    }
}
