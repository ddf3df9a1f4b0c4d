/*
 * A realm wraps an SDK realm record, turning a missing id into Guid.Empty and missing brand or
 * region into empty strings. Equality and hashing are both based on the id together with the
 * trimmed "brand region" full name.
 */
using System;
using Remote.Sdk.Models;
using SQLite;

namespace SelmeVex.TeleService.RequesterClient.Core.Model.Realm
{
    public class Realm : IStorableModel<Guid>, IEquatable<Realm>
    {
        public Realm()
        {
            entity = new RealmData();
        }
        public Realm(RealmData entity)
        {
            this.entity = entity;
        }

        public Guid Id
        {
            get => entity.Id ?? Guid.Empty;
            set => entity.Id = value;
        }

        public string Brand
        {
            get => entity.Brand ?? string.Empty;
            set => entity.Brand = value;
        }

        public string Region
        {
            get => entity.Region ?? string.Empty;
            set => entity.Region = value;
        }

        [Ignore]
        public string FullName => $"{entity.Brand} {entity.Region}".Trim();

        public bool Equals(Realm other) => Id.Equals(other.Id) && FullName.Equals(other.FullName);

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            var model = obj as Realm;
            return model != null && Equals(model);
        }

        public override int GetHashCode()
        {
            // ReSharper disable once NonReadonlyMemberInGetHashCode
            return Id.GetHashCode() * 3253 ^ FullName.GetHashCode();
        }

        private readonly RealmData entity;
    }
}
