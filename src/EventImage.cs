using UnityEngine;

/// <summary>
/// An event area on a scene or an item state; it carries its event record.
/// </summary>
public class EventImage : MonoBehaviour
{
  private EventDm ev;

  public void SetEvent(EventDm ev)
  {
    this.ev = ev;
  }

  public EventDm GetEvent()
  {
    return ev;
  }
}
