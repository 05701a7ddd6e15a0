using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("Garvovex.Connectors.SDK.Common")]
[assembly: InternalsVisibleTo("Tests")]
