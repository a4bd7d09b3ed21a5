using System.Runtime.CompilerServices;
using ThymeApp;
using Xunit;

namespace Thyme.Tests;

public class FrameworkTests
{
    [Fact]
    public void OneTriggerPerGroupAnswersAtItsHighestTriggeredPriority()
    {
        var exact = new RTrigger("timer", RTrigger.KeyType.InputMatchesKey, RPriority.Fallback);
        var prefix = new RTrigger("timer", RTrigger.KeyType.InputStartsWithKey, RPriority.High);
        var today = new RTrigger("Today", RTrigger.KeyType.InputMatchesKey, RPriority.Normal, group: 1);
        var todayAgain = new RTrigger("today", RTrigger.KeyType.InputStartsWithKey, RPriority.Normal, group: 1);
        var triggers = new[] { exact, prefix, today, todayAgain };

        // "timer" triggers both: the High one answers and the Fallback pass stays silent.
        Assert.Equal(new[] { prefix }, ReactionBase.GetActiveTriggers(triggers, "timer", RPriority.High));
        Assert.Empty(ReactionBase.GetActiveTriggers(triggers, "timer", RPriority.Fallback));
        Assert.Equal(new[] { today }, ReactionBase.GetActiveTriggers(triggers, "today", RPriority.Normal));
        Assert.Empty(ReactionBase.GetActiveTriggers(triggers, "notes", RPriority.High));
    }

    [Fact]
    public void RepliesSortByPriorityCompareByValueAndGateActions()
    {
        var high = Reply("a", "x", RPriority.High, RAction.Select);
        var low = Reply("b", "y", RPriority.Low, RAction.Select);
        Assert.True(high.CompareTo(low) < 0);
        Assert.True(low.CompareTo(high) > 0);

        var same = Reply("a", "x", RPriority.Hint, RAction.None);
        Assert.True(high.Equals(same));
        Assert.Equal(high.GetHashCode(), same.GetHashCode());
        Assert.False(high.Equals(low));

        Assert.True(high.IsValidAction(RAction.Select));
        Assert.False(high.IsValidAction(RAction.Focus));
        Assert.False(same.IsValidAction(RAction.Select));
        // Function and Custom replies carry their own Select and Focus.
        var function = Reply("c", "z", RPriority.Normal, RAction.Function);
        Assert.True(function.IsValidAction(RAction.Select) && function.IsValidAction(RAction.Focus));
        Assert.False(function.IsValidAction(RAction.Copy));
    }

    // RReply's constructors take an ImageSource, which cannot load here; its fields are set directly.
    private static RReply Reply(string title, string subText, RPriority priority, RAction actions)
    {
        var reply = (RReply)RuntimeHelpers.GetUninitializedObject(typeof(RReply));
        reply.title = title;
        reply.subText = subText;
        reply.priority = priority;
        typeof(RReply).GetField("actions", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.SetValue(reply, actions);
        return reply;
    }
}
