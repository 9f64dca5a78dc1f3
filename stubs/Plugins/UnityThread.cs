// Replacement for the outside UnityThread plug-in: only initUnityThread, which makes its one holder GameObject.
using UnityEngine;

public class UnityThread : MonoBehaviour
{
    private static UnityThread _instance;

    public static void initUnityThread(bool visible = false)
    {
        if (_instance != null) return;
        _instance = new GameObject("UnityThread").AddComponent<UnityThread>();
    }
}
