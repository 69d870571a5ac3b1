/*
 * Attribute that stores a PermissionLevel, set through its constructor.
 */
using System;

namespace TalvoTor
{
    public class HostApiPermission : Attribute
    {
        public PermissionLevel PermissionLevel;
        public HostApiPermission(PermissionLevel level)
        {
            PermissionLevel = level;
        }
    }
}
