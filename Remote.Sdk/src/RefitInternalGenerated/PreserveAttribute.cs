/*
 * Declares an internal attribute with two boolean flags that can mark types, members, delegates,
 * enums and events; it has no logic, so any effect comes from code that reads it.
 */
using System;
using System.Diagnostics.CodeAnalysis;

// ReSharper disable RedundantNullableFlowAttribute
// ReSharper disable RedundantNameQualifier
#pragma warning disable 8618
namespace Remote.Sdk.RefitInternalGenerated
{
    // Keeps this logic-free type out of coverage reports.
    [ExcludeFromCodeCoverage]
    [AttributeUsage (AttributeTargets.Class | AttributeTargets.Constructor | AttributeTargets.Delegate | AttributeTargets.Enum | AttributeTargets.Event | AttributeTargets.Field | AttributeTargets.Interface | AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Struct)]
    #pragma warning disable 612, 618
    #pragma warning disable 465      
    sealed class PreserveAttribute : System.Attribute
    {
        // Fields
        public bool AllMembers;

        /// <summary>
        /// With no constructor parameters, both flags start false and can only be set as named
        /// arguments, e.g. [Preserve(AllMembers = true)].
        /// </summary>
        public bool Conditional;
    }
}
#pragma warning restore 1591
