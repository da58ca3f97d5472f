using UnityEngine;

namespace AthleticAnims {

    // AnimatorEx holds the helpers that act on an Animator.
    public static class AnimatorEx {
        // Puts the given controller on the animator.
        public static void SwitchAnimatorController(Animator animator, RuntimeAnimatorController controller) {
            animator.runtimeAnimatorController = controller;
        }
    }
}
