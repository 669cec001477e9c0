/*
 * Holds received commands until RunCommands executes them in arrival order; commands added during
 * the drain also run in that same pass, since the loop rechecks Count.
 */
using System.Collections.Generic;
using UnityEngine;

public class CommandManager {
  private readonly Queue<Command> commands = new Queue<Command>();

  public void Add(Command command) {
    this.commands.Enqueue(command);
  }

  public void Clear() {
    this.commands.Clear();
  }

  public void RunCommands() {
    while (this.commands.Count > 0) {
      this.commands.Dequeue().Execute();
    }
  }

  public void Log() {
    foreach (Command command in this.commands) {
      Debug.Log("[CommandManager] Queued " + command);
    }
  }
}
