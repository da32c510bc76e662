/*
 * ContractModal makes temporary changes to the game's overlay while the contract dialog is open
 * and reverts them when disabled. Bind turns off the backdrop's EventTrigger and the input
 * module's deselect-on-background-click, and inserts a transparent full-size shield behind the
 * dialog container. ReplaceMerchantLater hides the native Later button behind a restyled clone.
 * OnDisable destroys the shield and the clone, shows the native button again and restores the
 * saved settings.
 */
using System;
using SuperFantasyKingdom;
using SuperFantasyKingdom.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;

namespace WeeklyContracts
{
  internal sealed class ContractModal : MonoBehaviour
  {
    private InputSystemUIInputModule input;
    private bool deselectOnBackgroundClick;
    private EventTrigger backdropEvents;
    private bool backdropEventsEnabled;
    private GameObject shield;
    private Button nativeLater;
    private Button contractLater;

    internal bool IsOpen => isActiveAndEnabled && shield != null;

    internal void Bind(Transform container)
    {
      var parent = container.parent;
      backdropEvents = parent.GetComponent<EventTrigger>();
      if (backdropEvents != null)
      {
        // The previous state is saved so OnDisable restores it rather than forcing it on.
        backdropEventsEnabled = backdropEvents.enabled;
        backdropEvents.enabled = false;
      }
      shield = new GameObject("Contract click shield", typeof(RectTransform),
          typeof(Image), typeof(ContractClickShield));
      var rect = (RectTransform)shield.transform;
      rect.SetParent(parent, false);
      // Taking the container's index puts the shield directly behind it. The dialog stays
      // clickable, while clicks on anything further back land on the shield.
      rect.SetSiblingIndex(container.GetSiblingIndex());
      rect.anchorMin = Vector2.zero;
      rect.anchorMax = Vector2.one;
      rect.offsetMin = rect.offsetMax = Vector2.zero;
      shield.GetComponent<Image>().color = Color.clear;
      input = EventSystem.current?.currentInputModule as InputSystemUIInputModule;
      if (input == null) return;
      deselectOnBackgroundClick = input.deselectOnBackgroundClick;
      input.deselectOnBackgroundClick = false;
    }

    internal Button ReplaceMerchantLater(Button native)
    {
      nativeLater = native;
      contractLater = UnityEngine.Object.Instantiate(native, native.transform.parent, false);
      // The clone sits right after the native button, keeping its place once the native one is
      // hidden; its button prompts are disabled.
      contractLater.transform.SetSiblingIndex(native.transform.GetSiblingIndex() + 1);
      contractLater.name = "Contract Later";
      ContractCards.DismissFooter(contractLater);
      NativeButtonEdge.Add(contractLater);
      foreach (var prompt in contractLater.GetComponentsInChildren<UIButtonPrompt>(true))
        prompt.enabled = false;
      native.gameObject.SetActive(false);
      return contractLater;
    }

    private void OnDisable()
    {
      if (shield != null)
      {
        // The shield is hidden at once because Destroy only takes effect later in the frame.
        shield.SetActive(false);
        UnityEngine.Object.Destroy(shield);
        shield = null;
      }
      if (contractLater != null)
      {
        contractLater.gameObject.SetActive(false);
        UnityEngine.Object.Destroy(contractLater.gameObject);
        contractLater = null;
        if (nativeLater != null) nativeLater.gameObject.SetActive(true);
        nativeLater = null;
      }
      if (backdropEvents != null) backdropEvents.enabled = backdropEventsEnabled;
      backdropEvents = null;
      if (input != null) input.deselectOnBackgroundClick = deselectOnBackgroundClick;
      input = null;
    }
  }

  internal sealed class ContractClickShield : MonoBehaviour, IPointerDownHandler
  {
    /// <summary>
    /// The empty handler makes the shield the receiver of pointer presses, so they do not pass up
    /// to the parent.
    /// </summary>
    public void OnPointerDown(PointerEventData _) { }
  }
}
