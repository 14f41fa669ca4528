using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;

/// <summary>
/// A button that tells a tap from a long press: released before LONG_PRESS_SECONDS it fires onClick,
/// held longer it fires onLongPress only, on release.
/// </summary>
public class LongPressButton : MonoBehaviour, IPointerDownHandler, IPointerUpHandler
{
    // 長押しと判定するまでの秒数
    private const float LONG_PRESS_SECONDS = 1.0f;

    public UnityEvent onClick = new UnityEvent();
    public UnityEvent onLongPress = new UnityEvent();

    private float pressedTime;

    public void OnPointerDown(PointerEventData eventData)
    {
        pressedTime = Time.realtimeSinceStartup;
    }

    public void OnPointerUp(PointerEventData eventData)
    {
        if (Time.realtimeSinceStartup - pressedTime < LONG_PRESS_SECONDS)
        {
            onClick.Invoke();
        }
        else
        {
            onLongPress.Invoke();
        }
    }
}
