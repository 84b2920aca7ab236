using System.Runtime.CompilerServices;

// The tests reach the internal lease, completion and discovery records directly.
[assembly: InternalsVisibleTo("Talletix.Tests")]
