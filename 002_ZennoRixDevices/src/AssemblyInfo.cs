using System.Runtime.CompilerServices;

// The stand-in drive reads the frame constants of DiscoveryUART from here.
[assembly: InternalsVisibleTo("PldDevice")]
