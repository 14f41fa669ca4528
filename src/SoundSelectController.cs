/*
 * Lists every sound in SoundList as a text cell. With the play toggle on, tapping a cell previews
 * the sound; with it off, the cell's index goes to backScreen and the selection scene unloads. The
 * back button unloads without choosing and notifies backDoNothing when set.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;

public class SoundSelectController : MonoBehaviour {
  public GameObject ScrollViewContent;
  public GameObject TextCellPrefab;
  public Toggle PlayToggle;
  public IBackScreen backScreen;
  public IBackDoNothing backDoNothing;

  void Start () {
    showSounds();
  }

  void Update () {
    
  }

  public void SetBackScreen(IBackScreen backScreen) {
    this.backScreen = backScreen;
  }

  public void SetBackDoNothing(IBackDoNothing backDoNothing) {
    this.backDoNothing = backDoNothing;
  }

  public void OnClickBackButton() {
    SceneManager.UnloadSceneAsync("Scenes/Make/SoundSelect");
    if (backDoNothing != null) {
      backDoNothing.BackDoNothing();
    }
  }

  public void OnClickText(TextCell cell) {
    // cell.Index is the position in SoundList ids, set by showSounds.
    string id = SoundList.GetShared().ids[cell.Index];
    if (PlayToggle.isOn) {
      AudioClip clip = Resources.Load("Sounds/" + SoundList.GetShared().sounds[id]["fileName"], typeof(AudioClip)) as AudioClip;
      print(clip);
      AudioSource source = gameObject.GetComponent<AudioSource>();
      source.clip = clip;
      source.Play();
    } else {
      // backScreen is used without a null check, so it must be set before a cell is chosen with
      // the toggle off.
      backScreen.BackedProcess(cell.Index);
      SceneManager.UnloadSceneAsync("Scenes/Make/SoundSelect");
    }
  }

  void showSounds() {
    int index = 0;
    var sounds = SoundList.GetShared().sounds;
    foreach (string id in SoundList.GetShared().ids) {
      GameObject obj = Instantiate(TextCellPrefab);
      TextCell cell = obj.GetComponent<TextCell>();
      cell.Text.text = sounds[id]["label"];
      cell.Index = index;
      obj.transform.SetParent(ScrollViewContent.transform, false);

      // cell is declared inside the loop, so each listener keeps its own cell.
      obj.GetComponent<Button>().onClick.AddListener(() => { OnClickText(cell); });
      index++;
    }
  }
}
