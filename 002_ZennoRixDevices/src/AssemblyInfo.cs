using System.Runtime.CompilerServices;

// The stand-in drive and the tests read the frame constants of DiscoveryUART from here.
[assembly: InternalsVisibleTo("PldDevice")]
[assembly: InternalsVisibleTo("PldConfigurator.Tests")]
