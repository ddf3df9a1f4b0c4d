using System;

namespace SelmeVex.TeleService.RequesterClient.Droid.RefitInternalGenerated
{
    // A preservation marker type that is declared by name rather than referenced from a library.
    // Placing it on a type or member asks the Xamarin linker to keep it even when no static
    // reference to it is seen.
    [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
#pragma warning disable
    [global::System.AttributeUsage (global::System.AttributeTargets.Class | global::System.AttributeTargets.Struct | global::System.AttributeTargets.Enum | global::System.AttributeTargets.Constructor | global::System.AttributeTargets.Method | global::System.AttributeTargets.Property | global::System.AttributeTargets.Field | global::System.AttributeTargets.Event | global::System.AttributeTargets.Interface | global::System.AttributeTargets.Delegate)]
    sealed class PreserveAttribute : System.Attribute {
        //
        // Summary:
        //     if true, the preserve is conditional on a feature defined by another assembly.
        public bool Conditional;

        //
        // Summary:
        //     if true, the preserve is defined for every member
        public bool AllMembers;

        /// <summary>
        /// Both fields default to false, so a bare Preserve keeps only the marked item itself.
        /// </summary>
        public PreserveAttribute()
        {
        }
    }
}
