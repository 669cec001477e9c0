// Does the engine's part and no more: loads the first level, creates the "Game Manager" and runs its frames.
using System.Threading;
using UnityEngine;

public class Program {
  public static void Main(string[] args) {
    // Any argument at all starts at the main menu; with none the game scene loads and
    // GameManager.Start logs in with the cached user.
    Application.LoadLevel((args.Length > 0) ? "main-menu" : "game");
    GameObject gameObject = new GameObject("Game Manager");
    GameManager gameManager = gameObject.AddComponent<GameManager>();
    gameManager.defaultGuiSfxAudioSource = gameObject.AddComponent<AudioSource>();

    if (args.Length > 1 && args[0] == "register") {
      gameManager.RegisterAsUser(args[1]);
    } else if (args.Length > 2 && args[0] == "login") {
      gameManager.LoginAsUser(args[1], args[2]);
    }

    // 300 frames of 1/60 s each, about five seconds of game time, sleeping 16 ms between frames.
    for (int frame = 0; frame < 300; frame++) {
      Application.Frame(1f / 60f);
      Thread.Sleep(16);
    }
    Debug.Log("State: " + gameManager.state);
  }
}
