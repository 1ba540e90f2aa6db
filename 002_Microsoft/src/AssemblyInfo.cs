using System.Runtime.CompilerServices;

// The provider's native half, which called these internal types, was built into this assembly;
// the example that plays its part and the tests are let in instead.
[assembly: InternalsVisibleTo("IisProvider")]
[assembly: InternalsVisibleTo("Tests")]
