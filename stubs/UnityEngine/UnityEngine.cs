// Stand-in for the Unity engine, which can't be had here: only the members PlantEasilyFix calls.
// It has no frames and no clock, so a coroutine runs through to its end at once.
using System.Collections;

namespace UnityEngine
{
    public class MonoBehaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            while (routine.MoveNext()) { }
            return new Coroutine();
        }
    }

    public class Coroutine
    {
    }

    public class WaitForSecondsRealtime
    {
        public WaitForSecondsRealtime(float time)
        {
        }
    }
}
