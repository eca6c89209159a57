// Stand-in for the PlantEasily mod, which can't be had here: only the members PlantEasilyFix looks
// up by name. NoInlining keeps each method a body of its own, as Harmony patches it.
using System.Runtime.CompilerServices;

namespace Advize_PlantEasily
{
    public class GhostGrid
    {
        public static int _gridVersion;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void BuildGrid()
        {
            _gridVersion++;
        }
    }

    public class PlacementState
    {
        public static string LastSelectedPlantName;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SetReferences(string plantName)
        {
            LastSelectedPlantName = plantName;
        }
    }
}
