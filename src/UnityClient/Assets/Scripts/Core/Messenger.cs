/*
 * Routes named events to listeners through one static table, storing all listeners of a name as
 * one multicast delegate that Broadcast casts back to Action or Action<T>, so a name must be added
 * and broadcast with the same argument type.
 */
using System;
using System.Collections.Generic;

public static class Messenger {
  static readonly Dictionary<string, Delegate> listeners = new Dictionary<string, Delegate>();

  public static void AddListener(string name, Action listener) {
    Add(name, listener);
  }

  public static void AddListener<T>(string name, Action<T> listener) {
    Add(name, listener);
  }

  static void Add(string name, Delegate listener) {
    Delegate existing;
    listeners.TryGetValue(name, out existing);
    // Removing before combining keeps a listener added twice from running twice; adding listeners
    // of different delegate types under one name makes Combine throw.
    listeners[name] = Delegate.Combine(Delegate.Remove(existing, listener), listener);
  }

  public static void Broadcast(string name) {
    Delegate listener;
    if (listeners.TryGetValue(name, out listener)) {
      ((Action) listener)();
    }
  }

  public static void Broadcast<T>(string name, T arg) {
    Delegate listener;
    if (listeners.TryGetValue(name, out listener)) {
      ((Action<T>) listener)(arg);
    }
  }

  public static void Cleanup() {
    listeners.Clear();
  }
}
