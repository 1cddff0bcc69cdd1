using UnityEngine;

namespace OnTogetherMods.Shared
{
    // The object that draws the shared icon row; IconBar.EnsureHost makes it.
    internal sealed class IconBarHost : MonoBehaviour
    {
        private void OnGUI()
        {
            IconBar.HostGUI(gameObject);
        }

        private void OnDestroy()
        {
            IconBar.HostDestroyed();
        }
    }
}
