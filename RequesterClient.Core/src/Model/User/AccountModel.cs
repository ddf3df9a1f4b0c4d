/*
 * An account is a contact with registration-form fields, password and email confirmation, that are
 * excluded from storage, plus a stored permissions string. Whenever that string changes, it is
 * parsed into permission flags that HasPermission then checks. Equality and hashing build on the
 * contact's and add the four string fields.
 */
using System;
using System.Collections.Generic;
using SQLite;
using TeleService.Shared.Permissions;

namespace SelmeVex.TeleService.RequesterClient.Core.Model.User
{
    public class AccountModel : Contacts.Contact, IEquatable<AccountModel>
    {
        [Ignore]
        public string EmailConfirmation { get => emailConfirmation; set => Set(ref emailConfirmation, value); }

        [Ignore]
        public string Password { get => password; set => Set(ref password, value); }

        [Ignore]
        public string PasswordConfirmation { get => passwordConfirmation; set => Set(ref passwordConfirmation, value); }

        /// <summary>
        /// The one non-Ignore field here. It is re-parsed only when Set reports a real change, so
        /// assigning the same string does not parse again.
        /// </summary>
        public string Permissions
        {
            get => permissions;
            set
            {
                if (Set(ref permissions, value))
                {
                    parsedPermissions = PermissionsHelper.ParsePermission(value);
                }
            }
        }

        [Ignore]
        public bool IsAuthenticated => !string.IsNullOrEmpty(Email) && Id != Guid.Empty;


        private string password;
        private string emailConfirmation;
        private string passwordConfirmation;
        private string permissions;
        /// <summary>
        /// Keeps its enum default until Permissions is first assigned a changed value.
        /// </summary>
        private Permission parsedPermissions;


        public AccountModel()
        {
        }

        public AccountModel(Remote.Sdk.Models.UserProfile userProfile) : base(userProfile)
        {
        }

        public AccountModel(Remote.Sdk.Models.UserProfileShort userProfile) : base(userProfile)
        {
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }
            var model = obj as AccountModel;
            return model != null && Equals(model);
        }

        /// <summary>
        /// The base contact comparison runs first. Then the confirmation, password and permissions
        /// strings must match exactly, with null equal to null.
        /// </summary>
        public bool Equals(AccountModel other)
        {
            if (!base.Equals(other))
            {
                return false;
            }
            return
                string.Equals(emailConfirmation, other.emailConfirmation) &&
                string.Equals(password, other.password) &&
                string.Equals(passwordConfirmation, other.passwordConfirmation) &&
                string.Equals(permissions, other.permissions);
        }

        /// <summary>
        /// Combines the base hash with the four string hashes using a fixed seed and multiplier.
        /// The default string comparer hashes null to 0, so unset fields still contribute a value.
        /// </summary>
        public override int GetHashCode()
        {
            var hashCode = 1445711250;
            hashCode = hashCode * -1521134295 + base.GetHashCode();
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(EmailConfirmation);
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Password);
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(PasswordConfirmation);
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Permissions);
            return hashCode;
        }

        /// <summary>
        /// True only when every bit of the requested flag is present in the parsed permissions.
        /// </summary>
        public bool HasPermission(Permission permission)
        {
            return parsedPermissions.HasFlag(permission);
        }
    }
}
