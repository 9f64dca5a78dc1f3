// Stand-in for the sign-in service's LoginManager: it signs no one in; the scene sets _isLoggedIn.
using UnityEngine;

public class LoginManager : MonoBehaviour
{
    //Singleton instance of LoginManager
    private static LoginManager _instance;

    public bool _isLoggedIn;

    //Singleton Accessor
    public static LoginManager GetInstance()
    {
        if (_instance == null)
        {
            _instance = new LoginManager();
        }

        return _instance;
    }

    private void Awake()
    {
        _instance = this;
    }

    public bool IsLoggedIn()
    {
        return _isLoggedIn;
    }
}
