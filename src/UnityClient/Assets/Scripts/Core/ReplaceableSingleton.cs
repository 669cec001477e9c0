/*
 * main creates a GameObject holding T when no instance exists; every Awake makes the newest
 * instance current, and OnDestroy clears only its own.
 */
using UnityEngine;

public class ReplaceableSingleton<T> : MonoBehaviour where T : ReplaceableSingleton<T> {
  protected static T current;

  public static T main {
    get {
      if (current == null) {
        new GameObject(typeof(T).Name).AddComponent<T>();
      }
      return current;
    }
  }

  protected virtual void Awake() {
    current = (T) this;
  }

  protected virtual void OnDestroy() {
    if (current == this) {
      current = null;
    }
  }
}
