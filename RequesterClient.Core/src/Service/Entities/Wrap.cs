/*
 * Base for observable wrappers around a reference-type entity. The entity is visible only to
 * subclasses, and a null entity is rejected at construction with ArgumentNullException.
 */
using System;
using SelmeVex.TeleService.RequesterClient.Core.Utils;

namespace SelmeVex.TeleService.RequesterClient.Core.Service.Entities
{
    public abstract class Wrap<T> : SafeObservableObject where T:class
    {
        protected T Entity { get; }

        protected Wrap(T entity)
        {
            if (entity == null)
                throw new ArgumentNullException(nameof(entity));

            Entity = entity;
        }
    }
}
