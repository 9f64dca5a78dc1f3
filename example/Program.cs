// The start: does Unity's part. It builds the scene of the job named on the command line, presses the job's
// button after the first frame and plays frames until the job ends (exit 0) or the time limit (exit 1).
// Usage: example <job> [<check-version url>], job one of client, update, reset-updates, connector,
// repair-patch, repair-client, repair-connector; run it from the launcher's folder.
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

string job = args[0];
string url = args.Length > 1 ? args[1] : null;

UIManager ui = new GameObject("UI").AddComponent<UIManager>();
ui._details = Enumerable.Range(0, 5).Select(i => new GameObject("Detail" + i).AddComponent<Text>()).ToArray();
ui._noticeText = new GameObject("Notice").AddComponent<Text>();
ui._noticeWindow = new GameObject("NoticeWindow");
ui._errorWindow = new GameObject("ErrorWindow");
new GameObject("VersionManager").AddComponent<VersionManager>();
new GameObject("Logo").AddComponent<KiringkuHover>();
new GameObject("Login").AddComponent<LoginManager>()._isLoggedIn = true;

Action press;
GameObject scene;
switch (job)
{
    case "client":
        scene = new GameObject("ClientManager");
        AddSliders(scene.AddComponent<QueueDownloader>());
        AddSliders(scene.AddComponent<QueueExtractor>());
        press = Manager(scene.AddComponent<ClientManager>(), "OnVersionMatch", "OnApiConnectFail").BeginClientInstaller;
        break;
    case "update":
    case "reset-updates":
        scene = new GameObject("UpdateManager");
        AddSliders(scene.AddComponent<QueueDownloader>());
        AddSliders(scene.AddComponent<QueueExtractor>());
        UpdateManager updates = Manager(scene.AddComponent<UpdateManager>(), "OnVersionMatch", "OnUpdateFinish", "OnApiConnectFail");
        press = job == "update" ? updates.CheckForUpdates : updates.ResetUpdates;
        break;
    case "connector":
        scene = new GameObject("ConnUpdateManager");
        AddSliders(scene.AddComponent<QueueDownloader>());
        Manager(scene.AddComponent<ConnUpdateManager>(), "OnVersionMatch", "OnSelfUpdateStart", "OnApiConnectFail");
        press = () => { };
        break;
    default:
        RepairUtil repair = new GameObject("RepairUtil").AddComponent<RepairUtil>();
        press = job == "repair-patch" ? repair.ResetPatchVersion : job == "repair-client" ? repair.SetClientVersion : repair.ResetConnector;
        break;
}

PlayerLoop.Play(1);
press();
return PlayerLoop.Play(seconds: 120) ? 0 : 1;

// The url sets the manager's _apiUpdateUrl; every UnityEvent prints its name, and the ones named end the job.
T Manager<T>(T manager, params string[] endings) where T : Component
{
    if (url != null) typeof(T).GetField("_apiUpdateUrl").SetValue(manager, url);
    foreach (FieldInfo field in typeof(T).GetFields().Where(f => f.FieldType == typeof(UnityEvent)))
    {
        ((UnityEvent)field.GetValue(manager)).AddListener(() =>
        {
            Debug.Log(field.Name);
            if (endings.Contains(field.Name)) Application.Quit();
        });
    }
    return manager;
}

// A queue's file, total and two glint sliders; each glint's handle carries an Image.
void AddSliders(Component queue)
{
    foreach (string name in new[] { "_fileProgressBar", "_totalProgressBar", "_fileGlintHandeler", "_totalGlintHandeler" })
    {
        Slider slider = new GameObject(name).AddComponent<Slider>();
        GameObject handle = new GameObject(name + "Handle");
        handle.AddComponent<Image>();
        slider.handleRect = handle.AddComponent<RectTransform>();
        queue.GetType().GetField(name).SetValue(queue, slider);
    }
}
