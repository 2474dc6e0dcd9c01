/*
 * Turns an Autodesk permission action into a readable label for display.
 */
using ixvoTra.Sync.Storages.Providers.Autodesk.Permissions;

namespace ixvoTra.Sync.Storages.Extensions;

public static class AutodeskExtensions
{
    public static string ToDisplayName(this AutodeskPermissionAction action)
    {
        // Listed actions get title-cased labels, and PUBLISH_MARKUP is split into two words; any
        // other value falls back to its enum ToString text.
        return action switch
        {
            AutodeskPermissionAction.PUBLISH => "Publish",
            AutodeskPermissionAction.VIEW => "View",
            AutodeskPermissionAction.DOWNLOAD => "Download",
            AutodeskPermissionAction.COLLABORATE => "Collaborate",
            AutodeskPermissionAction.PUBLISH_MARKUP => "Publish Markup",
            AutodeskPermissionAction.EDIT => "Edit",
            AutodeskPermissionAction.CONTROL => "Control",
            _ => action.ToString()
        };
    }
}
