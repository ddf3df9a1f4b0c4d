/*
 * Declares a Preserve attribute, usable on nearly every member kind, with AllMembers and
 * Conditional flags; this is the shape the Xamarin linker recognises by name for members it must
 * keep.
 */
#pragma warning disable CS1591

#pragma warning disable 0105
using System;
using System.Diagnostics.CodeAnalysis;
using System.Dynamic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Xml.Serialization;
using Refit;
#pragma warning restore 0105

namespace Remote.Core.Droid.RefitInternalGenerated
{
    using global::System.Threading.Tasks;

    [ExcludeFromCodeCoverage]
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Enum | AttributeTargets.Constructor | AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Event | AttributeTargets.Interface | AttributeTargets.Delegate)]
    sealed class PreserveAttribute : Attribute
    {
        #pragma warning disable 0649
        /// <summary>
        /// These fields are set only through attribute syntax, so warning 0649 about never-assigned
        /// fields is silenced.
        /// </summary>
        public bool AllMembers;
        public bool Conditional;
        #pragma warning restore 0649
    }
}
#pragma warning restore CS1591
