// Stand-in for the Unity engine: only the members that the mod and the example call. Animation
// is not played; the animator keeps its parameters and the name of the state last played.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine {

    public class Object {
        public string name { get; set; } = "";

        public override string ToString() {
            return name + " (" + GetType().FullName + ")";
        }
    }

    public class GameObject : Object {
        public GameObject(string name) {
            this.name = name;
        }
    }

    public class MonoBehaviour : Object {
    }

    public class StateMachineBehaviour : Object {
    }

    public class AnimationClip : Object {
    }

    public class RuntimeAnimatorController : Object {
        public virtual AnimationClip[] animationClips { get; set; } = new AnimationClip[0];
    }

    // Its clips are the base controller's, each one replaced where an override is set under its
    // name.
    public class AnimatorOverrideController : RuntimeAnimatorController {
        private readonly RuntimeAnimatorController mBase;
        private readonly Dictionary<string, AnimationClip> mOverrides = new Dictionary<string, AnimationClip>();

        public AnimatorOverrideController(RuntimeAnimatorController controller) {
            mBase = controller;
        }

        public AnimationClip this[string name] {
            get {
                return mOverrides.TryGetValue(name, out var clip) ? clip : mBase.animationClips.FirstOrDefault(x => x.name == name);
            }
            set { mOverrides[name] = value; }
        }

        public override AnimationClip[] animationClips {
            get { return mBase.animationClips.Select(x => this[x.name]).ToArray(); }
        }
    }

    public struct AnimatorStateInfo {
        private readonly string mName;

        public AnimatorStateInfo(string name) {
            mName = name;
        }

        public bool IsName(string name) {
            return mName == name;
        }
    }

    public class Animator : Object {
        private readonly Dictionary<int, float> mFloats = new Dictionary<int, float>();
        private readonly Dictionary<int, int> mIntegers = new Dictionary<int, int>();
        private string mState = "";

        public RuntimeAnimatorController runtimeAnimatorController { get; set; }

        // The behaviours of the controller's states, as the host sets them up.
        public List<StateMachineBehaviour> behaviours { get; } = new List<StateMachineBehaviour>();

        public T[] GetBehaviours<T>() where T : StateMachineBehaviour {
            return behaviours.OfType<T>().ToArray();
        }

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) {
            return new AnimatorStateInfo(mState);
        }

        public void Play(string stateName) {
            mState = stateName;
        }

        public float GetFloat(int id) {
            return mFloats.TryGetValue(id, out var value) ? value : 0f;
        }

        public void SetFloat(int id, float value) {
            mFloats[id] = value;
        }

        public int GetInteger(int id) {
            return mIntegers.TryGetValue(id, out var value) ? value : 0;
        }

        public void SetInteger(int id, int value) {
            mIntegers[id] = value;
        }

        // FNV-1a over the name's characters: the same name gives the same number every time.
        public static int StringToHash(string name) {
            uint hash = 2166136261;
            foreach (char c in name) {
                hash = (hash ^ c) * 16777619;
            }
            return unchecked((int)hash);
        }
    }

    // A bundle is plain text, one asset path a line. A path ending in .anim is a clip named after
    // its file; a path ending in .controller is a controller whose clips are the names on the
    // indented lines under it.
    public class AssetBundle : Object {
        private readonly Dictionary<string, Object> mAssets = new Dictionary<string, Object>();

        public static AssetBundle LoadFromStream(Stream stream) {
            var bundle = new AssetBundle();
            RuntimeAnimatorController controller = null;
            using (var reader = new StreamReader(stream)) {
                string line;
                while ((line = reader.ReadLine()) != null) {
                    if (line.Trim().Length == 0) {
                        continue;
                    }
                    if (char.IsWhiteSpace(line[0])) {
                        if (controller != null) {
                            var clip = new AnimationClip { name = line.Trim() };
                            controller.animationClips = controller.animationClips.Append(clip).ToArray();
                        }
                        continue;
                    }
                    string path = line.Trim();
                    string assetName = Path.GetFileNameWithoutExtension(path);
                    controller = null;
                    if (path.EndsWith(".anim")) {
                        bundle.mAssets[path] = new AnimationClip { name = assetName };
                    }
                    else if (path.EndsWith(".controller")) {
                        controller = new RuntimeAnimatorController { name = assetName };
                        bundle.mAssets[path] = controller;
                    }
                }
            }
            return bundle;
        }

        public Object LoadAsset(string name) {
            return mAssets.TryGetValue(name, out var asset) ? asset : null;
        }

        // The assets already loaded stay usable either way.
        public void Unload(bool unloadAllLoadedObjects) {
            mAssets.Clear();
        }
    }

    public static class Mathf {
        public static float Max(float a, float b) {
            return a > b ? a : b;
        }

        public static float Abs(float f) {
            return Math.Abs(f);
        }
    }

    public static class Time {
        // The time the last frame took; the host sets it each frame.
        public static float deltaTime { get; set; }
    }

    public static class Debug {
        public static void Log(object message) {
            Console.WriteLine(message);
        }
    }
}
