/*
 * Each test hosts State as a component on a new GameObject and calls it directly, with no running
 * app. The tests check the order in which subscribers are told of changes, that one failing
 * callback does not stop the others, expression bindings on objects and text, and the debug log's
 * limit.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using Xunit;

/// <summary>The state store that the whole app rests on, run in this process.</summary>
public class StateTests : IDisposable
{
  /// <summary>
  /// xUnit builds a new instance for each test, so this object and the State on it belong to one
  /// test and are removed in Dispose.
  /// </summary>
  readonly GameObject stateObject = new GameObject("State");
  readonly State state;

  public StateTests()
  {
    state = stateObject.AddComponent<State>();
  }

  /// <summary>
  /// DestroyImmediate removes the object at once instead of at the end of a frame.
  /// </summary>
  public void Dispose() => UnityEngine.Object.DestroyImmediate(stateObject);

  [Fact]
  public void ChangesMadeByASubscriberReachTheirSubscribersInTheNextRound()
  {
    var calls = new List<string>();
    // A change or subscription made inside a callback runs nothing until that callback returns, so
    // "onboarding done" comes first. Then both isOffline subscribers hear the change once, in the
    // order they subscribed.
    state.Subscribe(State.Key.isOnboarding, () =>
    {
      calls.Add("onboarding");
      state.Offline(true);
      state.Subscribe(State.Key.isOffline, () => calls.Add("late " + state.isOffline), invokeImmediately: true);
      calls.Add("onboarding done");
    });
    state.Subscribe(State.Key.isOffline, () => calls.Add("offline " + state.isOffline));

    state.ToggleOnboarding(false);

    Assert.Equal(new[] { "onboarding", "onboarding done", "offline True", "late True" }, calls);
    calls.Clear();
    state.Offline(false);
    Assert.Equal(new[] { "offline False", "late False" }, calls);
  }

  [Fact]
  public void ACallbackThatThrowsDoesNotStopTheOthers()
  {
    var called = false;
    // The first callback throws, yet the second must still run.
    state.Subscribe(State.Key.isOffline, () => throw new InvalidOperationException("broken"));
    state.Subscribe(State.Key.isOffline, () => called = true);

    state.Offline(true);

    Assert.True(called);
  }

  [Fact]
  public void BoundExpressionShowsAndHidesAnObject()
  {
    var panel = new GameObject("Panel");
    state.ToggleOnboarding(false);

    // Bind evaluates at once: not offline, so hidden; Offline(true) shows it; onboarding true
    // hides it again.
    state.Bind(panel, "isOffline && !isOnboarding");
    Assert.False(panel.activeSelf);

    state.Offline(true);
    Assert.True(panel.activeSelf);
    state.ToggleOnboarding(true);
    Assert.False(panel.activeSelf);
    UnityEngine.Object.DestroyImmediate(panel);
  }

  [Fact]
  public void BoundTextTurnsIconMarkersIntoTheirCharacters()
  {
    var textObject = new GameObject("Text");
    var text = textObject.AddComponent<TextMeshProUGUI>();

    // serverUrl starts empty, so the else branch runs; each <u>f0c7</u> style marker becomes the
    // character with that hex code.
    state.Bind(text, "!string.IsNullOrEmpty(serverUrl) ? \"Cloud <u>f1eb</u> \" + serverUrl : \"No cloud <u>f0c7</u>\"");
    Assert.Equal("No cloud \uf0c7", text.text);

    state.ServerUrlSet("http://localhost");
    Assert.Equal("Cloud \uf1eb http://localhost", text.text);
    UnityEngine.Object.DestroyImmediate(textObject);
  }

  [Fact]
  public void TheDebugLogKeepsTheLastFifteenMessagesOnlyWhileItIsOn()
  {
    // While the log is off nothing is kept; once it is on, 16 messages leave the last 15, so
    // message 1 is dropped and the rest are joined by newlines.
    state.DebugLog("while off");
    Assert.Equal("", state.debugLog);

    state.debugLogActive = true;
    for (var i = 1; i <= 16; i++) state.DebugLog("message " + i);

    Assert.Equal(15, state.debugLogArray.Count);
    Assert.StartsWith("message 2\n", state.debugLog);
    Assert.EndsWith("\nmessage 16", state.debugLog);
  }
}
