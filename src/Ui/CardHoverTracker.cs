/*
 * Tracks whether the pointer is over a card through UI pointer enter and exit events.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace LootVote.Ui
{
    internal class CardHoverTracker : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        public bool IsPointerOver { get; private set; }

        public void OnPointerEnter(PointerEventData eventData)
        {
            IsPointerOver = true;
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            IsPointerOver = false;
        }

        /// <summary>
        /// Reset on disable, so a card hidden while hovered doesn't stay marked.
        /// </summary>
        private void OnDisable()
        {
            IsPointerOver = false;
        }
    }
}
