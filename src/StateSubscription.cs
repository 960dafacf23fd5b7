/*
 * Records a Subscribe request made during Publish so it can be registered afterward.
 */
using System;

public class StateSubscription
{
  public State.Key key;
  public Action callback;
  public bool invokeImmediately;
}
