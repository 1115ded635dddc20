// Kept out of the build: nothing calls this method and the ExtendedCultivator class it drives is not
// part of the code.
using BepInEx;

namespace ValheimCheatMenu
{
    public partial class Plugin : BaseUnityPlugin
    {
        private void SetExtendedCultivator(bool enabled)
        {
            ExtendedCultivator.Enabled = enabled;
            ExtendedCultivator.Refresh();
        }
    }
}
