/*
 * Field attribute holding the one character that stands for a Permission member in permission
 * strings; internal, so only its own assembly applies it.
 */
using System;

namespace TeleService.Shared.Permissions
{
    [AttributeUsage(AttributeTargets.Field)]
    internal sealed class PermissionValueAttribute : Attribute
    {
        public PermissionValueAttribute(char character)
        {
            PermissionCharacter = character;
        }

        public char PermissionCharacter { get; }
    }
}
