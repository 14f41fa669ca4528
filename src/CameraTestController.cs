using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;

/// <summary>
/// Camera screen: shows the camera and saves a shot as a new image of the type the image list gave.
/// </summary>
public class CameraTestController : MonoBehaviour
{
    public RawImage CameraImage;

    GameDm game;
    IBackScreen backScreen;
    int type;
    WebCamTexture webCamTexture;

    void Start()
    {
        webCamTexture = new WebCamTexture();
        CameraImage.texture = webCamTexture;
        webCamTexture.Play();
    }

    public void SetGame(GameDm game)
    {
        this.game = game;
    }

    public void SetBackScreen(IBackScreen backScreen)
    {
        this.backScreen = backScreen;
    }

    public void SetType(int type)
    {
        this.type = type;
    }

    public void OnClickShootButton()
    {
        //カメラの今のフレームをテクスチャにする
        Texture2D texture = new Texture2D(webCamTexture.width, webCamTexture.height);
        texture.SetPixels(webCamTexture.GetPixels());
        texture.Apply();

        // Named and stored as ImageEditController stores a crop: the name from the game's image
        // counter, the path from the id that the first Save gives.
        game.IncrementImageCounter();
        var image = new ImageDm(-1, game.GetId(), "image" + game.GetImageCounter(), string.Empty, type);
        image.Save();

        var path = game.GetId() + "/image" + image.GetId() + ".jpg";
        ImageUtil.WriteFile(path, texture);
        image.SetPath(path);
        image.Save();
        Destroy(texture);

        SceneManager.UnloadSceneAsync("Scenes/Make/CameraTest");

        backScreen.BackedProcess(-1);
    }

    public void OnClickBackButton()
    {
        SceneManager.UnloadSceneAsync("Scenes/Make/CameraTest");
    }

    void OnDestroy()
    {
        webCamTexture.Stop();
    }
}
