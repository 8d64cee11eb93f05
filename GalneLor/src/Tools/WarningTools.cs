/*
 * Provides extension methods that turn a Warning into display material: localized text chosen from
 * its Type, and an icon chosen from its IsError flag. The two methods are independent, so a
 * NotFound warning flagged as an error gets the not-found text with the error icon.
 */
using GalneLor.Resources;
using System.Windows.Media.Imaging;
using GalneLor.Common;

namespace GalneLor.Tools
{
    public static class WarningTools
    {
        /// <summary>
        /// Maps each warning type to its localized text; unlisted types fall back to the generic
        /// unexpected error text.
        /// </summary>
        public static string GetLocalizedDescription(this Warning warning)
        {
            // Only warning.Type decides the text here; IsError has no effect on it.
            switch (warning.Type)
            {
                case WarningEnum.NotFound:
                    return Strings.Warning_NotFound;
                case WarningEnum.ConnectionLost:
                    return Strings.Warning_ConnectionLost;
                case WarningEnum.MissingPrivileges:
                    return Strings.Warning_MissingPrivileges;
                case WarningEnum.ConflictsOccurred:
                    return Strings.Warning_ConflictsOccurred;
                case WarningEnum.ElementInUse:
                    return Strings.Warning_ElementInUse;
                case WarningEnum.ElementLocked:
                    return Strings.Warning_ElementLocked;
                case WarningEnum.PathTooLong:
                    return Strings.Warning_PathTooLong;
                case WarningEnum.SpacesInElement:
                    return Strings.Warning_SpacesInElement;
                case WarningEnum.InvalidFileCharacter:
                    return Strings.Warning_InvalidFileCharacter;
                case WarningEnum.Unauthorized:
                    return Strings.Warning_Unauthorized;
                case WarningEnum.NotEnoughDiskSpace:
                    return Strings.Warning_NotEnoughDiskSpace;
                // QuotaExceeded reads Strings.QuotaError, not a Warning_ resource.
                case WarningEnum.QuotaExceeded:
                    return Strings.QuotaError;
                // A WarningEnum member added without a case here gets the generic text and causes
                // no compile error.
                default:
                    return Strings.Warning_UnexpectedError;
            }
        }

        /// <summary>
        /// The error icon wins whenever IsError is set, whatever the warning type.
        /// </summary>
        public static BitmapImage GetImage(this Warning warning)
        {
            if (warning.IsError)
            {
                return IconHelper.ImageError;
            }

            // Every warning not flagged as an error gets this icon, whatever its type.
            return IconHelper.ImageWarning;
        }
    }
}
