using Shared.Base.Types;
using Shared.Client.Logic;
using Shared.Utility.Json;
using Xunit;

namespace Client.Tests.Base;

public class FoundationTests
{
    private class Logic : IStateLogic
    {
        public List<string> Calls { get; } = new();
        public void DiscardState(IInternalState state) => Calls.Add($"discard {((State)state).Name}");
        public Task PrepareStateAsync(IInternalState state)
        {
            Calls.Add($"prepare {((State)state).Name}");
            return Task.CompletedTask;
        }
    }

    private class State(Logic logic, string name, bool accepts) : InternalState<Logic>(logic)
    {
        public string Name => name;
        public override Task ProcessAsync(Time currentTime) => Task.CompletedTask;
        protected override bool IsValidTransition(IInternalState newState) => accepts;
    }

    [Fact]
    public async Task TransitionDiscardsOldBeforePreparingNewAndRefusalHasNoEffect()
    {
        var logic = new Logic();
        Assert.False(await new State(logic, "a", false).DoTransitionAsync(new State(logic, "b", true)));
        Assert.Empty(logic.Calls);

        Assert.True(await new State(logic, "a", true).DoTransitionAsync(new State(logic, "b", true)));
        Assert.Equal(new[] { "discard a", "prepare b" }, logic.Calls);
    }

    [Fact]
    public void RetryTimerWaitsItsTimeoutAndIncreasingTimerDoublesUpToMax()
    {
        var timer = new RetryTimer(10, RetryTimer.Behavior.Inactive);
        Assert.True(timer.HasTimedOut(new Time(0)));
        timer.RestartTimer(new Time(100));
        Assert.False(timer.HasTimedOut(new Time(109)));
        timer.AddTimeoutBuffer(3);
        Assert.False(timer.HasTimedOut(new Time(112)));
        Assert.True(timer.HasTimedOut(new Time(113)));
        Assert.Equal(1, timer.RetryCount);
        timer.Reset();
        Assert.Equal(0, timer.RetryCount);
        Assert.True(timer.HasTimedOut(new Time(100)));

        var increasing = new RetryTimerIncreasing(1, 3, RetryTimer.Behavior.Inactive);
        var timeouts = Enumerable.Range(0, 4).Select(_ => { increasing.RestartTimer(new Time(0)); return increasing.Timeout; });
        Assert.Equal(new double[] { 1, 2, 3, 3 }, timeouts.ToArray());
        increasing.Reset();
        Assert.Equal(1, increasing.Timeout);
    }

    [Fact]
    public void SerializerWritesCamelCaseAndRejectsBadJson()
    {
        Assert.Equal("{\"claimsToken\":\"x\"}", new { ClaimsToken = "x" }.ToJson());
        Assert.Equal("x", "{\"claimsToken\":\"x\"}".ToObject<Dictionary<string, string>>()["claimsToken"]);
        Assert.Throws<FormatException>(() => "{not json".ToObject<Dictionary<string, string>>());
    }
}
