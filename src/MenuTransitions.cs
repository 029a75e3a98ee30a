/*
 * Slides one menu in while the previous one slides out, moving them along x over a set duration.
 * SlideToMenu swaps the shown and leaving menus and resets the timer. Update then moves the
 * leaving menu from 0 to -SlideDistance and the new one from SlideDistance to 0, and deactivates
 * the leaving menu once the slide is done.
 */
using UnityEngine;
using System.Collections.Generic;

public class MenuTransitions : MonoBehaviour {

  public enum TransitionType { SLIDE_LEFT }

  public List<GameObject> Menus;
  public float SlideDistance = 20;
  internal static MenuTransitions instance;
  GameObject shown, leaving;
  float duration, elapsed;

  void Awake() {
    instance = this;
  }

  internal static void DoSlideToMenu(string menu, TransitionType type, float duration) {
    if(instance != null) instance.SlideToMenu(menu, type, duration);
  }

  // A null menu slides the shown one out and leaves the game view.
  void SlideToMenu(string menu, TransitionType type, float duration) {
    GameObject next = Menus.Find((m) => m.name == menu);
    if(next == shown) return;
    // A slide that is still running is cut short: its leaving menu is hidden at once.
    if(leaving != null) leaving.SetActive(false);
    leaving = shown;
    shown = next;
    if(shown != null) {
      shown.transform.position = new Vector3(SlideDistance, 0);
      shown.SetActive(true);
    }
    this.duration = duration;
    elapsed = 0;
  }

  void Update() {
    if(elapsed >= duration) return;
    elapsed += Time.deltaTime;
    float t = Mathf.Min(elapsed / duration, 1);
    if(leaving != null) leaving.transform.position = new Vector3(-SlideDistance * t, 0);
    if(shown != null) shown.transform.position = new Vector3(SlideDistance * (1 - t), 0);
    if(t >= 1 && leaving != null) {
      leaving.SetActive(false);
      leaving = null;
    }
  }
}
