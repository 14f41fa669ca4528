using UnityEngine;

/// <summary>
/// A tag string set on an object in the scene, e.g. left, right or bottom on the move buttons.
/// </summary>
public class ObjTag : MonoBehaviour
{
  public string Tag;
}
