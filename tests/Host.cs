using System;
using System.IO;
using System.Reflection;
using AthleticAnims;
using UnityEngine;
using Xunit;

// One Mod serves the whole run: Globals throws on a second one, and the patches are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Loads the mod as the example does, and plays the game's part for the tests.
static class Host {
    static Host() {
        var mod = new Mod();
        typeof(Mod).GetMethod("Awake", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(mod, null);
    }

    public static RuntimeAnimatorController Controller(string name, params string[] clips) {
        return new RuntimeAnimatorController {
            name = name,
            animationClips = Array.ConvertAll(clips, x => new AnimationClip { name = x })
        };
    }

    // A local player whose animator holds a stock controller with a few of the game's clips.
    public static Player LocalPlayer() {
        var player = new Player {
            m_animator = new Animator { runtimeAnimatorController = Controller("stock", "Idle", "jump", "Cheer") }
        };
        Player.m_localPlayer = player;
        return player;
    }

    // Runs the action with the mod's log and standard output captured.
    public static string Output(Action action) {
        var old = Console.Out;
        var writer = new StringWriter();
        Console.SetOut(writer);
        try {
            action();
        }
        finally {
            Console.SetOut(old);
        }
        return writer.ToString();
    }
}
