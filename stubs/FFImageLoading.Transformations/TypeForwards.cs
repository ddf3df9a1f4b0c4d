// Stand-in for Xamarin.FFImageLoading.Transformations (not served here): its transformation types are declared in the FFImageLoading stand-in and forwarded from here.
// Seam: none; a name such as FFImageLoading.Transformations.CircleTransformation, FFImageLoading.Transformations resolves to FFImageLoading's type.
using System.Runtime.CompilerServices;
using FFImageLoading.Transformations;

[assembly: TypeForwardedTo(typeof(CircleTransformation))]
