/*
 * Turns lambdas that read properties, such as () => account.Phone, into "replace" patch
 * operations. Each operation carries the property's current value, and the public overload handles
 * any number of them. The private overload maps a few account property names to the target profile
 * field names. For example, Phone becomes "PhoneNumber" and CompanyName becomes "Company".
 */
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;
using Remote.Sdk.Models;

namespace SelmeVex.TeleService.RequesterClient.Core.Model.User
{
    public static class AccountDataPatchParams
    {
        public static List<PatchParams> AccountToUserProfileViewModelMapper(
           params Expression<System.Func<object>>[] properties)
        {
            var result = new List<PatchParams>();

            foreach (Expression<System.Func<object>> property in properties)
            {
                // cast to a MemberExpression or a UnaryExpression containing a MemberExpression
                var memberExpression = property.Body as MemberExpression;
                // A value-type property is boxed to object, which wraps the member access in a
                // Convert UnaryExpression, so the operand is unwrapped. Lambdas whose body is not
                // a property access, such as a field or a method call, are skipped without any
                // error.
                var unaryExpression = property.Body as UnaryExpression;
                if (memberExpression == null)
                {
                    memberExpression = unaryExpression?.Operand as MemberExpression;
                }
                var propertyInfo = memberExpression?.Member as PropertyInfo;

                if (propertyInfo != null)
                    result.Add(new PatchParams()
                    {
                        Op = "replace",
                        Path = AccountToUserProfileViewModelMapper(propertyInfo.Name),
                        Value = property.Compile().Invoke()
                    });
            }

            return result;
        }
        /// <summary>
        /// Any name that is not listed passes through unchanged, so most properties keep their own
        /// name as the patch path.
        /// </summary>
        private static string AccountToUserProfileViewModelMapper(string propertyName)
        {
            switch (propertyName)
            {
                case "CompanyName":
                    return "Company";
                case "Address":
                    return "CompanyAddress";
                case "Phone":
                    return "PhoneNumber";
                case "UserIcon":
                    return "ProfileImage";
                default:
                    return propertyName;
            }
        }
    }
}
