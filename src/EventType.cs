/// <summary>
/// Seven event kinds with no explicit values, so NORMAL is 0 and GET_ITEM is 6.
/// </summary>
public enum EventType{
  NORMAL,
  START,
  MOVE_RIGHT,
  MOVE_LEFT,
  MOVE_DOWN,
  CHANGE_IMAGE,
  GET_ITEM
}
