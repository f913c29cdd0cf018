// Stand-in for UnityEngine's assembly attributes: the game, CUCoreLib and BepInEx stand-ins reach the internal Assets/scene API;
// the tests, playing the physics engine that is not simulated here, fill in the contacts they deliver.
using System.Runtime.CompilerServices;
[assembly: InternalsVisibleTo("Assembly-CSharp")]
[assembly: InternalsVisibleTo("CUCoreLib")]
[assembly: InternalsVisibleTo("BepInEx")]
[assembly: InternalsVisibleTo("NewDescents.Tests")]
