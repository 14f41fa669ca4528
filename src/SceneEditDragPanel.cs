using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// On the scene editor's panel: in the move and scale tap modes, a drag moves or resizes the click area
/// (event mode) or the scene image (image mode) under the press point, and stores it on release.
/// </summary>
public class SceneEditDragPanel : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
{
    private SceneEditController controller;

    // ドラッグ中のクリック範囲または画像（なければnull）
    private RectTransform target;

    public void OnBeginDrag(PointerEventData eventData)
    {
        target = null;
        controller = GameObject.FindObjectOfType<SceneEditController>();
        if (controller.GetTapMode2() == SceneEditController.TAPMODE2_EDIT) return;

        // The press point relative to the screen centre, in the canvas's units, as the areas place their children.
        Vector2 pos = (eventData.position - new Vector2(Screen.width / 2f, Screen.height / 2f)) * canvasScale();
        var area = controller.GetTapMode1() == SceneEditController.TAPMODE1_EVENT ? controller.EventArea : controller.ImageArea;
        foreach (Transform child in area.transform)
        {
            var rect = child.GetComponent<RectTransform>();
            var r = new Rect(rect.localPosition.x - rect.sizeDelta.x / 2, rect.localPosition.y - rect.sizeDelta.y / 2, rect.sizeDelta.x, rect.sizeDelta.y);
            // 重なっていれば後に描かれた（上にある）ものを取る
            if (r.Contains(pos))
            {
                target = rect;
            }
        }
    }

    public void OnDrag(PointerEventData eventData)
    {
        if (target == null) return;
        Vector2 delta = eventData.delta * canvasScale();
        if (controller.GetTapMode2() == SceneEditController.TAPMODE2_MOVE)
        {
            target.localPosition = target.localPosition + (Vector3)delta;
        }
        else
        {
            // The centre stays; a drag right or up makes it larger.
            target.sizeDelta = target.sizeDelta + delta;
        }
    }

    public void OnEndDrag(PointerEventData eventData)
    {
        if (target == null) return;
        if (controller.GetTapMode1() == SceneEditController.TAPMODE1_EVENT)
        {
            controller.SaveEvent(target.gameObject);
        }
        else
        {
            controller.SaveSceneImage(target.gameObject);
        }
        target = null;
    }

    private float canvasScale()
    {
        return controller.GetComponent<RectTransform>().sizeDelta.x / Screen.width;
    }
}
