/*
 * Converts between Permission flags and compact strings in which each member is one character from
 * its PermissionValue attribute. Every public method walks the members from Enum.GetValues and
 * gets each character through GetChar, which reads the attribute by reflection once per member and
 * caches it in a locked dictionary; GetDescription caches descriptions the same way. A member
 * without the attribute, such as None, yields '\0', which the listing and validation methods skip.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace TeleService.Shared.Permissions
{
    /// <summary>
    /// One row of GetList: the member's character key, its description text and its name.
    /// </summary>
    public class PermissionInfo
    {
        public char Key { get; set; }
        public string Description { get; set; }
        public string Name { get; set; }
    }

    public static class PermissionsHelper
    {
        /// <summary>
        /// Lazy per-member caches filled through reflection, so each attribute is read once per
        /// member. These are plain dictionaries, each locked while it is read or filled.
        /// </summary>
        private static readonly Dictionary<Permission, string> descriptions = new Dictionary<Permission, string>();
        private static readonly Dictionary<Permission, char> characters = new Dictionary<Permission, char>();

        /// <summary>
        /// ORs in, for each character, the first member whose character matches; unknown characters
        /// are ignored and repeats add nothing, so "aba" gives IncidentCreate |
        /// IncidentChangeState. Cost is characters times members, and a null string throws on
        /// enumeration.
        /// </summary>
        public static Permission ParsePermission(string permissions)
        {
            Permission permission = Permission.None;
            var permissionValues = System.Enum.GetValues(typeof(Permission));
            foreach (char character in permissions)
            {
                foreach (Permission permissionValue in permissionValues)
                {
                    if (GetChar(permissionValue) == character)
                    {
                        permission |= permissionValue;
                        break;
                    }
                }
            }
            return permission;
        }

        /// <summary>
        /// Appends the character of each set bit in ascending member order, since Enum.GetValues
        /// sorts by value, so IncidentChangeState | IncidentCreate gives "ab". None adds nothing
        /// because its AND is always zero.
        /// </summary>
        public static string SplitPermissionEnum(Permission value)
        {
            System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
            foreach (Permission permissionValue in System.Enum.GetValues(typeof(Permission)))
            {
                if ((value & permissionValue) != Permission.None)
                    stringBuilder.Append(GetChar(permissionValue));
            }
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Maps each member that has a character to it; the second GetChar call returns the cached
        /// value.
        /// </summary>
        public static Dictionary<Permission, char> CreateValueCharDictionary()
        {
            var permissionValues = System.Enum.GetValues(typeof(Permission));
            Dictionary<Permission, char> permissionDictionary = new Dictionary<Permission, char>();
            foreach (Permission permissionValue in permissionValues)
            {
                if (GetChar(permissionValue) != '\0')
                    permissionDictionary.Add(permissionValue, GetChar(permissionValue));
            }
            return permissionDictionary;
        }

        /// <summary>
        /// One entry per member that has a character; Description is null when the member lacks
        /// PermissionDescriptionAttribute.
        /// </summary>
        public static List<PermissionInfo> GetList()
        {
            var permissionValues = System.Enum.GetValues(typeof(Permission));
            List<PermissionInfo> permissionInfoList = new List<PermissionInfo>();
            foreach (Permission permissionValue in permissionValues)
            {
                var character = GetChar(permissionValue);
                if (character != '\0')
                {
                    var permissionInfo = new PermissionInfo()
                    {
                        Key = character,
                        Description = GetDescription(permissionValue),
                        Name = permissionValue.ToString()
                    };
                    permissionInfoList.Add(permissionInfo);
                }
            }
            return permissionInfoList;
        }

        /// <summary>
        /// Checks only whether the member's character occurs in the string. For None the character
        /// is '\0', so the result is false unless the string holds that character.
        /// </summary>
        public static bool HasPermission(string permissionsString, Permission permission)
        {
            char permissionCharacter = GetChar(permission);
            return permissionsString.IndexOf(permissionCharacter) != -1;
        }

        /// <summary>
        /// Validate the permission string.
        /// It can not duplicate values, and must only contain valid permission characters.
        /// </summary>
        /// <param name="permissions">Permissions string</param>
        /// <returns>True if the permission string is valid</returns>
        public static bool IsPermissionsStringValid(string permissions)
        {
            // Collects every assigned character; one outside this set makes the string invalid.
            HashSet<char> allPermissionCharsSet = new HashSet<char>();
            foreach (Permission permission in System.Enum.GetValues(typeof(Permission)))
            {
                char c = GetChar(permission);
                if (c != '\0')
                    allPermissionCharsSet.Add(c);
            }

            bool containsOnlyValidPermissions = permissions.Cast<char>().All(permission => allPermissionCharsSet.Contains(permission));
            // Compares length with the distinct count: "aab" has 3 characters but 2 distinct, so
            // it fails. An empty string passes both checks and is valid.
            bool hasDuplicates = (permissions.Length != new HashSet<char>(permissions.ToCharArray()).Count);

            return containsOnlyValidPermissions && !hasDuplicates;
        }

        private static string GetDescription(Permission permission)
        {
            // The lock covers both the check and the fill, so concurrent first calls for one
            // member reflect only once.
            lock (descriptions)
            {
                if (!descriptions.ContainsKey(permission))
                {
                    var fieldInfo = typeof(Permission).GetRuntimeField(permission.ToString());
                    descriptions[permission] = (from PermissionDescriptionAttribute attribute
                                                in fieldInfo.GetCustomAttributes(typeof(PermissionDescriptionAttribute), false)
                                                select attribute.Description).FirstOrDefault();
                }
                return descriptions[permission];
            }
        }

        private static char GetChar(Permission permission)
        {
            lock (characters)
            {
                if (!characters.ContainsKey(permission))
                {
                    var fieldInfo = typeof(Permission).GetRuntimeField(permission.ToString());
                    // Takes the attribute's character, or '\0' when the field has none, and caches
                    // that result too, so a missing attribute is not looked up again.
                    characters[permission] = (from PermissionValueAttribute attribute
                                              in fieldInfo.GetCustomAttributes(typeof(PermissionValueAttribute), false)
                                              select attribute.PermissionCharacter).FirstOrDefault();
                }
                return characters[permission];
            }
        }
    }
}
