// Stand-in for the game's own assembly: types that only the full game has (the demo build leaves this file out).
using UnityEngine;

// The final lab's escape countdown.
public class EndLabScript : MonoBehaviour
{
    public bool doTimer;
}

public class BlueHeart : MonoBehaviour { }

public class WWMRLight : MonoBehaviour { }
