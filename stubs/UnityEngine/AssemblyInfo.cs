// Stand-in for UnityEngine's assembly attributes: the game, CUCoreLib and BepInEx stand-ins reach the internal Assets/scene API.
using System.Runtime.CompilerServices;
[assembly: InternalsVisibleTo("Assembly-CSharp")]
[assembly: InternalsVisibleTo("CUCoreLib")]
[assembly: InternalsVisibleTo("BepInEx")]
