using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// UIManager. Shows the detail lines (0 status, 1 step, 2 action, 3 current file, 4 progress), the notice and the error window.
/// </summary>
[System.CLSCompliant(false)]
public class UIManager : MonoBehaviour
{
    //Singleton instance of UIManager
    private static UIManager _instance;

    public Text[] _details;
    public Text _noticeText;
    public GameObject _noticeWindow;
    public GameObject _errorWindow;

    //Singleton Accessor
    public static UIManager GetInstance()
    {
        if (_instance == null)
        {
            _instance = new UIManager();
        }

        return _instance;
    }

    private void Awake()
    {
        _instance = this;
    }

    public static void SetDetail(string text, int index)
    {
        GetInstance()._details[index].text = text;
    }

    public void SetNoticeText(string text)
    {
        _noticeText.text = text;
    }

    public void ShowNotice()
    {
        _noticeWindow.SetActive(true);
    }

    public void ShowError()
    {
        _errorWindow.SetActive(true);
    }

    public void ExitApplication()
    {
        Application.Quit();
    }
}
