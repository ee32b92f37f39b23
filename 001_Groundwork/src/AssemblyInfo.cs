using System.Runtime.CompilerServices;

// The tests drive the part's internal systems the way its own files do.
[assembly: InternalsVisibleTo("Tests")]
