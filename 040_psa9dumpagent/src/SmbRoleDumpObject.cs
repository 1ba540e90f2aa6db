/*
 * Completes a Role from the smb_ tables: whether it is built in, its general permissions and its
 * service permissions. The role row is required, and its absence throws BUException. Each
 * permission query has its own handler that logs a warning and leaves that part unset, so the role
 * is still dumped. The limits-and-permissions object is replaced before either query runs.
 */
using System;
using System.Collections.Generic;

using psadumpagent;

using psadumpschema;
using Type = psadumpschema.Types.CBoolean;

namespace psa9dumpagent
{
    internal class SmbRoleDumpObject : PSADumpObject
    {
        private Role _role;

        public SmbRoleDumpObject(Psa9DumpAgent dumpAgent, IRolesOwner owner, Role role) : base(dumpAgent, owner)
        {
            _role = role;
        }

        public override void dump()
        {
            using (var record = DumpEnv.db.query("SELECT isBuiltIn FROM smb_roles WHERE id = ?", _role.id))
            {
                // A role id with no row aborts the whole dump of this role.
                if (record.next() == false)
                {
                    throw new BUException(String.Format("Role {0} not found", _role.name));
                }

                // Only the value 1 counts as built in; any other value gives false.
                _role.isBuiltIn = new Type(record.getInt32("isBuiltIn") == 1);
            }

            _role.limitsAndPermissions = new RoleLimitsAndPermissions();

            // collect permissions

            Dictionary<string, bool> permissions = new Dictionary<string, bool>();
            try
            {
                using (var record = DumpEnv.db.query(
                    "SELECT smb_generalpermissions.code, smb_rolegeneralpermissions.isAllowed " +
                    "FROM smb_roles " +
                        "INNER JOIN smb_rolegeneralpermissions ON smb_roles.id = smb_rolegeneralpermissions.roleId " +
                        "INNER JOIN smb_generalpermissions ON smb_generalpermissions.id = smb_rolegeneralpermissions.generalPermissionId " +
                    "WHERE smb_roles.id = ?", 
                    _role.id))
                {
                    while (record.next())
                    {
                        // Keyed by permission code. A code repeated for the role makes Add throw,
                        // and the handler then leaves permission unset.
                        permissions.Add(record[0], record.getInt32("isAllowed") == 1);
                    }

                    // Write back the permissions to the DB document.
                    _role.limitsAndPermissions.permission = dumpPermissions(permissions);
                }
            }
            catch (Exception ex)
            {
                // Permissions are a "best effort" item, 
                // so don't let problems prevent us from getting the main role info.
                DumpEnv.addWarning(@"Unable to backup permissions for role " + _role.name);
                DumpEnv.ignoreException(ex);
            }

            // collect service permissions
            List<RoleServicePermission> collection = new List<RoleServicePermission>();
            try
            {
                using (var record = DumpEnv.db.query(
                    "SELECT smb_serviceProviders.classname, smb_serviceInstances.description, smb_serviceInstances.externalId, smb_servicePermissions.serviceInstanceId, " +
                    "smb_servicePermissions.permissionCode, smb_servicePermissions.class " +
                    "FROM smb_serviceProviders " +
                        "INNER JOIN smb_serviceInstances ON smb_serviceInstances.serviceProviderId = smb_serviceProviders.id " +
                        "INNER JOIN smb_servicePermissions ON smb_servicePermissions.serviceInstanceId = smb_serviceInstances.id AND smb_servicePermissions.serviceProviderId = smb_serviceProviders.id " +
                        "INNER JOIN smb_roleServicePermissions ON smb_roleServicePermissions.servicePermissionId = smb_servicePermissions.id " +
                    "WHERE smb_roleServicePermissions.roleId = ?",
                    _role.id))
                {
                    while (record.next())
                    {
                        // The arguments map the columns as classname, permissionCode, class,
                        // externalId and description, followed by a flag that is always true.
                        collection.Add(new RoleServicePermission(record[0], record[4], record[5], record[2], record[1], true));
                    }

                    // Write back the service permissions to the DB document.
                    _role.limitsAndPermissions.servicePermission = collection;
                }
            }
            catch (Exception ex)
            {
                // Permissions are a "best effort" item, 
                // so don't let problems prevent us from getting the main role info.
                DumpEnv.addWarning("Unable to backup service permissions for role " + _role.name);
                DumpEnv.ignoreException(ex);
            }
        }

        /// <summary>
        /// Produces one RolePermission per entry, pairing the permission code with its allowed
        /// flag.
        /// </summary>
        private List<RolePermission> dumpPermissions(Dictionary<string, bool> permissions)
        {
            //  create node for each permission
            List<RolePermission> ret = new List<RolePermission>(permissions.Count);
            foreach (var permission in permissions)
            {
                ret.Add(new RolePermission(permission.Key, new Type(permission.Value)));
            }
            return ret;
        }
    }
}
