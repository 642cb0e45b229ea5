/*
 * Tests the config hot-reload path end to end and in parts. A live session rebinds the container
 * key by editing the file. ConfigReloadGate throttles polling and decides when a changed file
 * stamp calls for a reload. DropPolicy parses key names and falls back when parsing fails. The
 * gate test drives one gate object through a fixed sequence of calls, so each assertion depends on
 * the state the calls before it left behind.
 */
using System.Linq;
using SelroTra.DropItemEverywhere;
using Xunit;

namespace DropItemEverywhere.Tests;

public class ConfigReloadTests
{
    [Fact]
    public void EditingTheContainerKeyInTheFileRebindsItWhileTheGameRuns()
    {
        var session = new Session();
        // E is held after the file has been set to F, so the assertions below expect E to store
        // nothing.
        session.Run("set Keys ContainerKey F", "wait 1", "wield pack 60", "look locker 0", "hold E 0.6");

        Assert.Contains("[DIAG] config reloaded: containerKey=F(102 F)", session.Log);
        Assert.DoesNotContain("stored the carried item", session.Log);

        session.Run("hold F 0.6", "wait 3");
        Assert.Contains("stored the carried item in container slot 0", session.Log);
        // Later polls see an unchanged stamp, so exactly one reload line may appear.
        Assert.Single(session.Log.Split('\n'), l => l.Contains("config reloaded"));
    }

    [Fact]
    public void TheGatePollsAtMostTwiceASecondAndReloadsOnlyOnAChangedStamp()
    {
        var gate = new ConfigReloadGate();
        gate.Prime(true, 100, 5);
        // The first poll after priming is due at once. The next one needs 0.5 s to pass: 3.6 is
        // only 0.4 s after 3.2, while 3.7 is 0.5 s after it.
        Assert.True(gate.IsPollDue(3.2f));
        Assert.False(gate.IsPollDue(3.6f));
        Assert.True(gate.IsPollDue(3.7f));

        // A reload is due only when one of the three values differs from the baseline. An absent
        // file, reported as (false, 0, 0), does not reload.
        Assert.False(gate.ShouldReload(true, 100, 5));
        Assert.True(gate.ShouldReload(true, 100, 6));
        Assert.True(gate.ShouldReload(true, 101, 5));
        Assert.False(gate.ShouldReload(false, 0, 0));
        // After a successful reload the absent state becomes the new baseline, so the old stamp
        // coming back now counts as a change.
        gate.OnReloadSucceeded(false, 0, 0);
        Assert.True(gate.ShouldReload(true, 100, 5));

        // OnReloadFailed returns true on the first failure and false on a repeated one, until a
        // success re-arms it.
        Assert.True(gate.OnReloadFailed());
        Assert.False(gate.OnReloadFailed());
        gate.OnReloadSucceeded(true, 100, 5);
        Assert.True(gate.OnReloadFailed());
    }

    [Fact]
    public void KeyNamesAndAliasesParseToUnityKeyCodesAndAnythingElseKeepsTheFallback()
    {
        int Parse(string text) => DropPolicy.TryParseKeyCode(text, out var code) ? code : -1;

        // Parsing trims whitespace, ignores case, and accepts digits, F1 to F12, mouse buttons and
        // aliases such as RETURN, esc and left.
        Assert.Equal(new[] { 101, 51, 286, 293, 13, 13, 27, 306, 276, 323, 325 },
            new[] { " e ", "3", "F5", "f12", "Enter", "RETURN", "esc", "LeftCtrl", "left", "MouseLeft", "mouse2" }.Select(Parse));
        Assert.Equal(new[] { -1, -1, -1, -1, -1 }, new[] { "F0", "F13", "", "  ", "NotAKey" }.Select(Parse));

        // ResolveKeyCode returns the fallback and reports false for text that is unknown or null;
        // otherwise it returns the parsed code, as with g giving 103.
        Assert.Equal(102, DropPolicy.ResolveKeyCode("NotAKey", 102, out var parsed));
        Assert.False(parsed);
        Assert.Equal(102, DropPolicy.ResolveKeyCode(null, 102, out parsed));
        Assert.False(parsed);
        Assert.Equal(103, DropPolicy.ResolveKeyCode("g", 102, out parsed));
        Assert.True(parsed);
    }
}
