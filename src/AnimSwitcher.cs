/*
 * Builds an AnimatorOverrideController that swaps some of a base controller's clips for other
 * clips, matched by name. ClipList gathers candidate replacement clips, and ReplacementMap gathers
 * pairs of original and new clip names. Both use chained calls. MakeAOC creates the override
 * controller through reflection. For each pair, it checks that the original name exists in the
 * base controller. It then looks for the new clip in the ClipList first and in ORIGINAL's clips
 * second. Finally it assigns the override through the reflected string indexer. Pairs that cannot
 * be resolved are logged and skipped, never thrown.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;

namespace AthleticAnims {

    public class AnimSwitcher {

        /// <summary>
        /// Candidate replacement clips. Each add method returns this so calls can be chained, and
        /// null clips are logged and left out instead of stored.
        /// </summary>
        public class ClipList {
            public List<AnimationClip> Clips { get; set; }

            public ClipList() {
                Clips = new List<AnimationClip>(50);
            }

            public ClipList Add(AnimationClip clip) {
                if (clip == null) {
                    Log.Get("ClipList.Add").Warning("clip reference is null!");
                }
                else {
                    Clips.Add(clip);
                }

                return this;
            }

            public ClipList AddFromBundle(
                AssetBundle bundle,
                string      clip_path
            ) {
                // The as cast gives null both when the path is missing from the bundle and when
                // the asset is not an AnimationClip, so both cases produce the same warning.
                var clip = bundle.LoadAsset(clip_path) as AnimationClip;
                if (clip == null) {
                    Log.Get("ClipList.AddFromBundle").Warning(
                        "failed to load '" + clip_path + "'"
                    );
                }
                else {
                    Clips.Add(clip);
                }

                return this;
            }

            /// <summary>
            /// Removes duplicate names only among this controller's own clips. For example, clips
            /// Run, Walk, Run add Run and Walk. Names already in Clips from earlier calls are not
            /// checked, and MakeAOC's Find then takes the first match.
            /// </summary>
            public ClipList AddFromRAC(
                RuntimeAnimatorController rac
            ) {
                var ret = new List<AnimationClip>(rac.animationClips.Length);

                foreach (var clip in rac.animationClips) {
                    var duplicate = ret.Any(
                        (x) => x.name == clip.name
                    );
                    if (!duplicate) {
                        ret.Add(clip);
                    }
                }

                Clips.AddRange(ret);
                return this;
            }
        }

        /// <summary>
        /// An ordered list of name pairs. Duplicate original names are kept, so MakeAOC applies
        /// them in order and the last assignment for a name is the one that stays.
        /// </summary>
        public class ReplacementMap {
            public class ReplacementEntry {
                public string OriginalName { get; set; }
                public string NewName { get; set; }

                public ReplacementEntry(string original_name, string new_name) {
                    OriginalName = original_name;
                    NewName = new_name;
                }
            }

            public List<ReplacementEntry> Entries { get; set; }

            public ReplacementMap() {
                Entries = new List<ReplacementEntry>(50);
            }

            public ReplacementMap Add(string original_name, string new_name) {
                Entries.Add(new ReplacementEntry(original_name, new_name));
                return this;
            }
        }

        public static AnimatorOverrideController MakeAOC(
            RuntimeAnimatorController base_rac,
            ReplacementMap            replacements,
            ClipList                  clips,
            RuntimeAnimatorController ORIGINAL
        ) {
            Log.Writer log = Log.Get("AnimSwitcher.MakeAOC");

            // A null base_rac, replacements or clips makes the method return null before anything
            // is built.
            if (base_rac == null) {
                log.Warning("'base_rac' is null");
                return null;
            }

            if (replacements == null) {
                log.Warning("'replacements' is null");
                return null;
            }

            if (clips == null) {
                log.Warning("'clips is' null");
                return null;
            }

            // If the type lookup or the constructor fails, SafeConstruct logs it and returns null.
            // Each Run below then logs that Instance is null, and null is returned.
            var aoc = Invokers.SafeConstruct(
                "UnityEngine.AnimatorOverrideController",
                new Type[] { typeof(RuntimeAnimatorController) },
                new object[] { base_rac }
            ) as AnimatorOverrideController;

            // The explicit types pick the indexer setter that takes a clip name. Looking up by
            // name alone would be ambiguous because the indexer is also overloaded on
            // AnimationClip.
            Type[] set_item_types = new Type[] { typeof(string), typeof(AnimationClip) };

            var set_item = new Invokers.SafeInvoker();
            set_item.Instance = aoc;
            set_item.MethodName = "set_Item";
            // The setter returns void, so Invoke yields null and Run's return-type comparison
            // never actually runs for these calls.
            set_item.ExpectedReturnType = "System.Void";

            var base_clips = new List<AnimationClip>(base_rac.animationClips);
            var original_clips = new List<AnimationClip>(ORIGINAL.animationClips);

            foreach (var replacement in replacements.Entries) {
                // This only confirms that the base controller has a clip with this name. The
                // override below is keyed by the name string, not by this clip object.
                var original = base_clips.Find(
                    (x) => x.name == replacement.OriginalName
                );
                if (original == null) {
                    log.Warning("original clip '" + replacement.OriginalName +
                                "' not found, cannot replace with '" +
                                replacement.NewName + "'");
                    continue;
                }

                // The clip list takes priority. If both it and ORIGINAL have a clip named X, the
                // one from the clip list is used.
                var new_clip = clips.Clips.Find(
                    (x) => x.name == replacement.NewName
                );
                if (new_clip == null) {
                    new_clip = original_clips.Find(
                        (x) => x.name == replacement.NewName
                    );
                }

                if (new_clip == null) {
                    log.Warning("replacement clip '" + replacement.NewName +
                                "' not found, cannot replace '" +
                                replacement.OriginalName + "'");
                    continue;
                }

                set_item.Run(
                    new object[] { replacement.OriginalName, new_clip },
                    set_item_types
                );
            }

            return aoc;
        }
    }
}
