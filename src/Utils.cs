using UnityEngine;

namespace RuneFoxMods
{
    internal static class Utils
    {
        /// <summary>
        /// The root itself when it has that name, else the first match among its descendants,
        /// depth first; null when none.
        /// </summary>
        public static Transform FindChildInTree(Transform root, string name)
        {
            if (root.name == name) return root;
            foreach (Transform child in root)
            {
                var found = FindChildInTree(child, name);
                if (found != null) return found;
            }
            return null;
        }

        public static string RemoveCloneNaming(string name)
        {
            const string cloneSuffix = "(Clone)";
            return name.EndsWith(cloneSuffix) ? name.Substring(0, name.Length - cloneSuffix.Length) : name;
        }
    }
}
