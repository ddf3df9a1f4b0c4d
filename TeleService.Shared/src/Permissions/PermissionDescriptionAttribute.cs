/*
 * Attribute for fields only that holds a description string, set once in the constructor and read
 * back through Description.
 */
using System;

namespace TeleService.Shared.Permissions
{
    [AttributeUsage(AttributeTargets.Field)]
    internal sealed class PermissionDescriptionAttribute : Attribute
    {
        public PermissionDescriptionAttribute(String description)
        {
            // Stored exactly as passed, with no check for null or empty text.
            Description = description;
        }

        public String Description { get; }
    }
}
