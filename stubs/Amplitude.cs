// Stand-in for the Amplitude analytics service client: nothing is sent; with logging on, each
// call is printed to the log.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Amplitude
{
  static Amplitude instance;
  public static Amplitude Instance => instance ?? (instance = new Amplitude());

  public bool logging;

  public void init(string apiKey) => Print("init");

  public void setUserProperty(string property, object value) => Print("user property " + property + " = " + value);

  public void logEvent(string eventName) => Print("event " + eventName);

  public void logEvent(string eventName, IDictionary<string, object> properties) =>
    Print("event " + eventName + " {" + string.Join(", ", properties.Select(p => p.Key + ": " + p.Value)) + "}");

  void Print(string message)
  {
    if (logging) Debug.Log("[Amplitude] " + message);
  }
}
