/// <summary>
/// Holds one active navigation id, with zero meaning none. Cancel and Finish succeed only for the
/// current id and clear it, but Finish rejects zero.
/// </summary>
public sealed class LauncherNavigationState {
  ulong active;

  public void Begin(ulong id) { active = id; }

  public bool Cancel(ulong id) {
    if (active != id) return false;
    active = 0;
    return true;
  }

  public bool CancelActive() {
    if (active == 0) return false;
    active = 0;
    return true;
  }

  public bool Finish(ulong id) {
    if (active == 0 || active != id) return false;
    active = 0;
    return true;
  }
}
