/*
 * Lists a scene's images so one can be picked. Tapping an image reports that scene image's id to
 * backScreen through BackedProcess and unloads the SceneImageSelect scene. The back button unloads
 * without reporting and calls the optional backDoNothing hook. drawView adds only tap listeners,
 * so long presses do nothing here.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UniRx;

public class SceneImageSelectController : SceneViewController
{
  private IBackDoNothing backDoNothing;

  // Start is called before the first frame update
  void Start()
  {
    drawView();
  }

  public void SetBackDoNothing(IBackDoNothing backDoNothing)
  {
    this.backDoNothing = backDoNothing;
  }

  public void OnClickSceneImage(GameObject obj)
  {
    var si = obj.GetComponent<SceneImage>().GetSceneImage();
    backScreen.BackedProcess(si.GetId());
    SceneManager.UnloadSceneAsync("Scenes/Make/SceneImageSelect");
  }

  public void OnClickBackButton()
  {
    SceneManager.UnloadSceneAsync("Scenes/Make/SceneImageSelect");
    if (backDoNothing != null) backDoNothing.BackDoNothing();
  }

  public override void drawView()
  {
    base.drawView();
    foreach (Transform imageTransform in ImageArea.transform)
    {
      var item = imageTransform.gameObject;
      var image = item.GetComponent<Image>();
      var sceneImage = item.GetComponent<SceneImage>();

      LongPressButton longPressButton = item.GetComponent<LongPressButton>();
      longPressButton.onClick.AddListener(() =>
      {
        OnClickSceneImage(item);
      });
    }
  }
}
