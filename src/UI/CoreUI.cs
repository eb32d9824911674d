/*
 * Enumerations naming where a dragged tile comes from and where it lands.
 */
namespace Okey17.UI
{
    public enum DragSource { Rack, Deck, LeftDiscard }
    public enum DropKind { RackSlot, Discard, Meld }
}
