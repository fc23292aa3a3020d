using TortaTra.UI;

namespace TortaTra.Compat
{
    /// <summary>
    /// Gives Let's Build its page in the panel.
    /// </summary>
    internal static class LetsBuild
    {
        internal static void Hook()
        {
            TortaTraPanel.AddModTab("zenderen.valheim.letsbuild", "lb", "LetsBuild", 1);
        }
    }
}
