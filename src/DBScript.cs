using System;
using System.Collections.Generic;
using System.Text;

namespace ScriptDatabase
{
    public class DBScript
    {
        /// <summary>
        /// One GRANT or DENY statement for each permission, each followed by GO; an empty list
        /// gives an empty string.
        /// </summary>
        public static string ScriptDBPermissions(List<DBInfo.DBOjectPermissions> permissions)
        {
            StringBuilder sb = new StringBuilder();

            foreach (DBInfo.DBOjectPermissions p in permissions)
            {
                sb.AppendFormat("{0} {1} ON [dbo].[{2}] TO [{3}]", p.StateDesc, p.PermissionName, p.ObjectName, p.UserName);
                sb.AppendLine("");
                sb.AppendLine("GO");
            }

            return sb.ToString();
        }
    }
}
