/*
 * Enumerates how a permission is presented: toggle, button, info or display; Toggle is zero.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum PermissionControl
    {
        Toggle,
        Button,
        Info,
        Display
    }
}
