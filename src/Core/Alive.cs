using BepInEx;
using UnityEngine;

namespace Mayhem.Core
{
    /// <summary>
    /// "Is this still a usable object?" for Unity handles that may hold pooled
    /// or destroyed objects.
    /// </summary>
    public static class Alive
    {
        /// <summary>
        /// Pooled and destroyed updatables and transforms count as dead through IsDestroyed. A
        /// UnityEngine.Object uses Unity's overloaded null comparison, so a destroyed one also
        /// counts as dead.
        /// </summary>
        public static bool Is(MonoUpdatable u) => u != null && !u.IsDestroyed;
        public static bool Is(FixTransform f) => f != null && !f.IsDestroyed;
        public static bool Is(Object o) => o != null; // UnityEngine.Object: fake-null aware
    }
}
