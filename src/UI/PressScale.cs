using UnityEngine;
using UnityEngine.EventSystems;
using Selectable = UnityEngine.UI.Selectable;

namespace Okey17.UI
{
    /// <summary>
    /// UI elemanlarına tutma hissi: dokunma sırasında hafif küçülür, bırakınca
    /// geri döner.
    /// </summary>
    public class PressScale : MonoBehaviour, IPointerDownHandler, IPointerUpHandler
    {
        float target = 1f, current = 1f;

        public void OnPointerDown(PointerEventData e)
        {
            var s = GetComponent<Selectable>();
            // Shrinks only when there is no Selectable or it is interactable, so disabled buttons
            // give no press feedback.
            if (s == null || s.interactable) target = 0.95f;
        }

        public void OnPointerUp(PointerEventData e) => target = 1f;

        // Eleman kapanınca ölçek de sıfırlanır; yoksa yeniden açıldığında
        // küçülmüş ölçüyle kalabilir.
        void OnDisable()
        {
            target = current = 1f;
            transform.localScale = Vector3.one;
        }

        void Update()
        {
            // Idle once at rest, so the scale is not rewritten every frame.
            if (Mathf.Approximately(current, target)) return;
            // At 2.5 per second the 0.05 step from 1 to 0.95 takes about 0.02 seconds; unscaled
            // time keeps it moving when the game is paused.
            current = Mathf.MoveTowards(current, target, Time.unscaledDeltaTime * 2.5f);
            transform.localScale = new Vector3(current, current, 1f);
        }
    }
}
