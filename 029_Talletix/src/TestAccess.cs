using System.Runtime.CompilerServices;

// The tests reach the internal message builders and the visual profile contract directly.
[assembly: InternalsVisibleTo("Talletix.Tests")]
