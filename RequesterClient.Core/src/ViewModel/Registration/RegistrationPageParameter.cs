/*
 * Carries the account model and realm ids from one registration page to the next as a read-only
 * pair; RegistrationAccountDataViewModel reads both in Initialize.
 */
using System;
using System.Collections.Generic;
using SelmeVex.TeleService.RequesterClient.Core.Model.User;

namespace SelmeVex.TeleService.RequesterClient.Core.ViewModel.Registration
{
    public class RegistrationPageParameter
    {
        public AccountModel AccountModel { get; }
        public List<Guid> RealmIds { get; }

        public RegistrationPageParameter(AccountModel accountModel, List<Guid> realmIds)
        {
            AccountModel = accountModel;
            RealmIds = realmIds;
        }
    }
}
