namespace StandingStonesOfValheim;

// One component that does the per-frame work no game method reports: Heimdall's minimap marks, the daily
// call's key, the altar panel and the handling of existing worlds.
internal class StoneUpdater: UnityEngine.MonoBehaviour
{
  /// <summary>
  /// Runs every frame. Heimdall limits its own scan to four a second.
  /// </summary>
  private void Update()
  {
    Heimdall.Tick();
    DailyPower.Tick();
    AltarPanel.Tick();
    ExistingWorlds.Tick();
  }
}
