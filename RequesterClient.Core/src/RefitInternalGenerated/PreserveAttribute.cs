using System;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;

using global::Refit;

namespace SelmeVex.TeleService.RequesterClient.Core.RefitInternalGenerated
{
#pragma warning disable
    /// <summary>
    /// Marker attribute that lets members be flagged for preservation; it carries only the two
    /// flags below and no logic, so any effect comes from whatever tool reads it.
    /// </summary>
    [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    [global::System.AttributeUsage(global::System.AttributeTargets.Class | global::System.AttributeTargets.Struct | global::System.AttributeTargets.Enum | global::System.AttributeTargets.Constructor | global::System.AttributeTargets.Method | global::System.AttributeTargets.Property | global::System.AttributeTargets.Field | global::System.AttributeTargets.Event | global::System.AttributeTargets.Interface | global::System.AttributeTargets.Delegate)]
    sealed class PreserveAttribute : global::System.Attribute
    {
        //
        // Summary:
        //     if true, the member and all of its children will preserved
        public bool AllMembers;

        //
        // Summary:
        //     if true, the member will be preserved if referenced
        public bool Conditional;
    }
#pragma warning restore
}
